namespace SyleMex_webservice.Ai;

/// <summary>
/// The final text when the AI chat cannot answer: short, saying what went
/// wrong and what the person can try. Deliberately not an echo of the
/// provider's response body, only the status number. A code plus a
/// diagnostic args object.
/// </summary>
public sealed record AiError(string Code, string Message, object? Args)
{
    /// <summary>The error as a response body.</summary>
    public object ToBody() => new { ok = false, message = Message, code = Code, args = Args };
}

/// <summary>
/// Each factory builds a new AiError. Code is a fixed identifier for each kind, Message is the text
/// the person reads, and Args holds values a client can use without parsing the message; Args is
/// null where the kind has none. Messages give the status, seconds or limit passed in, but never
/// the provider's body or a submitted URL or key. Three messages do carry caller text as given:
/// HandsAdminSetupNotLocal appends the command, and HandsAdminSetupFailed and HandsGitInstallFailed
/// insert the reason before a fixed sentence, so that text reaches both the person and the body
/// ToBody builds. For example, ProviderTimeout(30) gives code AiProviderTimeout, the message "The
/// AI provider sent nothing for 30 s; try again later." and args { seconds = 30 }. ToBody wraps any
/// of these as ok = false, with message, code and args beside it.
/// </summary>
public static class AiErrors
{
    // The reason a turn could not take its place: another turn of the same
    // conversation that has not ended yet, or the limit of turns answered
    // at once.
    public const string TurnBusyConversation = "conversation";
    /// <summary>
    /// TurnBusy tests only for TurnBusyConversation. Any other reason, this one or an unknown
    /// string, gets the instance message, which names max. The args still report the reason as
    /// passed, so a client sees the real value even where the wording fell back. For a conversation
    /// conflict, max is left out of the text but still sent in args.
    /// </summary>
    public const string TurnBusyInstance = "instance";

    /// <summary>
    /// The conversation still has a turn that has not ended, or the service
    /// has its limit of turns answered at once.
    /// </summary>
    public static AiError TurnBusy(string reason, int max) => new(
        "AiTurnBusy",
        reason == TurnBusyConversation
            ? "An answer in this conversation has not ended yet: it is being answered in another tab or window of this browser, or one that was just stopped is still ending. Wait a moment and send again, or stop it in that tab."
            : $"The AI on this HiNC is already answering {max} conversations, the most it answers at once (some may be in other tabs, or other people's); wait for one to finish, or stop one.",
        new { reason, max });

    /// <summary>The provider answered with a non-successful HTTP status.</summary>
    public static AiError ProviderError(int status) => new(
        "AiProviderError",
        $"The AI provider answered HTTP {status}. Check the URL, the model and the key in AI Assistant Settings, or try again later.",
        new { status });

    /// <summary>The provider could not be reached.</summary>
    public static AiError ProviderUnreachable() => new(
        "AiProviderUnreachable",
        "The AI provider could not be reached. Check the URL in AI Assistant Settings and the network connection of the computer that runs HiNC.",
        null);

    /// <summary>The provider answered, but its answer could not be used:
    /// it broke off, or the address is not an API of the chosen protocol.
    /// Not an echo of the body.</summary>
    public static AiError ProviderBadAnswer() => new(
        "AiProviderBadAnswer",
        "The AI provider's answer could not be read: it broke off, or the URL is not an API of the chosen protocol. Check the protocol and the URL in AI Assistant Settings, or try again later.",
        null);

    /// <summary>The one-time permission a Windows administrator gives the AI
    /// on this computer has not been given yet.</summary>
    public static AiError PermissionNeeded(string handsCode) => new(
        "AiPermissionNeeded",
        "The AI can be used on this computer once a Windows administrator has given it permission, one time: do it in AI Assistant Settings, or in the AI chat panel.",
        new { handsCode });

    /// <summary>An answer may take a limited number of tool calls; past it
    /// the turn is stopped.</summary>
    public static AiError TooManySteps(int max) => new(
        "AiTooManySteps",
        $"The AI used the {max} tool calls an answer may take and had not finished; ask again, perhaps for a smaller part of the task.",
        new { max });

    /// <summary>The provider connection was silent for the allowed time.</summary>
    public static AiError ProviderTimeout(int seconds) => new(
        "AiProviderTimeout",
        $"The AI provider sent nothing for {seconds} s; try again later.",
        new { seconds });

    /// <summary>Someone who is not an administrator tried to change the
    /// AI settings.</summary>
    public static AiError SettingsAdminOnly() => new(
        "AiSettingsAdminOnly",
        "Only an administrator account can change the AI settings.",
        null);

    /// <summary>The submitted URL is not a usable base URL.
    /// Deliberately no echo of the value.</summary>
    public static AiError EndpointInvalid() => new(
        "AiEndpointInvalid",
        "The URL must be an address that starts with http:// or https://, with no user name, ?, # or backslash, and no IPv6 zone (%); the upstream host takes a host name alone, without http:// or a port.",
        null);

    /// <summary>No key is stored for these settings: a key is used only with
    /// the protocol, URL and upstream host it was entered for.</summary>
    public static AiError KeyNotForEndpoint() => new(
        "AiKeyNotForEndpoint",
        "No key is stored for these settings (a key is used only with the protocol, the URL and the upstream host it was entered for); enter the key for them.",
        null);

    /// <summary>This installation has no sandbox host for the AI to act on
    /// files.</summary>
    public static AiError HandsNoSandboxHost() => new(
        "AiHandsNoSandboxHost",
        "This HiNC cannot let the AI act on files: that takes HiNC installed on Windows.",
        null);

    /// <summary>The administrator's setup can be started only on the computer
    /// that runs HiNC. The command is on the message so a remote
    /// administrator can hand it to IT.</summary>
    public static AiError HandsAdminSetupNotLocal(string command) => new(
        "AiHandsAdminSetupNotLocal",
        "The Windows administrator's setup can be started only on the computer that runs HiNC. There, press the button, or have IT run as a Windows administrator: " + command,
        new { command });

    /// <summary>The administrator's setup did not finish; the log of the
    /// computer that runs HiNC holds the details.</summary>
    public static AiError HandsAdminSetupFailed(int? exitCode, string reason) => new(
        "AiHandsAdminSetupFailed",
        "The Windows administrator's setup did not finish: " + reason + " See the log of the computer that runs HiNC.",
        new { exitCode, reason });

    /// <summary>Git for Windows could not be downloaded from its release
    /// site.</summary>
    public static AiError HandsGitUnreachable() => new(
        "AiHandsGitUnreachable",
        "Git for Windows is released on github.com only, and the computer that runs HiNC could not reach it. Ask IT for the Git for Windows installer or a copy on the company's network, install it, then press Look again.",
        null);

    /// <summary>The downloaded Git installer does not match the published
    /// checksum, so nothing was installed.</summary>
    public static AiError HandsGitDigestMismatch() => new(
        "AiHandsGitDigestMismatch",
        "The downloaded Git is not the file Git for Windows' release states (its checksum differs), so it was not installed. Try again later.",
        null);

    /// <summary>The downloaded Git installer's signature was not accepted,
    /// so nothing was installed.</summary>
    public static AiError HandsGitSignatureInvalid() => new(
        "AiHandsGitSignatureInvalid",
        "The downloaded Git's program carries no valid digital signature, so it was not installed. Try again later.",
        null);

    /// <summary>The Git install failed or could not be started; reason is a
    /// one-line diagnostic.</summary>
    public static AiError HandsGitInstallFailed(string reason) => new(
        "AiHandsGitInstallFailed",
        "Git could not be installed: " + reason + " You can try again.",
        new { reason });
}
