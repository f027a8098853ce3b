using System;
using System.IO;
using Hi.Common.PathUtils;

namespace SyleMex_webservice.Common;

/// <summary>
/// Copies a file named relative to one project directory into another project directory,
/// refusing a source that resolves outside its root -- where a plain copy would follow a
/// link out of it.
/// A name that is absolute or still climbs out is refused too: unequal roots would
/// otherwise copy an un-named file under another project's directory.
/// </summary>
public static class ProjectFileCopy
{
    /// <summary>
    /// Copies <paramref name="absSource"/> into <paramref name="subFolder"/> of <paramref name="projectDir"/> and
    /// gives the copy's project-relative path (forward slashes). A file of the same name already there is kept
    /// when its bytes are identical; a different one keeps its name and the copy takes the next free
    /// <c>name_N.ext</c>. Null when the path policy refuses the source (named by <paramref name="rel"/>) or the
    /// destination (named by its project-relative path): <paramref name="refusal"/> and
    /// <paramref name="refusedPath"/> then say which.
    /// </summary>
    public static string CopyIntoProject(NamedRootResolver roots, string absSource, string rel, string projectDir, string subFolder,
        out PathRefusal refusal, out string refusedPath)
    {
        // A refusal of the source reports the caller's relative name rather than the absolute
        // path.
        refusedPath = rel;
        if (!roots.PathPolicy.TryResolve(null, absSource, PathAccess.Read, out string source, out refusal))
            return null;

        // Backslashes become forward slashes and outer slashes are trimmed; null, "" or "/" means
        // the project directory itself.
        string folder = (subFolder ?? "").Replace('\\', '/').Trim('/');
        if (folder.Length > 0)
        {
            refusedPath = folder;
            if (!roots.TryCreateDirectoryConfirmedUnderRoot(projectDir, Path.Combine(projectDir, folder), out refusal))
                return null;
        }

        using FileStream sourceStream = ConfirmedFileCopy.OpenSource(source);
        // The opened handle is checked again, so the file actually opened is judged, not only the
        // name resolved before.
        if (!roots.PathPolicy.TryConfirmOpened(sourceStream.SafeFileHandle, source, PathAccess.Read, out refusal))
        {
            refusedPath = rel;
            return null;
        }

        string stem = Path.GetFileNameWithoutExtension(source);
        string extension = Path.GetExtension(source);
        // Tries "part.stl", then "part_1.stl", "part_2.stl" and so on. It ends at the first free
        // name, at an identical file, or at a refusal.
        for (int n = 0; ; n++)
        {
            string name = n == 0 ? stem + extension : $"{stem}_{n}{extension}";
            string relCopy = folder.Length > 0 ? folder + "/" + name : name;
            string copy = Path.GetFullPath(Path.Combine(projectDir, relCopy));
            refusedPath = relCopy;
            if (!roots.TryHoldFileUnderRoot(projectDir, copy, PathAccess.Create, out refusal))
                return null;

            // A file already under this name is reused when its bytes match the source; nothing is
            // written then.
            if (File.Exists(copy))
            {
                bool identical;
                using (FileStream existing = ConfirmedFileCopy.OpenSource(copy))
                    identical = StreamsAreIdentical(sourceStream, existing);
                // The comparison consumed the source stream, so it is rewound before the next name
                // is tried or copied from.
                sourceStream.Position = 0;
                if (identical)
                    return relCopy;
                continue;
            }

            try
            {
                // Every handle CopyNew opens is confirmed under the project directory. A refusal
                // is thrown out of the callback and turned into a null return below.
                ConfirmedFileCopy.CopyNew(sourceStream, copy, (handle, path, access) =>
                {
                    if (!roots.TryConfirmOpenedUnderRoot(projectDir, handle, path, access, out PathRefusal confirmRefusal))
                        throw new PathRefusedException(confirmRefusal, path);
                }, () => { });
            }
            catch (PathRefusedException refused)
            {
                refusal = refused.Refusal;
                return null;
            }
            refusal = PathRefusal.None;
            return relCopy;
        }
    }

    private static bool StreamsAreIdentical(FileStream sa, FileStream sb)
    {
        // Files of different lengths differ without being read.
        if (sa.Length != sb.Length) return false;
        // ReadAtLeast keeps both streams at the same offset and reads until EOF or the
        // buffer is full.
        var ba = new byte[64 * 1024];
        var bb = new byte[64 * 1024];

        while (true)
        {
            var ra = sa.ReadAtLeast(ba, ba.Length, throwOnEndOfStream: false);
            var rb = sb.ReadAtLeast(bb, bb.Length, throwOnEndOfStream: false);
            // Unequal counts mean one stream ended before the other.
            if (ra != rb) return false;
            // Both at end with every chunk equal; two empty files count as identical.
            if (ra == 0) return true;
            if (!ba.AsSpan(0, ra).SequenceEqual(bb.AsSpan(0, rb))) return false;
        }
    }
}
