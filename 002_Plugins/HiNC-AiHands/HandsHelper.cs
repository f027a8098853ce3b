using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SyleMex.AiHands;

/// <summary>
/// The helper's side of the hands protocol (<see cref="HandsProtocolJson"/>): says it is ready, then answers each
/// request line with one response line until its input ends. Relative paths are taken from the working folder the
/// helper was started in (the Admin directory).
/// </summary>
public sealed class HandsHelper
{
    /// <summary>A shell command's time when the request names none.</summary>
    public static readonly TimeSpan DefaultShellTimeout = TimeSpan.FromMinutes(2);

    /// <summary>A connection's time when the request names none.</summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How many lines a read gives when the request names no number.</summary>
    public const int DefaultMaxLines = 2000;

    /// <summary>How long the output of a command that ended is still waited for: a process it left behind may hold
    /// the output open.</summary>
    private static readonly TimeSpan OutputGrace = TimeSpan.FromSeconds(2);

    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly HandsShell shell;

    public HandsHelper(HandsShell shell) => this.shell = shell;

    /// <summary>Writes the ready line to <paramref name="output"/>, then answers every request line of
    /// <paramref name="input"/>, in order. Returns 0 when the input ends.</summary>
    public int Serve(Stream input, Stream output)
    {
        using var reader = new StreamReader(input, Utf8);
        using var writer = new StreamWriter(output, Utf8) { NewLine = "\n" };
        writer.WriteLine(JsonSerializer.Serialize(
            new HandsReady { Ready = true, Shell = shell.Name, Pid = Environment.ProcessId },
            HandsProtocolJson.Default.HandsReady));
        writer.Flush();

        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            HandsResponse response;
            try
            {
                response = JsonSerializer.Deserialize(line, HandsProtocolJson.Default.HandsRequest) is { } request
                    ? Answer(request)
                    : new HandsResponse { Error = "The request was null." };
            }
            catch (JsonException error)
            {
                response = new HandsResponse { Error = "Not a hands request: " + error.Message };
            }
            writer.WriteLine(JsonSerializer.Serialize(response, HandsProtocolJson.Default.HandsResponse));
            writer.Flush();
        }
        return 0;
    }

    /// <summary>One request's answer; what could not be done is <c>Ok</c> false with the reason.</summary>
    public HandsResponse Answer(HandsRequest request)
    {
        HandsResponse response;
        try
        {
            response = request.Op switch
            {
                HandsProtocol.Shell => RunShell(request),
                HandsProtocol.Read => Read(request),
                HandsProtocol.Write => Write(request),
                HandsProtocol.Connect => Connect(request),
                _ => new HandsResponse { Error = $"\"{request.Op}\" is not a request of the hands ({HandsProtocol.Shell}, {HandsProtocol.Read}, {HandsProtocol.Write}, {HandsProtocol.Connect})." },
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
                                          or NotSupportedException or System.ComponentModel.Win32Exception
                                          or InvalidOperationException or SocketException)
        {
            response = new HandsResponse { Error = error.Message };
        }
        response.Id = request.Id;
        return response;
    }

    private HandsResponse RunShell(HandsRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Command))
            return new HandsResponse { Shell = shell.Name, Error = "No command was given." };

        var timeout = request.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(request.TimeoutMs) : DefaultShellTimeout;
        using var process = new Process { StartInfo = shell.StartInfo(request.Command) };
        process.Start();
        // The command's input is empty: the helper's own input is the protocol.
        process.StandardInput.Close();
        var stdout = new LimitedText(HandsProtocol.MaxTextCharacters);
        var stderr = new LimitedText(HandsProtocol.MaxTextCharacters);
        var reading = Task.WhenAll(stdout.ReadAllAsync(process.StandardOutput), stderr.ReadAllAsync(process.StandardError));

        var timedOut = !process.WaitForExit(timeout);
        if (timedOut)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { } // it ended meanwhile
            process.WaitForExit(OutputGrace);
        }
        try { reading.Wait(OutputGrace); }
        catch (AggregateException) { } // a broken output pipe: what was read stands

        return new HandsResponse
        {
            Ok = true,
            Shell = shell.Name,
            ExitCode = timedOut || !process.HasExited ? null : process.ExitCode,
            Stdout = stdout.Text,
            Stderr = stderr.Text,
            TimedOut = timedOut,
            Truncated = stdout.Cut || stderr.Cut,
        };
    }

    private static HandsResponse Read(HandsRequest request)
    {
        var path = FullPath(request.Path);
        if (Directory.Exists(path))
            return new HandsResponse { Error = $"{path} is a folder." };
        if (!File.Exists(path))
            return new HandsResponse { Error = $"{path} is not there." };

        var maxLines = request.MaxLines > 0 ? request.MaxLines : DefaultMaxLines;
        var content = new StringBuilder();
        var truncated = false;
        using var reader = new StreamReader(path, Utf8, detectEncodingFromByteOrderMarks: true);
        for (var skipped = 0; skipped < request.SkipLines && reader.ReadLine() is not null; skipped++) { }
        var lines = 0;
        while (reader.ReadLine() is { } line)
        {
            if (lines == maxLines || content.Length + line.Length + 1 > HandsProtocol.MaxTextCharacters)
            {
                truncated = true;
                break;
            }
            content.Append(line).Append('\n');
            lines++;
        }
        return new HandsResponse { Ok = true, Content = content.ToString(), Truncated = truncated };
    }

    private static HandsResponse Write(HandsRequest request)
    {
        var path = FullPath(request.Path);
        if (request.Content is null)
            return new HandsResponse { Error = "No content was given." };
        if (request.Content.Length > HandsProtocol.MaxTextCharacters)
            return new HandsResponse { Error = $"The text is {request.Content.Length} characters, more than the {HandsProtocol.MaxTextCharacters} written at once." };
        if (Directory.Exists(path))
            return new HandsResponse { Error = $"{path} is a folder." };

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, request.Content, Utf8);
        return new HandsResponse { Ok = true };
    }

    private static HandsResponse Connect(HandsRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Host) || request.Port is <= 0 or > 65535)
            return new HandsResponse { Error = "A host and a port (1 to 65535) are needed." };

        var timeout = request.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(request.TimeoutMs) : DefaultConnectTimeout;
        using var client = new TcpClient();
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            client.ConnectAsync(request.Host, request.Port, cancel.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            return new HandsResponse { Error = $"{request.Host}:{request.Port} did not answer within {timeout.TotalSeconds:0.#} s." };
        }
        return new HandsResponse { Ok = true };
    }

    /// <summary>The request's path made full, a relative one from the working folder.</summary>
    private static string FullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("No path was given.");
        return Path.GetFullPath(path, Environment.CurrentDirectory);
    }

    /// <summary>A stream's text, kept up to a number of characters; the rest is read and dropped.</summary>
    private sealed class LimitedText(int limit)
    {
        private readonly StringBuilder text = new();

        public string Text { get { lock (text) return text.ToString(); } }

        public bool Cut { get; private set; }

        public async Task ReadAllAsync(StreamReader reader)
        {
            var buffer = new char[8192];
            int count;
            while ((count = await reader.ReadAsync(buffer)) > 0)
            {
                lock (text)
                {
                    var room = Math.Max(0, limit - text.Length);
                    text.Append(buffer, 0, Math.Min(room, count));
                    if (count > room) Cut = true;
                }
            }
        }
    }
}

