// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Disp.Flag;

/// <summary>The dimension bar of a view: a scale bar with its unit, drawn in pixel mode.</summary>
public class DimensionBar
{
    /// <summary>The height in pixels that one bar takes; callers stack bars by it.</summary>
    public static double OffsetH => 40;

    /// <summary>The unit text of this bar.</summary>
    public string Unit { get; set; } = "mm";

    /// <summary>Draws a dimension bar labelled with <paramref name="unit"/> (the stand-in renderer draws nothing).</summary>
    public static void Display(Bind bind, string unit)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }
}

/// <summary>The colour-scale bar of a view: the colours of a value range with its title and unit, drawn in pixel mode.</summary>
public static class ColorScaleBar
{
    /// <summary>The height in pixels that one bar takes; callers stack bars by it.</summary>
    public static double OffsetH => 60;

    /// <summary>Draws the bar from <paramref name="floor"/> to <paramref name="ceiling"/> coloured by <paramref name="getRgb"/>
    /// (the stand-in renderer draws nothing).</summary>
    public static void Display(Bind bind, double floor, double ceiling, Func<double, vec3d_t> getRgb, string title, string unit)
    {
        ArgumentNullException.ThrowIfNull(bind);
        ArgumentNullException.ThrowIfNull(getRgb);
    }

    /// <summary>Draws the bar with its values written by <paramref name="valueText"/> (the stand-in renderer draws nothing).</summary>
    public static void DisplayWithValueText(Bind bind, double floor, double ceiling, Func<double, vec3d_t> getRgb, string title,
        Func<double, string> valueText)
    {
        ArgumentNullException.ThrowIfNull(bind);
        ArgumentNullException.ThrowIfNull(getRgb);
        ArgumentNullException.ThrowIfNull(valueText);
    }
}

/// <summary>A coordinate system drawing: three axes at the current model origin, with a tag.</summary>
public class CoordinateDrawing : IDisplayee, IDisposable
{
    /// <summary>The length of the axes in model units.</summary>
    public static double AxisLength => 10;

    /// <summary>Creates a drawing with no tag.</summary>
    public CoordinateDrawing() { }

    /// <summary>Creates a drawing tagged <paramref name="tag"/>.</summary>
    public CoordinateDrawing(string? tag) => Tag = tag;

    /// <summary>The tag written at the origin.</summary>
    public string? Tag { get; set; }

    /// <summary>Whether the drawing was disposed.</summary>
    public bool IsDisposed { get; private set; }

    /// <summary>Draws a coordinate system at the current model origin tagged <paramref name="text"/>
    /// (the stand-in renderer draws nothing).</summary>
    public static void Display(Bind bind, string? text)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }

    /// <inheritdoc/>
    public void Display(Bind bind) => Display(bind, Tag);

    /// <summary>Grows <paramref name="dst"/> to hold the three axes.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        dst.Expand(vec3d_t.Zero);
        dst.Expand(new vec3d_t(AxisLength, AxisLength, AxisLength));
    }

    /// <inheritdoc/>
    public void Dispose() => IsDisposed = true;
}
