// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers.Dependencys;

/// <summary>The hard NC environment is one of the runner's dependencies.</summary>
public partial class HardNcEnv : INcDependency { }
