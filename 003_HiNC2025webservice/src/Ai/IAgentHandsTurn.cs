using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyleMex_webservice.Ai;

/// <summary>
/// One AI turn's sandbox, opened by <see cref="IAgentHands.StartTurn"/>: runs the turn's shell
/// commands and reads and writes its files. Disposing it ends the sandbox's helper and every
/// process a command left running.
/// </summary>
/// <remarks>
/// A command that fails, or a file that cannot be read or written, is a normal result
/// (<see cref="AgentShellResult"/>, <see cref="AgentFileResult"/>). A sandbox that broke is an
/// <see cref="AgentHandsException"/>; a sandbox stopped from outside the turn (the AI was turned off)
/// is an <see cref="OperationCanceledException"/> although the token was not cancelled.
/// </remarks>
public interface IAgentHandsTurn : IDisposable
{
    /// <summary>
    /// Runs one command line in the sandbox's shell (PowerShell 7 where the computer has it, else
    /// cmd). At <paramref name="timeout"/> every process the command started is ended and the
    /// result says it timed out.
    /// </summary>
    Task<AgentShellResult> RunShellAsync(string command, TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>
    /// Reads a text file by lines: <paramref name="limit"/> lines after the first
    /// <paramref name="offset"/>. A path that is not a full path is taken from the Admin
    /// directory. <see cref="AgentFileResult.Truncated"/> says the file goes on.
    /// </summary>
    Task<AgentFileResult> ReadFileAsync(string path, int offset, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Writes a whole text file as UTF-8 in place of what it held, making the folders it needs. A
    /// path that is not a full path is taken from the Admin directory.
    /// </summary>
    Task<AgentFileResult> WriteFileAsync(string path, string text, CancellationToken cancellationToken);
}
