// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

public partial struct vec3d_t
{
    /// <summary>Every component is NaN.</summary>
    public readonly bool IsAllNaN => double.IsNaN(x) && double.IsNaN(y) && double.IsNaN(z);

    /// <summary>Every component is a finite number.</summary>
    public readonly bool IsAllFinite => double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);

    /// <summary>The component of <paramref name="axis"/>: 0 x, 1 y, 2 z.</summary>
    public readonly double At(int axis) => axis switch
    {
        0 => x,
        1 => y,
        2 => z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, "The axis is 0, 1 or 2."),
    };

    /// <summary>The point <paramref name="p"/> transformed by <paramref name="mat"/> (<c>mat.Transform(p)</c>).</summary>
    public static vec3d_t operator *(vec3d_t p, mat4d_t mat) => mat.Transform(p);
}

public partial struct mat4d_t
{
    /// <summary>Every element differs from <paramref name="other"/>'s by at most <paramref name="tolerance"/>.</summary>
    public bool EqualsByTolerance(mat4d_t other, double tolerance)
    {
        for (var i = 0; i < 16; i++)
        {
            if (!(Math.Abs(M[i] - other.M[i]) <= tolerance))
                return false;
        }
        return true;
    }
}
