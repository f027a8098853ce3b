using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace SyleMex.AiHands;

/// <summary>
///     Helpers for running icacls and removing a user's rules from a folder
///     tree.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class AclTools
{
    private static Encoding? oem;

    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    /// <summary>
    ///     Runs icacls with the given arguments and returns its exit code and
    ///     its combined output.
    /// </summary>
    public static Func<IReadOnlyList<string>, (int Exit, string Output)> RunIcaclsProcess { get; } = RunIcaclsExe;

    /// <summary>
    ///     Runs icacls and reads its output: the paths under treeRoot it
    ///     reported failures for go to FailedPaths, and its own failed count
    ///     to FailedCount, nothing when it printed none.
    /// </summary>
    public static IcaclsResult Icacls(string treeRoot, params string[] args)
    {
        (int exit, string output) = RunIcaclsProcess(args);
        (IReadOnlyList<string> failed, int? count) = ParseIcacls(output, treeRoot);
        return new IcaclsResult(exit, output, failed, count);
    }

    private static (int Exit, string Output) RunIcaclsExe(IReadOnlyList<string> args)
    {
        // The full path in the system folder is used, not whichever icacls.exe comes first on
        // PATH.
        ProcessStartInfo info = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "icacls.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = OemEncoding(),
            StandardErrorEncoding = OemEncoding()
        };

        // ArgumentList passes each entry as one argument, so a path with spaces needs no quoting.
        foreach (string arg in args)
            info.ArgumentList.Add(arg);

        using Process process = Process.Start(info)!;
        // Stderr is drained on its own task while stdout is read here; reading both pipes one
        // after the other could block for good once the unread pipe's buffer fills.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Stdout comes first and stderr after it, so the parser sees icacls's lines in that order.
        return (process.ExitCode, (output + errors.Result).Trim());
    }

    /// <summary>
    ///     The machine's OEM code page — the one the console writes in. If it
    ///     can't be loaded, UTF-8 is used instead.
    /// </summary>
    private static Encoding OemEncoding()
    {
        // Cached after the first call, so the lookup and the fallback happen once.
        if (oem is not null)
            return oem;

        // Without this provider, .NET offers none of the OEM code pages, and GetEncoding throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            oem = Encoding.GetEncoding((int)GetOEMCP());
        }
        catch (Exception)
        {
            oem = Encoding.UTF8;
        }

        return oem;
    }

    /// <summary>
    ///     icacls's output in our words: lines naming a path under
    ///     <paramref name="treeRoot" /> followed by a colon are its failures,
    ///     and its own count is the second number of its summary line, nothing
    ///     when it printed none.
    /// </summary>
    public static (IReadOnlyList<string> FailedPaths, int? FailedCount) ParseIcacls(string output, string treeRoot)
    {
        List<string> failedPaths = [];
        int? failedCount = null;
        // With no treeRoot, no line is taken as a failed path; only the count is read.
        string treeFull = Path.TrimEndingDirectorySeparator(treeRoot ?? "");
        // Lines are split on '\n' alone; the Trim below removes the '\r' of "\r\n" endings.
        foreach (string line in (output ?? "").Split('\n'))
        {
            string message = line.Trim();
            if (message.Length == 0)
                continue;

            // The search starts at index 2 to skip a drive letter's colon: in "C:\x: Access is
            // denied." it finds index 4, so the path is "C:\x".
            int colon = message.Length > 3 ? message.IndexOf(": ", 2, StringComparison.Ordinal) : -1;
            if (colon > 0 && treeFull.Length > 0)
            {
                string path = message[..colon];
                // A line beginning "processed file:" never counts as a failure.
                if (IsUnder(treeFull, path) && !message.StartsWith("processed file:", StringComparison.OrdinalIgnoreCase))
                {
                    failedPaths.Add(path);
                    continue;
                }
            }

            // A summary such as "Successfully processed 12 files; Failed processing 3 files" has
            // exactly two numbers, and the second, 3, is the failed count. Every later line with
            // two numbers replaces it, so the last one wins.
            MatchCollection numbers = Regex.Matches(message, @"\d+");
            if (numbers.Count == 2)
                failedCount = int.Parse(numbers[1].Value);
        }

        return (failedPaths, failedCount);
    }

    /// <summary>
    ///     Whether <paramref name="path" /> is <paramref name="root" /> or one of
    ///     its files and folders — never a sibling that shares the start.
    /// </summary>
    public static bool IsUnder(string root, string path)
    {
        root = Path.TrimEndingDirectorySeparator(root);
        path = Path.TrimEndingDirectorySeparator(path);
        // With root "C:\a", "C:\ab" isn't under it and "C:\a\b" is. The EndsWith test covers a
        // drive root such as "C:\", which keeps its trailing separator.
        return path.Equals(root, StringComparison.OrdinalIgnoreCase)
               || (path.Length > root.Length && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                                             && (path[root.Length] == '\\' || root.EndsWith('\\')));
    }

    /// <summary>
    ///     Whether the named user has a rule on one item.
    ///     <paramref name="allowOnly" /> asks about allow rules alone;
    ///     without it a rule of either kind counts. Unreadable, it is nothing —
    ///     the caller decides rather than presuming.
    /// </summary>
    public static bool? Mentions(FileSystemInfo item, SecurityIdentifier sid, bool allowOnly)
    {
        try
        {
            CommonObjectSecurity acl = item is DirectoryInfo dir
                ? dir.GetAccessControl(AccessControlSections.Access)
                : ((FileInfo)item).GetAccessControl(AccessControlSections.Access);
            // Inherited rules are included, so an item that only inherits the user's rule still
            // counts. Rules come back as SIDs, which the Equals below compares.
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (!sid.Equals(rule.IdentityReference))
                    continue;

                if (!allowOnly || rule.AccessControlType == AccessControlType.Allow)
                    return true;
            }

            return false;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Removes the named user's rules from a tree. The top is removed
    ///     first; then every item still naming the user is removed itself and
    ///     checked again. Items that still name the user, folders that can't
    ///     be listed unless known to be clean, and a top that still names the
    ///     user go to Unreached.
    /// </summary>
    public static TreeReport RemoveTree(string root, string sid, CancellationToken cancellationToken)
    {
        Stopwatch clock = Stopwatch.StartNew();
        TreeReport report = new();

        if (!Directory.Exists(root))
        {
            report.RootMissing = true;
            report.Elapsed = clock.Elapsed;
            return report;
        }

        SecurityIdentifier sidObject = new(sid);
        // The top is done first so rules the children only inherit from it can go with it; the
        // walk is then left with items that still name the user.
        report.Top = Icacls(root, root, "/remove", "*" + sid, "/C");

        Walk(new DirectoryInfo(root), report, cancellationToken,
            item =>
            {
                // An item whose ACL can't be read (null) is skipped here and isn't added to
                // Unreached.
                if (Mentions(item, sidObject, false) != true)
                    return true;

                Icacls(root, item.FullName, "/remove", "*" + sid, "/C");
                // Drops what this FileSystemInfo has cached before the second check.
                item.Refresh();
                if (Mentions(item, sidObject, false) == true)
                    report.Unreached.Add(item.FullName);
                else
                    report.FixedExplicitly++;

                // Always true, so every folder is walked whether or not it needed fixing.
                return true;
            },
            // A folder that can't be listed is reported unless its own ACL
            // shows the user absent.
            folder =>
            {
                // An unreadable ACL (null) is reported as well as one naming the user.
                if (Mentions(folder, sidObject, false) != false)
                    report.Unreached.Add(folder.FullName);
            });

        DirectoryInfo rootInfo = new(root);
        rootInfo.Refresh();
        // The top is checked last, once the walk is done, and goes to the front of Unreached.
        if (Mentions(rootInfo, sidObject, false) == true)
            report.Unreached.Insert(0, root);

        report.Elapsed = clock.Elapsed;
        return report;
    }

    /// <summary>
    ///     Walks a tree one folder's entries at a time, without following
    ///     reparse points. Counts Folders (the top included), Files and Links.
    ///     visit is offered every file and folder that isn't a reparse point,
    ///     and a folder is walked further when it answers true; one that can't
    ///     be listed goes to unlistable when there is one, else to Unreached.
    /// </summary>
    private static void Walk(DirectoryInfo top, TreeReport report, CancellationToken cancellationToken,
        Func<FileSystemInfo, bool> visit, Action<DirectoryInfo>? unlistable = null)
    {
        // AttributesToSkip = 0 includes hidden and system items, which the default skips.
        // IgnoreInaccessible = false lets listing errors reach the catch below.
        EnumerationOptions options = new()
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = 0,
            ReturnSpecialDirectories = false
        };

        // An explicit stack, not recursion, so depth isn't limited by the call stack.
        Stack<DirectoryInfo> folders = [];
        folders.Push(top);

        while (folders.Count > 0)
        {
            // Checked once per folder; a cancellation throws and leaves the report partly filled.
            cancellationToken.ThrowIfCancellationRequested();
            DirectoryInfo folder = folders.Pop();
            // Counted when popped, even if it then vanishes or can't be listed.
            report.Folders++;

            // Materialized inside the try, as the listing opens the folder
            // lazily: a folder that disappeared since it was pushed is skipped.
            List<FileSystemInfo> entries;
            try
            {
                entries = folder.EnumerateFileSystemInfos("*", options).ToList();
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                if (unlistable is not null)
                    unlistable(folder);
                else
                    AddTopmost(report.Unreached, folder.FullName);

                continue;
            }

            foreach (FileSystemInfo item in entries)
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Reparse points are only counted, never visited or entered, so a junction
                    // can't lead the walk outside the tree.
                    report.Links++;
                }
                else if (item is DirectoryInfo directory)
                {
                    if (visit(directory))
                        folders.Push(directory);
                }
                else
                {
                    report.Files++;
                    visit(item);
                }
        }
    }

    /// <summary>
    ///     Adds a path unless a listed path already covers it, dropping the
    ///     entries it covers.
    /// </summary>
    private static void AddTopmost(List<string> list, string path)
    {
        // With "C:\a" listed, "C:\a\b" is dropped. Adding "C:\a" to a list holding "C:\a\b"
        // replaces it.
        if (list.Any(p => IsUnder(p, path)))
            return;

        list.RemoveAll(p => IsUnder(path, p));
        list.Add(path);
    }

    /// <summary>
    ///     One icacls run, in our terms: Failed counts a nonzero exit, any
    ///     failed path, or a positive failed count from icacls's own summary.
    /// </summary>
    public sealed record IcaclsResult(int ExitCode, string Output,
        IReadOnlyList<string> FailedPaths, int? FailedCount)
    {
        /// <summary>
        /// A missing count (null) doesn't make the run fail.
        /// </summary>
        public bool Failed => ExitCode != 0 || FailedPaths.Count > 0 || FailedCount is > 0;
    }

    public sealed partial class TreeReport
    {
        private readonly List<string> unreached = [];
        private TimeSpan elapsed;
        private IcaclsResult? top;
        public bool RootMissing { get; set; }
        public IcaclsResult? Top { get => top; set => top = value; }
        public int FixedExplicitly { get; set; }
        public int Folders { get; set; }
        public int Files { get; set; }
        public int Links { get; set; }

        /// <summary>
        ///     What couldn't be cleared or checked.
        /// </summary>
        public List<string> Unreached => unreached;

        public TimeSpan Elapsed { get => elapsed; set => elapsed = value; }
    }
}
