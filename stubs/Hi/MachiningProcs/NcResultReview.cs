// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs;

/// <summary>The state of the work-coordinate reconstruction of a recorded result.</summary>
public enum WctState
{
    /// <summary>Not reconstructed.</summary>
    None,
    /// <summary>Reconstructed, without colours.</summary>
    Plain,
    /// <summary>Reconstructed and coloured.</summary>
    Coloured,
}

/// <summary>The state of the left station luggage of a recorded result.</summary>
public enum LuggageState
{
    /// <summary>No luggage.</summary>
    None,
    /// <summary>The luggage is partly written.</summary>
    Partial,
    /// <summary>The luggage is complete.</summary>
    Complete,
}

/// <summary>The descriptive data of a recorded NC result.</summary>
public class NcResultReviewMeta
{
    /// <summary>The NC program's name the result was recorded from.</summary>
    public string? NcName { get; set; }

    /// <summary>When the recording was created.</summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>The recording was finalized (no more steps are written to it).</summary>
    public bool Finalized { get; set; }

    /// <summary>The recorded play ran to its end; null when unknown.</summary>
    public bool? PlayCompleted { get; set; }
}

/// <summary>A recorded NC result opened for review: the steps, positions and pieces written to its folder.</summary>
public partial class NcResultReview
{
    /// <summary>Opens the review of the recording in <paramref name="directory"/>.</summary>
    public NcResultReview(string directory, NcResultReviewMeta meta)
    {
        Directory = directory;
        Meta = meta;
    }

    /// <summary>The recording's folder.</summary>
    public string Directory { get; }

    /// <summary>The recording's descriptive data.</summary>
    public NcResultReviewMeta Meta { get; }

    /// <summary>How many steps the recording holds.</summary>
    public int StepCount { get; set; }

    /// <summary>How many strip positions the recording holds.</summary>
    public int PositionCount { get; set; }

    /// <summary>How many syntax pieces the recording holds.</summary>
    public int PieceCount { get; set; }

    /// <summary>The work-coordinate reconstruction state of the current data.</summary>
    public WctState WctState { get; set; }

    /// <summary>The reconstruction is coloured (<see cref="WctState"/> is <see cref="MachiningProcs.WctState.Coloured"/>).</summary>
    public bool WctColoured => WctState == WctState.Coloured;

    /// <summary>The left station luggage state of the current data.</summary>
    public LuggageState LuggageState { get; set; }

    /// <summary>The strip index the recording's first step stands at.</summary>
    public int StripOffset { get; set; }
}

/// <summary>Paths of NC result folders.</summary>
public static class NcResultFolders
{
    /// <summary>
    /// <paramref name="path"/> relative to <paramref name="baseDirectory"/> when it lies within it (with '/'
    /// separators), else the path unchanged.
    /// </summary>
    public static string? ToProjectRelative(string? path, string? baseDirectory)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseDirectory))
            return path;
        var full = Path.GetFullPath(path);
        var root = Path.GetFullPath(baseDirectory);
        var relative = Path.GetRelativePath(root, full);
        if (relative == "." )
            return "";
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith("../", StringComparison.Ordinal))
            return path;
        return relative.Replace('\\', '/');
    }

    /// <summary>True when two paths name one folder (full paths compared, trailing separators ignored, case ignored on Windows).</summary>
    public static bool IsSameFolder(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        static string Normal(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
        return string.Equals(Normal(a), Normal(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
