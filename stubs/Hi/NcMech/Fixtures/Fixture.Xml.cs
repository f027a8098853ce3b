// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcMech.Fixtures;

public partial class Fixture : IMakeXmlSource
{
    /// <summary>The element name of a fixture.</summary>
    public static string XName => nameof(Fixture);

    /// <summary>The fixture as XML: its assembly's name, its anchors with their solids, its branches, and its role anchors.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => MechanismXml.Write(XName, this, [("TableMount", TableMount), ("GeomAnchor", GeomAnchor), ("WorkpieceMount", WorkpieceMount)],
            baseDirectory, relFile, exhibitionOnly);

    /// <summary>Reads a fixture written by <see cref="MakeXmlSource"/>; its solids' files are read against <paramref name="baseDirectory"/>.</summary>
    public Fixture(XElement src, string? baseDirectory) : this()
    {
        var read = MechanismXml.Read(src, this, baseDirectory);
        TableMount = read.AnchorOf("TableMount");
        GeomAnchor = read.AnchorOf("GeomAnchor");
        WorkpieceMount = read.AnchorOf("WorkpieceMount");
    }
}
