// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs;

/// <summary>Why the spindle quantities of a play have no value.</summary>
public enum SpindleCapabilityAbsence
{
    /// <summary>No spindle capability is set.</summary>
    NotSet,
    /// <summary>The spindle capability file could not be read.</summary>
    Unreadable,
    /// <summary>The capability has no continuous torque or power contour.</summary>
    Incomplete,
    /// <summary>The capability's contour has no points.</summary>
    ContourWithoutPoints,
}

/// <summary>The step keys a play leaves without values, and why.</summary>
public sealed class StepKeyAbsence
{
    /// <summary>No key is absent.</summary>
    public static StepKeyAbsence None { get; } = new(new HashSet<string>(StringComparer.Ordinal), SpindleCapabilityAbsence.NotSet, null, null);

    /// <summary>Creates an absence.</summary>
    public StepKeyAbsence(IReadOnlySet<string> keys, SpindleCapabilityAbsence spindleCapability, string? spindleCapabilityFile, string? fault)
    {
        Keys = keys;
        SpindleCapability = spindleCapability;
        SpindleCapabilityFile = spindleCapabilityFile;
        Fault = fault;
    }

    /// <summary>The keys without values.</summary>
    public IReadOnlySet<string> Keys { get; }

    /// <summary>Why the spindle quantities are missing.</summary>
    public SpindleCapabilityAbsence SpindleCapability { get; }

    /// <summary>The spindle capability file involved, or null.</summary>
    public string? SpindleCapabilityFile { get; }

    /// <summary>The fault met reading it, or null.</summary>
    public string? Fault { get; }

    /// <summary>No key is absent.</summary>
    public bool IsEmpty => Keys.Count == 0;
}

/// <summary>The step ranges (inclusive step indexes) of a play by what was on or off while they were built.</summary>
public sealed class PlayedUnderRanges
{
    /// <summary>Steps built with collision detection off.</summary>
    public IReadOnlyList<(int From, int To)> CollisionDetectionOff { get; init; } = [];

    /// <summary>The collision detection switches were too many to list.</summary>
    public bool CollisionDetectionTruncated { get; init; }

    /// <summary>Some step was built with collision detection off.</summary>
    public bool AnyCollisionDetectionOff { get; init; }

    /// <summary>Steps built with collision detection on that answered no result (no licence or no chain).</summary>
    public IReadOnlyList<(int From, int To)> CollisionDetectionRefused { get; init; } = [];

    /// <summary>Those ranges were too many to list.</summary>
    public bool CollisionDetectionRefusedTruncated { get; init; }

    /// <summary>Some step was built with collision detection answering no result.</summary>
    public bool AnyCollisionDetectionRefused { get; init; }

    /// <summary>Steps from a CSV program.</summary>
    public IReadOnlyList<(int From, int To)> CsvProgram { get; init; } = [];

    /// <summary>Those ranges were too many to list.</summary>
    public bool CsvProgramTruncated { get; init; }

    /// <summary>Some step came from a CSV program.</summary>
    public bool AnyCsvProgram { get; init; }

    /// <summary>Steps built with the physics off.</summary>
    public IReadOnlyList<(int From, int To)> PhysicsOff { get; init; } = [];

    /// <summary>Those ranges were too many to list.</summary>
    public bool PhysicsOffTruncated { get; init; }

    /// <summary>Some step was built with the physics off.</summary>
    public bool AnyPhysicsOff { get; init; }

    /// <summary>Some step was built with the physics on.</summary>
    public bool AnyPhysicsOn { get; init; }
}

/// <summary>What the steps on the strip were played under.</summary>
public sealed class PlayedUnderFacts
{
    /// <summary>The steps on the strip.</summary>
    public int StepCount { get; init; }

    /// <summary>The strip holds a recorded play under review.</summary>
    public bool UnderReview { get; init; }

    /// <summary>The ranges by what was on or off.</summary>
    public PlayedUnderRanges Ranges { get; init; } = new();

    /// <summary>Some step carries a physics result.</summary>
    public bool AnyPhysicsResult { get; init; }

    /// <summary>A spindle capability is set.</summary>
    public bool HasSpindleCapability { get; init; }

    /// <summary>The file the capability was read from, or null when embedded or none.</summary>
    public string? SpindleCapabilityFileName { get; init; }

    /// <summary>The capability's name, or null.</summary>
    public string? SpindleCapabilityName { get; init; }

    /// <summary>The tools whose stress ratio no cut evaluated.</summary>
    public IReadOnlyList<int> ToolsWhoseStressRatioWasNeverEvaluated { get; init; } = [];
}
