/*
 * Computes the status shown beside a mission path field, and the refusal of a value that would
 * make its command fail. Status functions return null when there is nothing to show, or a Muted,
 * Warn, Bad or Ok status with a code and optional arguments. Without a base directory, as for a
 * saved catalogue, the checks on disk mostly return null. File checks resolve the path through
 * PathPolicy.Current in RefusedOrLooked and then test whether the file exists. Output templates
 * holding run-time tokens are skipped. Fields without a rule of their own fall back to
 * DefaultStatus, chosen by the attribute's path kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Common.PathUtils;
using Hi.MachiningProcs;
using Hi.SessionCommands;

namespace SyleMex_webservice.Missions;

/// <summary>
/// Per-field path rules of the mission commands, keyed by command type and property name:
/// the start folder, the suggestion source, when the field is inactive, the status shown
/// beside the value and the refusal of a value that would make the command fail.
/// </summary>
public static partial class MissionPathFieldRules
{
    /// <summary>Name of the NC-result folder suggestion source.</summary>
    public const string ChoicesNcResults = "ncResults";

    /// <summary>
    /// Start folders for the output and cache entries in the rule table.
    /// </summary>
    private const string OutputFolder = "Output";
    private const string CacheFolder = "Cache";

    /// <summary>
    /// Returns null when no rule is registered for the exact type and property pair.
    /// </summary>
    public static Rule Of(Type type, string propertyName) =>
        Rules.TryGetValue((type, propertyName), out var rule) ? rule : null;

    // ------------------------------------------------------------------ 概要表示機能1 : 加工結果フォルダー --------

    private static MissionPathFieldStatus ReviewStatus(ISessionCommand command, string value,
                                                       MissionFieldContext context)
    {
        // An empty value is not an error: the run picks the latest result.
        if (string.IsNullOrWhiteSpace(value))
            return MissionPathFieldStatus.Muted("latestAtRun");
        if (context?.Project?.MachiningProject == null)
            return null;      // saved catalogue: no run folder to visit yet

        NcResultFolderState folder;
        // A malformed template raises ArgumentException, and policy refusals raise
        // PathRefusedException. Both become Bad statuses here instead of propagating.
        try { folder = context.Project.ReadNcResult(value); }
        catch (ArgumentException) { return MissionPathFieldStatus.Bad("unreadable"); }     // malformed template
        catch (PathRefusedException ex)
        {
            // Root-related refusals get their own code. Any other refusal reads as unreadable.
            return ex.Refusal is PathRefusal.OutsideRoots or PathRefusal.ReadOnlyRoot or PathRefusal.RootsEmpty
                ? MissionPathFieldStatus.Bad("outsideRoots")
                : MissionPathFieldStatus.Bad("unreadable");
        }

        // These are checked before existence, so a folder that a recording is writing, or that an
        // earlier Record will write, warns even if it does not exist yet.
        if (folder.IsRecording) return MissionPathFieldStatus.Warn("recording");
        if (RecordAheadWritesInto(folder.Directory, context))
            return MissionPathFieldStatus.Warn("recordAboveWritesHere", new Dictionary<string, object> { ["folder"] = value });
        if (!folder.Exists) return MissionPathFieldStatus.Warn("folderMissing");

        var entry = folder.Entry;
        if (entry == null) return MissionPathFieldStatus.Warn("notResultFolder");
        // When the entry did not open, a newer schema takes precedence over "not a result file",
        // and everything else is unreadable.
        if (!entry.Opened)
            return MissionPathFieldStatus.Bad(entry.IsNewerSchema ? "newerSchema"
                                            : entry.IsNotResultFile ? "notResultFile" : "unreadable");

        // Shared by the three remaining outcomes. A missing NC name becomes an empty string.
        var args = new Dictionary<string, object>
        {
            ["ncName"] = entry.NcName ?? "",
            ["folderName"] = System.IO.Path.GetFileName(entry.Directory),
            ["createdUtc"] = entry.CreatedUtc,
            ["stepCount"] = entry.StepCount,
            ["underReview"] = folder.IsUnderReview
        };
        if (!entry.IsFinalized) return MissionPathFieldStatus.Warn("notFinalized", args);
        // Only an explicit false warns, so any other value falls through to Ok.
        if (entry.PlayCompleted == false) return MissionPathFieldStatus.Warn("playNotCompleted", args);
        return MissionPathFieldStatus.Ok("result", args);
    }

    /// <summary>True when a Record ahead of this command, whose folder name is known ahead,
    /// writes into the given folder.</summary>
    private static bool RecordAheadWritesInto(string directory, MissionFieldContext context)
    {
        // With no commands ahead or no base directory, nothing can be matched.
        if (context?.CommandsAhead == null || string.IsNullOrEmpty(context.BaseDirectory)) return false;

        foreach (var record in context.CommandsAhead.OfType<RecordNcResultCommand>())
        {
            if (record.Action != RecordNcResultActionEnum.BeginRecording) continue;      // EndRecording writes nothing
            // The same default template that RecordStatus assumes for an empty value.
            var template = string.IsNullOrWhiteSpace(record.RelDirectoryTemplate)
                ? "Output/results/[NcName]-[timestamp]"
                : record.RelDirectoryTemplate.Trim();
            // Either token makes the folder name known only at run time, so such a Record cannot
            // be matched ahead.
            if (template.Contains("[NcName]", StringComparison.Ordinal)
                || template.Contains("[timestamp]", StringComparison.Ordinal))
                continue;                                                   // name not knowable ahead

            var recordFolder = FolderKey(template, context.BaseDirectory);
            if (recordFolder != null && NcResultFolders.IsSameFolder(recordFolder, directory)) return true;
        }
        return false;
    }

    /// <summary>The full path of a (possibly relative) folder template. Null when the path
    /// cannot be composed.</summary>
    private static string FolderKey(string path, string baseDirectory)
    {
        try
        {
            // Backslashes become forward slashes so Windows-style relative templates combine with
            // the base directory on any platform.
            var p = path.Replace('\\', '/');
            // A rooted path ignores the base directory. GetFullPath also normalises ".." segments,
            // so equivalent spellings compare equal.
            return System.IO.Path.GetFullPath(
                System.IO.Path.IsPathRooted(p) ? p : System.IO.Path.Combine(baseDirectory, p));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // Unusable paths yield null, and the callers treat null as "no match" or "nothing to
            // show".
            return null;
        }
    }

    private static MissionPathFieldStatus RecordStatus(ISessionCommand command, string value,
                                                       MissionFieldContext context)
    {
        if (string.IsNullOrEmpty(context?.BaseDirectory)) return null;     // saved catalogue
        var template = string.IsNullOrWhiteSpace(value)
            ? "Output/results/[NcName]-[timestamp]"            // the node's own default
            : value.Trim();
        string parent;
        // ParentOfNcResultTemplate is called here only for its parent folder. A template it
        // rejects is left to RecordTemplateRefusal to report.
        try { parent = LocalProjectService.ParentOfNcResultTemplate(template); }
        catch (ArgumentException) { return null; }             // token above the last folder: the refusal rule names it

        // An empty parent means the base directory itself.
        var directory = parent.Length == 0 ? "." : parent;
        var results = FolderKey("Output/results", context.BaseDirectory);
        var folder = FolderKey(directory, context.BaseDirectory);
        // No warning when either path cannot be composed, or when the parent resolves to the same
        // folder as Output/results. Any other folder warns and names the parent as written.
        if (folder == null || results == null || NcResultFolders.IsSameFolder(folder, results)) return null;

        return MissionPathFieldStatus.Warn("recordOutsideResults", new Dictionary<string, object> { ["folder"] = directory });
    }

    // ------------------------------------------------------------------ 概要表示機能2/3 : ファイル --------------

    private static Func<ISessionCommand, string, MissionFieldContext, MissionPathFieldStatus> RequiredFile(string emptyCode) =>
        (_, value, context) => string.IsNullOrWhiteSpace(value)
            ? MissionPathFieldStatus.Warn(emptyCode)
            : FileStatus(value, context, output: false);

    private static Func<ISessionCommand, string, MissionFieldContext, MissionPathFieldStatus> EmptyFailsAtRunElseOutput(
        IReadOnlyList<string> tokens) =>
        (_, value, context) => string.IsNullOrWhiteSpace(value)
            ? MissionPathFieldStatus.Warn("emptyFailsAtRun")
            : OutputFileStatus(value, context, tokens);

    // ------------------------------------------------------------------ 概要表示機能5 : 内部メッシュGeom ---------

    private static MissionPathFieldStatus MeshedGeomRecordStatus(ISessionCommand command, string value,
                                                                 MissionFieldContext context)
    {
        // The cast holds because this function is registered only under the
        // RecordMeshedGeomCommand key.
        var action = ((RecordMeshedGeomCommand)command).MainActionEnum;
        if (action == RecordMeshedGeomActionEnum.Nothing) return null;          // Use Default (No Action) names no file
        // Load reads the file, and the other actions write it, so the policy check and the
        // empty-value code differ.
        var loading = action == RecordMeshedGeomActionEnum.Load;

        if (string.IsNullOrWhiteSpace(value))
            return MissionPathFieldStatus.Warn(loading ? "notSetNothingRead" : "emptyFailsAtRun");

        var refused = RefusedOrLooked(value, context, loading ? PathAccess.Read : PathAccess.Output, out var there);
        if (refused != null) return refused;
        // RefusedOrLooked also returns null without a base directory, and then "there" means
        // nothing, so stop here.
        if (string.IsNullOrEmpty(context?.BaseDirectory)) return null;

        // Example: WriteOut with an existing file shows "existsOverwrite", and Load with a missing
        // one warns "fileMissing". Any other action notes "writtenAtPlay" only when the file is
        // absent.
        return action switch
        {
            RecordMeshedGeomActionEnum.Load           => there ? null : MissionPathFieldStatus.Warn("fileMissing"),
            RecordMeshedGeomActionEnum.WriteOut       => MissionPathFieldStatus.Muted(there ? "existsOverwrite" : "writtenAtPlay"),
            _                                         => there ? null : MissionPathFieldStatus.Muted("writtenAtPlay")
        };
    }

    /// <summary>The generic rules (概要表示機能6), used when a value carries no rule of its own.</summary>
    public static MissionPathFieldStatus DefaultStatus(CommandFieldAttribute attribute, string value,
                                                       MissionFieldContext context) =>
        attribute?.Path switch
        {
            CommandPathKind.Read  => FileStatus(value, context, output: false),
            CommandPathKind.Write => OutputFileStatus(value, context, MissionCommandFields.TemplateTokens(attribute.Tokens)),
            _                     => null          // other kinds: nothing to check
        };

    // ------------------------------------------------------------------ shared --------------------------------

    /// <summary>概要表示機能6 : the existence warning of an output template/file whose name
    /// may wait for the run.</summary>
    private static MissionPathFieldStatus OutputFileStatus(string value, MissionFieldContext context,
                                                           IReadOnlyList<string> tokens)
    {
        // A value holding any run-time token is not checked ahead.
        if (MissionCommandFields.HoldsToken(value, tokens)) return null;                   // name parts waiting for the run: not checkable ahead
        return FileStatus(value, context, output: true);
    }

    private static MissionPathFieldStatus FileStatus(string value, MissionFieldContext context, bool output)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(context?.BaseDirectory)) return null;
        var refused = RefusedOrLooked(value, context, output ? PathAccess.Output : PathAccess.Read, out var there);
        if (refused != null) return refused;
        // An existing output file will be overwritten, which is a muted note, while a missing
        // input file is a warning.
        return output
            ? (there ? MissionPathFieldStatus.Muted("existsOverwrite") : null)
            : (there ? null : MissionPathFieldStatus.Warn("fileMissing"));
    }

    /// <summary>概要表示機能7: the PathPolicy refusal of reading or writing this path, without
    /// raising. Sets whether the target currently exists (only meaningful when null comes back).</summary>
    private static MissionPathFieldStatus RefusedOrLooked(string value, MissionFieldContext context, PathAccess access, out bool there)
    {
        // Set first so "there" is false on the early returns.
        there = false;
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(context?.BaseDirectory)) return null;

        // The value is trimmed before resolving, so surrounding spaces do not change the answer.
        if (!PathPolicy.Current.TryResolve(context.BaseDirectory, value.Trim(), access, out var full, out var refusal))
        {
            return refusal switch
            {
                PathRefusal.OutsideRoots or PathRefusal.RootsEmpty => MissionPathFieldStatus.Bad("fileOutsideRoots"),
                PathRefusal.ReadOnlyRoot => MissionPathFieldStatus.Bad("readOnlyRoot"),
                _ => MissionPathFieldStatus.Bad("pathUnusable")
            };
        }
        // File.Exists is false for a directory, so a folder with that name counts as absent.
        there = System.IO.File.Exists(full);
        return null;
    }

    /// <summary>
    /// The default value is captured when the rule table is built, not at each call.
    /// </summary>
    private static Func<string, MissionFieldRefusal> EmptyValueRefusal(string defaultValue) =>
        value =>
        {
            // Only empty or whitespace values are refused.
            if (!string.IsNullOrWhiteSpace(value)) return null;
            var message = new { code = "MissionPathFieldEmptyRefused", args = new { defaultValue } };
            return new MissionFieldRefusal(
                "This field cannot be left empty: the command would fail. Choose Use Default (" + defaultValue + ") or give a path.",
                message.code, message.args);
        };

    /// <summary>
    /// An empty value is accepted, because the command then uses its own default template.
    /// </summary>
    private static MissionFieldRefusal RecordTemplateRefusal(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var template = value.Trim();
        try
        {
            // The result is discarded: the call is made only for the ArgumentException it throws
            // on a template it cannot split.
            LocalProjectService.ParentOfNcResultTemplate(template);
            return null;
        }
        catch (ArgumentException ex)
        {
            var message = new { code = "MissionRecordTemplateTokenAboveLast", args = new { template } };
            // The exception message becomes the refusal text, and the trimmed template goes in the
            // arguments.
            return new MissionFieldRefusal(ex.Message, message.code, message.args);
        }
    }
}
