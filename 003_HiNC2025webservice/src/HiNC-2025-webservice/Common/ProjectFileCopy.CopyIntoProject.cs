using System;
using System.IO;
using Hi.Common.PathUtils;

namespace SyleMex_webservice.Common;

public static partial class ProjectFileCopy
{
    /// <summary>
    /// Copies the file at <paramref name="sourcePath"/> (named <paramref name="sourceName"/> under its root) into
    /// <paramref name="folder"/> of <paramref name="projectDirectory"/>, keeping its file name, and returns its path
    /// relative to the project with forward slashes. A file already there with the same bytes is taken as the copy;
    /// one with other bytes is kept and the copy gets a numbered name. Null with the refusal and the refused name when
    /// the source name is absolute or climbs out, the source resolves outside the roots, or the target is refused.
    /// </summary>
    public static string CopyIntoProject(NamedRootResolver roots, string sourcePath, string sourceName, string projectDirectory,
        string folder, out PathRefusal refusal, out string refusedPath)
    {
        refusedPath = sourceName;
        var name = (sourceName ?? "").Replace('\\', '/');
        if (Path.IsPathRooted(name) || Array.IndexOf(name.Split('/'), "..") >= 0)
        {
            refusal = PathRefusal.UnderRoot;
            return null;
        }
        if (!roots.PathPolicy.TryResolve(null, sourcePath, PathAccess.Read, out var source, out refusal))
            return null;

        var fileName = Path.GetFileName(source);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var at = (folder ?? "").Replace('\\', '/').Trim('/');
        for (var n = 1; ; n++)
        {
            var relative = (at.Length == 0 ? "" : at + "/") + (n == 1 ? fileName : $"{stem} ({n}){extension}");
            refusedPath = relative;
            if (!roots.TryHoldUnderRoot(projectDirectory, relative, PathAccess.Write, out refusal))
                return null;
            var target = Path.GetFullPath(Path.Combine(projectDirectory, relative));
            if (File.Exists(target))
            {
                using var a = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var b = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (!StreamsAreIdentical(a, b))
                    continue;
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
            }
            refusal = PathRefusal.None;
            refusedPath = null;
            return relative;
        }
    }
}
