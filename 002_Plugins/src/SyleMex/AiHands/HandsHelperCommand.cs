namespace SyleMex.AiHands;

/// <summary>
/// How the hands' helper is started: its file name and its cleanup switch (the shell switch is
/// HandsProtocol.CmdShellSwitch). Plain constants, so the helper reads its command line on any system.
/// </summary>
public static class HandsHelperCommand
{
    /// <summary>The helper's file name, in the helper's folder.</summary>
    public const string ExeName = "HiNC-AiHands.exe";

    /// <summary>The switch of the cleanup run: <c>--cleanup "&lt;record folder&gt;"</c>.</summary>
    public const string CleanupSwitch = "--cleanup";
}
