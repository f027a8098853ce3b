// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.Coloring;

/// <summary>A colour guide: how steps are coloured.</summary>
public interface IColorGuide
{
}

/// <summary>A colour guide that colours a value range.</summary>
public interface IGetRangeColorRule
{
    /// <summary>The range rule, or null.</summary>
    RangeColorRule? GetRangeColorRule();
}

/// <summary>How a range rule turns the ratio of a value in its range into a colour.</summary>
public enum RatioRgbFuncEnum
{
    /// <summary>Blue at the floor, through cyan, green and yellow, to red at the ceiling.</summary>
    Rainbow,
    /// <summary>Black at the floor to white at the ceiling.</summary>
    Grayscale,
}

/// <summary>
/// Colours a value range: by default <see cref="Floor"/> blue, through cyan, green and yellow, to <see cref="Ceiling"/> red;
/// values outside the range take the nearer end's colour.
/// </summary>
public class RangeColorRule
{
    /// <summary>A rule from <paramref name="floor"/> to <paramref name="ceiling"/>.</summary>
    public RangeColorRule(double floor = 0, double ceiling = 1)
    {
        Floor = floor;
        Ceiling = ceiling;
    }

    /// <summary>The value coloured blue.</summary>
    public double Floor { get; set; }

    /// <summary>The value coloured red.</summary>
    public double Ceiling { get; set; }

    /// <summary>How the ratio in the range becomes a colour.</summary>
    public RatioRgbFuncEnum RatioRgbFuncEnum { get; set; }

    /// <summary>The colour (red, green, blue in 0..1) of <paramref name="value"/>; mid-range when the range is empty or the value is not a number.</summary>
    public vec3d_t GetRgb(double value)
    {
        double span = Ceiling - Floor;
        double t = double.IsNaN(value) || !(Math.Abs(span) > 0) || !double.IsFinite(span)
            ? 0.5
            : Math.Clamp((value - Floor) / span, 0, 1);
        if (RatioRgbFuncEnum == RatioRgbFuncEnum.Grayscale)
            return new vec3d_t(t, t, t);
        // hue 240° (blue) at the floor down to 0° (red) at the ceiling
        return ColorUtil.HslToRgb((1 - t) * 2.0 / 3, 1, 0.5);
    }
}

/// <summary>The colour guides of the steps by key, with the selected one.</summary>
public class DictionaryColorGuide
{
    private Dictionary<string, IColorGuide> _keyToColorGuide = [];
    private string? _selectedKey;

    /// <summary>The colour guides by key; setting a new dictionary takes effect on <see cref="RefreshSelectedColorGuide"/>.</summary>
    public Dictionary<string, IColorGuide> KeyToColorGuide
    {
        get => _keyToColorGuide;
        set => _keyToColorGuide = value ?? [];
    }

    /// <summary>The key of the selected guide, or null.</summary>
    public string? SelectedKey
    {
        get => _selectedKey;
        set
        {
            _selectedKey = value;
            RefreshSelectedColorGuide();
        }
    }

    /// <summary>The selected guide: the one under <see cref="SelectedKey"/>, or null.</summary>
    public IColorGuide? SelectedColorGuide { get; private set; }

    /// <summary>True for a guide that reads the step property under its own key in the dictionary (a function guide without a function of its own).</summary>
    public static bool IsStepPropertyKeyed(IColorGuide guide)
        => guide is FuncRangeColorGuide { Func: null } or FuncDiscreteColorGuide { Func: null };

    /// <summary>Looks the selected guide up again under <see cref="SelectedKey"/>.</summary>
    public void RefreshSelectedColorGuide()
        => SelectedColorGuide = _selectedKey != null && _keyToColorGuide.TryGetValue(_selectedKey, out var guide) ? guide : null;
}

/// <summary>Colours steps by a quantity in a value range.</summary>
public class FuncRangeColorGuide : IColorGuide, IGetRangeColorRule
{
    /// <summary>A guide reading <paramref name="func"/> (null: the step property under the guide's key) coloured by <paramref name="rangeColorRule"/>.</summary>
    public FuncRangeColorGuide(Func<MachiningStep, double>? func, RangeColorRule rangeColorRule)
    {
        Func = func;
        RangeColorRule = rangeColorRule ?? new RangeColorRule();
    }

    /// <summary>The quantity read, or null for the step property under the guide's key.</summary>
    public Func<MachiningStep, double>? Func { get; }

    /// <summary>The range rule.</summary>
    public RangeColorRule RangeColorRule { get; }

    /// <inheritdoc/>
    public RangeColorRule? GetRangeColorRule() => RangeColorRule;
}

/// <summary>Colours steps by an id (a category, a colour tree's leaf), each id with its hue.</summary>
public class FuncDiscreteColorGuide : IColorGuide
{
    /// <summary>A guide reading <paramref name="func"/> (null: the step property under the guide's key) with the hues (fractions of a turn) of <paramref name="idHues"/>.</summary>
    public FuncDiscreteColorGuide(Func<MachiningStep, double>? func, IReadOnlyDictionary<int, double>? idHues)
    {
        Func = func;
        IdHues = idHues;
    }

    /// <summary>The id read, or null for the step property under the guide's key.</summary>
    public Func<MachiningStep, double>? Func { get; }

    /// <summary>The hue of each id as a fraction of a turn, or null to spread the hues by id.</summary>
    public IReadOnlyDictionary<int, double>? IdHues { get; }

    /// <summary>The colour of <paramref name="id"/>: its hue, else one spread by the id (golden ratio); <see cref="ColorUtil.NoValueGreen"/> for a value that is no id.</summary>
    public vec3d_t GetIdRgb(double id)
    {
        if (!double.IsFinite(id) || id != Math.Floor(id))
            return ColorUtil.NoValueGreen;
        var hue = IdHues != null && IdHues.TryGetValue((int)id, out var h) ? h : (id * 0.6180339887498949) % 1;
        return ColorUtil.HslToRgb(hue, 1, 0.5);
    }
}

/// <summary>Colour conversions.</summary>
public static class ColorUtil
{
    /// <summary>The colour of steps that have no value.</summary>
    public static vec3d_t NoValueGreen { get; } = new(0.75, 0.9, 0.75);

    /// <summary>The red, green and blue (0..1) of a hue, saturation and lightness (0..1).</summary>
    public static vec3d_t HslToRgb(double h, double s, double l) => Disp.ColorUtil.HslToRgb(h, s, l);

    /// <summary>The colour as six hex digits, two a channel (RRGGBB).</summary>
    public static string ToDualHexString(vec3d_t rgb)
    {
        static int Channel(double v) => (int)Math.Round(Math.Clamp(double.IsNaN(v) ? 0 : v, 0, 1) * 255);
        return $"{Channel(rgb.x):X2}{Channel(rgb.y):X2}{Channel(rgb.z):X2}";
    }
}
