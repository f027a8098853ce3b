// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

/// <summary>A 2D vector of doubles.</summary>
public struct vec2d_t
{
    /// <summary>The components.</summary>
    public double x, y;

    /// <summary>Creates a vector.</summary>
    public vec2d_t(double x, double y)
    {
        this.x = x;
        this.y = y;
    }

    /// <inheritdoc/>
    public override string ToString() => FormattableString.Invariant($"({x}, {y})");
}

/// <summary>A 3D vector of doubles.</summary>
public partial struct vec3d_t : IEquatable<vec3d_t>
{
    /// <summary>The components.</summary>
    public double x, y, z;

    /// <summary>Creates a vector.</summary>
    public vec3d_t(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    /// <summary>The zero vector.</summary>
    public static vec3d_t Zero => new(0, 0, 0);

    /// <summary>The squared length.</summary>
    public readonly double LengthSquare => x * x + y * y + z * z;

    /// <summary>The length.</summary>
    public readonly double Length => Math.Sqrt(LengthSquare);

    /// <summary>The vector scaled to length 1.</summary>
    public readonly vec3d_t GetNormalized() => this / Length;

    /// <summary>The cross product.</summary>
    public readonly vec3d_t Cross(vec3d_t o) => new(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);

    /// <summary>Component i (0, 1 or 2).</summary>
    public double this[int i]
    {
        readonly get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
        set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
    }

#pragma warning disable CS1591
    public static vec3d_t operator +(vec3d_t a, vec3d_t b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static vec3d_t operator -(vec3d_t a, vec3d_t b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static vec3d_t operator -(vec3d_t a) => new(-a.x, -a.y, -a.z);
    public static vec3d_t operator *(vec3d_t a, double s) => new(a.x * s, a.y * s, a.z * s);
    public static vec3d_t operator *(double s, vec3d_t a) => a * s;
    public static vec3d_t operator /(vec3d_t a, double s) => new(a.x / s, a.y / s, a.z / s);
    public static bool operator ==(vec3d_t a, vec3d_t b) => a.Equals(b);
    public static bool operator !=(vec3d_t a, vec3d_t b) => !a.Equals(b);
#pragma warning restore CS1591

    /// <inheritdoc/>
    public readonly bool Equals(vec3d_t o) => x == o.x && y == o.y && z == o.z;
    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is vec3d_t o && Equals(o);
    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(x, y, z);
    /// <inheritdoc/>
    public override readonly string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
}

/// <summary>An axis-aligned box.</summary>
public partial struct box3d_t
{
    /// <summary>The low and high corners.</summary>
    public vec3d_t Min, Max;

    /// <summary>Creates a box from its corners.</summary>
    public box3d_t(vec3d_t min, vec3d_t max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>Creates a box from its corner coordinates.</summary>
    public box3d_t(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        : this(new vec3d_t(minX, minY, minZ), new vec3d_t(maxX, maxY, maxZ)) { }

    /// <summary>An empty box, inside out, that any expansion replaces.</summary>
    public static box3d_t ReversedPoleBox => new(
        new vec3d_t(double.MaxValue, double.MaxValue, double.MaxValue),
        new vec3d_t(double.MinValue, double.MinValue, double.MinValue));

    /// <summary>Whether the box holds anything.</summary>
    public readonly bool IsValid => Min.x <= Max.x && Min.y <= Max.y && Min.z <= Max.z;

    /// <summary>The box's centre.</summary>
    public readonly vec3d_t Center => (Min + Max) / 2;

    /// <summary>The box's size.</summary>
    public readonly vec3d_t Size => Max - Min;

    /// <summary>Grows the box to hold a point.</summary>
    public void Expand(vec3d_t p)
    {
        Min = new vec3d_t(Math.Min(Min.x, p.x), Math.Min(Min.y, p.y), Math.Min(Min.z, p.z));
        Max = new vec3d_t(Math.Max(Max.x, p.x), Math.Max(Max.y, p.y), Math.Max(Max.z, p.z));
    }

    /// <summary>A copy of the box grown to hold a point.</summary>
    public readonly box3d_t Expanded(vec3d_t p)
    {
        var box = this;
        box.Expand(p);
        return box;
    }

    /// <summary>Grows the box to hold another.</summary>
    public void Expand(box3d_t b)
    {
        if (!b.IsValid) return;
        Expand(b.Min);
        Expand(b.Max);
    }

    /// <inheritdoc/>
    public override readonly string ToString() => $"[{Min} - {Max}]";
}

/// <summary>Something that can grow a box to hold itself.</summary>
public interface IExpandToBox3d
{
    /// <summary>Grows <paramref name="dst"/> to hold this.</summary>
    void ExpandToBox3d(ref box3d_t dst);
}

/// <summary>A 4x4 matrix of doubles, row-major, acting on column vectors.</summary>
public partial struct mat4d_t
{
    private double[] _m;

    private double[] M => _m ??= Identity();

    private static double[] Identity() => [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

    /// <summary>The identity.</summary>
    public static mat4d_t Idt => new() { _m = Identity() };

    /// <summary>Creates a matrix from its 16 values, row by row.</summary>
    public mat4d_t(double m00, double m01, double m02, double m03,
        double m10, double m11, double m12, double m13,
        double m20, double m21, double m22, double m23,
        double m30, double m31, double m32, double m33)
    {
        _m = [m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33];
    }

    /// <summary>A translation.</summary>
    public mat4d_t(vec3d_t translation)
    {
        _m = Identity();
        _m[3] = translation.x;
        _m[7] = translation.y;
        _m[11] = translation.z;
    }

    /// <summary>A rotation of <paramref name="angle_rad"/> about <paramref name="axis"/> through the origin.</summary>
    public mat4d_t(vec3d_t axis, double angle_rad)
    {
        var a = axis.GetNormalized();
        double c = Math.Cos(angle_rad), s = Math.Sin(angle_rad), t = 1 - c;
        _m = [t * a.x * a.x + c, t * a.x * a.y - s * a.z, t * a.x * a.z + s * a.y, 0,
            t * a.x * a.y + s * a.z, t * a.y * a.y + c, t * a.y * a.z - s * a.x, 0,
            t * a.x * a.z - s * a.y, t * a.y * a.z + s * a.x, t * a.z * a.z + c, 0,
            0, 0, 0, 1];
    }

    /// <summary>Element (row, column).</summary>
    public double this[int row, int col]
    {
        get => M[row * 4 + col];
        set { _m = (double[])M.Clone(); _m[row * 4 + col] = value; }
    }

    /// <summary>The translation part.</summary>
    public readonly vec3d_t Translation => _m == null ? vec3d_t.Zero : new(_m[3], _m[7], _m[11]);

    /// <summary>The product a·b (b applies first).</summary>
    public static mat4d_t operator *(mat4d_t a, mat4d_t b)
    {
        var r = new double[16];
        var am = a.M;
        var bm = b.M;
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double sum = 0;
                for (int k = 0; k < 4; k++) sum += am[i * 4 + k] * bm[k * 4 + j];
                r[i * 4 + j] = sum;
            }
        return new mat4d_t { _m = r };
    }

    /// <summary>A point transformed.</summary>
    public vec3d_t Transform(vec3d_t p)
    {
        var m = M;
        return new(m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
            m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
            m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);
    }

    /// <summary>A direction transformed (no translation).</summary>
    public vec3d_t TransformNormal(vec3d_t v)
    {
        var m = M;
        return new(m[0] * v.x + m[1] * v.y + m[2] * v.z,
            m[4] * v.x + m[5] * v.y + m[6] * v.z,
            m[8] * v.x + m[9] * v.y + m[10] * v.z);
    }

    /// <summary>The inverse (Gauss-Jordan); a singular matrix has none and gives a matrix of NaN (not <see cref="IsFinite"/>).</summary>
    public mat4d_t GetInverse()
    {
        var a = (double[])M.Clone();
        var inv = Identity();
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++)
                if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
            if (Math.Abs(a[pivot * 4 + col]) < 1e-300) return new mat4d_t { _m = Enumerable.Repeat(double.NaN, 16).ToArray() };
            if (pivot != col)
                for (int k = 0; k < 4; k++)
                {
                    (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                    (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
                }
            var d = a[col * 4 + col];
            for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                var f = a[r * 4 + col];
                if (f == 0) continue;
                for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; inv[r * 4 + k] -= f * inv[col * 4 + k]; }
            }
        }
        return new mat4d_t { _m = inv };
    }

    /// <summary>The 16 values, row by row.</summary>
    public double[] ToArray() => (double[])M.Clone();

    /// <inheritdoc/>
    public override string ToString() => string.Join(",", M.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
