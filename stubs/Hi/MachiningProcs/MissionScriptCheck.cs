// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;

namespace Hi.MachiningProcs;

/// <summary>A use in a mission script that the normal scripting access does not allow.</summary>
/// <param name="Subject">What is used: a directive or the full name of a type or member.</param>
/// <param name="Reason">Why it is not allowed.</param>
/// <param name="Line">The 1-based line of the use.</param>
/// <param name="Column">The 1-based column of the use.</param>
public sealed record ScriptRejection(string Subject, string Reason, int Line, int Column);

/// <summary>The outcome of <see cref="MissionScriptCheck.Check"/>.</summary>
/// <param name="CompileErrors">The script's compile errors (the rejections are not looked for while there are any).</param>
/// <param name="Rejections">The uses the normal access does not allow.</param>
public sealed record MissionScriptCheckResult(IReadOnlyList<Diagnostic> CompileErrors, IReadOnlyList<ScriptRejection> Rejections);

/// <summary>
/// Compiles mission scripts without running them and finds the uses that the normal scripting access
/// (<see cref="Scripting.ScriptAccess.Normal"/>) does not allow: file, network, process, reflection and
/// interop APIs, and <c>#r</c>/<c>#load</c> directives.
/// </summary>
public static class MissionScriptCheck
{
    /// <summary>Namespaces whose types a normal script may not use.</summary>
    private static readonly string[] DeniedNamespaces =
    [
        "System.IO", "System.Net", "System.Reflection", "System.Runtime.InteropServices", "System.Runtime.Loader",
        "System.Diagnostics.Tracing", "Microsoft.Win32", "System.Security.Cryptography.X509Certificates",
    ];

    /// <summary>Types a normal script may not use.</summary>
    private static readonly string[] DeniedTypes =
    [
        "System.Diagnostics.Process", "System.Diagnostics.ProcessStartInfo", "System.AppDomain", "System.Activator",
        "System.Threading.Thread", "System.Runtime.CompilerServices.Unsafe", "System.Runtime.CompilerServices.RuntimeHelpers",
    ];

    /// <summary>Members a normal script may not call.</summary>
    private static readonly string[] DeniedMembers =
    [
        "System.Environment.Exit", "System.Environment.FailFast", "System.Environment.SetEnvironmentVariable",
        "System.GC.Collect", "System.Type.GetType", "System.Type.InvokeMember",
    ];

    /// <summary>Creates the script of <paramref name="code"/> with <paramref name="options"/>, typed against <paramref name="globalsType"/>.</summary>
    public static Script<object> CreateScript(string code, ScriptOptions options, Type? globalsType = null, InteractiveAssemblyLoader? loader = null)
        => CSharpScript.Create(code ?? "", options, globalsType, loader);

    /// <summary>Compiles the script; without compile errors, finds the uses the normal access does not allow.</summary>
    public static MissionScriptCheckResult Check(Script script)
    {
        var compilation = script.GetCompilation();
        var errors = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        if (errors.Count > 0)
            return new MissionScriptCheckResult(errors, []);
        var rejections = new List<ScriptRejection>();
        foreach (var tree in compilation.SyntaxTrees)
        {
            var root = tree.GetRoot();
            foreach (var directive in root.DescendantTrivia().Where(t =>
                         t.IsKind(SyntaxKind.ReferenceDirectiveTrivia) || t.IsKind(SyntaxKind.LoadDirectiveTrivia)))
            {
                var line = directive.GetLocation().GetLineSpan().StartLinePosition;
                rejections.Add(new ScriptRejection(directive.ToString().Trim(), "directives that bring in other code", line.Line + 1, line.Character + 1));
            }
            var model = compilation.GetSemanticModel(tree);
            var seen = new HashSet<(string, int, int)>();
            foreach (var node in root.DescendantNodes())
            {
                if (node is not (IdentifierNameSyntax or GenericNameSyntax or ObjectCreationExpressionSyntax))
                    continue;
                var symbol = model.GetSymbolInfo(node).Symbol;
                if (symbol == null)
                    continue;
                var reason = Denial(symbol);
                if (reason == null)
                    continue;
                var line = node.GetLocation().GetLineSpan().StartLinePosition;
                var subject = Subject(symbol);
                if (seen.Add((subject, line.Line, line.Character)))
                    rejections.Add(new ScriptRejection(subject, reason, line.Line + 1, line.Character + 1));
            }
            foreach (var unsafeNode in root.DescendantNodes().Where(n => n.IsKind(SyntaxKind.UnsafeStatement)))
            {
                var line = unsafeNode.GetLocation().GetLineSpan().StartLinePosition;
                rejections.Add(new ScriptRejection("unsafe", "unsafe code", line.Line + 1, line.Character + 1));
            }
        }
        return new MissionScriptCheckResult([], rejections);
    }

    /// <summary>The rejection as a sentence for people.</summary>
    public static string Describe(ScriptRejection rejection)
        => $"[{rejection.Subject}] is not allowed in a mission script under Scripting:MissionScript Normal ({rejection.Reason}), line {rejection.Line}, column {rejection.Column}.";

    private static string Subject(ISymbol symbol) => symbol switch
    {
        IMethodSymbol { MethodKind: MethodKind.Constructor } ctor => ctor.ContainingType.ToDisplayString(),
        INamedTypeSymbol type => type.ToDisplayString(),
        INamespaceSymbol ns => ns.ToDisplayString(),
        _ => symbol.ContainingType != null ? symbol.ContainingType.ToDisplayString() + "." + symbol.Name : symbol.ToDisplayString(),
    };

    private static string? Denial(ISymbol symbol)
    {
        if (symbol is ILocalSymbol or IParameterSymbol or IRangeVariableSymbol or ILabelSymbol or IDiscardSymbol)
            return null;
        var type = symbol as INamedTypeSymbol ?? symbol.ContainingType;
        if (symbol is not INamespaceSymbol && type != null)
        {
            var typeName = type.OriginalDefinition.ToDisplayString();
            if (DeniedTypes.Contains(typeName))
                return "a type outside the normal scripting API";
            if (symbol is not INamedTypeSymbol && DeniedMembers.Contains(typeName + "." + symbol.Name))
                return "a member outside the normal scripting API";
            var ns = type.ContainingNamespace?.ToDisplayString() ?? "";
            if (DeniedNamespaces.Any(denied => ns == denied || ns.StartsWith(denied + ".", StringComparison.Ordinal)))
                return "a namespace outside the normal scripting API";
        }
        return null;
    }
}
