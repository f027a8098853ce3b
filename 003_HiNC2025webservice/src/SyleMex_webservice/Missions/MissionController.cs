/*
 * Serves the HTTP endpoints that read and edit the active machining project's mission, which is a
 * tree of session commands rooted at the project's player command, where each ListCommand holds a
 * list of EnablingWrapper entries. Commands that touch the mission are found by dot-separated
 * zero-based index paths such as "1.0", resolved again on each request from
 * ProjectService.MachiningProject and edited in place. Generic field reads and writes go through
 * MissionCommandFields with a context made of the base directory and the enabled commands that run
 * ahead of the target, while many typed endpoints set single properties directly. Picked and typed
 * paths are checked against named roots from NamedRootResolver, and refusal messages are scrubbed
 * of absolute paths before they go out.
 */
using Hi.Common;
using Hi.MachiningProcs;
using Hi.Numerical.MachiningMotionResolutionUtils;
using Hi.SessionCommands;
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.Linq;

namespace SyleMex_webservice.Missions
{
    /// <summary>
    /// Most actions answer 200 OK with a success flag and a message even when they refuse, so a
    /// client must read success rather than the status code; the script hash conflict (409) and
    /// some path and number refusals (400) are the exceptions.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Common.HeldToProjectGeneration]
    public class MissionController : ControllerBase
    {
        /// <summary>
        /// All five services arrive through dependency injection and are only stored here; nothing
        /// is resolved until an action runs.
        /// </summary>
        public MissionController(
            ILogger<MissionController> logger,
            IProjectService projectService,
            ScriptCompileCheckService scriptCompileCheck,
            Environments.PresentCatalogService presentCatalog,
            Common.NamedRootResolver roots)
        {
            Logger = logger;
            ProjectService = projectService;
            ScriptCompileCheck = scriptCompileCheck;
            PresentCatalog = presentCatalog;
            Roots = roots;
        }

        /// <summary>
        /// Used only to log exceptions caught while deleting a recorded file or reading an NC file.
        /// </summary>
        ILogger<MissionController> Logger { get; }
        /// <summary>
        /// Source of the active machining project; every path lookup reads MachiningProject from it
        /// again, so an action works on whatever project is loaded when it runs.
        /// </summary>
        IProjectService ProjectService { get; }
        /// <summary>
        /// Compile-checks script text for the two compile-check endpoints without executing it.
        /// </summary>
        private ScriptCompileCheckService ScriptCompileCheck { get; }
        /// <summary>
        /// Picks the request's language, which in turn fixes the culture of every localized label
        /// in the answers.
        /// </summary>
        private Environments.PresentCatalogService PresentCatalog { get; }
        /// <summary>
        /// Resolves named roots such as ProjectDirectory and ResourceDir, checks paths against
        /// them, and scrubs absolute paths out of refusal messages before they reach the client.
        /// </summary>
        private Common.NamedRootResolver Roots { get; }

        /// <summary>
        /// Backing field for the lazily resolved request culture; null until first read.
        /// </summary>
        CultureInfo? _requestUiCulture;
        /// <summary>
        /// Resolved once on first use from the request's language and then reused for the rest of
        /// this controller instance, which ASP.NET Core creates per request by default, so each
        /// request gets its own culture.
        /// </summary>
        private CultureInfo RequestUiCulture => _requestUiCulture ?? (_requestUiCulture = CultureInfo.GetCultureInfo(PresentCatalog.ResolveLanguage(Request)));

        /// <summary>
        /// Cached text source for the request culture, built on first use.
        /// </summary>
        private ICommandTextSource? _requestCommandText;
        /// <summary>
        /// Built from the resources tied to ITitleCommand in the request culture; every label,
        /// alias, field description and command title this controller returns is read through it,
        /// so all of them share one language.
        /// </summary>
        private ICommandTextSource RequestCommandText => _requestCommandText ??
            (_requestCommandText = ResourceUtil.GenTextSource(RequestUiCulture, typeof(ITitleCommand)));

        /// <summary>
        /// Gets the player command of the active project
        /// </summary>
        [HttpGet("player-command")]
        public IActionResult GetPlayerCommand()
        {
            // With no project loaded the answer is the shared no-project error rather than an
            // empty command.
            var project = ProjectService.MachiningProject;
            if (project == null)
                return Ok(Common.ApiError.NoProjectLoaded());

            // A loaded project may still have no player command; the answer then has type "none"
            // and command null instead of an error.
            var playerCommand = project.PlayerCommand;
            return Ok(new
            {
                success = true,
                type = GetCommandType(playerCommand),
                command = playerCommand is null ? null : SerializeCommand(playerCommand),
            });
        }

        /// <summary>
        /// Every command the create palette can offer, by category, in catalog order — read from
        /// MissionCommandCatalog Entries, with labels and aliases localized for the request.
        /// </summary>
        [HttpGet("command-catalog")]
        public IActionResult GetCommandCatalog()
            => Ok(new
            {
                success = true,
                categories = MissionCommandCatalog.Entries
                    .Select(e => e.Category).Distinct()
                    .Select(category => new Dictionary<string, object?>
                        {
                            ["key"] = category.ToString().ToLowerInvariant(),
                            ["label"] = RequestCommandText[category.ToString()],
                        })
                    .ToList(),
                entries = MissionCommandCatalog.Entries
                    .Select(e => new Dictionary<string, object?>
                        {
                            ["kind"] = e.Kind,
                            ["category"] = e.Category.ToString().ToLowerInvariant(),
                            ["label"] = RequestCommandText[e.DisplayName],
                            // each alias in its own and in its localized form
                            ["aliases"] = e.Aliases.SelectMany(a => new[] { a, RequestCommandText[a] })
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        })
                    .ToList(),
            });

        /// <summary>
        /// Gets the field descriptions of the command at a given path
        /// </summary>
        [HttpGet("commands/{path}/fields")]
        public IActionResult GetCommandFields(string path)
        {
            // An empty path or "root" addresses the player command itself; any other path is a
            // chain of dot-separated indices into nested lists.
            var command = GetCommandByPath(path);
            if (command == null)
                return Ok(new { success = false, message = "Command not found at path" });

            // Descriptions are built against the same field context a write would use, so anything
            // that depends on the commands ahead matches what TrySet will accept.
            var fields = MissionCommandFields.Describe(command, RequestCommandText, FieldContextOf(command)).ToList();
            return Ok(new { success = true, fields });
        }

        /// <summary>
        /// Writes one field of the command at a given path.
        /// When the write is refused, the answer carries the refusal and the field as it stands.
        /// </summary>
        [HttpPut("commands/{path}/fields/{key}")]
        public IActionResult UpdateCommandField(string path, string key, [FromBody] System.Text.Json.JsonElement value)
        {
            var command = GetCommandByPath(path);
            if (command == null)
                return Ok(new { success = false, message = "Command not found at path" });

            // One context serves both the write and the description that follows it, so both see
            // the same base directory and the same commands ahead.
            var context = FieldContextOf(command);
            // On refusal nothing is changed and the answer carries the field as it stands, letting
            // the client roll its editor back; the with-expression replaces only the message,
            // scrubbed of absolute paths, and keeps the refusal's code and args.
            if (!MissionCommandFields.TrySet(command, key, value, context, out var refusal))
                return Ok(RefusalBody(refusal with { Message = Roots.ScrubAbsolutePaths(refusal.Message) },
                    MissionCommandFields.DescribeOne(command, key, RequestCommandText, context)));
            // A successful write to a machining resolution command is reported to the local
            // project service, when there is one, as the resolution the user chose.
            if (command is MachiningResolutionCommand resolutionCommand)
                ProjectService.GetLocalProjectService()?.MarkMachiningResolutionChosen(resolutionCommand);
            // The field is described again after the write, so the client sees the value as stored
            // rather than as sent.
            return Ok(new { success = true, field = MissionCommandFields.DescribeOne(command, key, RequestCommandText, context) });
        }

        /// <summary>
        /// Coded refusals add code and args beside the message so a client can build its own text
        /// from them; uncoded ones carry only the message. Both keep success false and the field
        /// description.
        /// </summary>
        private static object RefusalBody(MissionFieldRefusal refusal, object field) =>
            refusal.Code is null
                ? new { success = false, message = refusal.Message, field }
                : new { success = false, message = refusal.Message, code = refusal.Code, args = refusal.Args, field };

