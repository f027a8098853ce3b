// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Scripting;

/// <summary>How far a kind of script may run.</summary>
public enum ScriptAccess
{
    /// <summary>Scripts of this kind do not run.</summary>
    Off,
    /// <summary>Scripts run with the normal API.</summary>
    Normal,
    /// <summary>Scripts run with the full API.</summary>
    Full,
}

/// <summary>The process's scripting policy: one access level for each kind of script.</summary>
public sealed record ScriptingPolicy(ScriptAccess MissionScript, ScriptAccess NcEmbedded, ScriptAccess StepFormula)
{
    private static ScriptingPolicy? _configured;

    /// <summary>The library's own default: every kind runs with the normal API.</summary>
    public static ScriptingPolicy LibraryDefault { get; } = new(ScriptAccess.Normal, ScriptAccess.Normal, ScriptAccess.Normal);

    /// <summary>The process's policy: the configured one, else the library default.</summary>
    public static ScriptingPolicy Current => Volatile.Read(ref _configured) ?? LibraryDefault;

    /// <summary>Fixes the process's policy; false when it was fixed before (the first one stays).</summary>
    public static bool TryConfigure(ScriptingPolicy policy)
        => Interlocked.CompareExchange(ref _configured, policy, null) == null || _configured == policy;

    /// <summary>Reads an access level by its name, ignoring case.</summary>
    public static bool TryParseAccess(string? text, out ScriptAccess access)
        => Enum.TryParse(text?.Trim(), true, out access) && Enum.IsDefined(access);

    /// <inheritdoc/>
    public override string ToString() => $"MissionScript {MissionScript}, NcEmbedded {NcEmbedded}, StepFormula {StepFormula}";
}
