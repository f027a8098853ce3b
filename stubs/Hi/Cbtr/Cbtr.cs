// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Cbtr;

/// <summary>A cube tree: the voxel model of a workpiece.</summary>
public class CubeTree
{
    private static long _dispCacheMb = 600;

    /// <summary>The size in MB of the process's display cache of cube trees.</summary>
    public static long DispCacheMb
    {
        get => Interlocked.Read(ref _dispCacheMb);
        set => Interlocked.Exchange(ref _dispCacheMb, value);
    }
}
