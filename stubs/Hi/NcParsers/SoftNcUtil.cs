// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text.Json.Nodes;
using Hi.Geom;

namespace Hi.NcParsers;

/// <summary>Readings of the machine state a syntax piece's JSON carries.</summary>
public static class SoftNcUtil
{
    /// <summary>The number at <paramref name="key"/> of <paramref name="obj"/>, or NaN when it is missing or no number.</summary>
    internal static double NumberOf(JsonObject? obj, string key)
        => obj?[key] is JsonValue value && value.TryGetValue<double>(out var number) ? number : double.NaN;

    /// <summary>
    /// The X, Y and Z of the state <paramref name="key"/> (an object such as <c>ProgramXyz</c> or
    /// <c>MachineCoordinateState</c>); NaN for each component the JSON does not carry.
    /// </summary>
    public static vec3d_t GetMachineStateVec3d(JsonObject? json, string key)
    {
        var state = json?[key] as JsonObject;
        return new vec3d_t(NumberOf(state, "X"), NumberOf(state, "Y"), NumberOf(state, "Z"));
    }
}
