using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace HiNC.Tests;

/// <summary>A built program of this repository run as its own process, as an operator starts it.</summary>
public sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private ServiceProcess(Process process)
    {
        _process = process;
        // The output and error events fire off the test's thread, so every append and every read
        // of Output locks the same builder.
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        // The handlers are attached before reading begins, so no early line is lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>What the process wrote so far.</summary>
    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>The process.</summary>
    public Process Process => _process;

    /// <summary>A client of the web service started by <see cref="StartWebServiceAsync"/>.</summary>
    public HttpClient Client { get; private set; } = null!;

    /// <summary>The web service's built program.</summary>
    public static string WebService => BuiltAssembly("003_HiNC2025webservice", "SyleMex_webservice");

    /// <summary>The built assembly of a project, in the configuration these tests were built in.</summary>
    public static string BuiltAssembly(string projectFolder, string assemblyName)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the folder holding HiNC.slnx. If no parent holds it,
        // dir ends null and the path below throws.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "HiNC.slnx")))
            dir = dir.Parent;
        // BaseDirectory ends with a separator, as in ".../bin/Debug/net10.0/". Trimming it makes
        // Parent the "Debug" folder, the configuration the tests were built in.
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        return Path.Combine(dir!.FullName, projectFolder, "bin", configuration, "net10.0", assemblyName + ".dll");
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, and stopping the listener hands the port to
        // the service. Another process could still take it before the service binds.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts <c>dotnet ASSEMBLY ARGS</c> in <paramref name="workingDirectory"/>.</summary>
    public static ServiceProcess Start(string assembly, string workingDirectory, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(assembly);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Both host kinds are set to Production, so the service reads its settings as an
        // operator's run would.
        start.Environment["DOTNET_ENVIRONMENT"] = "Production";
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        return new ServiceProcess(Process.Start(start)!);
    }

    /// <summary>
    /// Starts the web service in <paramref name="workingDirectory"/> on a free port of 127.0.0.1 with <paramref name="args"/>,
    /// asserting that it says it is running within a minute.
    /// </summary>
    public static async Task<ServiceProcess> StartWebServiceAsync(string workingDirectory, params string[] args)
    {
        var port = FreePort();
        var service = Start(WebService, workingDirectory, ["--urls", $"http://127.0.0.1:{port}", .. args]);
        // The service's output is the assertion message, so a failed start shows what it printed.
        Assert.True(await service.WaitForAsync(" is running (", TimeSpan.FromSeconds(60)), service.Output);
        service.Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        return service;
    }

    /// <summary>Waits until the output holds <paramref name="text"/>; false when the process ended or the time ran out first.</summary>
    public async Task<bool> WaitForAsync(string text, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (Output.Contains(text)) return true;
            // After an exit the output is checked once more, because the last lines may have
            // arrived between the two checks.
            if (_process.HasExited) return Output.Contains(text);
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>Sends Ctrl+C (SIGINT) and waits for the process to end.</summary>
    public async Task<bool> InterruptAsync(TimeSpan timeout)
    {
        // "kill -INT" sends SIGINT as Ctrl+C would. This needs a kill program, as on Linux and
        // macOS.
        using (var kill = Process.Start("kill", ["-INT", _process.Id.ToString()]))
            await kill.WaitForExitAsync();
        using var cancel = new CancellationTokenSource(timeout);
        try { await _process.WaitForExitAsync(cancel.Token); }
        catch (OperationCanceledException) { return false; }
        // After the exit, this parameterless wait also waits for the redirected streams to drain,
        // so Output holds the final lines.
        _process.WaitForExit();
        return true;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Client?.Dispose();
        // The whole process tree is killed so that a service still running never outlives the
        // test.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
