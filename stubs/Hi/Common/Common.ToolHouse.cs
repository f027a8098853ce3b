// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common;

/// <summary>An object that makes a deep copy of itself.</summary>
public interface IDuplicate
{
    /// <summary>A deep copy.</summary>
    object Duplicate();
}

/// <summary>An object with a short note that sums it up.</summary>
public interface IAbstractNote
{
    /// <summary>The summing-up note.</summary>
    string AbstractNote { get; }
}

/// <summary>An object that keeps cached data derived from its settings.</summary>
public interface IClearCache
{
    /// <summary>Drops the cached data; it is derived again on the next read.</summary>
    void ClearCache();
}
