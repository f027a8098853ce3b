// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

public partial struct mat4d_t
{
    /// <summary>Whether all 16 values are finite numbers.</summary>
    public bool IsFinite => M.All(double.IsFinite);
}
