// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningSteps;

/// <summary>Stand-in.</summary>
public class MachiningStep
{
}

/// <summary>Stand-in.</summary>
public class PresentAccess
{
}
