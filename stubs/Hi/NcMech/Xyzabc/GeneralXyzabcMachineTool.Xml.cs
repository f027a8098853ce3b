// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcMech.Xyzabc;

public partial class GeneralXyzabcMachineTool
{
    /// <summary>The element name of a machine tool file.</summary>
    public static string XName => nameof(GeneralXyzabcMachineTool);

    /// <summary>Registers the machine tool's XML generator.</summary>
    public static void Reg() => XFactory.Default.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => new GeneralXyzabcMachineTool(xml, baseDirectory));

    /// <summary>
    /// The machine tool as XML: its assembly's name, its anchors with their solids, its branches with their
    /// transformers and error-term marks, and which anchor or branch plays each role.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => MechanismXml.Write(XName, this, [("TableMount", TableMount), ("ToolMount", ToolMount),
            ("AxisX", AxisX), ("AxisY", AxisY), ("AxisZ", AxisZ), ("AxisA", AxisA), ("AxisB", AxisB), ("AxisC", AxisC),
            ("Spindle", Spindle)], baseDirectory, relFile, exhibitionOnly);

    /// <summary>Reads a machine tool written by <see cref="MakeXmlSource"/>; its solids' files are read against <paramref name="baseDirectory"/>.</summary>
    public GeneralXyzabcMachineTool(XElement src, string? baseDirectory = null) : this()
    {
        var read = MechanismXml.Read(src, this, baseDirectory);
        TableMount = read.AnchorOf("TableMount");
        ToolMount = read.AnchorOf("ToolMount");
        (AxisX, AxisY, AxisZ) = (read.BranchOf("AxisX"), read.BranchOf("AxisY"), read.BranchOf("AxisZ"));
        (AxisA, AxisB, AxisC, Spindle) = (read.BranchOf("AxisA"), read.BranchOf("AxisB"), read.BranchOf("AxisC"), read.BranchOf("Spindle"));
    }
}