/// <summary>The shell the helper runs commands in: PowerShell 7 where Windows has it, else cmd; sh elsewhere.</summary>
public sealed class HandsShell
{
    /// <summary>The shell's name, as the ready line and the answers say it: pwsh, cmd or sh.</summary>
    public required string Name { get; init; }

    /// <summary>The shell's program.</summary>
    public required string FileName { get; init; }

    /// <summary>How one command is started in it: its output taken, its input empty, no window.</summary>
    public ProcessStartInfo StartInfo(string command)
    {
        var info = new ProcessStartInfo(FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Environment.CurrentDirectory,
        };
        switch (Name)
        {
            case "pwsh":
                // Encoded, so no quoting of the command can go wrong; no progress records, UTF-8 out.
                var script = "$ProgressPreference = 'SilentlyContinue'; [Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + command;
                info.Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                                 + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
                break;
            case "cmd":
                // cmd takes its command line as it is, not by the C runtime's quoting.
                info.Arguments = "/d /s /c \"" + command + "\"";
                info.StandardOutputEncoding = info.StandardErrorEncoding = OemEncoding();
                break;
            default:
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add(command);
                info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
                break;
        }
        return info;
    }

    /// <summary>On Windows PowerShell 7 (Program Files\PowerShell\7, else on the PATH) unless
    /// <paramref name="cmdShell"/> asks for cmd, or there is none; elsewhere /bin/sh.</summary>
    public static HandsShell Choose(bool cmdShell, Func<string, string?> environment)
    {
        if (!OperatingSystem.IsWindows())
            return new HandsShell { Name = "sh", FileName = "/bin/sh" };

        if (!cmdShell && FindPwsh(environment) is { } pwsh)
            return new HandsShell { Name = "pwsh", FileName = pwsh };

        var system = environment("SystemRoot") ?? @"C:\Windows";
        return new HandsShell { Name = "cmd", FileName = Path.Combine(system, "System32", "cmd.exe") };
    }

    private static string? FindPwsh(Func<string, string?> environment)
    {
        var candidates = new List<string>();
        foreach (var programFiles in new[] { environment("ProgramW6432"), environment("ProgramFiles") })
            if (!string.IsNullOrEmpty(programFiles))
                candidates.Add(Path.Combine(programFiles, "PowerShell", "7", "pwsh.exe"));
        foreach (var folder in (environment("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(folder.Trim('"'), "pwsh.exe"));
        return candidates.FirstOrDefault(File.Exists);
    }

    private static Encoding OemEncoding()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch (Exception)
        {
            return Encoding.UTF8;
        }
    }
}
