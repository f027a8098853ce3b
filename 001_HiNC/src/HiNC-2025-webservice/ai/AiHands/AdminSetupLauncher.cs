using System.ComponentModel;
using System.Diagnostics;
using SyleMex_webservice.Ai;

namespace SyleMex.AiHands;

/// <summary>Starts this program a second time, elevated through Windows's prompt, to run the administrative
/// setup of the AI's hands or its removal, and turns what it ended with into a result.</summary>
///
/// <remarks>A refusal of Windows's prompt is <c>cancelled</c>; any other way it does not go through is
/// <c>failed</c>.</remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AdminSetupLauncher
{
    /// <summary><c>ERROR_CANCELLED</c> — what Windows reports when its prompt is refused.</summary>
    public const int ErrorCancelled = 1223;

    /// <summary>The test configuration key — the account the running one is: <c>standard</c> or
    /// <c>administrator</c>.</summary>
    public const string WindowsUserForTestKey = "HiNC:AiHandsWindowsUserForTest";

    /// <summary>The test configuration key choosing how the fake launch goes: <c>done</c>, <c>cancelled</c>,
    /// or anything else.</summary>
    public const string LaunchForTestKey = "HiNC:AiHandsAdminSetupLaunchForTest";

    /// <summary>The values offered for <see cref="LaunchForTestKey"/>.</summary>
    public static readonly IReadOnlyList<string> LaunchForTestValues = ["done", "cancelled", "failed"];

    private const string ProgramFileName = "HiNC-2025.exe";

    private readonly string program;
    private readonly string admin;

    /// <summary>A launch that goes the way <paramref name="outcome"/> names, without raising Windows's prompt —
    /// for the tests.</summary>
    public static Func<ProcessStartInfo, CancellationToken, Task<int>> FakeLaunch(string outcome) =>
        async (_, cancellationToken) =>
        {
            // The delay observes the token, so cancelling a fake launch throws just as the real
            // wait does.
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            return outcome switch
            {
                "done" => AdminSetupScript.Done,
                "cancelled" => throw new Win32Exception(ErrorCancelled),
                _ => AdminSetupScript.StepFailed,
            };
        };

    /// <summary>How the operating system's dialog is raised and waited for.</summary>
    public Func<ProcessStartInfo, CancellationToken, Task<int>> Launch { get; init; } = LaunchElevatedAsync;

    public AdminSetupLauncher(string program, string adminDirectory)
    {
        this.program = program;
        // A null directory becomes empty, so RunAsync reports it instead of throwing. The trailing
        // separator is dropped because `"C:\x\"` on a command line would turn the closing quote
        // into a literal one.
        admin = Path.TrimEndingDirectorySeparator(adminDirectory ?? "");
    }

    /// <summary>Where the running program stands: the process's own path when it is this program, else the
    /// program's file in <paramref name="programFolder"/>.</summary>
    public static string ProgramOf(string? processPath, string programFolder) =>
        processPath != null && string.Equals(
            Path.GetFileName(processPath), ProgramFileName, StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(processPath)
            : Path.GetFullPath(Path.Combine(programFolder, ProgramFileName));

    /// <summary>The command line the setup hands its second start.</summary>
    public string CommandLine(bool remove) => $"\"{program}\" {Arguments(remove)}";

    private string Arguments(bool remove) =>
        $"{(remove ? "--ai-hands-admin-remove" : "--ai-hands-admin-setup")} --admin \"{admin}\"";

    /// <summary>
    /// The runas verb raises the elevation prompt only through the shell, hence UseShellExecute.
    /// </summary>
    public ProcessStartInfo StartInfo(bool remove) => new(program, Arguments(remove))
    {
        UseShellExecute = true,
        Verb = "runas",
        WindowStyle = ProcessWindowStyle.Hidden,
        WorkingDirectory = Path.GetDirectoryName(program),
    };

    /// <summary>Hands the setup to the administrative side and waits for what it said.</summary>
    public async Task<AgentAdminSetupResult> RunAsync(bool remove, CancellationToken cancellationToken)
    {
        // A relative path is refused with the same message, before any prompt is raised.
        if (string.IsNullOrWhiteSpace(admin) || !Path.IsPathFullyQualified(admin))
            return new("failed", null,
                "No Admin directory is set (ProxyConfig:AdminDirectory).");

        int code;
        try
        {
            // The refusal filter must stay ahead of the general Win32Exception catch, which would
            // otherwise report it as failed. Cancellation of the token is not caught and
            // propagates.
            code = await Launch(StartInfo(remove), cancellationToken);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return new("cancelled", null, null);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Windows could not start it elevated: a failure to be shown.
            return new("failed", null, $"{program} could not be started elevated: {e.Message}");
        }

        return code switch
        {
            AdminSetupScript.Done => new("done", code, null),
            AdminSetupScript.StepFailed => new("failed", code,
                "A step of it failed; the others were done."),
            AdminSetupScript.NotElevated => new("failed", code, "It ran without elevation; nothing was changed."),
            AdminSetupScript.CommandLineRefused => new("failed", code, "Its command line was refused; nothing was changed."),
            _ => new("failed", code, $"It ended with exit code {code}."),
        };
    }

    private static async Task<int> LaunchElevatedAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        // Process.Start with the runas verb blocks until the prompt is answered, so it runs off
        // the caller's thread. A refusal surfaces as Win32Exception 1223.
        var process = await Task.Run(() => Process.Start(startInfo), cancellationToken)
            ?? throw new InvalidOperationException("Windows started no process.");
        using (process)
        {
            // Cancelling only stops the wait; the elevated process keeps running.
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode;
        }
    }

    /// <summary>What kind of account the current one is: <c>administrator</c> or <c>standard</c>.</summary>
    /// <remarks>A test choice of one of the two answers overrides what Windows says.</remarks>
    public static string CurrentUserKind(string? forTest = null)
    {
        // Only those two exact strings override; null or any other value asks Windows.
        if (forTest is "administrator" or "standard")
            return forTest;
        // A full or a limited token belongs to an administrator's account, elevated or not.
        var elevation = AiHandsNative.TokenElevationType();
        if (elevation is 2 or 3)
            return "administrator";
        // Any other elevation type falls to membership of the built-in Administrators role.
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)
            ? "administrator" : "standard";
    }
}
