using System.Globalization;
using System.Text.Json.Nodes;
using Hi.MachiningProcs;

namespace SyleMex_webservice.Execution;

/// <summary>
/// How rotary axis positions read: a rotary axis that rolls over (a modulo axis) shows its continuous position
/// folded into [0°, 360°) at the precision it is printed with, so the pages read what the control displays.
/// </summary>
public static class RotaryReadout
{
    /// <summary>The rotary axes of the NC program, in word order.</summary>
    public static readonly IReadOnlyList<string> RotaryAxes = new[] { "A", "B", "C" };

    /// <summary>The digits printed when a format names none.</summary>
    public const int DefaultDigits = 3;

    private static readonly IReadOnlySet<string> NoAxes = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The rotary axes of the open project that roll over: all of them when the controller takes the shortest way
    /// to a rotary position (which needs roll-over), none otherwise or without a project.
    /// </summary>
    public static IReadOnlySet<string> ModuloAxes(LocalProjectService service)
        => service?.MachiningProject?.NcEnv?.EnableShortestRotary == true
            ? new HashSet<string>(RotaryAxes, StringComparer.Ordinal)
            : NoAxes;

    /// <summary>
    /// True when <paramref name="key"/> is a step present of a modulo axis's position: <c>MC.A</c> or
    /// <c>MC.A_deg</c> (any rotary axis letter) with the axis among <paramref name="moduloAxes"/>.
    /// </summary>
    public static bool IsModuloKey(string key, IReadOnlySet<string> moduloAxes)
    {
        if (string.IsNullOrEmpty(key) || moduloAxes == null || moduloAxes.Count == 0
            || !key.StartsWith("MC.", StringComparison.Ordinal))
            return false;
        var axis = key[3..];
        if (axis.EndsWith("_deg", StringComparison.Ordinal))
            axis = axis[..^4];
        return axis.Length == 1 && moduloAxes.Contains(axis.ToUpperInvariant());
    }

    /// <summary>
    /// The displayed position of a continuous rotary position: rounded to <paramref name="digits"/> first and then
    /// folded into [0°, 360°), so a value printed as 360 reads 0. NaN and infinities pass unchanged.
    /// </summary>
    public static double Displayed_deg(double continuous_deg, int digits)
    {
        if (!double.IsFinite(continuous_deg))
            return continuous_deg;
        digits = Math.Clamp(digits, 0, 15);
        var folded = Math.Round(continuous_deg, digits, MidpointRounding.AwayFromZero) % 360;
        if (folded < 0)
            folded += 360;
        folded = Math.Round(folded, digits, MidpointRounding.AwayFromZero);
        if (folded >= 360)
            folded -= 360;
        return folded == 0 ? 0 : folded;
    }

    /// <summary>
    /// The fraction digits a .NET format string prints: the precision of a standard format (F3, N2, E4; its
    /// default for F, N and P), the zeros and hashes after the point of a custom one; <see cref="DefaultDigits"/>
    /// when it tells none.
    /// </summary>
    public static int FormatDigits(string dataFormatString)
    {
        var format = dataFormatString?.Trim();
        if (string.IsNullOrEmpty(format))
            return DefaultDigits;
        var letter = char.ToUpperInvariant(format[0]);
        if ("FNPE".IndexOf(letter) >= 0 && (format.Length == 1 || format.Skip(1).All(char.IsAsciiDigit)))
        {
            if (format.Length == 1)
                return letter == 'E' ? 6 : NumberFormatInfo.InvariantInfo.NumberDecimalDigits;
            return int.Parse(format.AsSpan(1), CultureInfo.InvariantCulture);
        }
        var point = format.IndexOf('.');
        if (point >= 0)
        {
            var digits = 0;
            for (var i = point + 1; i < format.Length && (format[i] == '0' || format[i] == '#'); i++)
                digits++;
            return digits;
        }
        if (format.All(c => c == '0' || c == '#' || c == ','))
            return 0;
        return DefaultDigits;
    }

    /// <summary>
    /// The rotary readouts of a syntax piece: for each rotary axis the piece names or has moved off zero, its
    /// continuous position after the piece (<c>Position</c> of the piece's JSON), its displayed position and
    /// whether it rolls over; null when the piece has no rotary position.
    /// </summary>
    public static List<object> ReadoutOfPiece(JsonObject json, IReadOnlySet<string> moduloAxes)
    {
        if (json?["Position"] is not JsonObject position)
            return null;
        var named = new HashSet<string>(StringComparer.Ordinal);
        if (json["Words"] is JsonArray words)
        {
            foreach (var word in words)
            {
                if (word?["Letter"] is JsonValue letter && letter.TryGetValue<string>(out var text))
                    named.Add(text.ToUpperInvariant());
            }
        }
        var readouts = new List<object>();
        foreach (var axis in RotaryAxes)
        {
            if (position[axis] is not JsonValue value || !value.TryGetValue<double>(out var continuous))
                continue;
            if (!named.Contains(axis) && continuous == 0)
                continue;
            var modulo = moduloAxes?.Contains(axis) == true;
            readouts.Add(new
            {
                axis,
                continuous_deg = continuous,
                displayed_deg = modulo ? Displayed_deg(continuous, DefaultDigits) : continuous,
                modulo,
            });
        }
        return readouts.Count > 0 ? readouts : null;
    }

    /// <summary>The rotary readouts of a recorded piece's JSON text; null when it has none or is no JSON object.</summary>
    public static List<object> ReadoutOfPiece(string json, IReadOnlySet<string> moduloAxes)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return ReadoutOfPiece(JsonNode.Parse(json) as JsonObject, moduloAxes);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
