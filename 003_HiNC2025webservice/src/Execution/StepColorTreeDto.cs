/*
 * Plain data shapes with public get/set properties and no behavior, used to carry step color trees
 * and their related data as JSON. An item wraps one tree together with its leaves, referenced keys
 * and problems. A tree holds a list of top-level nodes, and each node may nest more nodes through
 * Children and carry a condition built from terms. The request types carry a copy's new key and
 * name, or a preview's tree, key, optional step index and range.
 */
namespace SyleMex_webservice.Execution;

public class StepColorTreeItem
{
    public string Key { get; set; }
    public int Occurrence { get; set; }
    /// <summary>
    /// System.Text.Json skips this property, so Position is never written to or read from the JSON
    /// and keeps whatever value code sets on the object.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Position { get; set; }
    public string Name { get; set; }
    public string Origin { get; set; }
    public bool ReadOnly { get; set; }
    public string State { get; set; }
    public bool Inspected { get; set; }
    public StepColorTreeDto Tree { get; set; }
    public List<StepColorLeafDto> Leaves { get; set; }
    public List<string> ReferencedKeys { get; set; }
    public List<StepColorTreeProblemDto> Problems { get; set; }
}

public class StepColorTreeCopyRequest
{
    public string NewKey { get; set; }
    public string Name { get; set; }
}

public class StepColorTreeDto
{
    public string Key { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Nullable, so a tree can arrive without a next id and serialize it as null rather than 0.
    /// </summary>
    public int? NextId { get; set; }
    public List<StepColorNodeDto> Nodes { get; set; }
}

public class StepColorNodeDto
{
    public string Kind { get; set; }
    public int? Id { get; set; }
    public string Name { get; set; }
    public StepColorConditionDto When { get; set; }
    public double? Hue { get; set; }
    public string ValueKey { get; set; }
    public string ShortName { get; set; }
    /// <summary>
    /// Nodes nest through this list, so a tree can be any depth; the type allows both null and
    /// empty lists.
    /// </summary>
    public List<StepColorNodeDto> Children { get; set; }
}

public class StepColorConditionDto
{
    public string Join { get; set; }
    public List<StepColorTermDto> Terms { get; set; }
}

public class StepColorTermDto
{
    public string Key { get; set; }
    public string Op { get; set; }
    public double? Threshold { get; set; }
}

public class StepColorLeafDto
{
    public int Id { get; set; }
    public int Lane { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public double Hue { get; set; }
    public bool HueAuto { get; set; }
    public string Color { get; set; }
    public string ValueKey { get; set; }
}

public class StepColorTreeProblemDto
{
    public string Code { get; set; }
    public string Path { get; set; }
    public bool Refuses { get; set; }
}

public class StepColorTreeKeyOption
{
    public string Key { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// An option created or deserialized without Scale keeps 1 rather than 0.
    /// </summary>
    public double Scale { get; set; } = 1;
    public string Unit { get; set; }
    public string UnitLabel { get; set; }
    public string Kind { get; set; }
    public IReadOnlyDictionary<int, string> ValueLabels { get; set; }
    public bool IsPhysics { get; set; }
    public string Source { get; set; }
}

public class StepColorTreePreviewRequest
{
    public StepColorTreeDto Tree { get; set; }
    public string Key { get; set; }
    public int? StepIndex { get; set; }
    public string Range { get; set; }
}
