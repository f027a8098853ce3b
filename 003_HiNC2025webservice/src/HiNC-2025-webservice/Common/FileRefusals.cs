/*
 * Builds the anonymous refusal objects that file operations return as response bodies. Each has
 * success set to false and a message, and most also carry a fixed code string and an args object.
 * Caller-supplied messages and paths go through the resolver's ScrubAbsolutePaths before they are
 * placed in the object. The exceptions are PathOutsideRoot and the chars of InvalidName, which are
 * used as given. ForRoot, PathRefused and ForLinePatch choose the code or the builder from their
 * inputs, and the rest each build one fixed shape. The class keeps no state.
 */
using Hi.Common.PathUtils;

namespace SyleMex_webservice.Common;

public static class FileRefusals
{
    public static object Plain(NamedRootResolver roots, string message) =>
        new { success = false, message = roots.ScrubAbsolutePaths(message) };

    /// <summary>
    /// An empty or null rootName returns the scrubbed error as a plain refusal. Any other rootName
    /// discards error and reports the root as unavailable. For example, ForRoot(roots, "", "disk
    /// full") gives the plain message, while ForRoot(roots, "data", "disk full") gives code
    /// FileExplorerRootUnavailable with args.root holding the scrubbed "data".
    /// </summary>
    public static object ForRoot(NamedRootResolver roots, string rootName, string error) =>
        string.IsNullOrEmpty(rootName) ? Plain(roots, error) : RootUnavailable(roots, rootName);

    public static object RootUnavailable(NamedRootResolver roots, string root)
    {
        // Scrubbed once and reused, so the message text and args.root show the same value.
        string scrubbed = roots.ScrubAbsolutePaths(root);
        return new
        {
            success = false,
            message = "Unknown or unavailable root: " + scrubbed,
            code = "FileExplorerRootUnavailable",
            args = new { root = scrubbed }
        };
    }

    public static object PathNotFound(NamedRootResolver roots, string path, string what)
    {
        string scrubbed = roots.ScrubAbsolutePaths(path);
        return new
        {
            success = false,
            message = what + " not found: " + scrubbed,
            code = "FileExplorerPathNotFound",
            args = new { path = scrubbed }
        };
    }

    /// <summary>
    /// Message and path are scrubbed separately, and the message is not built from the path.
    /// </summary>
    public static object PathTaken(NamedRootResolver roots, string path, string message) =>
        new
        {
            success = false,
            message = roots.ScrubAbsolutePaths(message),
            code = "FileExplorerPathTaken",
            args = new { path = roots.ScrubAbsolutePaths(path) }
        };

    /// <summary>
    /// Takes no resolver, so the message is not scrubbed and no args are attached.
    /// </summary>
    public static object PathOutsideRoot(string message = "Path escapes the root directory") =>
        new { success = false, message, code = "FileExplorerPathOutsideRoot" };

    public static object PathRefused(NamedRootResolver roots, PathRefusal refusal, string path)
    {
        // A null path becomes an empty string before scrubbing, so Describe and args.path never
        // receive null.
        string scrubbed = roots.ScrubAbsolutePaths(path ?? string.Empty);
        string description = PathRefusalUtil.Describe(refusal, scrubbed);
        // Each listed PathRefusal value maps to one fixed code. A value without an arm throws
        // ArgumentOutOfRangeException, so a new PathRefusal member needs its own arm here.
        string code = refusal switch
        {
            PathRefusal.NoBaseDirectory => "PathNoBaseDirectory",
            PathRefusal.NotAPath => "PathNotAPath",
            PathRefusal.OutsideRoots => "PathOutsideRoots",
            PathRefusal.LinkLeavesRoots => "PathLinkLeavesRoots",
            PathRefusal.HardLinkOutsideRoots => "PathHardLinkOutsideRoots",
            PathRefusal.Unresolvable => "PathUnresolvable",
            PathRefusal.ReadOnlyRoot => "PathReadOnlyRoot",
            _ => throw new ArgumentOutOfRangeException(nameof(refusal), refusal, null)
        };
        return new { success = false, message = description, code, args = new { path = scrubbed } };
    }

    public static object CopyNamesTaken() =>
        new { success = false, message = "Candidate names (-Copy-00..-Copy-19) are all taken", code = "FileExplorerCopyNamesTaken" };

    internal static object ForLinePatch(NamedRootResolver roots, LinePatchRequestException ex)
    {
        // LineNotUtf8 gets its own code only when the exception carries a line number. Without one
        // it falls to the plain scrubbed message with no code, as does every refusal not listed.
        switch (ex.Refusal)
        {
            case LinePatchRefusal.FileIsLink:
                return FileIsLink(roots, ex.Message);
            case LinePatchRefusal.FileReadOnly:
                return FileReadOnly(roots, ex.Message);
            case LinePatchRefusal.LineNotUtf8 when ex.Line.HasValue:
                return LineNotUtf8(roots, ex.Line.Value, ex.Message);
            case LinePatchRefusal.DiskAccessDenied:
                return AccessDenied(roots, ex.Message);
            case LinePatchRefusal.DiskInUse:
                return FileInUse(roots, ex.Message);
            default:
                return Plain(roots, ex.Message);
        }
    }

    public static object FileIsLink(NamedRootResolver roots, string message) =>
        new { success = false, message = roots.ScrubAbsolutePaths(message), code = "FileExplorerFileIsLink" };

    public static object FileReadOnly(NamedRootResolver roots, string message = "The file is read-only") =>
        new { success = false, message = roots.ScrubAbsolutePaths(message), code = "FileExplorerFileReadOnly" };

    /// <summary>
    /// args.line reports line + 1, so a line of 0 is sent as 1 and 41 as 42; the message is not
    /// changed.
    /// </summary>
    public static object LineNotUtf8(NamedRootResolver roots, long line, string message) =>
        new
        {
            success = false,
            message = roots.ScrubAbsolutePaths(message),
            code = "FileExplorerLineNotUtf8",
            args = new { line = line + 1L }
        };

    public static object AccessDenied(NamedRootResolver roots, string message) =>
        new { success = false, message = roots.ScrubAbsolutePaths(message), code = "FileExplorerAccessDenied" };

    public static object FileInUse(NamedRootResolver roots, string message) =>
        new { success = false, message = roots.ScrubAbsolutePaths(message), code = "FileExplorerFileInUse" };

    /// <summary>
    /// Only name is scrubbed; chars goes into args unchanged.
    /// </summary>
    public static object InvalidName(NamedRootResolver roots, string name, string chars)
    {
        string scrubbed = roots.ScrubAbsolutePaths(name);
        return new
        {
            success = false,
            message = "Invalid name: " + scrubbed,
            code = "FileExplorerInvalidName",
            args = new { name = scrubbed, chars }
        };
    }

    public static object StepCacheInUse() =>
        new
        {
            success = false,
            message = "Cannot rename or delete this instance's step cache, or a folder that holds it, while HiNC runs",
            code = "FileExplorerStepCacheInUse"
        };
}
