// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Coloring;

namespace Hi.Milling;

/// <summary>The milling guide of a project: how its steps are coloured and charted.</summary>
public partial class MillingGuide
{
    /// <summary>The colour guides of the steps, by key; it exists from construction and is never replaced.</summary>
    public DictionaryColorGuide DictionaryColorGuide { get; } = new();
}
