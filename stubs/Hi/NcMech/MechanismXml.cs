// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech;

/// <summary>
/// The XML of a mechanism's graph, as the machine tool and the fixture write it: the assembly's name, the anchors with
/// the solids hung on them (colour and geometry), the branches with their transformers and error-term marks, and which
/// anchor or branch plays each role, by its index.
/// </summary>
internal static class MechanismXml
{
    /// <summary>The mechanism as the element <paramref name="name"/>; <paramref name="roles"/> names the anchor or branch each role is bound to.</summary>
    public static XElement Write(string name, IMechanism mechanism, (string Role, object? Element)[] roles, string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var asmb = mechanism.GetAsmb();
        var anchors = asmb.DescendantAnchors().ToList();
        var branches = asmb.InnerBranches().ToList();
        var solids = mechanism.GetAnchorToSolidDictionary();
        int IndexOf(object? element) => element switch { Anchor a => anchors.IndexOf(a), Branch b => branches.IndexOf(b), _ => -1 };
        return new XElement(name, asmb.Name == null ? null : new XAttribute("Name", asmb.Name),
            new XElement("Anchors", anchors.Select(a => new XElement("Anchor", new XAttribute("Name", a.Name ?? ""),
                solids.TryGetValue(a, out var solid) && solid != null
                    ? new XElement(nameof(Solid), solid.Rgb is { } rgb ? GeomXml.Vec(nameof(Solid.Rgb), rgb) : null,
                        new XElement(nameof(Solid.Geom), (solid.Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)))
                    : null))),
            new XElement("Branches", branches.Select(b => new XElement("Branch",
                new XAttribute("From", anchors.IndexOf(b.From)), new XAttribute("To", anchors.IndexOf(b.To)),
                b.Name == null ? null : new XAttribute("Name", b.Name),
                b.IsErrorTerm ? new XAttribute(nameof(b.IsErrorTerm), true) : null,
                (b.Transformer as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)))),
            new XElement("Roles", roles.Where(r => IndexOf(r.Element) >= 0).Select(r => new XAttribute(r.Role, IndexOf(r.Element)))));
    }

    /// <summary>
    /// Reads a graph written by <see cref="Write"/> into <paramref name="mechanism"/>, whose root anchor stands for the
    /// first anchor; the solids' geometry files are read against <paramref name="baseDirectory"/>.
    /// </summary>
    public static MechanismRoles Read(XElement src, IMechanism mechanism, string? baseDirectory)
    {
        var asmb = mechanism.GetAsmb();
        asmb.Name = (string?)src.Attribute("Name") ?? asmb.Name;
        var anchors = new List<Anchor>();
        foreach (var element in src.Element("Anchors")?.Elements("Anchor") ?? [])
        {
            var anchor = anchors.Count == 0 ? mechanism.GetAnchor()! : new Anchor();
            anchor.Name = (string?)element.Attribute("Name");
            if (anchors.Count > 0)
                asmb.Anchors.Add(anchor);
            anchors.Add(anchor);
            if (element.Element(nameof(Solid)) is { } solid)
                mechanism.GetAnchorToSolidDictionary()[anchor] = new Solid
                {
                    Rgb = solid.Element(nameof(Solid.Rgb)) == null ? null : GeomXml.ReadVec(solid, nameof(Solid.Rgb)),
                    Geom = XFactory.Default.Generate<object>(solid.Element(nameof(Solid.Geom))?.Elements().FirstOrDefault(), baseDirectory, null, null, false, null),
                };
        }
        var branches = new List<Branch>();
        foreach (var element in src.Element("Branches")?.Elements("Branch") ?? [])
        {
            var transformer = XFactory.Default.Generate<ITransformer>(element.Elements().FirstOrDefault(), baseDirectory, null, null, false, null);
            branches.Add(new Branch(anchors[(int)element.Attribute("From")!], anchors[(int)element.Attribute("To")!], transformer)
            {
                Name = (string?)element.Attribute("Name"),
                IsErrorTerm = (bool?)element.Attribute(nameof(Branch.IsErrorTerm)) ?? false,
            });
        }
        return new MechanismRoles(anchors, branches, src.Element("Roles"));
    }
}

/// <summary>The anchors and branches of a mechanism read from XML, by index, and the roles that name them.</summary>
internal sealed record MechanismRoles(List<Anchor> Anchors, List<Branch> Branches, XElement? Roles)
{
    /// <summary>The anchor <paramref name="role"/> names, or null.</summary>
    public Anchor? AnchorOf(string role) => (int?)Roles?.Attribute(role) is int i ? Anchors[i] : null;

    /// <summary>The branch <paramref name="role"/> names, or null.</summary>
    public Branch? BranchOf(string role) => (int?)Roles?.Attribute(role) is int i ? Branches[i] : null;
}
