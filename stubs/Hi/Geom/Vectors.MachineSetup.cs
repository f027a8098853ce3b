// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

public partial struct vec3d_t
{
    /// <summary>The x component (the field <see cref="x"/>).</summary>
    public double X { readonly get => x; set => x = value; }

    /// <summary>The y component (the field <see cref="y"/>).</summary>
    public double Y { readonly get => y; set => y = value; }

    /// <summary>The z component (the field <see cref="z"/>).</summary>
    public double Z { readonly get => z; set => z = value; }
}

/// <summary>Angle and speed conversions.</summary>
public static partial class MathUtil
{
    /// <summary>Radians to degrees.</summary>
    public static double ToDeg(double rad) => rad * 180 / Math.PI;

    /// <summary>Degrees to radians.</summary>
    public static double ToRad(double deg) => deg * Math.PI / 180;

    /// <summary>rad/s to rpm.</summary>
    public static double Convert_radds_To_rpm(double radds) => radds * 60 / (2 * Math.PI);

    /// <summary>rpm to rad/s.</summary>
    public static double Convert_rpm_To_radds(double rpm) => rpm * 2 * Math.PI / 60;
}
