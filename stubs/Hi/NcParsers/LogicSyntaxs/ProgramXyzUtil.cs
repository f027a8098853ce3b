// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text.Json.Nodes;
using Hi.Geom;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>The transforms a syntax piece's JSON carries.</summary>
public static class TransformationUtil
{
    /// <summary>
    /// The composed transform from program to machine coordinates: the piece's <c>ComposedTransform</c> (16 numbers,
    /// row by row), or the identity when it carries none.
    /// </summary>
    public static mat4d_t GetComposedTransform(JsonObject? json)
    {
        if (json?["ComposedTransform"] is not JsonArray array || array.Count != 16)
            return mat4d_t.Idt;
        var m = new double[16];
        for (var i = 0; i < 16; i++)
            m[i] = array[i] is JsonValue v && v.TryGetValue<double>(out var d) ? d : double.NaN;
        return new mat4d_t(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
    }
}

/// <summary>A machine position: the tool tip's point and the tool axis's direction.</summary>
/// <param name="Point">The machine X, Y and Z.</param>
/// <param name="Normal">The tool axis direction the rotary axes A, B, C turn +Z to (A about X, then B about Y, then C about Z).</param>
public readonly record struct McXyzabc(vec3d_t Point, vec3d_t Normal);

/// <summary>Readings of the program and machine positions a syntax piece's JSON carries.</summary>
public static class ProgramXyzUtil
{
    /// <summary>The machine position the piece declares in <c>MachineCoordinateState</c> (X, Y, Z, A, B, C in degrees), or null when it declares none.</summary>
    public static McXyzabc? ReadMcXyzabc(JsonObject? json)
    {
        if (json?["MachineCoordinateState"] is not JsonObject state)
            return null;
        var point = SoftNcUtil.GetMachineStateVec3d(json, "MachineCoordinateState");
        double a = Rotary(state, "A"), b = Rotary(state, "B"), c = Rotary(state, "C");
        var turn = new mat4d_t(new vec3d_t(0, 0, 1), MathUtil.ToRad(c))
            * new mat4d_t(new vec3d_t(0, 1, 0), MathUtil.ToRad(b))
            * new mat4d_t(new vec3d_t(1, 0, 0), MathUtil.ToRad(a));
        return new McXyzabc(point, turn.TransformNormal(new vec3d_t(0, 0, 1)));
    }

    private static double Rotary(JsonObject state, string key)
    {
        var value = SoftNcUtil.NumberOf(state, key);
        return double.IsNaN(value) ? 0 : value;
    }
}
