// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
// The licence server is not here: this stand-in always refuses. No setting, date, key or test passes it.
namespace Hi.Licenses;

/// <summary>A licensed feature.</summary>
public enum AuthFeature
{
    /// <summary>Running machining steps.</summary>
    Step,
    /// <summary>Physics: forces, heat, spindle moments.</summary>
    Physics,
}

/// <summary>The licence login.</summary>
public static class License
{
    /// <summary>Whether the licence holds the feature: never, in the stand-in.</summary>
    public static bool IsLoggedIn(AuthFeature feature) => false;
}

/// <summary>Where the licence comes from.</summary>
public static partial class LicenseSourceChoice
{
    /// <summary>Whether a licence source was decided for this process: none is, in the stand-in.</summary>
    public static bool Decided { get; private set; }
}

/// <summary>The licence's ceilings. Without a licence there are none to report.</summary>
public static class LicenseCaps
{
    private static int _resolutionCapRatio;
    private static int _stepCap;

    /// <summary>The resolution cap as 1/ratio of the workpiece width; 0 when none.</summary>
    public static int ResolutionCapRatio => _resolutionCapRatio;

    /// <summary>The most steps a run may take; 0 when none.</summary>
    public static int StepCap => _stepCap;

    /// <summary>Whether a resolution cap applies.</summary>
    public static bool HasResolutionCap => _resolutionCapRatio > 0;

    /// <summary>Whether a step cap applies.</summary>
    public static bool HasStepCap => _stepCap > 0;

    /// <summary>Steps taken under the cap.</summary>
    public static long StepsTaken { get; private set; }

    /// <summary>Steps left on a cloud lease; none without a lease.</summary>
    public static long LeaseStepsLeft => 0;

    /// <summary>The finest grid width the licence allows for a workpiece of <paramref name="width"/>.</summary>
    public static double LicensedGridWidth_mm(double width) => HasResolutionCap ? width / _resolutionCapRatio : 0;

    /// <summary>Tightens the caps for a test (never loosens them); false when nothing above 0 is given.</summary>
    public static bool TightenForTest(int resolutionCapRatio, int stepCap)
    {
        bool applied = false;
        if (resolutionCapRatio > 0 && (_resolutionCapRatio == 0 || resolutionCapRatio > _resolutionCapRatio))
        {
            _resolutionCapRatio = resolutionCapRatio;
            applied = true;
        }
        if (stepCap > 0 && (_stepCap == 0 || stepCap < _stepCap))
        {
            _stepCap = stepCap;
            applied = true;
        }
        return applied;
    }
}
