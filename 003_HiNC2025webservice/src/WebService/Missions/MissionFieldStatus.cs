using Hi.MachiningProcs;
using Hi.Scripting;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;

namespace SyleMex_webservice.Missions;

/// <summary>
/// A refusal the server gives about an edit. <c>Message</c> is the reason,
/// and <c>Code</c>/<c>Args</c> let the client render it again later.
/// </summary>
public sealed record MissionFieldRefusal(string Message, string? Code = null, object? Args = null);

/// <summary>
/// A status shown beside a path field. <c>Tone</c> is one of "ok", "muted",
/// "warn" or "bad"; <c>Code</c> and <c>Args</c> describe the message.
/// </summary>
public sealed record MissionPathFieldStatus(
    string Tone,
    string Code,
    Dictionary<string, object> Args)
{
    /// <summary>
    /// A null args becomes an empty dictionary, so Args from these factories is never null.
    /// </summary>
    public static MissionPathFieldStatus Ok(string code, Dictionary<string, object>? args = null) =>
        new("ok", code, args ?? new Dictionary<string, object>());

    public static MissionPathFieldStatus Muted(string code, Dictionary<string, object>? args = null) =>
        new("muted", code, args ?? new Dictionary<string, object>());

    public static MissionPathFieldStatus Warn(string code, Dictionary<string, object>? args = null) =>
        new("warn", code, args ?? new Dictionary<string, object>());

    public static MissionPathFieldStatus Bad(string code, Dictionary<string, object>? args = null) =>
        new("bad", code, args ?? new Dictionary<string, object>());

    /// <summary>
    /// The Args dictionary is placed into the wire map as the same instance.
    /// </summary>
    public Dictionary<string, object> ToWire() => new()
    {
        ["tone"] = Tone,
        ["code"] = Code,
        ["args"] = Args,
    };
}

/// <summary>
/// The per-request surroundings a path field is judged against.
/// </summary>
public sealed record MissionFieldContext(
    string BaseDirectory,
    LocalProjectService Project,
    IReadOnlyList<Hi.SessionCommands.ISessionCommand> CommandsAhead);

/// <summary>
/// Compile-only check of mission script bodies through
/// <see cref="Hi.MachiningProcs.MissionScriptCheck"/>. Scripts are never
/// executed; the result is mapped to plain data transfer objects.
/// </summary>
public class ScriptCompileCheckService
{
    private readonly LocalProjectService _local;

    /// <summary>
    /// Id of the diagnostic emitted when mission scripting is switched off.
    /// </summary>
    public const string OffDiagnosticId = "ScriptOff";

    /// <summary>
    /// Id of the diagnostics emitted when the script body was rejected by policy.
    /// </summary>
    public const string NotAllowedDiagnosticId = "ScriptNotAllowed";

    /// <summary>
    /// True for the two policy diagnostics; false for compiler diagnostics.
    /// </summary>
    public static bool IsPolicyDiagnostic(ScriptDiagnosticDto diagnostic) =>
        diagnostic.Id is OffDiagnosticId or NotAllowedDiagnosticId;

    public ScriptCompileCheckService(LocalProjectService local)
    {
        _local = local;
    }

    /// <summary>
    /// Compiles one script body and returns its diagnostics. When scripting is
    /// off, returns a single policy diagnostic. When scripting is on, compile
    /// errors or policy rejections are returned first; otherwise the parse,
    /// emit or warning diagnostics of the compilation are returned.
    /// </summary>
    public List<ScriptDiagnosticDto> Check(string scriptText)
    {
        var policy = _local.ScriptingPolicy;

        if (policy.MissionScript == ScriptAccess.Off)
        {
            return
            [
                new ScriptDiagnosticDto
                {
                    Id = OffDiagnosticId,
                    Severity = "Error",
                    Message = "Script rows are not run: Scripting:MissionScript is Off in HiNC's settings.",
                    Line = 1,
                    Column = 1,
                },
            ];
        }

        // The script is built once and serves both the policy check and the compile pass below.
        var script = MissionScriptCheck.CreateScript(scriptText, _local.ScriptOptions, typeof(SessionShell), CheckLoader);
        // Only Normal access runs the policy check. Any other access that is not Off goes straight
        // to the compiler diagnostics, so no NotAllowed results come from it.
        if (policy.MissionScript == ScriptAccess.Normal)
        {
            var result = MissionScriptCheck.Check(script);
            // Compile errors take precedence over rejections, so a script that fails to compile
            // never reports its policy rejections.
            if (result.CompileErrors.Count > 0)
                return result.CompileErrors.Select(ToDto).ToList();
            if (result.Rejections.Count > 0)
            {
                return result.Rejections.Select(rejection => new ScriptDiagnosticDto
                {
                    Id = NotAllowedDiagnosticId,
                    Severity = "Error",
                    Message = MissionScriptCheck.Describe(rejection),
                    Subject = rejection.Subject,
                    Line = rejection.Line,
                    Column = rejection.Column,
                }).ToList();
            }
        }

        return CompileDiagnostics(script.GetCompilation())
            .Select(ToDto).ToList();
    }

