using System.Net;
using Anthropic;
using Microsoft.Extensions.AI;
using OpenAI;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Builds the provider client for one turn, Anthropic's or an OpenAI-compatible one, over a handler from the handler
/// factory: the local name for a provider on this computer, the other one elsewhere. The SDKs do not retry and their own
/// timeout is far off, so the turn's cancellation ends a request. The status a connection last answered is recorded, and
/// every answer's body is capped where it is read; a refusal's body is held to a smaller limit.
/// </summary>
public sealed class AiChatClientFactory
{
    /// <summary>The handler factory's name for a request to a provider elsewhere.</summary>
    public const string HttpClientName = "ai";

    /// <summary>The handler factory's name for a request to a provider on this computer.</summary>
    public const string LocalHttpClientName = "ai-local";
    /// <summary>The most output tokens an Anthropic answer may use.</summary>
    public const int AnthropicMaxOutputTokens = 8192;

    /// <summary>The most an answer's body may carry; far above any answer a conversation meets, it keeps a provider from running on.</summary>
    public const long MaxAnswerBytes = 32L * 1024 * 1024;

    /// <summary>The most a refused exchange's body may carry.</summary>
    public const long MaxRefusalBytes = 256L * 1024;

    private readonly IHttpMessageHandlerFactory _handlers;

    /// <summary>The SDKs' own timeout; a day is far above any turn this app lets go on.</summary>
    private static readonly TimeSpan SdkTimeout = TimeSpan.FromHours(24);

    static AiChatClientFactory()
    {
        // No extra headers from the environment, and no check of the Anthropic assembly's version.
        Environment.SetEnvironmentVariable("ANTHROPIC_CUSTOM_HEADERS", null);
        AppContext.SetSwitch("Anthropic.CheckAssemblyVersionCompatibility", false);
    }

    public AiChatClientFactory(IHttpMessageHandlerFactory handlers)
    {
        _handlers = handlers;
    }

    /// <summary>
    /// The provider client for one turn's request, with the status recorder of its connection; throws where the AI
    /// settings are not complete.
    /// </summary>
    public AiProviderClient Create(AiConfig config, CancellationToken abort, ReasoningWriteBack writeBack = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!config.IsComplete) throw new ArgumentException("The AI settings lack " + string.Join(", ", config.MissingKeys()) + ".", nameof(config));

        // A provider on this computer is reached over the local handler.
        HttpMessageHandler inner = _handlers.CreateHandler(AiStatus.IsThisComputerByName(config.EndpointHost) ? LocalHttpClientName : HttpClientName);
        // The recorder sits directly on the factory's handler, so it sees every answer's status
        // before anything else does.
        var recorder = new StatusRecorder(inner, abort);

        // The write-back handler, where asked for, sits outside the recorder.
        HttpMessageHandler handler = writeBack == null
            ? recorder
            : new ReasoningWriteBack.Handler(recorder, writeBack);

        // With disposeHandler false, disposing the client leaves the handler chain alone. The
        // infinite timeout leaves the turn's cancellation as the only end to a request.
        var http = new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        // These are trimmed so that a key or endpoint pasted with a space or line break still
        // works. They are taken to be set, because IsComplete was checked.
        string endpoint = config.Endpoint.Trim();
        string apiKey = config.ApiKey.Trim();
        string model = config.Model.Trim();

