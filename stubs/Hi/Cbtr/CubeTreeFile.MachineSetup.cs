// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Cbtr;

public partial class CubeTreeFile : IMakeXmlSource
{
    /// <summary>The cube tree file as it is referenced.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(CubeTreeFile), new XAttribute(nameof(SourceFile), SourceFile));
}
