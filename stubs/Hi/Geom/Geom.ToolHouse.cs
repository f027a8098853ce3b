// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

/// <summary>An object that describes a profile of revolution.</summary>
public interface IGetZrList
{
    /// <summary>The profile, from the lowest point upward.</summary>
    IReadOnlyList<PairZr> GetZrList();
}

public partial class Cylindroid : IGetZrList
{
    /// <inheritdoc/>
    public IReadOnlyList<PairZr> GetZrList() => PairZrs.OrderBy(p => p.Z).ToList();
}

public partial class ExtendedCylinder
{
    /// <summary>A cylinder with no start section and no length.</summary>
    public ExtendedCylinder() { }
}
