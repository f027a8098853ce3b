/*
 * Request bodies for the mission command operations: setting the player command, updating a
 * script, list or NC code, and adding, moving, reordering and reparenting entries. The last two
 * carry NC file lookups. The classes hold data only. Their nullable int and bool members let a
 * caller leave a value unset rather than send zero or false.
 */
using System.Collections.Generic;

namespace SyleMex_webservice.Missions;

public class SetPlayerCommandRequest
{
    public string CommandType { get; set; }
    public string ScriptText { get; set; }
}

public class UpdateScriptCommandRequest
{
    public string ScriptText { get; set; }
    public string Title { get; set; }
    public string ExpectedContentHash { get; set; }
}

public class UpdateListCommandRequest
{
    public string Title { get; set; }
}

public class UpdateNcCodeCommandRequest
{
    public string NcCode { get; set; }
    public string Title { get; set; }
}

public class AddCommandEntryRequest
{
    public string CommandType { get; set; }
    public bool? IsEnabled { get; set; }
    public int? InsertIndex { get; set; }
}

public class MachiningMotionResolutionDto
{
    public string Type { get; set; }
    /// <summary>
    /// The member names carry their units: millimetres for the linear value and degrees for the
    /// rotary one.
    /// </summary>
    public double LinearResolution_mm { get; set; }
    public double RotaryResolution_deg { get; set; }
}

public class MoveCommandRequest
{
    public string Direction { get; set; }
    public int? TargetIndex { get; set; }
}

public class ReorderCommandEntriesRequest
{
    public string ParentPath { get; set; }
    public List<string> Paths { get; set; }
}

public class ReparentCommandEntryRequest
{
    public string TargetParentPath { get; set; }
    public int? TargetIndex { get; set; }
}

public class NcFileInfoRequest
{
    public string FilePath { get; set; }
}

public class NcFilePreviewRequest
{
    public string FilePath { get; set; }
    public int? MaxLines { get; set; }
}
