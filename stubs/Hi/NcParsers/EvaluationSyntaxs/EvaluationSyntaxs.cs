// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text.Json.Nodes;

namespace Hi.NcParsers.EvaluationSyntaxs;

/// <summary>Reads the call stack section of a syntax piece's JSON.</summary>
public static class CallStackUtil
{
    /// <summary>
    /// The file path of the top caller frame of <c>CallStack.Frames</c> (the last frame's <c>FilePath</c>),
    /// or null when the piece has no call stack.
    /// </summary>
    public static string? GetTopCallerFilePath(JsonObject? json)
    {
        if (json?["CallStack"] is not JsonObject stack || stack["Frames"] is not JsonArray frames || frames.Count == 0)
            return null;
        return frames[^1] is JsonObject frame && frame["FilePath"] is JsonValue value && value.TryGetValue<string>(out var path)
            ? path
            : null;
    }
}
