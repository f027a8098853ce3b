using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace SyleMex.AiHands;

/// <summary>
///     Giving a container a folder tree: the other half of <see cref="RemoveTree" />.
/// </summary>
public static partial class AclTools
{
    /// <summary>
    ///     Gives the user <paramref name="rights" /> (icacls's form, e.g.
    ///     <c>(OI)(CI)M</c>) on a tree. The tree is walked first: a file that
    ///     also has a name outside the tree (a hard link) would be given too,
    ///     so then nothing is given, Refused is set and the files go to
    ///     SharedOutside. Otherwise the top is given by icacls, its entry
    ///     inherited below; with <paramref name="reuseTop" /> an allow rule the
    ///     top already has for the user is taken as given and Top stays null.
    ///     Then every item that still has no allow rule for the user is given
    ///     explicitly and checked again; those still without go to Unreached,
    ///     the top first.
    /// </summary>
    public static TreeReport GrantTree(string root, string sid, string rights, bool reuseTop,
        CancellationToken cancellationToken)
    {
        Stopwatch clock = Stopwatch.StartNew();
        TreeReport report = new();

        if (!Directory.Exists(root))
        {
            report.RootMissing = true;
            report.Unreached.Add(root);
            report.Elapsed = clock.Elapsed;
            return report;
        }

        SecurityIdentifier sidObject = new(sid);
        List<FileSystemInfo> items = [];
        Walk(new DirectoryInfo(root), report, cancellationToken,
            item =>
            {
                items.Add(item);
                if (item is FileInfo file && NamedOutside(file.FullName, root))
                    report.SharedOutside.Add(file.FullName);

                return true;
            });

        if (report.SharedOutside.Count > 0)
        {
            report.Refused = true;
            report.Elapsed = clock.Elapsed;
            return report;
        }

        DirectoryInfo top = new(root);
        if (!reuseTop || Mentions(top, sidObject, true) != true)
            report.Top = Icacls(root, root, "/grant", $"*{sid}:{rights}", "/C");

        string fileRights = FileRights(rights);
        foreach (FileSystemInfo item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            item.Refresh();
            if (!item.Exists || Mentions(item, sidObject, true) == true)
                continue;

            Icacls(root, item.FullName, "/grant", $"*{sid}:{(item is DirectoryInfo ? rights : fileRights)}", "/C");
            item.Refresh();
            if (Mentions(item, sidObject, true) == true)
                report.FixedExplicitly++;
            else
                AddTopmost(report.Unreached, item.FullName);
        }

        top.Refresh();
        if (Mentions(top, sidObject, true) != true)
            report.Unreached.Insert(0, root);

        report.Elapsed = clock.Elapsed;
        return report;
    }

    /// <summary>
    ///     The rights for one file: icacls's inheritance flags mean nothing
    ///     there, so <c>(OI)(CI)M</c> becomes <c>M</c>.
    /// </summary>
    public static string FileRights(string rights)
    {
        foreach (string flag in new[] { "(OI)", "(CI)", "(IO)", "(NP)" })
            rights = rights.Replace(flag, "", StringComparison.OrdinalIgnoreCase);

        return rights;
    }

    /// <summary>
    ///     Whether a file with more than one name has one outside
    ///     <paramref name="root" />. A file whose names can't be listed counts
    ///     as named outside: it is not given blindly.
    /// </summary>
    private static bool NamedOutside(string file, string root)
    {
        if (AiHandsNative.LinkCount(file) <= 1)
            return false;

        try
        {
            return AiHandsNative.LinkNames(file).Any(name => !IsUnder(root, name));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return true;
        }
    }

    public sealed partial class TreeReport
    {
        /// <summary>
        ///     Whether nothing was given because files of the tree are also
        ///     named outside it (<see cref="SharedOutside" />).
        /// </summary>
        public bool Refused { get; set; }

        /// <summary>
        ///     Files of the tree that have another name outside it.
        /// </summary>
        public List<string> SharedOutside { get; } = [];
    }
}
