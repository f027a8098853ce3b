using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Gives a provider back, within one turn, the reasoning it sent with its tool calls. Models that
/// reason before they call a tool expect that reasoning again in the assistant message that made the
/// calls when the turn goes on with the calls' results: OpenAI-shaped providers as the message's
/// <c>reasoning_content</c> (or <c>reasoning</c>) field, Anthropic-shaped ones as the message's
/// leading <c>thinking</c> and <c>redacted_thinking</c> blocks, which some refuse the request without.
/// The chat keeps only the calls and the visible text of a reply, so this is done on the wire: the
/// <see cref="Handler"/> reads the reasoning out of each answer as it streams past, keyed by the ids of
/// the tool calls beside it, and writes it into the assistant message that carries those ids in every
/// later request of the turn.
/// </summary>
/// <remarks>
/// One instance serves one turn and remembers that turn's answers only. It never fails a request:
/// a body it cannot read is sent and read as it is. An answer whose reasoning is longer than
/// <see cref="MaxReasoningCharacters"/> (or with a line longer than the read keeps) is not written
/// back at all, as a part of it would be refused where the whole is signed.
/// </remarks>
public sealed class ReasoningWriteBack
{
    /// <summary>The most reasoning, in characters, one answer's write-back holds.</summary>
    public const int MaxReasoningCharacters = 4 * 1024 * 1024;

    /// <summary>The most one line of a streamed answer, or a whole answer that is not streamed, is read for it.</summary>
    private const int MaxReadBytes = 16 * 1024 * 1024;

    /// <summary>The fields an OpenAI-shaped provider sends its reasoning in, beside the message's content.</summary>
    private static readonly string[] OpenAiReasoningFields = ["reasoning_content", "reasoning"];

    private static readonly JsonSerializerOptions BodyJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly bool _anthropic;
    private readonly object _gate = new();

    /// <summary>Each tool call id seen in an answer, with that answer's reasoning.</summary>
    private readonly Dictionary<string, Capture> _byToolCall = new(StringComparer.Ordinal);

    /// <summary>A write-back for one turn.</summary>
    /// <param name="anthropic">True for a provider spoken to Anthropic's way, false for OpenAI's.</param>
    public ReasoningWriteBack(bool anthropic)
    {
        _anthropic = anthropic;
    }

    private void Remember(string toolCallId, Capture capture)
    {
        if (string.IsNullOrEmpty(toolCallId)) return;
        lock (_gate) _byToolCall[toolCallId] = capture;
    }

    private Capture Find(IEnumerable<string> toolCallIds)
    {
        lock (_gate)
        {
            foreach (var id in toolCallIds)
                if (id != null && _byToolCall.TryGetValue(id, out var capture)) return capture;
        }
        return null;
    }

    private bool RemembersAny
    {
        get { lock (_gate) return _byToolCall.Count > 0; }
    }

