using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using System;
using System.IO;

namespace SyleMex_webservice.Common;

/// <summary>
/// Writes a reference to one project file into the project's content XML, so the reference
/// is a path relative to the project directory and the refusal of a reference that climbs
/// out is one agreement.
/// </summary>
public static class ProjectFileRef
{
    /// <summary>
    /// Stores a reference to the file at <paramref name="absolute"/>: its form inside the
    /// project directory, and otherwise its form in the program's resource directory,
    /// otherwise its bare file name, copied into the project directory along with
    /// everything the content XML names. Returns the relative form stored.
    /// </summary>
    public static string StoreForProject(IMakeXmlSource content, string absolute, string projectDir, NamedRootResolver roots)
    {
        if (string.IsNullOrWhiteSpace(absolute))
            return string.Empty;
        absolute = Path.GetFullPath(absolute);
        // A file already inside the project is stored by its relative path; nothing is copied and
        // the content XML is not touched.
        if (!string.IsNullOrEmpty(projectDir) && IsDescendant(projectDir, absolute))
            return Path.GetRelativePath(projectDir, absolute).Replace('\\', '/');

        // Without a project directory or content, the absolute path is kept, with forward slashes.
        if (string.IsNullOrEmpty(projectDir) || content is null)
            return absolute.Replace('\\', '/');
        // Under the resource directory the subfolders are kept, e.g. "tools/a.stl". Anywhere else
        // only the bare name is kept, so two files of the same name from different folders get the
        // same reference.
        var rel = roots is not null && roots.TryResolveRoot("ResourceDir", out var resourceDir, out _) && IsDescendant(resourceDir, absolute)
            ? Path.GetRelativePath(resourceDir, absolute).Replace('\\', '/')
            : Path.GetFileName(absolute);
        // The relative form must resolve under the project directory before it is stored;
        // otherwise the call throws.
        if (!PathPolicy.Current.TryResolveUnder(projectDir, rel, PathAccess.MayCreate, out _, out var reason))
            throw new PathRefusedException(reason, PathUtil.Combine(projectDir, rel));
        // fileExists is false on purpose: the reference is stored before the file is
        // copied in, and the reference must not be dropped for that.
        XmlUtil.MakeXmlSourceToFileRef(content, projectDir, rel, fileExists: false);
        return rel;
    }

    private static bool IsDescendant(string root, string candidate)
    {
        // The separator is appended so "C:\Proj2" is not counted as under "C:\Proj". Case is
        // ignored on every platform.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
