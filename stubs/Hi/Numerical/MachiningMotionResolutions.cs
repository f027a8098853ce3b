// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Numerical.MachiningMotionResolutionUtils;

/// <summary>How finely a machining motion is cut into steps.</summary>
public interface IMachiningMotionResolution
{
    /// <summary>The longest linear move of one step.</summary>
    double LinearResolution_mm { get; }

    /// <summary>The largest rotary move of one step.</summary>
    double RotaryResolution_deg { get; }
}

/// <summary>Steps of the feed of one spindle revolution; moves without a spindle feed use the fixed limits.</summary>
public class FeedPerCycleMachiningMotionResolution : IMachiningMotionResolution
{
    /// <inheritdoc/>
    public double LinearResolution_mm { get; set; } = 0.1;

    /// <inheritdoc/>
    public double RotaryResolution_deg { get; set; } = 0.1;
}

/// <summary>Steps of the feed of one tooth pass; moves without a spindle feed use the fixed limits.</summary>
public class FeedPerToothMachiningMotionResolution : IMachiningMotionResolution
{
    /// <inheritdoc/>
    public double LinearResolution_mm { get; set; } = 0.1;

    /// <inheritdoc/>
    public double RotaryResolution_deg { get; set; } = 0.1;
}

/// <summary>Steps of at most a fixed linear and rotary move.</summary>
public class FixedMachiningMotionResolution : IMachiningMotionResolution
{
    /// <summary>Creates a resolution of 0.1 mm and 0.1°.</summary>
    public FixedMachiningMotionResolution() : this(0.1, 0.1)
    {
    }

    /// <summary>Creates a resolution of the given limits.</summary>
    public FixedMachiningMotionResolution(double linearResolution_mm, double rotaryResolution_deg)
    {
        LinearResolution_mm = linearResolution_mm;
        RotaryResolution_deg = rotaryResolution_deg;
    }

    /// <inheritdoc/>
    public double LinearResolution_mm { get; set; }

    /// <inheritdoc/>
    public double RotaryResolution_deg { get; set; }
}
