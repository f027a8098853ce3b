using System.ComponentModel;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SyleMex_webservice.Ai;

namespace SyleMex.AiHands;

/// <summary>One AI turn's helper in the container (<see cref="HandsProcess"/>), spoken to in the hands protocol
/// (<see cref="HandsProtocolJson"/>): one request at a time, each answered in turn. A helper that breaks (ends, says
/// something that is not an answer, does not answer in time) is ended with everything it started and is an
/// <see cref="AgentHandsException"/>; a call cancelled by its token ends it too. Disposing the turn ends the helper;
/// a call it cut short is an <see cref="OperationCanceledException"/>.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class HandsTurn : IAgentHandsTurn
{
    /// <summary>How long the helper has to say it is ready.</summary>
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long an answer may take beyond the time the request itself gives.</summary>
    public static readonly TimeSpan AnswerGrace = TimeSpan.FromSeconds(30);

    /// <summary>How long a read or a write may take.</summary>
    public static readonly TimeSpan FileTimeout = TimeSpan.FromMinutes(1);

    private const int ErrorLinesKept = 20;
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly HandsProcess process;
    private readonly string turnId;
    private readonly ILogger logger;
    private readonly Action<HandsTurn> ended;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Queue<string> errorLines = new();
    private long lastId;
    private int disposed;
    private string? broken;

    private HandsTurn(HandsProcess process, string turnId, ILogger logger, Action<HandsTurn> ended)
    {
        this.process = process;
        this.turnId = turnId;
        this.logger = logger;
        this.ended = ended;
        reader = new StreamReader(process.Output, Utf8);
        writer = new StreamWriter(process.Input, Utf8) { NewLine = "\n" };
        _ = Task.Run(DrainErrors);
    }

    /// <summary>The shell the helper runs commands in, as its ready line said: pwsh or cmd.</summary>
    public string Shell { get; private set; } = "";

    /// <summary>The helper's process id.</summary>
    public int ProcessId => process.ProcessId;

    /// <summary>Starts the helper as <paramref name="launch"/> says and waits for its ready line;
    /// <paramref name="ended"/> is called once when the turn is disposed.</summary>
    /// <exception cref="AgentHandsException">The helper could not be started, or did not say it was ready.</exception>
    public static HandsTurn Start(HandsLaunch launch, string turnId, ILogger logger, Action<HandsTurn> ended)
    {
        HandsProcess process;
        try
        {
            process = HandsProcess.Start(launch);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or ArgumentException)
        {
            throw new AgentHandsException($"The hands' helper {launch.ExePath} could not be started in the container: {ex.Message}", ex);
        }
        var turn = new HandsTurn(process, turnId, logger, ended);
        try
        {
            turn.WaitReady();
        }
        catch
        {
            turn.Dispose();
            throw;
        }
        logger.LogInformation("AI hands: turn {Turn}: the helper runs in the container (process {Pid}, {Shell}, {Network}).",
            turnId, turn.ProcessId, turn.Shell, launch.InternetClient ? "with the network" : "this computer only");
        return turn;
    }

    private void WaitReady()
    {
        var line = Task.Run(() => reader.ReadLine());
        if (!line.Wait(ReadyTimeout))
            throw new AgentHandsException($"The hands' helper did not say it was ready within {ReadyTimeout.TotalSeconds:0} s.");
        HandsReady? ready = null;
        try
        {
            if (line.Result is { } text) ready = JsonSerializer.Deserialize(text, HandsProtocolJson.Default.HandsReady);
        }
        catch (JsonException) { }
        if (ready is not { Ready: true })
        {
            process.WaitForExit(1000);
            throw new AgentHandsException(line.Result is null
                ? "The hands' helper ended before it was ready" + ErrorsSaid()
                : "The hands' helper did not say it was ready: " + line.Result);
        }
        Shell = ready.Shell ?? "";
    }

    /// <inheritdoc/>
    public async Task<AgentShellResult> RunShellAsync(string command, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var response = await AskAsync(new HandsRequest { Op = HandsProtocol.Shell, Command = command, TimeoutMs = Milliseconds(timeout) },
            timeout + AnswerGrace, cancellationToken);
        return response.Ok
            ? new AgentShellResult(response.Shell ?? Shell, response.ExitCode, response.Stdout ?? "", response.Stderr ?? "",
                response.TimedOut, response.Truncated)
            : new AgentShellResult(response.Shell ?? Shell, null, "", response.Error ?? "The command could not be run.", false, false);
    }

    /// <inheritdoc/>
    public async Task<AgentFileResult> ReadFileAsync(string path, int offset, int limit, CancellationToken cancellationToken)
    {
        var response = await AskAsync(new HandsRequest { Op = HandsProtocol.Read, Path = path, SkipLines = Math.Max(0, offset), MaxLines = limit },
            FileTimeout, cancellationToken);
        return new AgentFileResult(response.Ok, response.Content, response.Error, response.Truncated);
    }

    /// <inheritdoc/>
    public async Task<AgentFileResult> WriteFileAsync(string path, string text, CancellationToken cancellationToken)
    {
        var response = await AskAsync(new HandsRequest { Op = HandsProtocol.Write, Path = path, Content = text },
            FileTimeout, cancellationToken);
        return new AgentFileResult(response.Ok, null, response.Error, false);
    }

    /// <summary>Tries a TCP connection from the container to <paramref name="host"/>:<paramref name="port"/>; null when
    /// it was made, else why not.</summary>
    public async Task<string?> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var response = await AskAsync(new HandsRequest { Op = HandsProtocol.Connect, Host = host, Port = port, TimeoutMs = Milliseconds(timeout) },
            timeout + AnswerGrace, cancellationToken);
        return response.Ok ? null : response.Error ?? $"{host}:{port} was not reached.";
    }

    /// <summary>Sends one request and reads its answer, one request at a time.</summary>
    private async Task<HandsResponse> AskAsync(HandsRequest request, TimeSpan answerWithin, CancellationToken cancellationToken)
    {
        ThrowIfStopped();
        await gate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfStopped();
            request.Id = ++lastId;
            string? text;
            try
            {
                writer.WriteLine(JsonSerializer.Serialize(request, HandsProtocolJson.Default.HandsRequest));
                writer.Flush();
                text = await Task.Run(() => reader.ReadLine(), CancellationToken.None).WaitAsync(answerWithin, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                Break($"its {request.Op} was cancelled");
                throw;
            }
            catch (TimeoutException)
            {
                Break($"it did not answer its {request.Op} within {answerWithin.TotalSeconds:0} s");
                throw new AgentHandsException($"The hands' helper did not answer within {answerWithin.TotalSeconds:0} s; it was ended with what it started.");
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                text = null;
            }
            if (text is null)
            {
                ThrowIfStopped();
                process.WaitForExit(1000);
                var said = ErrorsSaid();
                Break("it ended");
                throw new AgentHandsException("The hands' helper ended" + said);
            }
            HandsResponse? response = null;
            try { response = JsonSerializer.Deserialize(text, HandsProtocolJson.Default.HandsResponse); }
            catch (JsonException) { }
            if (response is null || response.Id != request.Id)
            {
                Break("it answered out of the protocol");
                throw new AgentHandsException("The hands' helper answered out of the protocol: " + (text.Length > 200 ? text[..200] + "..." : text));
            }
            return response;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>A disposed turn is an <see cref="OperationCanceledException"/>; a broken one an <see cref="AgentHandsException"/>.</summary>
    private void ThrowIfStopped()
    {
        if (Volatile.Read(ref disposed) != 0)
            throw new OperationCanceledException("The AI's hands were stopped.");
        if (broken is not null)
            throw new AgentHandsException($"The hands' helper was ended: {broken}.");
    }

    /// <summary>Ends the helper and what it started; the turn answers nothing more.</summary>
    private void Break(string why)
    {
        broken ??= why;
        logger.LogWarning("AI hands: turn {Turn}: the helper (process {Pid}) is ended: {Why}.", turnId, ProcessId, why);
        process.Terminate();
    }

    /// <summary>The helper's standard error to the log, its last lines kept for the messages.</summary>
    private void DrainErrors()
    {
        try
        {
            using var errors = new StreamReader(process.Error, Utf8);
            while (errors.ReadLine() is { } line)
            {
                lock (errorLines)
                {
                    errorLines.Enqueue(line);
                    if (errorLines.Count > ErrorLinesKept) errorLines.Dequeue();
                }
                logger.LogWarning("AI hands: turn {Turn}: the helper says: {Line}", turnId, line);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    private string ErrorsSaid()
    {
        lock (errorLines)
            return errorLines.Count == 0 ? "." : ": " + string.Join(" | ", errorLines);
    }

    private static int Milliseconds(TimeSpan time) => (int)Math.Clamp(time.TotalMilliseconds, 1, int.MaxValue);

    /// <summary>Ends the helper with everything it started, once.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        process.Dispose();
        logger.LogInformation("AI hands: turn {Turn}: the helper (process {Pid}) was ended.", turnId, ProcessId);
        try { ended(this); }
        catch (Exception ex) { logger.LogError(ex, "AI hands: turn {Turn}: the end of the helper could not be noted.", turnId); }
    }
}