    private static IEnumerable<Diagnostic> CompileDiagnostics(Compilation compilation)
    {
        // Parse errors come first. Only when there are none are emit errors looked at, and only
        // when neither has errors are warnings returned.
        if (compilation.GetParseDiagnostics().Any(IsError))
            return compilation.GetParseDiagnostics().Where(IsError);

        // Emitting to Stream.Null gets the diagnostics of a full emit without keeping any output.
        var compileDiagnostics = compilation.Emit(Stream.Null).Diagnostics;
        if (compileDiagnostics.Any(IsError))
            return compileDiagnostics.Where(IsError);

        // Info and hidden diagnostics are dropped, so a clean script yields an empty list.
        return compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Warning);
    }

    private static bool IsError(Diagnostic d) => d.Severity == DiagnosticSeverity.Error;

    /// <summary>
    /// Walks a command tree and checks every
    /// <see cref="Hi.SessionCommands.ScriptCommand"/> in it. Entries of a
    /// <see cref="Hi.SessionCommands.ListCommand"/> that are disabled are skipped.
    /// </summary>
    public List<ScriptCompileResultDto> CheckEnabledScripts(Hi.SessionCommands.ISessionCommand rootCommand)
    {
        var results = new List<ScriptCompileResultDto>();
        Walk(rootCommand, "root", results);
        return results;
    }

    private void Walk(Hi.SessionCommands.ISessionCommand command, string path,
        List<ScriptCompileResultDto> results)
    {
        {
            var scriptCommand = command as Hi.SessionCommands.ScriptCommand;
            if (scriptCommand != null)
            {
                {
                    // Policy diagnostics also carry Severity "Error", so a NotAllowed row always
                    // has HasErrors true.
                    var diagnostics = Check(scriptCommand.ScriptText);
                    results.Add(new ScriptCompileResultDto
                    {
                        Path = path,
                        Title = scriptCommand.ScriptTitle ?? "",
                        HasErrors = diagnostics.Any(d => d.Severity == "Error"),
                        NotAllowed = diagnostics.Any(IsPolicyDiagnostic),
                        Diagnostics = diagnostics,
                    });
                }
            
                // A script command is a leaf, and its children (if any) are not walked.
                return;
            }
        }
    
        {
            var listCommand = command as Hi.SessionCommands.ListCommand;
            if (listCommand == null)
            {
                // A command that is neither a script nor a list adds nothing.
                return;
            }
        
            // The loop walks a copy of the entry list, so changes to the list during the walk do
            // not affect it.
            var entries = new List<Hi.SessionCommands.EnablingWrapper>(listCommand.CommandEntryList);
            for (int i = 0; i < entries.Count; i++)
            {
                Hi.SessionCommands.EnablingWrapper? wrapper = entries[i];
                // Skipped entries still use up their index, so a path always matches the entry's
                // position in the list.
                if (wrapper?.Command == null)
                    continue;
                if (!wrapper.IsEnabled)
                    continue;

                // Children of the root are numbered "0", "1" and so on. Deeper ones append to the
                // parent, for example entry 0 of entry 1 is "1.0".
                var childPath = path == "root" ? i.ToString() : $"{path}.{i}";
                Walk(wrapper.Command, childPath, results);
            }
        }
    }

    /// <summary>
    /// Maps a Roslyn diagnostic to its data transfer object, with 1-based
    /// line and column and the message in the invariant culture.
    /// </summary>
    private static ScriptDiagnosticDto ToDto(Diagnostic d)
    {
        var mapped = d.Location.GetMappedLineSpan().StartLinePosition;
        return new ScriptDiagnosticDto
        {
            Id = d.Id,
            Severity = d.Severity.ToString(),
            Message = d.GetMessage(System.Globalization.CultureInfo.InvariantCulture),
            Line = mapped.Line + 1,
            Column = mapped.Character + 1,
        };
    }

    /// <summary>
    /// One loader is shared by every check on every instance.
    /// </summary>
    private static readonly InteractiveAssemblyLoader CheckLoader = new();
}

/// <summary>
/// One diagnostic from <see cref="ScriptCompileCheckService.Check"/>.
/// </summary>
public class ScriptDiagnosticDto
{
    public string? Id { get; set; }
    public string Severity { get; set; }
    public string Message { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }
    /// <summary>
    /// The subject of a policy rejection; null for compiler diagnostics.
    /// </summary>
    public string? Subject { get; set; }
}

/// <summary>
/// One script row's compile-check outcome, addressed by a dot-path into the
/// command tree ("root", "0", "1.0").
/// </summary>
public class ScriptCompileResultDto
{
    public string Path { get; set; }
    public string? Title { get; set; }
    public bool HasErrors { get; set; }
    /// <summary>
    /// True when this row carries a <see cref="ScriptCompileCheckService.IsPolicyDiagnostic"/> in
    /// <c>Diagnostics</c>.
    /// </summary>
    public bool NotAllowed { get; set; }
    public List<ScriptDiagnosticDto> Diagnostics { get; set; }
}