        IChatClient client = config.IsAnthropic
            ? new AnthropicClient { ApiKey = apiKey, BaseUrl = endpoint, HttpClient = http, MaxRetries = 0, Timeout = SdkTimeout }
                .AsIChatClient(model, AnthropicMaxOutputTokens)
            : new OpenAI.Chat.ChatClient(model, new System.ClientModel.ApiKeyCredential(apiKey), new OpenAIClientOptions
                {
                    Endpoint = new Uri(endpoint),
                    Transport = new System.ClientModel.Primitives.HttpClientPipelineTransport(http),
                    RetryPolicy = new System.ClientModel.Primitives.ClientRetryPolicy(0),
                    NetworkTimeout = SdkTimeout,
                })
                .AsIChatClient();
        return new AiProviderClient(client, http, recorder);
    }

    /// <summary>Keeps the last status a connection answered, for the catch handler's refusal.</summary>
    internal sealed class StatusRecorder(HttpMessageHandler inner, CancellationToken abort) : DelegatingHandler(inner)
    {
        private int _status;

        /// <summary>
        /// Zero stands for no answer yet, since a real HTTP status is never 0.
        /// </summary>
        public int? LastStatus => Volatile.Read(ref _status) is 0 ? null : Volatile.Read(ref _status);

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            // The status is recorded before the body is capped, so a refused answer's status is
            // kept even when its body is too long.
            Volatile.Write(ref _status, (int)response.StatusCode);

            // Cap the body where it is read, to the smaller limit for a refusal.
            if (response.Content is { } content)
                response.Content = new CappedContent(content, response.IsSuccessStatusCode ? MaxAnswerBytes : MaxRefusalBytes, abort);
            return response;
        }
    }

    /// <summary>A content that passes what is underneath it on, with its headers, and no more than a limit.</summary>
    private sealed class CappedContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly long _limit;
        private readonly CancellationToken _abort;

        public CappedContent(HttpContent inner, long limit, CancellationToken abort)
        {
            _inner = inner;
            _limit = limit;
            _abort = abort;
            // The headers are copied so that the reader still sees the original Content-Type.
            foreach (KeyValuePair<string, IEnumerable<string>> header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
        {
            Stream underneath = await _inner.ReadAsStreamAsync(cancellationToken);
            return new CappedStream(underneath, _limit, _abort);
        }

        protected override Task<Stream> CreateContentReadStreamAsync()
        {
            return CreateContentReadStreamAsync(CancellationToken.None);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
        {
            Stream underneath = await _inner.ReadAsStreamAsync(cancellationToken);
            using var capped = new CappedStream(underneath, _limit, _abort);
            await capped.CopyToAsync(stream, cancellationToken);
        }

        protected override bool TryComputeLength(out long length)
        {
            // The length is not known ahead: the cap may end the body early.
            length = 0;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the wrapper also disposes the original content.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>The same stream, no longer than its limit; reading past that throws.</summary>
    private sealed class CappedStream(Stream inner, long limit, CancellationToken abort) : Stream
    {
        private readonly Stream _inner = inner;
        private readonly long _limit = limit;
        private readonly CancellationToken _abort = abort;
        private long _read;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => _read; set => throw new NotSupportedException(); }

        private int Count(int read)
        {
            _read += read;
            // A body of exactly the limit passes. With a limit of 262,144, the read that brings
            // the total to 262,145 throws.
            return _read > _limit
                ? throw new IOException($"The answer is longer than {_limit} bytes and is not read further.")
                : read;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Cancellation is checked only before the read starts; a synchronous read that is
            // already running is not interrupted.
            _abort.ThrowIfCancellationRequested();
            return Count(_inner.Read(buffer, offset, count));
        }

        // The SDKs' streaming reads the body through the async read with a token of their own, which is linked with this
        // one; whatever a read passes is counted exactly once.
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Where the caller's token cannot cancel or is the abort token itself, no linked
            // source is made.
            if (!cancellationToken.CanBeCanceled || cancellationToken == _abort) return Count(await _inner.ReadAsync(buffer, _abort));
            using CancellationTokenSource either = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _abort);
            return Count(await _inner.ReadAsync(buffer, either.Token));
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => await ReadAsync(buffer.AsMemory(offset, count), cancellationToken);

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await _inner.DisposeAsync();
            await base.DisposeAsync();
        }
    }
}

/// <summary>
/// One turn's provider client, with the last status its connection answered (null while none was answered).
/// </summary>
public sealed class AiProviderClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly AiChatClientFactory.StatusRecorder _recorder;

    internal AiProviderClient(IChatClient client, HttpClient http, AiChatClientFactory.StatusRecorder recorder)
    {
        Client = client;
        _http = http;
        _recorder = recorder;
    }

    public IChatClient Client { get; }

    public int? LastStatus => _recorder.LastStatus;

    public void Dispose()
    {
        Client.Dispose();
        _http.Dispose();
    }
}
