// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Mech.Topo;

namespace Hi.NcMech.Xyzabc;

public partial class GeneralXyzabcMachineTool
{
    /// <summary>The element name of a machine tool file.</summary>
    public static string XName => nameof(GeneralXyzabcMachineTool);

    /// <summary>Registers the machine tool's XML generator.</summary>
    public static void Reg() => XFactory.Default.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => new GeneralXyzabcMachineTool(xml));

    /// <summary>The machine tool as XML: its anchors, its branches with their transformers, and which anchor or branch plays each role.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var anchors = Asmb.DescendantAnchors().ToList();
        var branches = Asmb.InnerBranches().ToList();
        string? AnchorRef(Anchor? anchor) => anchor == null ? null : anchors.IndexOf(anchor).ToString();
        string? BranchRef(Branch? branch) => branch == null ? null : branches.IndexOf(branch).ToString();
        return new XElement(XName,
            new XElement("Anchors", anchors.Select(a => new XElement("Anchor", new XAttribute("Name", a.Name ?? "")))),
            new XElement("Branches", branches.Select(b => new XElement("Branch",
                new XAttribute("From", AnchorRef(b.From)!), new XAttribute("To", AnchorRef(b.To)!),
                b.Name == null ? null : new XAttribute("Name", b.Name),
                (b.Transformer as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)))),
            new XElement("Roles",
                Role("TableMount", AnchorRef(TableMount)), Role("ToolMount", AnchorRef(ToolMount)),
                Role("AxisX", BranchRef(AxisX)), Role("AxisY", BranchRef(AxisY)), Role("AxisZ", BranchRef(AxisZ)),
                Role("AxisA", BranchRef(AxisA)), Role("AxisB", BranchRef(AxisB)), Role("AxisC", BranchRef(AxisC)),
                Role("Spindle", BranchRef(Spindle))));
    }

    private static XAttribute? Role(string name, string? index) => index == null ? null : new XAttribute(name, index);

    /// <summary>Reads a machine tool written by <see cref="MakeXmlSource"/>.</summary>
    public GeneralXyzabcMachineTool(XElement src) : this()
    {
        var anchors = new List<Anchor>();
        foreach (var element in src.Element("Anchors")?.Elements("Anchor") ?? [])
        {
            var name = (string?)element.Attribute("Name");
            var anchor = anchors.Count == 0 ? Root : new Anchor(name);
            anchor.Name = name;
            if (anchors.Count > 0)
                Asmb.Anchors.Add(anchor);
            anchors.Add(anchor);
        }
        var branches = new List<Branch>();
        foreach (var element in src.Element("Branches")?.Elements("Branch") ?? [])
        {
            var transformer = XFactory.Default.Generate<ITransformer>(element.Elements().FirstOrDefault(), null, null, null, false, null);
            var branch = new Branch(anchors[(int)element.Attribute("From")!], anchors[(int)element.Attribute("To")!], transformer)
            {
                Name = (string?)element.Attribute("Name"),
            };
            branches.Add(branch);
        }
        var roles = src.Element("Roles");
        Anchor? AnchorOf(string role) => (int?)roles?.Attribute(role) is int i ? anchors[i] : null;
        Branch? BranchOf(string role) => (int?)roles?.Attribute(role) is int i ? branches[i] : null;
        TableMount = AnchorOf("TableMount");
        ToolMount = AnchorOf("ToolMount");
        (AxisX, AxisY, AxisZ) = (BranchOf("AxisX"), BranchOf("AxisY"), BranchOf("AxisZ"));
        (AxisA, AxisB, AxisC, Spindle) = (BranchOf("AxisA"), BranchOf("AxisB"), BranchOf("AxisC"), BranchOf("Spindle"));
    }
}
