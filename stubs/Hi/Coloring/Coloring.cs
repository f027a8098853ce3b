// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Geom;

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

/// <summary>
/// Colours a value range: <see cref="Floor"/> blue, through cyan, green and yellow, to <see cref="Ceiling"/> red;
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

    /// <summary>The colour (red, green, blue in 0..1) of <paramref name="value"/>; mid-range green when the range is empty or the value is not a number.</summary>
    public vec3d_t GetRgb(double value)
    {
        double span = Ceiling - Floor;
        double t = double.IsNaN(value) || !(Math.Abs(span) > 0) || !double.IsFinite(span)
            ? 0.5
            : Math.Clamp((value - Floor) / span, 0, 1);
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

    /// <summary>Looks the selected guide up again under <see cref="SelectedKey"/>.</summary>
    public void RefreshSelectedColorGuide()
        => SelectedColorGuide = _selectedKey != null && _keyToColorGuide.TryGetValue(_selectedKey, out var guide) ? guide : null;
}
