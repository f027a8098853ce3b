using System;
using System.Collections.Generic;
using System.Net;

namespace SyleMex_webservice.Ai;

/// <summary>
/// The AI's hands as the web service sees them: a sandbox on the computer that runs HiNC, bound to
/// the Admin directory, in which the AI's shell commands and file reads and writes run. The desktop
/// host provides them (its AI Hands host registers itself as this service); a web service without
/// one registers none, and the AI then has only its API tools.
/// </summary>
public interface IAgentHands
{
    /// <summary>Whether the hands can be used now, and if not, why (see <see cref="AgentHandsAvailability"/>).</summary>
    AgentHandsAvailability Availability { get; }

    /// <summary>
    /// Raised with the new value each time <see cref="Availability"/> changes (e.g. the folders
    /// became ready, or the AI was turned off). A handler is called outside the hands' own lock and
    /// must return quickly.
    /// </summary>
    event Action<AgentHandsAvailability> AvailabilityChanged;

    /// <summary>
    /// Whether the connection with these end points comes from the sandbox itself: a command the AI
    /// runs may reach HiNC's API as the person, but never the AI chat hub.
    /// </summary>
    /// <param name="remoteAddress">The connection's remote address; null where none is known.</param>
    /// <param name="remotePort">The connection's remote port.</param>
    /// <param name="localAddress">The address the connection arrived at.</param>
    /// <param name="localPort">The port the connection arrived at.</param>
    bool IsSandboxConnection(IPAddress remoteAddress, int remotePort, IPAddress localAddress, int localPort);

    /// <summary>
    /// Opens the sandbox for one AI turn: its helper starts with <paramref name="environment"/>
    /// added to the commands' environment, and is ended, with everything it started, when the
    /// returned turn is disposed.
    /// </summary>
    /// <param name="turnId">The turn's id, for the log.</param>
    /// <param name="environment">Variables added to the commands' environment (HINC_ADMIN, HINC_URL,
    /// HINC_TOKEN, git's author...); null for none.</param>
    /// <param name="internet">Whether the sandbox may reach the network beyond this computer.</param>
    /// <exception cref="InvalidOperationException">The hands are not available now (<see cref="Availability"/>).</exception>
    /// <exception cref="AgentHandsException">The sandbox's helper could not be started.</exception>
    IAgentHandsTurn StartTurn(string turnId, IReadOnlyDictionary<string, string> environment, bool internet);
}
