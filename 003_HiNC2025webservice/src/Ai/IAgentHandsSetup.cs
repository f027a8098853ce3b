using System.Threading;
using System.Threading.Tasks;

namespace SyleMex_webservice.Ai;

/// <summary>
/// What setting up the AI's hands takes on this computer, beside <see cref="IAgentHands"/>: the
/// Windows administrator's one-time setup (or its removal), and the Git the AI's commands use. The
/// desktop host provides it; a web service without a sandbox host registers none.
/// </summary>
public interface IAgentHandsSetup
{
    /// <summary>
    /// The setup as it is now: whether the administrator's setup is done (null where it cannot be
    /// told), the Windows user, the setup and removal command lines, and Git's state.
    /// </summary>
    AgentHandsSetupState State { get; }

    /// <summary>
    /// Runs the administrator's one-time setup, or with <paramref name="remove"/> its removal,
    /// elevated on this computer, then checks the setup again. A second request for the run in
    /// progress waits for that run.
    /// </summary>
    Task<AgentAdminSetupResult> RunAdminSetupAsync(bool remove, CancellationToken cancellationToken);

    /// <summary>
    /// Installs Git for the AI's commands (HiNC's own MinGit) and looks for Git again; concurrent
    /// requests wait for the same install. A failed install is a result, not an exception
    /// (<see cref="AgentGitInstallResult.Failure"/>).
    /// </summary>
    Task<AgentGitInstallResult> InstallGitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Looks for Git again without installing it, e.g. one the person installed after HiNC
    /// started, and gives the state found (also <see cref="AgentHandsSetupState.Git"/> from then on).
    /// </summary>
    Task<AgentGitState> RedetectGitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Checks again whether the administrator's one-time setup is done, so that a setup done
    /// outside HiNC is noticed at once; false where no check was made (the hands do not wait for
    /// that setup now).
    /// </summary>
    Task<bool> RecheckAdminSetupAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of installing Git for the AI's commands (<see cref="IAgentHandsSetup.InstallGitAsync"/>).
/// </summary>
/// <param name="Failure">Null when Git was installed; otherwise what went wrong:
/// <c>"unreachable"</c> (the release site could not be reached), <c>"digestMismatch"</c> (the
/// download is not the published file), <c>"signatureInvalid"</c> (the program's signature was not
/// accepted), or another word for any other failure (e.g. <c>"other"</c>).</param>
/// <param name="Reason">A one-line diagnostic of the failure; null when Git was installed.</param>
/// <param name="Git">Git's state as looked for after the install, whether it succeeded or not.</param>
public sealed record AgentGitInstallResult(
    string Failure,
    string Reason,
    AgentGitState Git);