    /// <summary>
    /// Writes the remembered reasoning into the request's assistant messages; the body is left as
    /// it is where nothing is to be written or it is not JSON that reads as a chat request.
    /// </summary>
    private async Task WriteIntoAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Post || request.Content is not { } content || !RemembersAny) return;
        var mediaType = content.Headers.ContentType?.MediaType;
        if (mediaType != null && !mediaType.Contains("json", StringComparison.OrdinalIgnoreCase)) return;

        // Read once: from here on the request carries the bytes read, rewritten or not.
        var bytes = await content.ReadAsByteArrayAsync(cancellationToken);
        var body = bytes;
        try
        {
            if (JsonNode.Parse(bytes) is JsonObject root && root["messages"] is JsonArray messages
                && (_anthropic ? WriteAnthropic(messages) : WriteOpenAi(messages)))
                body = Encoding.UTF8.GetBytes(root.ToJsonString(BodyJson));
        }
        catch (JsonException)
        {
            // Not a body this reads: it goes as it came.
        }

        var replaced = new ByteArrayContent(body);
        foreach (var header in content.Headers)
        {
            if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                replaced.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        // The SDK's own content is left to the SDK, which made it.
        request.Content = replaced;
    }

    /// <summary>Adds the reasoning fields to each assistant message with tool calls whose answer had them.</summary>
    private bool WriteOpenAi(JsonArray messages)
    {
        var changed = false;
        foreach (var message in messages.OfType<JsonObject>())
        {
            if (TextOf(message["role"]) != "assistant" || message["tool_calls"] is not JsonArray calls) continue;
            var capture = Find(calls.OfType<JsonObject>().Select(c => TextOf(c["id"])));
            if (capture == null) continue;
            foreach (var (field, text) in capture.OpenAiFields())
            {
                if (message.ContainsKey(field)) continue;
                message[field] = text;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Puts the thinking blocks first in each assistant message with tool uses whose answer had them.</summary>
    private bool WriteAnthropic(JsonArray messages)
    {
        var changed = false;
        foreach (var message in messages.OfType<JsonObject>())
        {
            if (TextOf(message["role"]) != "assistant" || message["content"] is not JsonArray blocks) continue;
            var kinds = blocks.OfType<JsonObject>().Select(b => TextOf(b["type"])).ToList();
            if (kinds.Any(k => k is "thinking" or "redacted_thinking")) continue; // the message has its own
            var capture = Find(blocks.OfType<JsonObject>().Where(b => TextOf(b["type"]) == "tool_use").Select(b => TextOf(b["id"])));
            if (capture == null) continue;
            var thinking = capture.AnthropicBlocks();
            for (var i = 0; i < thinking.Count; i++) blocks.Insert(i, thinking[i]);
            changed |= thinking.Count > 0;
        }
        return changed;
    }

    private static string TextOf(JsonNode node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Sits in front of a provider's handler for one turn (<see cref="AiChatClientFactory"/>): writes the
    /// turn's remembered reasoning into each request, and reads the reasoning out of each successful
    /// answer as the SDK reads it.
    /// </summary>
    public sealed class Handler : DelegatingHandler
    {
        private readonly ReasoningWriteBack _writeBack;

        /// <summary>A handler over <paramref name="inner"/> for the turn <paramref name="writeBack"/> remembers.</summary>
        public Handler(HttpMessageHandler inner, ReasoningWriteBack writeBack) : base(inner)
        {
            _writeBack = writeBack ?? throw new ArgumentNullException(nameof(writeBack));
        }

        /// <inheritdoc/>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await _writeBack.WriteIntoAsync(request, cancellationToken);
            var response = await base.SendAsync(request, cancellationToken);
            if (request.Method == HttpMethod.Post && response.IsSuccessStatusCode && response.Content is { } content)
            {
                var streamed = string.Equals(content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase);
                response.Content = new ReadingContent(content, new Capture(_writeBack, streamed));
            }
            return response;
        }
    }

    /// <summary>
    /// The reasoning of one answer, filled in as the answer is read: OpenAI's reasoning fields, or
    /// Anthropic's thinking blocks by their index. Each tool call id read is remembered with it.
    /// </summary>
    private sealed class Capture
    {
        private readonly ReasoningWriteBack _owner;
        private readonly bool _streamed;
        private readonly object _gate = new();
        private readonly Dictionary<string, StringBuilder> _fields = new(StringComparer.Ordinal);
        private readonly SortedDictionary<int, ThinkingBlock> _blocks = new();
        private readonly MemoryStream _pending = new();
        private readonly StringBuilder _data = new();
        private bool _hasData;
        private int _characters;
        private bool _spoiled; // too long: nothing is written back
        private bool _ended;

        public Capture(ReasoningWriteBack owner, bool streamed)
        {
            _owner = owner;
            _streamed = streamed;
        }

        /// <summary>The reasoning fields and their text, for an OpenAI-shaped assistant message.</summary>
        public List<(string Field, string Text)> OpenAiFields()
        {
            lock (_gate)
            {
                if (_spoiled) return [];
                return _fields.Where(f => f.Value.Length > 0).Select(f => (f.Key, f.Value.ToString())).ToList();
            }
        }

        /// <summary>The thinking blocks in their order, new nodes each time, for an Anthropic-shaped assistant message.</summary>
        public List<JsonObject> AnthropicBlocks()
        {
            lock (_gate)
            {
                if (_spoiled) return [];
                var blocks = new List<JsonObject>();
                foreach (var block in _blocks.Values)
                {
                    if (block.Redacted)
                    {
                        blocks.Add(new JsonObject { ["type"] = "redacted_thinking", ["data"] = block.Data.ToString() });
                        continue;
                    }
                    var thinking = new JsonObject { ["type"] = "thinking", ["thinking"] = block.Text.ToString() };
                    if (block.HasSignature) thinking["signature"] = block.Signature.ToString();
                    blocks.Add(thinking);
                }
                return blocks;
            }
        }

        /// <summary>Takes the next bytes of the answer as they pass to the SDK.</summary>
        public void Read(ReadOnlySpan<byte> bytes)
        {
            lock (_gate)
            {
                if (_spoiled || _ended) return;
                if (!_streamed)
                {
                    if (_pending.Length + bytes.Length > MaxReadBytes) { Spoil(); return; }
                    _pending.Write(bytes);
                    return;
                }
                while (bytes.Length > 0)
                {
                    var newline = bytes.IndexOf((byte)'\n');
                    var part = newline < 0 ? bytes : bytes[..newline];
                    if (_pending.Length + part.Length > MaxReadBytes) { Spoil(); return; }
                    _pending.Write(part);
                    if (newline < 0) return;
                    Line();
                    bytes = bytes[(newline + 1)..];
                }
            }
        }

        /// <summary>
        /// The answer was read to its end, or let go: an SDK stops reading at the stream's last event
        /// ([DONE], message_stop), and an answer let go earlier ends its turn anyway.
        /// </summary>
        public void End()
        {
            lock (_gate)
            {
                if (_spoiled || _ended) return;
                _ended = true;
                if (!_streamed)
                {
                    Whole(_pending.ToArray());
                    _pending.SetLength(0);
                    return;
                }
                if (_pending.Length > 0) Line();
                Dispatch();
            }
        }

        private void Spoil()
        {
            _spoiled = true;
            _ended = true;
            _pending.SetLength(0);
            _data.Clear();
        }

        /// <summary>One line of the event stream, in <see cref="_pending"/>.</summary>
        private void Line()
        {
            var line = Encoding.UTF8.GetString(_pending.GetBuffer(), 0, (int)_pending.Length).TrimEnd('\r');
            _pending.SetLength(0);
            if (line.Length == 0) { Dispatch(); return; }
            if (!line.StartsWith("data:", StringComparison.Ordinal)) return; // event:, id:, retry: and comments
            var value = line[5..];
            if (value.StartsWith(' ')) value = value[1..];
            if (_hasData) _data.Append('\n');
            _data.Append(value);
            _hasData = true;
        }

        /// <summary>One event of the stream, its data lines joined.</summary>
        private void Dispatch()
        {
            if (!_hasData) return;
            var data = _data.ToString();
            _data.Clear();
            _hasData = false;
            if (data.Length == 0 || data == "[DONE]") return;
            try
            {
                using var document = JsonDocument.Parse(data);
                if (document.RootElement.ValueKind != JsonValueKind.Object) return;
                if (_owner._anthropic) AnthropicEvent(document.RootElement);
                else OpenAiChunk(document.RootElement);
            }
            catch (JsonException)
            {
                // Not an event this reads.
            }
        }

        /// <summary>An answer that was not streamed, whole.</summary>
        private void Whole(byte[] body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                if (_owner._anthropic)
                {
                    if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) return;
                    var index = 0;
                    foreach (var block in content.EnumerateArray()) AnthropicBlockStart(index++, block);
                    return;
                }
                if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array) return;
                foreach (var choice in choices.EnumerateArray())
                {
                    if (choice.ValueKind == JsonValueKind.Object && choice.TryGetProperty("message", out var message))
                        OpenAiMessagePart(message);
                }
            }
            catch (JsonException)
            {
                // Not an answer this reads.
            }
        }

        /// <summary>One chunk of an OpenAI-shaped stream: each choice's delta.</summary>
        private void OpenAiChunk(JsonElement chunk)
        {
            if (!chunk.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array) return;
            foreach (var choice in choices.EnumerateArray())
            {
                if (choice.ValueKind == JsonValueKind.Object && choice.TryGetProperty("delta", out var delta))
                    OpenAiMessagePart(delta);
            }
        }

        /// <summary>A message, or a delta of one: its reasoning fields and its tool calls' ids.</summary>
        private void OpenAiMessagePart(JsonElement part)
        {
            if (part.ValueKind != JsonValueKind.Object) return;
            foreach (var field in OpenAiReasoningFields)
            {
                if (part.TryGetProperty(field, out var text) && text.ValueKind == JsonValueKind.String)
                    Append(Field(field), text.GetString());
            }
            if (!part.TryGetProperty("tool_calls", out var calls) || calls.ValueKind != JsonValueKind.Array) return;
            foreach (var call in calls.EnumerateArray())
            {
                if (call.ValueKind == JsonValueKind.Object && call.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    _owner.Remember(id.GetString(), this);
            }
        }

        private StringBuilder Field(string name)
        {
            if (!_fields.TryGetValue(name, out var text)) _fields[name] = text = new StringBuilder();
            return text;
        }

        /// <summary>One event of an Anthropic-shaped stream: a content block's start or delta.</summary>
        private void AnthropicEvent(JsonElement message)
        {
            if (!message.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return;
            if (!message.TryGetProperty("index", out var indexElement) || !indexElement.TryGetInt32(out var index)) return;
            switch (type.GetString())
            {
                case "content_block_start":
                    if (message.TryGetProperty("content_block", out var block)) AnthropicBlockStart(index, block);
                    break;
                case "content_block_delta":
                    if (!message.TryGetProperty("delta", out var delta) || delta.ValueKind != JsonValueKind.Object
                        || !_blocks.TryGetValue(index, out var thinking)) break;
                    var kind = delta.TryGetProperty("type", out var deltaType) && deltaType.ValueKind == JsonValueKind.String ? deltaType.GetString() : null;
                    if (kind == "thinking_delta" && delta.TryGetProperty("thinking", out var text) && text.ValueKind == JsonValueKind.String)
                        Append(thinking.Text, text.GetString());
                    else if (kind == "signature_delta" && delta.TryGetProperty("signature", out var signature) && signature.ValueKind == JsonValueKind.String)
                    {
                        thinking.HasSignature = true;
                        Append(thinking.Signature, signature.GetString());
                    }
                    break;
            }
        }

        /// <summary>A content block as it starts (or whole, in an answer not streamed).</summary>
        private void AnthropicBlockStart(int index, JsonElement block)
        {
            if (block.ValueKind != JsonValueKind.Object || !block.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return;
            switch (type.GetString())
            {
                case "thinking":
                    var thinking = new ThinkingBlock();
                    _blocks[index] = thinking;
                    if (block.TryGetProperty("thinking", out var text) && text.ValueKind == JsonValueKind.String)
                        Append(thinking.Text, text.GetString());
                    if (block.TryGetProperty("signature", out var signature) && signature.ValueKind == JsonValueKind.String)
                    {
                        thinking.HasSignature = true;
                        Append(thinking.Signature, signature.GetString());
                    }
                    break;
                case "redacted_thinking":
                    var redacted = new ThinkingBlock { Redacted = true };
                    _blocks[index] = redacted;
                    if (block.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String)
                        Append(redacted.Data, data.GetString());
                    break;
                case "tool_use":
                    if (block.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                        _owner.Remember(id.GetString(), this);
                    break;
            }
        }

        private void Append(StringBuilder into, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _characters += text.Length;
            if (_characters > MaxReasoningCharacters) { Spoil(); return; }
            into.Append(text);
        }
    }

    /// <summary>One Anthropic thinking block of an answer.</summary>
    private sealed class ThinkingBlock
    {
        public bool Redacted;
        public bool HasSignature;
        public readonly StringBuilder Text = new();
        public readonly StringBuilder Signature = new();
        public readonly StringBuilder Data = new();
    }

    /// <summary>The answer's content, read through <see cref="ReadingStream"/>; headers as they came.</summary>
    private sealed class ReadingContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly Capture _capture;

        public ReadingContent(HttpContent inner, Capture capture)
        {
            _inner = inner;
            _capture = capture;
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
            => new ReadingStream(await _inner.ReadAsStreamAsync(cancellationToken), _capture);

        protected override Task<Stream> CreateContentReadStreamAsync() => CreateContentReadStreamAsync(CancellationToken.None);

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
        {
            using var reading = new ReadingStream(await _inner.ReadAsStreamAsync(cancellationToken), _capture);
            await reading.CopyToAsync(stream, cancellationToken);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>The answer's stream as it is, its bytes also handed to the capture as they pass.</summary>
    private sealed class ReadingStream(Stream inner, Capture capture) : Stream
    {
        private long _read;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => _read; set => throw new NotSupportedException(); }

        private int Passed(Span<byte> buffer, int read)
        {
            if (read == 0) capture.End();
            else
            {
                _read += read;
                capture.Read(buffer[..read]);
            }
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count)
            => Passed(buffer.AsSpan(offset, count), inner.Read(buffer, offset, count));

        public override int Read(Span<byte> buffer) => Passed(buffer, inner.Read(buffer));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await inner.ReadAsync(buffer, cancellationToken);
            return Passed(buffer.Span, read);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                capture.End();
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            capture.End();
            await inner.DisposeAsync();
            await base.DisposeAsync();
        }
    }
}
