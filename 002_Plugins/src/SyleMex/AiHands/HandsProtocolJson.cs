using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleMex.AiHands;

/// <summary>
/// The hands protocol on the wire, between the host (HandsTurn) and the helper HiNC-AiHands.exe. Each message is
/// one line of UTF-8 JSON (camelCase names, nulls left out), ended by '\n'. The helper writes a
/// <see cref="HandsReady"/> on its standard output when it starts; then, for each <see cref="HandsRequest"/> line
/// on its standard input, one <see cref="HandsResponse"/> line with the request's id, in the order asked. It ends
/// when its standard input ends.
/// <list type="bullet">
/// <item><c>shell</c>: <c>command</c> in the helper's shell, ended with what it started after <c>timeoutMs</c>;
/// answers <c>shell</c>, <c>exitCode</c> (none when timed out), <c>stdout</c>, <c>stderr</c>, <c>timedOut</c>,
/// <c>truncated</c>.</item>
/// <item><c>read</c>: <c>maxLines</c> lines of the text file <c>path</c> after the first <c>skipLines</c>;
/// answers <c>content</c> and <c>truncated</c> (the file goes on).</item>
/// <item><c>write</c>: <c>content</c> as the whole UTF-8 file <c>path</c>, its folders made.</item>
/// <item><c>connect</c>: a TCP connection to <c>host</c>:<c>port</c> within <c>timeoutMs</c>.</item>
/// </list>
/// A relative path is taken from the helper's working folder (the Admin directory). What could not be done is
/// <c>ok</c> false with <c>error</c>; a command that ran is <c>ok</c> whatever its exit code.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(HandsRequest))]
[JsonSerializable(typeof(HandsReady))]
[JsonSerializable(typeof(HandsResponse))]
public sealed partial class HandsProtocolJson : JsonSerializerContext;
