// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MachiningSteps;
using Hi.Scripting;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Hi.MachiningProcs;

/// <summary>
/// Compiles step variable formulas: a formula's body is a C# expression over <c>step</c> (a
/// <see cref="MachiningStep"/>) whose value is a number, or null for no value.
/// </summary>
public static class StepVariableCompiler
{
    /// <summary>An error of a formula, at its 1-based line and column in the body.</summary>
    public sealed record Error(string Id, string Message, int Line, int Column);

    /// <summary>The outcome of compiling one body: its function, or null with its errors.</summary>
    public sealed record Result(Func<MachiningStep, double?>? Func, IReadOnlyList<Error> Errors);

    private const string Prefix = "new System.Func<Hi.MachiningSteps.MachiningStep, double?>[]\n{\n((Hi.MachiningSteps.MachiningStep step) =>\n";
    private const string Suffix = "\n),\n}";
    private static readonly int PrefixLines = Prefix.Count(c => c == '\n');

    /// <summary>Compiles each body; the results are in the bodies' order.</summary>
    public static IReadOnlyList<Result> Compile(IReadOnlyList<string?> bodies, ScriptOptions options, ScriptAccess access)
        => bodies.Select(body =>
        {
            var (script, errors) = CheckScript(body, options, access);
            if (script == null || errors.Count > 0)
                return new Result(null, errors);
            var functions = (Func<MachiningStep, double?>[])script.RunAsync().GetAwaiter().GetResult().ReturnValue;
            return new Result(functions[0], []);
        }).ToList();

    /// <summary>The errors of a body: the policy's refusal, the compiler's errors, and the uses the normal access does not allow.</summary>
    public static IReadOnlyList<Error> Check(string? body, ScriptOptions options, ScriptAccess access) => CheckScript(body, options, access).Errors;

    private static (Script<object>? Script, IReadOnlyList<Error> Errors) CheckScript(string? body, ScriptOptions options, ScriptAccess access)
    {
        if (access == ScriptAccess.Off)
            return (null, [new Error("StepVariableOff", "Step formulas are off by the scripting policy (Scripting:StepFormula Off).", 1, 1)]);
        if (string.IsNullOrWhiteSpace(body))
            return (null, [new Error("StepVariableEmpty", "The formula is empty.", 1, 1)]);
        var script = MissionScriptCheck.CreateScript(Prefix + body + Suffix, options);
        var check = MissionScriptCheck.Check(script);
        var errors = check.CompileErrors.Select(d =>
        {
            var at = d.Location.GetLineSpan().StartLinePosition;
            return new Error(d.Id, d.GetMessage(System.Globalization.CultureInfo.InvariantCulture), Math.Max(1, at.Line - PrefixLines + 1), at.Character + 1);
        }).ToList();
        if (access == ScriptAccess.Normal)
        {
            errors.AddRange(check.Rejections.Select(r => new Error("StepVariableNotAllowed",
                $"[{r.Subject}] is not allowed in a step formula under Scripting:StepFormula Normal ({r.Reason}).", Math.Max(1, r.Line - PrefixLines), r.Column)));
        }
        return (script, errors);
    }
}
