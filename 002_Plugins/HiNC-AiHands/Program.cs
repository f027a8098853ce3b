namespace SyleMex.AiHands;

/// <summary>
/// The start of the hands' helper, HiNC-AiHands.exe. Started by the host in the container (HandsProcess), it answers
/// the hands protocol on its standard input and output (<see cref="HandsProtocolJson"/>), with
/// <see cref="HandsProtocol.CmdShellSwitch"/> running commands in cmd although PowerShell 7 may be installed.
/// Started as <c>--cleanup "&lt;record folder&gt;"</c> (a copy under Temp, before an uninstall), it takes back the
/// profiles left pendingCleanup or removing (<see cref="AiHandsRemoval.RunCleanup"/>).
/// </summary>
internal static class Program
{
    /// <summary>The exit code of a command line that is refused.</summary>
    public const int UsageExitCode = 64;

    /// <summary>0 when the standard input ended (or the cleanup left nothing), 1 when the cleanup left problems,
    /// <see cref="UsageExitCode"/> for a refused command line.</summary>
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == HandsHelperCommand.CleanupSwitch)
        {
            if (args.Length != 2 || !Path.IsPathFullyQualified(args[1]))
            {
                Console.Error.WriteLine($"HiNC-AiHands: {HandsHelperCommand.CleanupSwitch} takes the record's folder, a full path.");
                return UsageExitCode;
            }
            if (!OperatingSystem.IsWindows())
            {
                Console.Error.WriteLine("HiNC-AiHands: the cleanup takes AppContainer profiles back; there are none but on Windows.");
                return UsageExitCode;
            }
            return AiHandsRemoval.RunCleanup(args[1]);
        }

        var cmdShell = false;
        foreach (var arg in args)
        {
            if (arg == HandsProtocol.CmdShellSwitch)
                cmdShell = true;
            else
            {
                Console.Error.WriteLine($"HiNC-AiHands: {arg} is not an argument of this helper ({HandsProtocol.CmdShellSwitch}, or {HandsHelperCommand.CleanupSwitch} \"<record folder>\").");
                return UsageExitCode;
            }
        }

        var helper = new HandsHelper(HandsShell.Choose(cmdShell, Environment.GetEnvironmentVariable));
        return helper.Serve(Console.OpenStandardInput(), Console.OpenStandardOutput());
    }
}
