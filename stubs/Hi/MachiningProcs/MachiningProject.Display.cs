// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Coloring;
using Hi.Milling;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The milling guide: how the project's steps are coloured and charted.</summary>
    public MillingGuide MillingGuide { get; set; } = new();

    /// <summary>The colour guides of the steps: the milling guide's (one storage).</summary>
    public DictionaryColorGuide? DictionaryColorGuide => MillingGuide?.DictionaryColorGuide;
}
