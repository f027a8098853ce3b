// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom.Resolution;

/// <summary>The resolution of a polar (Z, R) tessellation.</summary>
public class PolarResolution2d
{
    /// <summary>The linear resolution in millimetres.</summary>
    public double LinearResolution_mm { get; set; } = 0.1;

    /// <summary>The angular resolution in degrees.</summary>
    public double AngleResolution_deg { get; set; } = 5;
}