        /// <summary>
        /// Commits a path field's value picked under a named root:
        /// any path field under ProjectDirectory,
        /// a field with a resource folder under ResourceDir, whose file is copied into the project
        /// </summary>
        [HttpPut("commands/{path}/fields/{key}/pick")]
        public IActionResult PickCommandField(string path, string key, [FromBody] CommandFieldPick pick, [FromQuery] string? ifProjectDirectory = null)
        {
            var command = GetCommandByPath(path);
            if (command is null)
                return Ok(new { success = false, message = "Command not found at path" });
            // This context describes the field in every answer below, even after the write's base
            // directory is switched to the chosen root or the project directory.
            var context = FieldContextOf(command);

            // The plain refusals below go through this, so each message is scrubbed of absolute
            // paths and the field's current description travels with it.
            object Refused(string message) => new
            {
                success = false,
                message = Roots.ScrubAbsolutePaths(message),
                field = MissionCommandFields.DescribeOne(command, key, RequestCommandText, context),
            };
            // A coded path refusal carries the field description beside the refusal body.
            IActionResult CodedRefusal(Hi.Common.PathUtils.PathRefusal pathRefusal, string named)
            {
                // The resolver builds the refusal body for the path code and the entry name;
                // turning it into a JSON object lets the field description be added as one more
                // property.
                var body = System.Text.Json.JsonSerializer
                    .SerializeToNode(Roots.PathRefusalBody(pathRefusal, named, new { success = false, message = "Path escapes the chosen root" }))!
                    .AsObject();
                body["field"] = System.Text.Json.JsonSerializer.SerializeToNode(
                    MissionCommandFields.DescribeOne(command, key, RequestCommandText, context));
                return Ok(body);
            }
            // Null when key names no path field of this command; such keys are refused before any
            // root is looked at.
            var pathField = MissionCommandFields.PathFieldOf(command, key);
            if (pathField is null)
                return Ok(Refused($"'{key}' is no path field of {command.GetType().Name}"));
            // ResourceDir is accepted only for a field that declares a resource folder; every
            // other pick must name ProjectDirectory.
            var resourceOnly = pick?.RootName == "ResourceDir" && pathField.ResourceFolder is not null;
            // Because && binds tighter than ||, this refuses a missing body, or a root that is
            // neither ProjectDirectory nor an accepted resource pick; with no body the message
            // says "no root".
            if (pick is null || pick.RootName != "ProjectDirectory" && !resourceOnly)
                return Ok(Refused($"A command's path is picked under ProjectDirectory, not {pick?.RootName ?? "no root"}"));

            // ifProjectDirectory carries the project folder the client expects; when the resolver
            // hands back a moved result that result is returned as is, otherwise its reason
            // becomes a plain refusal.
            if (!Roots.TryResolveRoot(pick.RootName, ifProjectDirectory, out var dir, out var reason, out var moved))
                return moved is not null ? moved.ToResult() : Ok(Refused(reason!));
            // A null Rel picks the root itself; backslashes become forward slashes so a
            // Windows-style entry combines the same way on every platform.
            var rel = (pick.Rel ?? "").Replace('\\', '/');
            // Malformed text - NUL, over-long, bad drive letter - is a refusal here, not an exception.
            string abs;
            // GetFullPath collapses "." and ".." segments, so abs is the real target the
            // under-root check judges; for example "Tools/../../x" resolves above the root and is
            // refused there.
            try { abs = Path.GetFullPath(Path.Combine(dir!, rel)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return Ok(Refused($"Invalid path: {ex.Message}"));
            }
            // An escape from the root gets the plain message; any other refusal code goes out
            // coded, naming the entry as the client typed it.
            if (!Roots.TryHoldUnderRoot(dir!, abs, Hi.Common.PathUtils.PathAccess.None, out var refusal))
                return refusal != Hi.Common.PathUtils.PathRefusal.UnderRoot
                    ? CodedRefusal(refusal, rel)
                    : Ok(Refused("Path escapes the chosen root"));
            // The written value is judged relative to the chosen root unless the resource branch
            // switches it to the project directory.
            var target = context with { BaseDirectory = dir! };
            if (resourceOnly)
            {
                // A resource pick must name an existing file because it is about to be copied; the
                // project branch does not check existence here.
                if (!System.IO.File.Exists(abs))
                    return Ok(Refused($"File not found: {rel}"));
                // Relative path of the pick inside the root, with forward slashes, such as
                // "Tools/sub/a.xml".
                var under = Path.GetRelativePath(dir!, abs).Replace('\\', '/');
                // The field's resource folder without leading or trailing slashes, so "/Tools/"
                // becomes "Tools".
                var folder = pathField.ResourceFolder!.Trim('/');
                // The slash in the prefix keeps "ToolsX/a.xml" from passing for folder "Tools";
                // the comparison ignores case only on Windows.
                if (!under.StartsWith(folder + "/", OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return Ok(Refused($"'{key}' takes a resource file under {folder}, not {under}"));
                // the placeholder prefix is not part of the name the file is looked up by
                var copiedName = ResourceDefaultMarker.StripFileName(Path.GetFileName(abs));
                // The extension test runs on the stripped name and ignores case; a field with no
                // extensions accepts any file, and the refusal quotes the file name as picked.
                if (pathField.Extensions.Count > 0 && !pathField.Extensions.Any(ext => copiedName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    return Ok(Refused($"'{key}' takes a file of {string.Join(", ", pathField.Extensions)}, not {Path.GetFileName(abs)}"));
                // The resource file is copied into the project directory, keeping its folder,
                // and the field is written relative to the project.
                var projectDirectory = Roots.ProjectDirectoryFor(pick.RootName, dir!);
                // An empty project directory means there is no open project to receive the copy,
                // and nothing is copied.
                if (string.IsNullOrEmpty(projectDirectory))
                    return Ok(Refused("No project is open to copy the file into"));
                // Index of the last slash in the entry, so under[..folderEnd] is its folder inside
                // the root, for example "Tools/sub" for "Tools/sub/a.xml"; the copy keeps that
                // folder under the project.
                var folderEnd = under.LastIndexOf('/');
                string? copied;
                Hi.Common.PathUtils.PathRefusal copyRefusal;
                string copyNamed;
                try
                {
                    // Returns the path of the copied file, or null together with a refusal code
                    // and the name to report.
                    copied = Common.ProjectFileCopy.CopyIntoProject(Roots, abs, rel, projectDirectory!, folderEnd < 0 ? "" : under[..folderEnd], out copyRefusal, out copyNamed);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // File-system and permission failures during the copy become plain refusals
                    // carrying the exception message; other exception types are not caught here.
                    return Ok(Refused($"The file could not be copied into the project: {ex.Message}"));
                }
                // Same split as the earlier root check: UnderRoot gets the plain message, other
                // codes a coded body.
                if (copied is null)
                    return copyRefusal != Hi.Common.PathUtils.PathRefusal.UnderRoot
                        ? CodedRefusal(copyRefusal, copyNamed)
                        : Ok(Refused("Path escapes the chosen root"));
                // From here on the value written is the copy's path and it is judged against the
                // project directory, not the resource root it was picked from.
                abs = copied;
                target = context with { BaseDirectory = projectDirectory! };
            }
            else
            {
                // The chosen root is passed as the base for the form the field stores.
                abs = MissionCommandFields.NormalizePath(abs, dir!);
                // Only fields with cut tokens are templates; for the others the normalized path is
                // written as it is.
                if (pathField.CutTokens.Count > 0)
                    // a template field keeps its tokens around the picked folder
                    abs = MissionCommandFields.TemplateWithFolder(abs, string.IsNullOrWhiteSpace(pathField.Value) ? pathField.DefaultValue : pathField.Value!, pathField.CutTokens);
            }
            // The path is wrapped as a JSON string so it passes through the same TrySet as any
            // other field write.
            var element = System.Text.Json.JsonSerializer.SerializeToElement(abs);
            // The write context differs from the describe context only in BaseDirectory, which is
            // the chosen root or, after a resource copy, the project directory.
            if (!MissionCommandFields.TrySet(command, key, element, target, out var setRefusal))
                return Ok(RefusalBody(setRefusal with { Message = Roots.ScrubAbsolutePaths(setRefusal.Message) },
                    MissionCommandFields.DescribeOne(command, key, RequestCommandText, context)));
            return Ok(new { success = true, field = MissionCommandFields.DescribeOne(command, key, RequestCommandText, context) });
        }

        /// <summary>
        /// The field context of a command: the project's base directory, the local project service,
        /// and the enabled commands that run ahead of it in the player command.
        /// </summary>
        MissionFieldContext FieldContextOf(ISessionCommand command)
        {
            // With no project the context has a null base directory and no commands ahead.
            var project = ProjectService.MachiningProject;
            // Commands ahead are only looked for when the player command is a list; any other root
            // gives an empty list.
            IReadOnlyList<ISessionCommand> aheadOf = project?.PlayerCommand is ListCommand root
                ? CommandsAheadOf(root, command) : Array.Empty<ISessionCommand>();
            return new MissionFieldContext(project?.BaseDirectory,
                ProjectService.GetLocalProjectService(), aheadOf);
        }


        /// <summary>
        /// Collects, in run order, the leaf commands that would run before target, walking
        /// depth-first and stopping at the first entry whose command is target by reference. Nested
        /// lists are entered but never added themselves, and a leaf counts only when its own entry
        /// and every enclosing entry are enabled. For root [A on, L off [B on], C] with target C
        /// the result is [A]. When target is found nowhere the result is empty, not the whole tree.
        /// </summary>
        static List<ISessionCommand> CommandsAheadOf(ListCommand root, ISessionCommand target)
        {
            var ahead = new List<ISessionCommand>();
            // runs says whether every enclosing entry is enabled; the walk returns true once
            // target is met, so each level above stops at once.
            bool Walk(ListCommand list, bool runs)
            {
                foreach (var entry in list.CommandEntryList)
                {
                    // Entries with no command are skipped.
                    if (entry?.Command is null) continue;
                    // The match is tested before the enabled flag, so a disabled target is still
                    // found and still gets the commands ahead of it.
                    if (ReferenceEquals(entry.Command, target)) return true;
                    var entryRuns = runs && entry.IsEnabled;
                    if (entry.Command is ListCommand sub)
                    {
                        // A sub-list is walked even when disabled because target may lie inside
                        // it; its leaves are then simply not counted.
                        if (Walk(sub, entryRuns)) return true;
                    }
                    else if (entryRuns)
                        ahead.Add(entry.Command);
                }
                return false;
            }
            // The partial list is dropped when target was never met.
            return Walk(root, true) ? ahead : new List<ISessionCommand>();
        }


        /// <summary>
        /// Gets a command at a given path
        /// </summary>
        [HttpGet("commands/{path}")]
        public IActionResult GetCommand(string path)
        {
            var command = GetCommandByPath(path);
            if (command == null)
                return Ok(new { success = false, message = "Command not found at path" });

            // commandType repeats the type key already inside command, for clients that read it at
            // the top level.
            return Ok(new { success = true, command = SerializeCommand(command), commandType = GetCommandType(command) });
        }

        /// <summary>
        /// Updates the enabled status of a command at a given path
        /// </summary>
        [HttpPut("commands/{path}/enabled")]
        public IActionResult UpdateCommandEnabled(string path, [FromBody] bool isEnabled)
        {
            var project = ProjectService.MachiningProject;
            // Enabled is a property of the entry, not of the command, so the path must resolve
            // through the root list; the player command itself has no entry, and "root" does not
            // parse as an index, so it is reported as not found.
            if (project?.PlayerCommand is ListCommand rootCommand)
            {
                var commandEntry = GetCommandEntryByPath(rootCommand, path);
                if (commandEntry == null)
                    return Ok(new { success = false, message = "Command not found at path" });

                // Only the flag changes; the command and its place in the list stay as they are.
                commandEntry.IsEnabled = isEnabled;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Updates an NcFileCommand at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncfile")]
        public IActionResult UpdateNcFileCommand(string path, [FromBody] string filePath)
        {
            var command = GetCommandByPath(path);
            NcFileCommand? ncFileCommand = command as NcFileCommand;
            if (ncFileCommand == null)
                return Ok(new { success = false, message = "Command at path is not an NcFileCommand" });

            // A null body leaves the file path unchanged and still reports success.
            if (filePath != null)
                return SetPathFieldByRoute(ncFileCommand, nameof(NcFileCommand.NcFile), filePath);

            return Ok(new { success = true });
        }

        /// <summary>
        /// Writes a path field through its registered Mission Fields setter,
        /// so the refusal it draws is the same a generic field write would draw
        /// </summary>
        private IActionResult SetPathFieldByRoute(ISessionCommand command, string propertyName, string value)
        {
            // Lowers the first letter to get the field key, so "NcFile" becomes "ncFile" and
            // "StepFileTemplate" becomes "stepFileTemplate"; the key must match a field
            // MissionCommandFields knows.
            var key = char.ToLowerInvariant(propertyName[0]) + propertyName[1..];
            var context = FieldContextOf(command);
            // A null value is written as the empty string.
            var element = System.Text.Json.JsonSerializer.SerializeToElement(value ?? "");
            if (!MissionCommandFields.TrySet(command, key, element, context, out var refusal))
                return Ok(RefusalBody(refusal with { Message = Roots.ScrubAbsolutePaths(refusal.Message) },
                    MissionCommandFields.DescribeOne(command, key, RequestCommandText, context)));
            return Ok(new { success = true });
        }



        /// <summary>
        /// Updates the NcKind of an NcFileCommand at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncfile/nc-kind")]
        public IActionResult UpdateNcFileNcKind(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is NcFileCommand ncFileCommand)
            {
                // Enum.TryParse also accepts numeric text such as "7"; IsDefined then refuses
                // numbers with no named member. Names are matched case-sensitively.
                if (!Enum.TryParse<NcKind>(value, out var kind) || !Enum.IsDefined(kind))
                    return Ok(new { success = false, message = $"Unknown NC kind: {value}" });
                ncFileCommand.NcKind = kind;
                return Ok(new { success = true });
            }
            return Ok(new { success = false, message = "Command at path is not an NcFileCommand" });
        }

        /// <summary>
        /// Updates an NcCodeCommand at a given path
        /// </summary>
        [HttpPut("commands/{path}/nccode")]
        public IActionResult UpdateNcCodeCommand(string path, [FromBody] UpdateNcCodeCommandRequest request)
        {
            var command = GetCommandByPath(path);
            if (command is NcCodeCommand ncCodeCommand)
            {
                // Null request fields leave their property untouched, so a client can send only
                // what changed.
                if (request.NcCode != null)
                    ncCodeCommand.NcText = request.NcCode;
                if (request.Title != null)
                    ncCodeCommand.Title = request.Title;
                return Ok(new { success = true });
            }
            return Ok(new { success = false, message = "Command at path is not an NcCodeCommand" });
        }

        /// <summary>
        /// Updates a ListCommand's Title at a given path
        /// </summary>
        [HttpPut("commands/{path}/listcommand")]
        public IActionResult UpdateListCommand(string path, [FromBody] UpdateListCommandRequest request)
        {
            var command = GetCommandByPath(path);
            if (command is ListCommand listCommand)
            {
                // A null title leaves the list untouched and still reports success.
                if (request.Title != null)
                    listCommand.Title = request.Title;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a ScriptCommand's source + Title with optimistic concurrency.
        /// On mismatch, returns 409 Conflict with the command's current values so the caller can decide (force-overwrite or reload).
        /// </summary>
        [HttpPut("commands/{path}/script")]
        public IActionResult UpdateScriptCommand(string path, [FromBody] UpdateScriptCommandRequest request)
        {
            var command = GetCommandByPath(path);
            if (command is ScriptCommand sc)
            {
                // A null expected hash skips the check, which is how a client forces an overwrite
                // after a conflict.
                if (request.ExpectedContentHash != null)
                {
                    // The hash covers the title and text as they stand now, so any other edit
                    // since the client last read them makes it differ.
                    var currentHash = ComputeScriptContentHash(sc);
                    if (!string.Equals(currentHash, request.ExpectedContentHash, StringComparison.Ordinal))
                    {
                        // The 409 answer carries the current text, title and hash, so the client
                        // can reload or resend with the new hash.
                        return Conflict(new
                        {
                            success = false,
                            error = "content_hash_mismatch",
                            scriptText = sc.ScriptText ?? "",
                            title = sc.ScriptTitle ?? "",
                            contentHash = currentHash,
                        });
                    }
                }
                // Null parts are left as they are.
                if (request.ScriptText != null) sc.ScriptText = request.ScriptText;
                if (request.Title != null) sc.ScriptTitle = request.Title;
                // The new hash is returned so the client can pass it as the expected hash on its
                // next save.
                return Ok(new { success = true, contentHash = ComputeScriptContentHash(sc) });
            }
            return Ok(new { success = false, message = "Command at path is not a ScriptCommand" });
        }

        /// <summary>
        /// Compile-checks one ScriptCommand's source without executing it
        /// </summary>
        [HttpPost("commands/{path}/compile-check")]
        [Common.ProjectGenerationComparedOnArrival]
        public IActionResult CompileCheckCommand(string path)
        {
            var command = GetCommandByPath(path);
            if (command is not ScriptCommand scriptCommand)
                return Ok(new { success = false, message = "Command at path is not a ScriptCommand" });
            // Only the command's current text is checked; nothing runs and nothing changes.
            var diagnostics = ScriptCompileCheck.Check(scriptCommand.ScriptText);
            // compiles is true when no diagnostic has severity "Error", including when there are
            // none; warnings do not count against it.
            return Ok(new
            {
                success = true,
                compiles = diagnostics.All(d => d.Severity != "Error"),
                diagnostics,
            });
        }

        /// <summary>
        /// Compile-checks every ScriptCommand of the active project's mission, by command path
        /// </summary>
        [HttpPost("compile-check")]
        [Common.ProjectGenerationComparedOnArrival]
        public IActionResult CompileCheckMission()
        {
            var project = ProjectService.MachiningProject;
            if (project == null)
                return Ok(Common.ApiError.NoProjectLoaded());
            // Checks the scripts under the player command; allCompile below is true when no result
            // has errors, which includes an empty result.
            var results = ScriptCompileCheck.CheckEnabledScripts(project.PlayerCommand);
            return Ok(new
            {
                success = true,
                allCompile = results.All(r => !r.HasErrors),
                scripts = results,
            });
        }

        /// <summary>
        /// Gets content hash
        /// </summary>
        static string ComputeScriptContentHash(ScriptCommand cmd)
        {
            // The NUL between title and text keeps title "ab" with text "c" apart from title "a"
            // with text "bc"; null parts hash as empty text.
            var combined = (cmd.ScriptTitle ?? "") + "\0" + (cmd.ScriptText ?? "");
            var bytes = System.Text.Encoding.UTF8.GetBytes(combined);
            var hash = System.Security.Cryptography.SHA256.HashData(bytes);
            // Only the first 8 of SHA-256's 32 bytes are kept, giving 16 uppercase hex characters
            // that serve to detect edits between a read and a save.
            return Convert.ToHexString(hash, 0, 8);
        }

        /// <summary>
        /// Updates a PreSettingCommand's EnableReadMeshedGeom at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/enable-read-meshed-geom")]
        public IActionResult UpdatePreSettingEnableReadMeshedGeom(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                cmd.EnableReadMeshedGeom = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PreSettingCommand's MeshedGeomFile at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/meshed-geom-file")]
        public IActionResult UpdatePreSettingMeshedGeomFile(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                // A null body stores the empty string.
                cmd.MeshedGeomFile = value ?? "";
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PreSettingCommand's MachiningResolution_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/machining-resolution-mm")]
        public IActionResult UpdatePreSettingMachiningResolution(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                // Stored as sent; no range is checked here.
                cmd.MachiningResolution_mm = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Gets a PreSettingCommand's MachiningMotionResolution at a given path
        /// </summary>
        [HttpGet("commands/{path}/presetting/machining-motion-resolution")]
        public IActionResult GetPreSettingMachiningMotionResolution(string path)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                // A missing resolution is reported as feed-per-cycle with 0.1 for both the linear
                // and the rotary value.
                var resolution = cmd.MachiningMotionResolution;
                var result = new MachiningMotionResolutionDto
                {
                    Type = GetResolutionType(resolution),
                    LinearResolution_mm = resolution?.LinearResolution_mm ?? 0.1,
                    RotaryResolution_deg = resolution?.RotaryResolution_deg ?? 0.1,
                };
                return Ok(new
                {
                    success = true,
                    machiningMotionResolution = result,
                });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PreSettingCommand's MachiningMotionResolution.Type at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/machining-motion-resolution-type")]
        public IActionResult UpdatePreSettingMachiningMotionResolutionType(string path, [FromBody] string type)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                // Type names are matched ignoring case; an unknown or null type falls back to
                // feed-per-cycle instead of failing.
                IMachiningMotionResolution resolution = type?.ToLowerInvariant() switch
                {
                    "feedpercycle" => new FeedPerCycleMachiningMotionResolution(),
                    "feedpertooth" => new FeedPerToothMachiningMotionResolution(),
                    "fixed" => new FixedMachiningMotionResolution(0.1, 0.1),
                    _ => new FeedPerCycleMachiningMotionResolution(),
                };
                // Switching to fixed keeps the linear and rotary values of whatever resolution was
                // set, so a feed-per-tooth with linear 0.05 becomes fixed at 0.05; with none set
                // the fixed one starts at 0.1 and 0.1.
                if (resolution is FixedMachiningMotionResolution fixedRes && cmd.MachiningMotionResolution != null)
                {
                    fixedRes.LinearResolution_mm = cmd.MachiningMotionResolution.LinearResolution_mm;
                    fixedRes.RotaryResolution_deg = cmd.MachiningMotionResolution.RotaryResolution_deg;
                }
                // The old resolution object is replaced even when the requested type is the same
                // as the current one.
                cmd.MachiningMotionResolution = resolution;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a Fixed resolution Linear_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/fixed-linear-resolution-mm")]
        public IActionResult UpdateFixedLinearResolution(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                // Only a fixed resolution has values to set here; for any other type the write is
                // refused and nothing changes.
                if (cmd.MachiningMotionResolution is FixedMachiningMotionResolution fixedRes)
                {
                    fixedRes.LinearResolution_mm = value;
                    return Ok(new { success = true });
                }
            }
            return Ok(new { success = false, message = "Command is not a PreSettingCommand or resolution is not Fixed type" });
        }

        /// <summary>
        /// Updates a Fixed resolution Rotary_deg at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/fixed-rotary-resolution-deg")]
        public IActionResult UpdateFixedRotaryResolution(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                // Same rule as the linear setter: only a fixed resolution accepts the value.
                if (cmd.MachiningMotionResolution is FixedMachiningMotionResolution fixedRes)
                {
                    fixedRes.RotaryResolution_deg = value;
                    return Ok(new { success = true });
                }
            }
            return Ok(new { success = false, message = "Command is not a PreSettingCommand or resolution is not Fixed type" });
        }

        /// <summary>
        /// Updates a PreSettingCommand's EnableCollisionDetection at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/enable-collision-detection")]
        public IActionResult UpdatePreSettingEnableCollisionDetection(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                cmd.EnableCollisionDetection = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PreSettingCommand's EnablePauseOnFailure at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/enable-pause-on-failure")]
        public IActionResult UpdatePreSettingEnablePauseOnFailure(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                cmd.EnablePauseOnFailure = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PreSettingCommand's EnablePhysics at a given path
        /// </summary>
        [HttpPut("commands/{path}/presetting/enable-physics")]
        public IActionResult UpdatePreSettingEnablePhysics(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PreSettingCommand cmd)
            {
                cmd.EnablePhysics = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PreSettingCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a MachiningMotionResolutionCommand's MachiningMotionResolution.Type at a given path
        /// </summary>
        [HttpPut("commands/{path}/machiningmotionresolution/type")]
        public IActionResult UpdateMotionResolutionCommandType(string path, [FromBody] string type)
        {
            var command = GetCommandByPath(path);
            if (command is MachiningMotionResolutionCommand cmd)
            {
                // Same type switch and value carry-over as the pre-setting endpoint, applied to a
                // standalone motion resolution command.
                IMachiningMotionResolution resolution = type?.ToLowerInvariant() switch
                {
                    "feedpercycle" => new FeedPerCycleMachiningMotionResolution(),
                    "feedpertooth" => new FeedPerToothMachiningMotionResolution(),
                    "fixed" => new FixedMachiningMotionResolution(0.1, 0.1),
                    _ => new FeedPerCycleMachiningMotionResolution(),
                };
                if (resolution is FixedMachiningMotionResolution fixedRes && cmd.MachiningMotionResolution != null)
                {
                    fixedRes.LinearResolution_mm = cmd.MachiningMotionResolution.LinearResolution_mm;
                    fixedRes.RotaryResolution_deg = cmd.MachiningMotionResolution.RotaryResolution_deg;
                }
                cmd.MachiningMotionResolution = resolution;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(
                nameof(MachiningMotionResolutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a Fixed resolution Linear_mm at a given path for MachiningMotionResolutionCommand
        /// </summary>
        [HttpPut("commands/{path}/machiningmotionresolution/fixed-linear-resolution-mm")]
        public IActionResult UpdateMotionResolutionCommandFixedLinear(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is MachiningMotionResolutionCommand cmd)
            {
                // Refused without change unless the current resolution is fixed.
                if (cmd.MachiningMotionResolution is FixedMachiningMotionResolution fixedRes)
                {
                    fixedRes.LinearResolution_mm = value;
                    return Ok(new { success = true });
                }
            }
            return Ok(new { success = false, message = "Command is not a MachiningMotionResolutionCommand or resolution is not Fixed type" });
        }

        /// <summary>
        /// Updates a Fixed resolution Rotary_deg at a given path for MachiningMotionResolutionCommand
        /// </summary>
        [HttpPut("commands/{path}/machiningmotionresolution/fixed-rotary-resolution-deg")]
        public IActionResult UpdateMotionResolutionCommandFixedRotary(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is MachiningMotionResolutionCommand cmd)
            {
                if (cmd.MachiningMotionResolution is FixedMachiningMotionResolution fixedRes)
                {
                    fixedRes.RotaryResolution_deg = value;
                    return Ok(new { success = true });
                }
            }
            return Ok(new { success = false, message = "Command is not a MachiningMotionResolutionCommand or resolution is not Fixed type" });
        }

        /// <summary>
        /// Updates a PostExecutionCommand's EnableWriteStepFiles at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/enable-write-step-files")]
        public IActionResult UpdatePostExecutionEnableWriteStepFiles(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                cmd.EnableWriteStepFiles = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's StepFileTemplate at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/step-file-template")]
        public IActionResult UpdatePostExecutionStepFileTemplate(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
                return SetPathFieldByRoute(cmd, nameof(PostExecutionCommand.StepFileTemplate), value);
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's EnableWriteShotFiles at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/enable-write-shot-files")]
        public IActionResult UpdatePostExecutionEnableWriteShotFiles(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                cmd.EnableWriteShotFiles = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's ShotFileTemplate at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/shot-file-template")]
        public IActionResult UpdatePostExecutionShotFileTemplate(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
                return SetPathFieldByRoute(cmd, nameof(PostExecutionCommand.ShotFileTemplate), value);
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's ShotFileTimeResolution_ms at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/shot-file-time-resolution-ms")]
        public IActionResult UpdatePostExecutionShotFileTimeResolution(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                // Stored as sent, in milliseconds; no range is checked here.
                cmd.ShotFileTimeResolution_ms = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's EnableOptimizeToFiles at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/enable-optimize-to-files")]
        public IActionResult UpdatePostExecutionEnableOptimizeToFiles(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                cmd.EnableOptimizeToFiles = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's OptimizationFileTemplate at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/optimization-file-template")]
        public IActionResult UpdatePostExecutionOptimizationFileTemplate(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
                return SetPathFieldByRoute(cmd, nameof(PostExecutionCommand.OptimizationFileTemplate), value);
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand.EnableGeomDiff at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/enable-geom-diff")]
        public IActionResult UpdatePostExecutionEnableGeomDiff(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                cmd.EnableGeomDiff = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }


        /// <summary>
        /// Updates a PostExecutionCommand.GeomDiffDetectRadius_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/geom-diff-detect-radius-mm")]
        public IActionResult UpdatePostExecutionGeomDiffDetectRadius(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                cmd.GeomDiffDetectRadius_mm = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's EnableConvertClToNcFiles at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/enable-convert-cl-to-nc-files")]
        public IActionResult UpdatePostExecutionEnableConvertClToNcFiles(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
            {
                cmd.EnableConvertClToNcFiles = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a PostExecutionCommand's ClToNcFileTemplate at a given path
        /// </summary>
        [HttpPut("commands/{path}/postexecution/cl-to-nc-file-template")]
        public IActionResult UpdatePostExecutionClToNcFileTemplate(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is PostExecutionCommand cmd)
                return SetPathFieldByRoute(cmd, nameof(PostExecutionCommand.ClToNcFileTemplate), value);
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(PostExecutionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates a RecordMeshedGeomCommand's MainAction at a given path
        /// </summary>
        [HttpPut("commands/{path}/recordmeshedgeom/main-action")]
        public IActionResult UpdateRecordMeshedGeomMainAction(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is not RecordMeshedGeomCommand rec)
                return Ok(new { success = false, message = "Command at path is not a RecordMeshedGeomCommand" });
            // Action names are matched case-sensitively; numeric text is also accepted by
            // TryParse.
            if (!Enum.TryParse<RecordMeshedGeomActionEnum>(value, out var action))
                return Ok(new { success = false, message = $"Unknown action: {value}" });
            rec.MainActionEnum = action;
            return Ok(new { success = true });
        }

        /// <summary>
        /// Updates a RecordMeshedGeomCommand's RelFile at a given path
        /// </summary>
        [HttpPut("commands/{path}/recordmeshedgeom/rel-file")]
        public IActionResult UpdateRecordMeshedGeomRelFile(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is RecordMeshedGeomCommand rec)
                return SetPathFieldByRoute(rec, nameof(RecordMeshedGeomCommand.RelFile), value);
            return Ok(new { success = false, message = "Command at path is not a RecordMeshedGeomCommand" });
        }

        /// <summary>
        /// Returns whether the recorded meshed geometry file currently exists, plus size and LastWriteTime,
        /// so a client can check before the recording overwrites it
        /// </summary>
        [HttpGet("commands/{path}/recordmeshedgeom/file-status")]
        public IActionResult GetRecordMeshedGeomFileStatus(string path)
        {
            var command = GetCommandByPath(path);
            if (command is not RecordMeshedGeomCommand rec)
                return Ok(Common.ApiError.CommandTypeMismatch(nameof(RecordMeshedGeomCommand), "Command at path"));
            // asNameInProject false resolves the name through PathPolicy.TryResolve instead of the
            // entry-under check that the delete uses.
            var abs = ResolveRecordMeshedGeomFile(rec, asNameInProject: false, out var refusal);
            // Any refusal answers 400 with the resolver's body; no project or a blank name gives
            // no refusal and falls through as a missing file.
            if (refusal != Hi.Common.PathUtils.PathRefusal.None)
                return BadRequest(Common.FileRefusals.PathRefused(Roots, refusal, rec.RelFile));
            // A missing file is a normal answer with exists false and size 0.
            if (abs == null || !System.IO.File.Exists(abs))
                return Ok(new { success = true, exists = false, size = 0L, modified = "" });
            var fi = new System.IO.FileInfo(abs);
            // modified uses the round-trip "o" format with the server's local UTC offset.
            return Ok(new
            {
                success = true,
                exists = true,
                size = fi.Length,
                modified = new DateTimeOffset(fi.LastWriteTime).ToString("o"),
            });
        }

        /// <summary>
        /// Deletes the file a RecordMeshedGeomCommand would write, so a parameter can be edited and the
        /// mission re-run with a fresh recording — succeeds where the file is already absent
        /// </summary>
        [HttpDelete("commands/{path}/recordmeshedgeom/file")]
        public IActionResult DeleteRecordMeshedGeomFile(string path)
        {
            var command = GetCommandByPath(path);
            if (command is not RecordMeshedGeomCommand rec)
                return Ok(Common.ApiError.CommandTypeMismatch(nameof(RecordMeshedGeomCommand), "Command at path"));
            // The project is checked on its own so that no project gives the no-project error
            // rather than "empty or invalid".
            var project = ProjectService.MachiningProject;
            if (project is null)
                return Ok(Common.ApiError.NoProjectLoaded());
            // Resolved as an entry under the project folder, so the file to delete must lie inside
            // it.
            var abs = ResolveRecordMeshedGeomFile(rec, asNameInProject: true, out var refusal);
            // an empty or invalid name and a name outside the project folder get their own answers;
            // any other refusal is a bad request
            if (abs == null && refusal is Hi.Common.PathUtils.PathRefusal.None or Hi.Common.PathUtils.PathRefusal.InvalidPath)
                return Ok(new { success = false, message = "File path is empty or invalid" });
            // Checked before the null test below so this refusal gets its own message instead of a
            // 400.
            if (refusal == Hi.Common.PathUtils.PathRefusal.UnderRoot)
                return Ok(new { success = false, message = "File path resolves outside the project folder" });
            // Any other refusal leaves abs null and is answered 400 with the resolver's body.
            if (abs == null)
                return BadRequest(Common.FileRefusals.PathRefused(Roots, refusal, rec.RelFile));
            // An already absent file counts as success with existed false, so repeating the delete
            // still succeeds.
            if (!System.IO.File.Exists(abs))
                return Ok(new { success = true, existed = false });
            try
            {
                System.IO.File.Delete(abs);
                return Ok(new { success = true, existed = true });
            }
            catch (Exception ex)
            {
                // Any exception, not only I/O, is logged with the path and reported as a failure.
                Logger.LogError(ex, "Error deleting recorded meshed geometry {File}", abs);
                return Ok(new { success = false, message = $"Error deleting file: {ex.Message}" });
            }
        }

        /// <summary>
        /// The recorded file's absolute path, resolved like the recording's own write path,
        /// null when no project is open, the name is empty, or the name does not resolve
        /// — shared by the status read and the DELETE
        /// </summary>
        string? ResolveRecordMeshedGeomFile(RecordMeshedGeomCommand command, bool asNameInProject, out Hi.Common.PathUtils.PathRefusal refusal)
        {
            // None is the default, so a null return with None means no project or a blank name
            // rather than a rejected path.
            refusal = Hi.Common.PathUtils.PathRefusal.None;
            var project = ProjectService.MachiningProject;
            // Whitespace-only names count as blank.
            if (project is null || string.IsNullOrWhiteSpace(command.RelFile))
                return null;
            string abs = default!;
            // TryResolveEntryUnder treats RelFile as an entry under the base directory, while
            // TryResolve resolves it with PathAccess.None; either fills refusal when it fails.
            var ok = asNameInProject
                ? Roots.PathPolicy.TryResolveEntryUnder(project.BaseDirectory, command.RelFile, out abs!, out refusal)
                : Roots.PathPolicy.TryResolve(project.BaseDirectory, command.RelFile, Hi.Common.PathUtils.PathAccess.None, out abs!, out refusal);
            return ok ? abs : null;
        }

        /// <summary>
        /// Updates an ExportMeshedGeomToStlCommand's RelFile at a given path
        /// </summary>
        [HttpPut("commands/{path}/exportmeshedgeom/rel-file")]
        public IActionResult UpdateExportMeshedGeomRelFile(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is ExportMeshedGeomToStlCommand export)
                return SetPathFieldByRoute(export, nameof(ExportMeshedGeomToStlCommand.RelFile), value);
            return Ok(new { success = false, message = "Command at path is not an ExportMeshedGeomToStlCommand" });
        }

        /// <summary>
        /// Updates an ExportMeshedGeomToStlCommand's Resolution_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/exportmeshedgeom/resolution-mm")]
        public IActionResult UpdateExportMeshedGeomResolution(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is ExportMeshedGeomToStlCommand export)
            {
                export.Resolution_mm = value;
                return Ok(new { success = true });
            }
            return Ok(new { success = false, message = "Command at path is not an ExportMeshedGeomToStlCommand" });
        }

        /// <summary>
        /// Asks the client to enter the NC file path
        /// </summary>
        [HttpGet("browse-ncfile")]
        public IActionResult BrowseNcFile()
        {
            // File dialogs belong to the client; the service only answers with a prompt.
            return Ok(new
            {
                success = true,
                message = "Please enter the NC file path"
            });
        }

        /// <summary>
        /// Gets an NC file's size, last write time and line count
        /// </summary>
        [HttpPost("ncfile-info")]
        [Common.ProjectGenerationComparedOnArrival]
        public IActionResult GetNcFileInfo([FromBody] NcFileInfoRequest request, [FromQuery] string? ifProjectDirectory = null)
        {
            try
            {
                // A null body counts as a missing path.
                if (string.IsNullOrEmpty(request?.FilePath))
                    return Ok(new { success = false, message = "File path is required" });

                // The path is resolved against the project; a moved result from the resolver is
                // returned as is, other refusals answer 400 with the resolver's body.
                if (!Roots.TryResolveProjectRelative(request.FilePath, ifProjectDirectory, out var fileName, out var moved, out var refusalBody))
                    return moved is not null ? moved.ToResult() : BadRequest(refusalBody);
                // A missing file answers with a zeroed fileInfo, so clients read the same shape
                // either way.
                if (!System.IO.File.Exists(fileName))
                    return Ok(new { success = false, message = "File not found", fileInfo = new { exists = false, fileSize = 0, lastModified = "", lineCount = 0 } });

                var fileInfo = new FileInfo(fileName);

                var lineCount = 0;
                try
                {
                    // Counting reads the whole file; if that fails the count is 0 while size and
                    // date are still reported.
                    lineCount = System.IO.File.ReadLines(fileName).Count();
                }
                catch
                {
                    lineCount = 0;
                }

                // lastModified is local time in a fixed invariant format with no offset.
                return Ok(new
                {
                    success = true,
                    fileInfo = new
                    {
                        exists = true,
                        fileSize = fileInfo.Length,
                        lastModified = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        lineCount = lineCount
                    }
                });
            }
            catch (Exception ex)
            {
                // Any other failure is logged and answered with the zeroed fileInfo.
                Logger.LogError(ex, "Error getting NC file info");
                return Ok(new { success = false, message = $"Error getting file info: {ex.Message}", fileInfo = new { exists = false, fileSize = 0, lastModified = "", lineCount = 0 } });
            }
        }

        /// <summary>
        /// Previews the first lines of an NC file, with the file's total line count
        /// </summary>
        [HttpPost("preview-ncfile")]
        [Common.ProjectGenerationComparedOnArrival]
        public IActionResult PreviewNcFile([FromBody] NcFilePreviewRequest request, [FromQuery] string? ifProjectDirectory = null)
        {
            try
            {
                if (string.IsNullOrEmpty(request?.FilePath))
                    return Ok(new { success = false, message = "File path is required" });

                if (!Roots.TryResolveProjectRelative(request.FilePath, ifProjectDirectory, out var fileName, out var moved, out var refusalBody))
                    return moved is not null ? moved.ToResult() : BadRequest(refusalBody);
                if (!System.IO.File.Exists(fileName))
                    return Ok(new { success = false, message = "File not found" });

                // Without MaxLines, 100 lines are shown.
                var maxLines = request.MaxLines ?? 100;
                // Take stops reading after maxLines lines; the count below opens the file again
                // and reads all of it.
                var displayedLines = System.IO.File.ReadLines(fileName).Take(maxLines).ToList();
                var totalLines = 0;
                try
                {
                    // If that second pass fails, the total falls back to the lines shown, so no
                    // "more lines" note is added.
                    totalLines = System.IO.File.ReadLines(fileName).Count();
                }
                catch
                {
                    totalLines = displayedLines.Count;
                }
                var previewText = string.Join("\n", displayedLines);
                // For a file of 250 lines and maxLines 100, the preview ends with a blank line and
                // "... (150 more lines)".
                if (totalLines > maxLines)
                    previewText += $"\n\n... ({totalLines - maxLines} more lines)";

                return Ok(new
                {
                    success = true,
                    content = previewText,
                    totalLines = totalLines,
                    displayedLines = displayedLines.Count
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error previewing NC file");
                return Ok(new { success = false, message = $"Error previewing file: {ex.Message}" });
            }
        }

        /// <summary>
        /// Sets the player command based on the provided request
        /// </summary>
        [HttpPost("player-command")]
        public IActionResult SetPlayerCommand([FromBody] SetPlayerCommandRequest request)
        {
            var project = ProjectService.MachiningProject;
            if (project == null)
            {
                return Ok(Common.ApiError.NoProjectLoaded());
            }

            // The type is matched ignoring case: "script" builds a list holding one enabled script
            // command, "list" an empty list.
            ISessionCommand? playerCommand = request.CommandType?.ToLowerInvariant() switch
            {
                "script" => new ListCommand
                {
                    CommandEntryList =
                    {
                        new EnablingWrapper
                        {
                            // The script text is "" when the request omits it.
                            Command = new ScriptCommand { ScriptText = request.ScriptText ?? "" },
                            IsEnabled = true,
                        }
                    }
                },
                "list" => new ListCommand(),
                _ => null
            };

            // Any other type, or none, is refused; "script" and "list" both produce a command, so
            // only a known type reaches the assignment.
            if (playerCommand == null && request.CommandType?.ToLowerInvariant() != "script" && request.CommandType?.ToLowerInvariant() != "list")
            {
                return Ok(new { success = false, message = "Invalid command type" });
            }

            // The whole mission is replaced; the previous player command and all its entries are
            // dropped.
            project.PlayerCommand = playerCommand;
            return Ok(new { success = true });
        }

        /// <summary>
        /// Gets all entries in the ListCommand
        /// </summary>
        [HttpGet("list-command/entries")]
        public IActionResult GetListCommandEntries()
        {
            var project = ProjectService.MachiningProject;
            if (project?.PlayerCommand is ListCommand listCommand)
            {
                var entries = new List<object>();
                // Top-level entries get paths "0", "1" and so on; SerializeCommandEntry adds
                // nested paths such as "1.0" recursively.
                for (int i = 0; i < listCommand.CommandEntryList.Count; i++)
                {
                    entries.Add(SerializeCommandEntry(listCommand.CommandEntryList[i], i.ToString()));
                }
                return Ok(new { success = true, entries });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Adds a command entry to the ListCommand (optionally into a nested ListCommand at parentPath)
        /// </summary>
        /// <remarks>
        /// Path: POST /api/mission/list-command/entries — adds to root. POST /api/mission/list-command/entries/{path} — adds to nested list at path.
        /// insertIndex: omit = append to end; 0 = insert at beginning; or zero-based index.
        /// </remarks>
        [HttpPost("list-command/entries")]
        public IActionResult AddCommandEntry([FromBody] AddCommandEntryRequest request) => AddCommandEntryByPath("", request);

        /// <summary>
        /// Adds a command entry to the ListCommand, or to a nested ListCommand at the given path
        /// </summary>
        [HttpPost("list-command/entries/{path}")]
        public IActionResult AddCommandEntryByPath(string path, [FromBody] AddCommandEntryRequest request)
        {
            var project = ProjectService.MachiningProject;
            if (project?.PlayerCommand is ListCommand rootCommand)
            {
                // underRoot is true only for top-level additions, so the licensed default is
                // applied only to resolution commands added at the root.
                var newCommand = CreateCommand(request.CommandType, string.IsNullOrEmpty(path));
                // A null result from the catalog is refused before anything changes.
                if (newCommand == null)
                    return Ok(new { success = false, message = "Invalid command type" });

                // IsEnabled defaults to true when the request leaves it out.
                var enablingWrapper = new EnablingWrapper
                {
                    Command = newCommand,
                    IsEnabled = request.IsEnabled ?? true,
                };

                List<EnablingWrapper> entries;
                if (string.IsNullOrEmpty(path))
                {
                    entries = rootCommand.CommandEntryList;
                }
                else
                {
                    // The parent path must name an entry whose command is a list; otherwise
                    // nothing is inserted.
                    var parentEntry = GetCommandEntryByPath(rootCommand, path);
                    if (parentEntry?.Command is not ListCommand parentList)
                        return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Parent"));
                    entries = parentList.CommandEntryList;
                }

                // A missing index appends; out-of-range ones are clamped, so with 3 entries index
                // 10 appends at 3 and -2 inserts at 0.
                int insertIndex = request.InsertIndex ?? entries.Count;
                insertIndex = Math.Max(0, Math.Min(insertIndex, entries.Count));
                entries.Insert(insertIndex, enablingWrapper);

                // The returned path names where the entry now sits, so parent "1" with index 2
                // gives "1.2"; later siblings shift down by one.
                var entryPath = string.IsNullOrEmpty(path) ? insertIndex.ToString() : $"{path}.{insertIndex}";
                return Ok(new { success = true, insertIndex, entryPath });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Deletes a command entry at the specified path
        /// </summary>
        [HttpDelete("list-command/entries/{path}")]
        public IActionResult RemoveCommandEntry(string path)
        {
            var project = ProjectService.MachiningProject;
            if (project?.PlayerCommand is ListCommand listCommand)
            {
                // The path is walked to the list that owns the entry; "root" and empty paths have
                // no owner and report not found.
                var ownerList = GetOwnerEntryListByPath(listCommand, path, out int targetIndex);
                if (ownerList == null)
                    return Ok(new { success = false, message = "Command not found at path" });

                // Removing shifts every later sibling's path down by one.
                ownerList.RemoveAt(targetIndex);
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Moves a command entry (up, down, or to a specific index) within its owner list
        /// </summary>
        [HttpPost("list-command/entries/{path}/move")]
        public IActionResult MoveCommandEntry(string path, [FromBody] MoveCommandRequest request)
        {
            var project = ProjectService.MachiningProject;
            if (project?.PlayerCommand is ListCommand rootCommand)
            {
                var ownerList = GetOwnerEntryListByPath(rootCommand, path, out int currentIndex);
                if (ownerList == null)
                    return Ok(new { success = false, message = "Command not found at path" });

                int targetIndex;
                // Direction names are compared case-sensitively.
                if (request.Direction == "up")
                {
                    // Moving past either end is a no-op that still reports success.
                    if (currentIndex == 0)
                        return Ok(new { success = true });
                    targetIndex = currentIndex - 1;
                }
                else if (request.Direction == "down")
                {
                    if (currentIndex == ownerList.Count - 1)
                        return Ok(new { success = true });
                    targetIndex = currentIndex + 1;
                }
                else if (request.Direction == "to" && request.TargetIndex.HasValue)
                {
                    // An explicit target is clamped to the list's range, so with 4 entries a
                    // target of 9 becomes 3.
                    targetIndex = Math.Max(0, Math.Min(request.TargetIndex.Value, ownerList.Count - 1));
                }
                else
                {
                    return Ok(new { success = false, message = "Invalid direction" });
                }

                if (targetIndex == currentIndex)
                    return Ok(new { success = true });

                // Remove, then insert: after removal the list has one entry fewer and insertAt is
                // clamped to that count. With 4 entries, moving index 1 to 3 leaves 3 entries, and
                // inserting at 3 puts the entry last, at index 3.
                var entryWrapper = ownerList[currentIndex];
                ownerList.RemoveAt(currentIndex);
                int insertAt = Math.Max(0, Math.Min(targetIndex, ownerList.Count));
                ownerList.Insert(insertAt, entryWrapper);
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Reorders command entries within an owner list; paths lists indices; missing entries appended in order
        /// </summary>
        [HttpPut("list-command/reorder")]
        public IActionResult ReorderCommandEntries([FromBody] ReorderCommandEntriesRequest request)
        {
            var project = ProjectService.MachiningProject;
            if (project?.PlayerCommand is ListCommand rootCommand)
            {
                // An empty path list is refused.
                if (request?.Paths == null || request.Paths.Count == 0)
                    return Ok(new { success = false, message = "paths is required" });

                List<EnablingWrapper> entries;
                // An empty ParentPath or "root" reorders the top level.
                if (string.IsNullOrEmpty(request.ParentPath) || request.ParentPath == "root")
                {
                    entries = rootCommand.CommandEntryList;
                }
                else
                {
                    // A ParentPath that does not name a list entry is refused before any entry
                    // moves.
                    if (GetCommandEntryByPath(rootCommand, request.ParentPath)?.Command is ListCommand parentList)
                    {
                        entries = parentList.CommandEntryList;
                    }
                    else
                    {
                        return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Parent"));
                    }
                }

                // Paths are dot-separated paths; for each, take last segment as zero-based index in entries.
                // Build target list of indices, then rebuild entries in that order.
                var indices = new List<int>(entries.Count);
                // seen drops repeated indices, so each entry appears once in the new order.
                var seen = new HashSet<int>();
                foreach (var p in request.Paths)
                {
                    // Only the last segment counts, so "2.1" and "1" both mean index 1 in this
                    // list; the prefix is not checked against ParentPath.
                    var segment = p?.Split('.').LastOrDefault();
                    // Non-numeric, out-of-range and repeated indices are skipped.
                    if (int.TryParse(segment, out int idx) && idx >= 0 && idx < entries.Count && seen.Add(idx))
                        indices.Add(idx);
                }
                // Entries the client left out keep their relative order after the listed ones;
                // with 4 entries and paths ["3","1"] the new order is 3, 1, 0, 2.
                for (int i = 0; i < entries.Count; i++)
                {
                    if (!seen.Contains(i))
                        indices.Add(i);
                }

                // The new order is built first and then written back into the same list object, so
                // anything that holds that list sees the change.
                var newOrder = indices.Select(i => entries[i]).ToList();
                entries.Clear();
                foreach (var e in newOrder)
                    entries.Add(e);
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Duplicates a command entry at the specified path
        /// </summary>
        [HttpPost("list-command/entries/{path}/duplicate")]
        public IActionResult DuplicateCommandEntry(string path)
        {
            var project = ProjectService.MachiningProject;
            if (project?.PlayerCommand is ListCommand listCommand)
            {
                var ownerList = GetOwnerEntryListByPath(listCommand, path, out int index);
                if (ownerList == null)
                    return Ok(new { success = false, message = "Command not found at path" });

                var sourceEntry = ownerList[index];
                // An entry without a command cannot be copied.
                if (sourceEntry?.Command == null)
                    return Ok(new { success = false, message = "Command entry is empty" });

                // Deep copy via XElement round-trip
                var xmlElement = sourceEntry.MakeXmlSource(project.BaseDirectory, dataDirOverride: null);
                // Writing and reading back both use the project's base directory and no
                // data-directory override.
                var duplicateWrapper = new EnablingWrapper(xmlElement, project.BaseDirectory, dataDirOverride: null, progress: null);

                // The copy lands right after its source, so later siblings shift down by one.
                ownerList.Insert(index + 1, duplicateWrapper);
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));
        }

        /// <summary>
        /// Move a list entry to another list (target null = root), optional index
        /// </summary>
        [HttpPost("list-command/entries/{path}/reparent")]
        public IActionResult ReparentCommandEntry(string path, [FromBody] ReparentCommandEntryRequest request)
        {
            var project = ProjectService.MachiningProject;
            // Reparenting needs a list root; the source path is then resolved to its owner list
            // and index.
            if (project?.PlayerCommand is not ListCommand rootCommand)
                return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Player command"));

            var sourceList = GetOwnerEntryListByPath(rootCommand, path, out int sourceIndex);
            if (sourceList == null)
                return Ok(new { success = false, message = "Command not found at path" });

            var targetParentPath = request?.TargetParentPath;
            // A null or empty target, or "root", means the top-level list.
            bool targetIsRoot = string.IsNullOrEmpty(targetParentPath) || targetParentPath == "root";

            List<EnablingWrapper> targetList;
            if (targetIsRoot)
            {
                targetList = rootCommand.CommandEntryList;
            }
            else
            {
                // The target is looked up while the source is still in place; removing first could
                // shift indices along the target path when both share a parent.
                if (GetCommandEntryByPath(rootCommand, targetParentPath!)?.Command is ListCommand targetParent)
                    targetList = targetParent.CommandEntryList;
                else
                    return Ok(Common.ApiError.CommandTypeMismatch(nameof(ListCommand), "Target parent"));
            }

            // Disallow moving a list into itself or its own descendant (always check when moving a list)
            if (sourceList[sourceIndex].Command is ListCommand sourceAsList && IsSelfOrDescendantList(sourceAsList, targetList))
                return Ok(new { success = false, message = "Cannot move a list into itself or its descendants" });

            // From here on the entry is detached, and its old path no longer names it.
            var entryWrapper = sourceList[sourceIndex];
            sourceList.RemoveAt(sourceIndex);

            // A missing index appends; the index is clamped against the target after removal, so
            // within one list it counts among the remaining entries: moving index 0 to 2 in
            // [A,B,C] gives [B,C,A].
            int insertIndex = request?.TargetIndex ?? targetList.Count;
            insertIndex = Math.Max(0, Math.Min(insertIndex, targetList.Count));
            targetList.Insert(insertIndex, entryWrapper);

            return Ok(new { success = true });
        }

        /// <summary>
        /// Gets command entry type
        /// </summary>
        string GetCommandType(ISessionCommand command)
        {
            // Null gives "none"; a type the catalog knows gives its kind, and anything else gives
            // its class name in lower case.
            if (command is null) return "none";
            return MissionCommandCatalog.KindByType.TryGetValue(command.GetType(), out var kind)
                ? kind
                : command.GetType().Name.ToLowerInvariant();
        }

        /// <summary>
        /// Gets resolution type
        /// </summary>
        string GetResolutionType(IMachiningMotionResolution? resolution)
        {
            // Null and unrecognized resolutions both map to feed-per-cycle, the same fallback the
            // type setters use.
            if (resolution is null) return "feedPerCycle";
            if (resolution is FeedPerCycleMachiningMotionResolution) return "feedPerCycle";
            if (resolution is FeedPerToothMachiningMotionResolution) return "feedPerTooth";
            if (resolution is FixedMachiningMotionResolution) return "fixed";
            return "feedPerCycle";
        }

        /// <summary>
        /// Gets a human-readable title for a command.
        /// ITitleCommand commands provide their own title; others fall back to the localized short name.
        /// </summary>
        string GetCommandTitle(ISessionCommand command)
        {
            if (command is null) return "Unknown";
            if (command is ITitleCommand tc) return tc.GetCommandTitle(RequestCommandText);
            // The key is the type's selection name, localized through the request's text source.
            return RequestCommandText[NameUtil.GetSelectionName(command.GetType())];
        }

        /// <summary>
        /// Serializes a command to a serializable object
        /// </summary>
        object? SerializeCommand(ISessionCommand command)
        {
            if (command == null) return null;

            // type and title are always present; the branches below add keys for the command's own
            // type.
            var result = new Dictionary<string, object?>
            {
                ["type"] = GetCommandType(command),
                ["title"] = GetCommandTitle(command)
            };

            // For scripts, NC code and lists, title is replaced by the command's own title field,
            // "" when unset, instead of the display title.
            if (command is ScriptCommand scriptCmd)
            {
                result["scriptText"] = scriptCmd.ScriptText ?? "";
                result["title"] = scriptCmd.ScriptTitle ?? "";
                // The hash lets the client send ExpectedContentHash on its next script save.
                result["contentHash"] = ComputeScriptContentHash(scriptCmd);
            }
            else if (command is NcFileCommand ncFileCmd)
            {
                result["filePath"] = ncFileCmd.NcFile ?? "";
                // ncKind is the enum member name, the form the nc-kind endpoint accepts back.
                result["ncKind"] = ncFileCmd.NcKind.ToString();
            }
            else if (command is RecordMeshedGeomCommand recordCmd)
            {
                result["mainAction"] = recordCmd.MainActionEnum.ToString();
                result["relFile"] = recordCmd.RelFile ?? "";
            }
            else if (command is ExportMeshedGeomToStlCommand exportCmd)
            {
                result["relFile"] = exportCmd.RelFile ?? "";
                result["resolution_mm"] = exportCmd.Resolution_mm;
                result["balanceNeighbourLevels"] = exportCmd.BalanceNeighbourLevels;
            }
            else if (command is NcCodeCommand ncCodeCmd)
            {
                result["ncCode"] = ncCodeCmd.NcText ?? "";
                result["title"] = ncCodeCmd.Title ?? "";
            }
            else if (command is ListCommand listCmd)
            {
                result["title"] = listCmd.Title ?? "";
            }
            else if (command is MachiningMotionResolutionCommand mmrCmd)
            {
                // A missing resolution shows as feed-per-cycle with 0.1 for both values, as on the
                // pre-setting GET endpoint.
                result["machiningMotionResolution"] = new MachiningMotionResolutionDto
                {
                    Type = GetResolutionType(mmrCmd.MachiningMotionResolution),
                    LinearResolution_mm = mmrCmd.MachiningMotionResolution?.LinearResolution_mm ?? 0.1,
                    RotaryResolution_deg = mmrCmd.MachiningMotionResolution?.RotaryResolution_deg ?? 0.1,
                };
            }
            else if (command is PreSettingCommand preCmd)
            {
                result["enableReadMeshedGeom"] = preCmd.EnableReadMeshedGeom;
                result["meshedGeomFile"] = preCmd.MeshedGeomFile ?? "";
                result["machiningResolution_mm"] = preCmd.MachiningResolution_mm;
                result["machiningMotionResolution"] = new MachiningMotionResolutionDto
                {
                    Type = GetResolutionType(preCmd.MachiningMotionResolution),
                    LinearResolution_mm = preCmd.MachiningMotionResolution?.LinearResolution_mm ?? 0.1,
                    RotaryResolution_deg = preCmd.MachiningMotionResolution?.RotaryResolution_deg ?? 0.1,
                };
                result["enableCollisionDetection"] = preCmd.EnableCollisionDetection;
                result["enablePauseOnFailure"] = preCmd.EnablePauseOnFailure;
                result["enablePhysics"] = preCmd.EnablePhysics;
            }
            else if (command is NcOptOptionCommand ncOptCmd)
            {
                // With no options object the ncOptOption key is left out; the setters create one
                // on their first write.
                if (ncOptCmd.NcOptOption != null)
                {
                    var opt = ncOptCmd.NcOptOption;
                    // Keys follow the property names in camel case, except the two spindle
                    // factors, which drop the Max prefix of their properties as the setter routes
                    // do.
                    result["ncOptOption"] = new Dictionary<string, object?>
                    {
                        ["enableOpt"] = opt.EnableOpt,
                        ["enableOptFeedrate"] = opt.EnableOptFeedrate,
                        ["enableSourceFeedrateFloor"] = opt.EnableSourceFeedrateFloor,
                        ["sourceFeedrateFloorRatio"] = opt.SourceFeedrateFloorRatio,
                        ["enableDepthSplition"] = opt.EnableDepthSplition,
                        ["enableInterpolation"] = opt.EnableInterpolation,
                        ["omitLeadingZero"] = opt.OmitLeadingZero,
                        ["feedrateAssignmentRatio"] = opt.FeedrateAssignmentRatio,
                        ["minFeedPerTooth_mm"] = opt.MinFeedPerTooth_mm,
                        ["maxFeedPerTooth_mm"] = opt.MaxFeedPerTooth_mm,
                        ["extendedPreDistance_mm"] = opt.ExtendedPreDistance_mm,
                        ["extendedPostDistance_mm"] = opt.ExtendedPostDistance_mm,
                        ["minFeedrate_mmdmin"] = opt.MinFeedrate_mmdmin,
                        ["maxFeedrate_mmdmin"] = opt.MaxFeedrate_mmdmin,
                        ["rapidFeed_mmdmin"] = opt.RapidFeed_mmdmin,
                        ["maxAcceleration_mmds2"] = opt.MaxAcceleration_mmds2,
                        ["maxJerk_mmds3"] = opt.MaxJerk_mmds3,
                        ["preferedForce_N"] = opt.PreferedForce_N,
                        ["yieldingSafetyFactor"] = opt.YieldingSafetyFactor,
                        ["thermalYieldSafetyFactor"] = opt.ThermalYieldSafetyFactor,
                        ["spindleTorqueSafetyFactor"] = opt.MaxSpindleTorqueSafetyFactor,
                        ["spindlePowerSafetyFactor"] = opt.MaxSpindlePowerSafetyFactor,
                        ["enableForwardCompensation"] = opt.EnableForwardCompensation,
                        ["enableSideCompensation"] = opt.EnableSideCompensation,
                        ["enableDepthCompensation"] = opt.EnableDepthCompensation,
                    };
                }
            }
            else if (command is PostExecutionCommand postCmd)
            {
                // Template strings are returned as "" when null.
                result["enableWriteStepFiles"] = postCmd.EnableWriteStepFiles;
                result["stepFileTemplate"] = postCmd.StepFileTemplate ?? "";
                result["enableWriteShotFiles"] = postCmd.EnableWriteShotFiles;
                result["shotFileTemplate"] = postCmd.ShotFileTemplate ?? "";
                result["shotFileTimeResolution_ms"] = postCmd.ShotFileTimeResolution_ms;
                result["enableOptimizeToFiles"] = postCmd.EnableOptimizeToFiles;
                result["optimizationFileTemplate"] = postCmd.OptimizationFileTemplate ?? "";
                result["enableConvertClToNcFiles"] = postCmd.EnableConvertClToNcFiles;
                result["clToNcFileTemplate"] = postCmd.ClToNcFileTemplate ?? "";
                result["enableGeomDiff"] = postCmd.EnableGeomDiff;
                result["geomDiffDetectRadius_mm"] = postCmd.GeomDiffDetectRadius_mm;
            }

            return result;
        }

        /// <summary>
        /// Creates a command based on the command type
        /// </summary>
        ISessionCommand? CreateCommand(string commandType, bool underRoot)
        {
            // The command is created from its catalog kind; a null result is refused by the
            // caller.
            var command = MissionCommandCatalog.Create(commandType);
            // Resolution commands get the licensed default only when added at the top level and
            // only when a local project service exists.
            if (underRoot && command is MachiningResolutionCommand resolutionCommand)
                ProjectService.GetLocalProjectService()?.ApplyLicensedDefault(resolutionCommand);
            return command;
        }

        /// <summary>
        /// Gets a command by its path
        /// </summary>
        ISessionCommand? GetCommandByPath(string path)
        {
            var project = ProjectService.MachiningProject;
            // No project or no player command resolves nothing.
            if (project?.PlayerCommand == null)
                return null;

            // An empty path or "root" returns the player command whatever its type.
            if (string.IsNullOrEmpty(path) || path == "root")
            {
                return project.PlayerCommand;
            }

            // Deeper paths need a list at the root; any other root answers null.
            if (project.PlayerCommand is ListCommand rootCommand)
            {
                var entry = GetCommandEntryByPath(rootCommand, path);
                return entry?.Command;
            }

            return null;
        }

        /// <summary>
        /// True if candidate is the list or any of its descendants (used to prevent moving a list into itself)
        /// </summary>
        static bool IsSelfOrDescendantList(ListCommand list, List<EnablingWrapper> candidate)
        {
            // Compared by reference: true when candidate is this list's own entry list or the
            // entry list of any list nested under it.
            if (list.CommandEntryList == candidate)
                return true;
            // Recurses through every nested list, enabled or not.
            foreach (var entry in list.CommandEntryList)
            {
                if (entry?.Command is ListCommand child && IsSelfOrDescendantList(child, candidate))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the list and index that owns the entry at the given path
        /// </summary>
        List<EnablingWrapper>? GetOwnerEntryListByPath(ListCommand rootCommand, string path, out int index)
        {
            // index is -1 whenever null is returned.
            index = -1;
            // The root itself has no owner list.
            if (string.IsNullOrEmpty(path) || path == "root")
                return null;

            var segments = path.Split('.');
            var currentList = rootCommand.CommandEntryList;
            // Every segment but the last must name a list entry at its level, so "1.0.2" enters
            // entry 1, then its entry 0, and returns that list with index 2.
            for (int i = 0; i < segments.Length - 1; i++)
            {
                if (!int.TryParse(segments[i], out var idx) || idx < 0 || idx >= currentList.Count)
                    return null;
                var entryWrapper = currentList[idx];
                if (entryWrapper?.Command is not ListCommand nested)
                    return null;
                currentList = nested.CommandEntryList;
            }

            // The last segment must be a valid index in the list reached.
            if (!int.TryParse(segments[^1], out index) || index < 0 || index >= currentList.Count)
            {
                index = -1;
                return null;
            }

            return currentList;
        }

        /// <summary>
        /// Gets a command entry by its path
        /// </summary>
        EnablingWrapper? GetCommandEntryByPath(ListCommand rootCommand, string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            int[] indices;
            try
            {
                // Any segment that is not an int, such as "root" or "1.x", makes the whole path
                // unresolvable instead of throwing.
                indices = path.Split('.').Select(int.Parse).ToArray();
            }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }

            var currentList = rootCommand.CommandEntryList;
            EnablingWrapper? entryWrapper = null;

            for (int i = 0; i < indices.Length; i++)
            {
                var index = indices[i];
                // Each index is checked against the count of its own level.
                if (index < 0 || index >= currentList.Count)
                    return null;

                entryWrapper = currentList[index];

                // Only intermediate steps must be lists; the final entry may hold any command.
                if (i < indices.Length - 1)
                {
                    // For intermediate levels, current command must be a ListCommand
                    if (entryWrapper.Command is ListCommand nestedCommand)
                    {
                        currentList = nestedCommand.CommandEntryList;
                    }
                    else
                    {
                        // Invalid path structure
                        return null;
                    }
                }
            }

            // The entry is returned rather than its command, so callers can read or change
            // IsEnabled.
            return entryWrapper;
        }

        /// <summary>
        /// Serializes a command entry to a serializable object
        /// </summary>
        object SerializeCommandEntry(EnablingWrapper entry, string path = "")
        {
            // Each entry carries its path, so the client can address it in later calls.
            var result = new Dictionary<string, object?>
            {
                ["path"] = path,
                ["isEnabled"] = entry.IsEnabled,
                ["commandType"] = GetCommandType(entry.Command),
                ["title"] = GetCommandTitle(entry.Command),
                ["command"] = SerializeCommand(entry.Command)
            };

            if (entry.Command is ListCommand listCmd)
            {
                var nestedEntries = new List<object>();
                for (int i = 0; i < listCmd.CommandEntryList.Count; i++)
                {
                    // Children of a top-level entry "2" get "2.0", "2.1" and so on; under an empty
                    // path they get plain indices.
                    var nestedPath = string.IsNullOrEmpty(path) ? i.ToString() : $"{path}.{i}";
                    nestedEntries.Add(SerializeCommandEntry(listCmd.CommandEntryList[i], nestedPath));
                }
                result["entries"] = nestedEntries;
            }

            return result;
        }

        /// <summary>
        /// Parses a limit value: empty or null is no limit, positive infinity;
        /// null when the text is not a number
        /// </summary>
        private static double? ParseLimit(string? value) => string.IsNullOrEmpty(value) ? double.PositiveInfinity
            : Common.ApiNumberText.TryParseDouble(value, out var number) ? number : null;

        /// <summary>
        /// Number refusals answer 400, unlike most refusals here, which answer 200 with success
        /// false.
        /// </summary>
        private IActionResult NotANumber(string value) => BadRequest(new { success = false, message = $"'{value}' is not a number" });

        /// <summary>
        /// Updates NcOptOption.EnableOpt at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-opt")]
        public IActionResult UpdateNcOptEnableOpt(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                // The options object is created with its defaults on the first write, so setting
                // one option on a fresh command still works.
                if (cmd.NcOptOption == null)
                    cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableOpt = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableOptFeedrate at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-opt-feedrate")]
        public IActionResult UpdateNcOptEnableOptFeedrate(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null)
                    cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableOptFeedrate = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableSourceFeedrateFloor at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-source-feedrate-floor")]
        public IActionResult UpdateNcOptEnableSourceFeedrateFloor(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null)
                    cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableSourceFeedrateFloor = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.SourceFeedrateFloorRatio at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/source-feedrate-floor-ratio")]
        public IActionResult UpdateNcOptSourceFeedrateFloorRatio(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null)
                    cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.SourceFeedrateFloorRatio = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableDepthSplition at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-depth-splition")]
        public IActionResult UpdateNcOptEnableDepthSplition(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null)
                    cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableDepthSplition = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableInterpolation at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-interpolation")]
        public IActionResult UpdateNcOptEnableInterpolation(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null)
                    cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableInterpolation = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.OmitLeadingZero at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/omit-leading-zero")]
        public IActionResult UpdateNcOptOmitLeadingZero(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.OmitLeadingZero = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.FeedrateAssignmentRatio at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/feedrate-assignment-ratio")]
        public IActionResult UpdateNcOptFeedrateAssignmentRatio(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.FeedrateAssignmentRatio = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MinFeedPerTooth_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/min-feed-per-tooth-mm")]
        public IActionResult UpdateNcOptMinFeedPerTooth(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MinFeedPerTooth_mm = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MaxFeedPerTooth_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/max-feed-per-tooth-mm")]
        public IActionResult UpdateNcOptMaxFeedPerTooth(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                // The body is text so that empty can mean no limit: "" stores positive infinity,
                // while "abc" answers 400 and changes nothing. Parsing happens before the options
                // object is created.
                if (ParseLimit(value) is not { } number) return NotANumber(value);
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MaxFeedPerTooth_mm = number;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.ExtendedPreDistance_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/extended-pre-distance-mm")]
        public IActionResult UpdateNcOptExtendedPreDistance(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.ExtendedPreDistance_mm = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.ExtendedPostDistance_mm at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/extended-post-distance-mm")]
        public IActionResult UpdateNcOptExtendedPostDistance(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.ExtendedPostDistance_mm = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MinFeedrate_mmdmin at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/min-feedrate-mmdmin")]
        public IActionResult UpdateNcOptMinFeedrate(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MinFeedrate_mmdmin = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MaxFeedrate_mmdmin at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/max-feedrate-mmdmin")]
        public IActionResult UpdateNcOptMaxFeedrate(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MaxFeedrate_mmdmin = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.RapidFeed_mmdmin at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/rapid-feed-mmdmin")]
        public IActionResult UpdateNcOptRapidFeed(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.RapidFeed_mmdmin = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MaxAcceleration_mmds2 at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/max-acceleration-mmds2")]
        public IActionResult UpdateNcOptMaxAcceleration(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MaxAcceleration_mmds2 = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MaxJerk_mmds3 at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/max-jerk-mmds3")]
        public IActionResult UpdateNcOptMaxJerk(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MaxJerk_mmds3 = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.PreferedForce_N at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/prefered-force-n")]
        public IActionResult UpdateNcOptPreferedForce(string path, [FromBody] string value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                // Same text rule as the feed-per-tooth limit: empty stores positive infinity, and
                // text that is not a number answers 400.
                if (ParseLimit(value) is not { } number) return NotANumber(value);
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.PreferedForce_N = number;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.YieldingSafetyFactor at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/yielding-safety-factor")]
        public IActionResult UpdateNcOptYieldingSafetyFactor(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.YieldingSafetyFactor = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.ThermalYieldSafetyFactor at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/thermal-yield-safety-factor")]
        public IActionResult UpdateNcOptThermalYieldSafetyFactor(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.ThermalYieldSafetyFactor = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MaxSpindleTorqueSafetyFactor at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/spindle-torque-safety-factor")]
        public IActionResult UpdateNcOptSpindleTorqueSafetyFactor(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MaxSpindleTorqueSafetyFactor = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.MaxSpindlePowerSafetyFactor at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/spindle-power-safety-factor")]
        public IActionResult UpdateNcOptSpindlePowerSafetyFactor(string path, [FromBody] double value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.MaxSpindlePowerSafetyFactor = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableForwardCompensation at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-forward-compensation")]
        public IActionResult UpdateNcOptEnableForwardCompensation(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableForwardCompensation = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableSideCompensation at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-side-compensation")]
        public IActionResult UpdateNcOptEnableSideCompensation(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableSideCompensation = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }

        /// <summary>
        /// Updates NcOptOption.EnableDepthCompensation at a given path
        /// </summary>
        [HttpPut("commands/{path}/ncoptoption/enable-depth-compensation")]
        public IActionResult UpdateNcOptEnableDepthCompensation(string path, [FromBody] bool value)
        {
            var command = GetCommandByPath(path);
            if (command is NcOptOptionCommand cmd)
            {
                if (cmd.NcOptOption == null) cmd.NcOptOption = new Hi.NcOpt.NcOptOption();
                cmd.NcOptOption.EnableDepthCompensation = value;
                return Ok(new { success = true });
            }
            return Ok(Common.ApiError.CommandTypeMismatch(nameof(NcOptOptionCommand), "Command at path"));
        }
        /// <summary>
        /// The named root a pick writes under, the picked entry under it
        /// </summary>
        public sealed class CommandFieldPick
        {
            /// <summary>
            /// Named root the pick lies under; the pick endpoint accepts ProjectDirectory, or
            /// ResourceDir for fields that declare a resource folder.
            /// </summary>
            public string? RootName { get; set; }
            /// <summary>
            /// Entry under that root; null means the root itself, and backslashes are read as
            /// forward slashes.
            /// </summary>
            public string? Rel { get; set; }
        }
    }
}
