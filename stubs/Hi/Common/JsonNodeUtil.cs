// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hi.Common;

/// <summary>Writing of JSON nodes.</summary>
public static class JsonNodeUtil
{
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>
    /// The node as indented JSON whose leaves stay compact: an object or array holding no object or array is
    /// written on one line; the others put each member on a line of its own.
    /// </summary>
    public static string ToLeafCompactJsonString(this JsonNode node)
    {
        var text = new StringBuilder();
        Write(text, node, 0);
        return text.ToString();
    }

    private static bool IsLeaf(JsonNode? node) => node switch
    {
        JsonObject o => o.All(p => p.Value is not (JsonObject or JsonArray)),
        JsonArray a => a.All(v => v is not (JsonObject or JsonArray)),
        _ => true,
    };

    private static void Write(StringBuilder text, JsonNode? node, int depth)
    {
        if (IsLeaf(node))
        {
            text.Append(node?.ToJsonString(Compact) ?? "null");
            return;
        }
        var indent = new string(' ', 2 * (depth + 1));
        if (node is JsonObject obj)
        {
            text.Append('{');
            var first = true;
            foreach (var (key, value) in obj)
            {
                text.Append(first ? "\n" : ",\n").Append(indent).Append(JsonSerializer.Serialize(key)).Append(": ");
                Write(text, value, depth + 1);
                first = false;
            }
            text.Append('\n').Append(' ', 2 * depth).Append('}');
        }
        else if (node is JsonArray array)
        {
            text.Append('[');
            for (var i = 0; i < array.Count; i++)
            {
                text.Append(i == 0 ? "\n" : ",\n").Append(indent);
                Write(text, array[i], depth + 1);
            }
            text.Append('\n').Append(' ', 2 * depth).Append(']');
        }
    }
}
