// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.MillingForces.Fittings;

/// <summary>The cutting parameters of a workpiece material: what the cutting-force model is fitted with.</summary>
public interface ICuttingPara : IMakeXmlSource
{
    /// <summary>The parameters' name.</summary>
    string? Name { get; }

    /// <summary>A note on the parameters.</summary>
    string? Note { get; }
}

/// <summary>
/// Cutting parameters given as named coefficients; its XML element is its type's name. The force model that
/// reads them is behind the licence.
/// </summary>
public class CuttingPara : ICuttingPara
{
    /// <inheritdoc/>
    public string? Name { get; set; }

    /// <inheritdoc/>
    public string? Note { get; set; }

    /// <summary>The coefficients by name; the table exists from construction.</summary>
    public Dictionary<string, double> Coefficients { get; } = new(StringComparer.Ordinal);

    /// <summary>Registers the XML generator of the cutting parameters.</summary>
    public static void Reg() => XFactory.Default.Generators.TryAdd(nameof(CuttingPara), (x, b, r, p, res) =>
    {
        var para = new CuttingPara { Name = (string?)x.Element(nameof(Name)), Note = (string?)x.Element(nameof(Note)) };
        foreach (var c in x.Elements("Coefficient"))
            para.Coefficients[(string?)c.Attribute("Name") ?? ""] = double.Parse((string?)c.Attribute("Value") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture);
        return para;
    });

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(CuttingPara), new XElement(nameof(Name), Name ?? ""), new XElement(nameof(Note), Note ?? ""),
            Coefficients.Select(c => new XElement("Coefficient", new XAttribute("Name", c.Key),
                new XAttribute("Value", c.Value.ToString("R", CultureInfo.InvariantCulture)))));
}
