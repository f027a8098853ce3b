// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Mech;
using Hi.Mech.Topo;

namespace HiMachining.Milling;

/// <summary>
/// A milling device driven by cutter locations: no axes of its own; its table is fixed under the spindle,
/// a translation from the machine's root.
/// </summary>
public class ClMillingDevice : IMachiningChain, INameNote
{
    /// <summary>The element name of the device.</summary>
    public static string XName => nameof(ClMillingDevice);

    /// <summary>Creates a blank device: root and table anchors joined by a zero translation.</summary>
    public ClMillingDevice()
    {
        Asmb.Anchors.AddRange([Root, Table]);
        TableBranch = new Branch(Root, Table, new StaticTranslation());
    }

    /// <summary>The device's assembly.</summary>
    public Asmb Asmb { get; } = new(nameof(ClMillingDevice));

    /// <summary>The root anchor (machine zero).</summary>
    public Anchor Root { get; } = new("ClRoot");

    /// <summary>The table anchor.</summary>
    public Anchor Table { get; } = new("ClTable");

    /// <summary>The branch from the root to the table.</summary>
    public Branch TableBranch { get; }

    /// <inheritdoc/>
    public string Name { get; set; } = "";

    /// <inheritdoc/>
    public string Note { get; set; } = "";

    /// <inheritdoc/>
    public Anchor? GetAnchor() => Root;

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <inheritdoc/>
    public IGetAnchor? GetTableMount() => Table;

    /// <summary>A CL device carries the tool at its root: the cutter locations are the tool's own positions.</summary>
    public IGetAnchor? GetToolMount() => Root;

    /// <summary>A CL device has no solids of its own.</summary>
    public Dictionary<Anchor, Hi.NcMech.Solids.Solid> GetAnchorToSolidDictionary() => [];

    /// <summary>Registers the device's XML generator.</summary>
    public static void Reg()
        => XFactory.Default.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => new ClMillingDevice(xml));

    /// <summary>Reads a device written by <see cref="MakeXmlSource"/>.</summary>
    public ClMillingDevice(XElement xml) : this()
    {
        Name = (string?)xml.Attribute("Name") ?? "";
        Note = (string?)xml.Attribute("Note") ?? "";
        if (xml.Element("TableBranch")?.Elements().FirstOrDefault() is { } transformer)
            TableBranch.Transformer = XFactory.Gen<ITransformer>(transformer, null, null, true);
    }

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XAttribute("Name", Name), new XAttribute("Note", Note),
            new XElement("TableBranch", TableBranch.Transformer?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
}
