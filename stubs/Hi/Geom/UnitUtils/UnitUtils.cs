// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom.UnitUtils;

/// <summary>Stand-in.</summary>
public enum PhysicsUnit
{
}
