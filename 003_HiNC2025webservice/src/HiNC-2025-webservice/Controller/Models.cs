/*
 * Plain data shapes for the controller's requests and responses: coordinate-table entries,
 * workpiece program-zero alignment with its revert, and display initialization. They hold no
 * logic.
 */
using System.Collections.Generic;
using SyleMex_webservice.Execution;

namespace SyleMex_webservice.Controller
{
    public class IsoCoordinateTableEntry
    {
        /// <summary>
        /// A string Index here, where DatumTableEntry below has an int Index.
        /// </summary>
        public string Index { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class DatumTableEntry
    {
        public int Index { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class IsoCoordinateSelectionRequest
    {
        public string SelectedId { get; set; }
    }

    public class AlignWorkpieceProgramZeroResponse
    {
        public double AssignedX { get; set; }
        public double AssignedY { get; set; }
        public double AssignedZ { get; set; }
        /// <summary>
        /// Starts as an empty list, so a response with no messages serializes an empty array, not
        /// null.
        /// </summary>
        public List<ShellMessageDto> Messages { get; set; } = new List<ShellMessageDto>();

        public string PreviousTransformerXml { get; set; }

        public string CurrentTransformerXml { get; set; }
    }

    public class RevertAlignWorkpieceProgramZeroRequest
    {
        /// <summary>
        /// The transformer as XML text, the same form as the Xml properties of the alignment
        /// response.
        /// </summary>
        public string TransformerXml { get; set; }
    }

    public class InitializeDisplayRequest
    {
        public string ConnectionId { get; set; }
    }

    public class ControllerInitResponse
    {
        public string NcEnvKey { get; set; }
        /// <summary>
        /// The brand travels as a plain int.
        /// </summary>
        public int CncBrand { get; set; }
    }
}
