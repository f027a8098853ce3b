// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Mech.Topo;
using Hi.Milling.MillingTools;
using Hi.Physics;

namespace Hi.Machining;

/// <summary>A cutter: drawn at its anchor, holding its assembly.</summary>
public interface ICutter : IAnchoredDisplayee, IGetAsmb
{
}

/// <summary>The project's tool house: its machining tools by tool id.</summary>
public partial class MachiningToolHouse : Dictionary<int, IMachiningTool>, IMakeXmlSource
{
    /// <summary>An empty tool house.</summary>
    public MachiningToolHouse() { }

    /// <summary>Reads a tool house from its element; a tool that cannot be read is reported and left out.</summary>
    public MachiningToolHouse(XElement x, string baseDirectory, IProgress<object>? progress)
    {
        foreach (var entry in x.Elements("Tool"))
        {
            var tool = XFactory.Gen<IMachiningTool>(entry.Elements().FirstOrDefault(), baseDirectory, progress, false);
            if (tool != null && int.TryParse((string?)entry.Attribute("Id"), out var id))
                this[id] = tool;
        }
    }

    /// <summary>Registers the XML generators of the tool house, its tools and their materials.</summary>
    public static void Reg()
    {
        StructureMaterial.Reg();
        XFactory.Default.Generators.TryAdd(nameof(MachiningToolHouse), (x, b, r, p, res) => new MachiningToolHouse(x, b, Objects(p)));
        XFactory.Default.Generators.TryAdd(nameof(MillingTool), (x, b, r, p, res) => new MillingTool(x, b, Objects(p)));
    }

    private static IProgress<object>? Objects(IProgress<IMessage>? progress)
        => progress == null ? null : new ActionProgress<object>(o => { if (o is IMessage m) progress.Report(m); });

    /// <summary>Adds a tool of a stick (column) milling cutter under the next free id above the greatest one.</summary>
    public KeyValuePair<int, MillingTool> CreateStickMillingTool()
    {
        int id = Count == 0 ? 1 : Keys.Max() + 1;
        var tool = new MillingTool { Cutter = new Milling.Cutters.MillingCutter() };
        Add(id, tool);
        return new KeyValuePair<int, MillingTool>(id, tool);
    }

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(MachiningToolHouse), this.OrderBy(e => e.Key).Select(e => new XElement("Tool", new XAttribute("Id", e.Key),
            (e.Value as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));
}
