using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Ai
{
    /// <summary>The AI surface: whether it can be used, and the settings it speaks with.</summary>
    [ApiController]
    [Route("api/ai")]
    public class AiController : ControllerBase
    {
        private readonly AiSettingsProvider _settings;
        private readonly AiChatService _chat;
        private readonly AuthConfig _auth;
        private readonly ILogger<AiController> _logger;
        /// <summary>
        /// Both are optional. When either is null there is no sandbox host, and every hands
        /// endpoint answers with that before doing anything else.
        /// </summary>
        private readonly IAgentHands? _hands;
        private readonly IAgentHandsSetup? _handsSetup;

        private const string KeyNotSendable = "key holds a character outside printable ASCII, which no request header can carry.";

        public AiController(
            AiSettingsProvider settings, AiChatService chat, AuthConfig auth,
            ILogger<AiController> logger,
            IAgentHands? hands = null, IAgentHandsSetup? handsSetup = null)
        {
            _settings = settings;
            _chat = chat;
            _auth = auth;
            _logger = logger;
            _hands = hands;
            _handsSetup = handsSetup;
        }

        /// <summary>True when the signed-in caller controls this installation — the one
        /// authority over whether the AI configuration may be written or erased.</summary>
        private bool CallerIsAdmin => _auth.IsAdmin(User);

        /// <summary>
        /// Whether the AI surface can be used, and how to tell the person what is wrong.
        ///
        /// States the driver availability as well, so the client can enable the hands
        /// controls and explain an unavailable state.
        /// </summary>
        [HttpGet("status")]
        public AiStatus GetStatus() =>
            AiStatus.Of(_settings.Current, _hands?.Availability ?? AgentHandsAvailability.NoSandboxHost,
                AiPermissions.Of(_hands, _handsSetup));

        /// <summary>The working copy and where it was found — no key.</summary>
        [HttpGet("settings")]
        public AiSettingsView GetSettings() => View(_settings.Current);

        /// <summary>
        /// Validates the posted settings and persists them. The response says what was
        /// saved — the client never has to infer success from its own read-back.
        /// </summary>
        [HttpPut("settings")]
        public IActionResult PutSettings([FromBody] AiSettingsRequest request)
        {
            // The admin check comes before any validation, so a non-admin gets 403 whatever the
            // body holds.
            if (!CallerIsAdmin)
                return StatusCode(StatusCodes.Status403Forbidden, AiErrors.SettingsAdminOnly().ToBody());

            // A missing body yields a null protocol and a 400 here. Past this check the request is
            // known to be non-null.
            var protocol = AiConfig.CanonicalProtocol(request?.Protocol);
            if (protocol == null)
                return BadRequest(new { ok = false, message = "protocol is OpenAI or Anthropic." });
            // The upstream host is checked before the blank-endpoint branch, so even a save that
            // clears the endpoint stores a normalized host. A blank host is accepted as "".
            if (!AiEndpointIdentity.TryNormalizeUpstreamHost(request!.UpstreamHost, out var upstreamHost))
                return BadRequest(AiErrors.EndpointInvalid().ToBody());
            // Clearing the endpoint also drops the key. What is saved is an incomplete copy that
            // cannot be tried until an endpoint and key are set again.
            if (string.IsNullOrWhiteSpace(request.Endpoint))
                return SaveSettings(new AiConfig(protocol, "", (request.Model ?? "").Trim(), "", upstreamHost!));
            // The identity ties protocol, endpoint with its port written out, and upstream host
            // together. It decides below whether the held key may follow the new settings.
            if (!AiEndpointIdentity.TryNormalizeEndpoint(request.Endpoint, out var endpoint) ||
                !AiEndpointIdentity.TryCreate(protocol, endpoint!, upstreamHost!, out var identity))
                return BadRequest(AiErrors.EndpointInvalid().ToBody());
            string key;
            // An empty string counts as present. Posting "" saves an empty key, while leaving Key
            // out keeps the held one. Test treats "" differently.
            if (request.Key != null)
            {
                key = request.Key.Trim();
                if (!AiConfig.IsSendableKey(key))
                    return BadRequest(new { ok = false, message = KeyNotSendable });
            }
            else
            {
                var held = _settings.Current.Config;
                var heldKey = held?.ApiKey?.Trim() ?? "";
                key = IdentityOf(held) == identity && AiConfig.IsSendableKey(heldKey) ? heldKey : "";
            }
            return SaveSettings(new AiConfig(protocol, endpoint!, (request.Model ?? "").Trim(), key,
                upstreamHost!));
        }

        private IActionResult SaveSettings(AiConfig config)
        {
            // Only file-access and cryptographic failures become a 500 with a message. Any other
            // exception propagates.
            try { return Ok(View(_settings.Save(config))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException) { return FileFailure("written", ex); }
        }

        private ObjectResult FileFailure(string what, Exception ex)
        {
            // Only the exception's type name is logged and returned, never its message.
            _logger.LogError("The AI settings file {File} could not be {What} ({Reason}).",
                "AiSettings.json", what, ex.GetType().Name);
            return StatusCode(StatusCodes.Status500InternalServerError, new
            {
                ok = false,
                message = $"The AI settings file could not be {what} ({ex.GetType().Name}); see the log of the computer that runs HiNC.",
            });
        }

        /// <summary>Deletes the saved file, so that any install-time configuration shows through.</summary>
        [HttpDelete("settings")]
        public IActionResult DeleteSettings()
        {
            if (!CallerIsAdmin)
                return StatusCode(StatusCodes.Status403Forbidden, AiErrors.SettingsAdminOnly().ToBody());
            // Unlike saving, a CryptographicException is not caught here and propagates.
            try { return Ok(View(_settings.Delete())); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return FileFailure("deleted", ex); }
        }

        /// <summary>
        /// Spends one tiny request to check that the posted settings work.
        ///
        /// The body carries a key only when the person typed one; an empty or absent key is
        /// read out of the saved configuration, which is what makes it possible to Test a
        /// saved configuration without ever having been sent its key. A posted key is not saved.
        /// </summary>
        [HttpPost("test")]
        public async Task<IActionResult> PostTest([FromBody] AiSettingsRequest request, CancellationToken cancellationToken)
        {
            var protocol = AiConfig.CanonicalProtocol(request?.Protocol);
            if (protocol == null)
                return BadRequest(new { ok = false, message = "protocol is OpenAI or Anthropic." });
            // Unlike saving, a test needs a model, because it makes a real request.
            if (string.IsNullOrWhiteSpace(request!.Model))
                return BadRequest(new { ok = false, message = "model is required." });
            if (!AiEndpointIdentity.TryNormalizeEndpoint(request.Endpoint, out var endpoint) ||
                !AiEndpointIdentity.TryNormalizeUpstreamHost(request.UpstreamHost, out var upstreamHost) ||
                !AiEndpointIdentity.TryCreate(protocol, endpoint!, upstreamHost!, out var identity))
                return BadRequest(AiErrors.EndpointInvalid().ToBody());

            var key = request.Key?.Trim();
            // An absent key is checked as "", which passes and falls through to the saved key.
            if (!AiConfig.IsSendableKey(key ?? ""))
                return BadRequest(new { ok = false, message = KeyNotSendable });
            // The key is already trimmed, so a blank key also means "use the saved one".
            if (string.IsNullOrEmpty(key))
            {
                var current = _settings.Current;
                // The saved key is lent to a test only when protocol, endpoint and upstream host
                // match the saved ones. A request cannot point the stored key at another endpoint.
                if (current.Config is null || string.IsNullOrWhiteSpace(current.Config.ApiKey) ||
                    IdentityOf(current.Config) != identity)
                    return BadRequest(AiErrors.KeyNotForEndpoint().ToBody());
                key = current.Config.ApiKey;
            }

            var proposed = new AiConfig(protocol, endpoint!, request.Model.Trim(), key, upstreamHost!);
            var error = await _chat.TestAsync(proposed, cancellationToken);
            if (error is null) return Ok(new { ok = true });
            // The instance is built only to read its Code. A timeout maps to 504, and every other
            // provider failure to 502.
            var status = error.Code == AiErrors.ProviderTimeout(0).Code
                ? StatusCodes.Status504GatewayTimeout
                : StatusCodes.Status502BadGateway;
            return StatusCode(status, error.ToBody());
        }

        /// <summary>The agent's hands: whether they are available, and what setting them up needs.</summary>
        [HttpGet("hands")]
        public AiHandsView GetHands() => HandsView();

        /// <summary>The hands as the browser sees them, including the settings controls.</summary>
        private AiHandsView HandsView()
        {
            // Without both components nothing else can be read, so only the fixed code is
            // returned.
            if (_hands is null || _handsSetup is null)
                return new AiHandsView { Code = "AiHandsNoSandboxHost" };
            var availability = _hands.Availability;
            var setup = _handsSetup.State;
            return new AiHandsView
            {
                Code = availability.Code,
                UngrantedCount = availability.UngrantedSubtrees?.Count ?? 0,
                AdminSetupDone = setup.AdminSetupDone,
                WindowsUser = setup.WindowsUser,
                SetupCommand = setup.SetupCommand,
                RemoveCommand = setup.RemoveCommand,
                // Wherever else the caller signs in from, the one destructive command
                // is still offered only to someone standing at the machine.
                Local = RequestIsFromThisComputer,
                Editable = CallerIsAdmin,
                Git = setup.Git,
            };
        }

        /// <summary>True when this request arrived at this computer's own address.</summary>
        private bool RequestIsFromThisComputer =>
            LocalConnectionGuard.IsFromThisComputer(LocalConnectionGuard.ConnectionAddressOf(HttpContext));

        /// <summary>Does the one thing that cannot be done from inside the service account — grants the sandbox user its read rights. Refused from across the network, so that no one else can ask on your behalf.</summary>
        [HttpPost("hands/admin-setup")]
        public Task<IActionResult> PostHandsAdminSetup(CancellationToken cancellationToken) =>
            RunAdminSetup(remove: false, cancellationToken);

        /// <summary>Takes the grants away again. Refused from across the network for the same reason.</summary>
        [HttpPost("hands/admin-remove")]
        public Task<IActionResult> PostHandsAdminRemove(CancellationToken cancellationToken) =>
            RunAdminSetup(remove: true, cancellationToken);

        private async Task<IActionResult> RunAdminSetup(bool remove, CancellationToken cancellationToken)
        {
            // The order decides what is reported first: no sandbox host (404), then not admin
            // (403), then not local (409). The 409 body carries the command, so the person can run
            // it at the machine instead.
            if (_hands is null || _handsSetup is null)
                return NotFound(AiErrors.HandsNoSandboxHost().ToBody());
            if (!CallerIsAdmin)
                return StatusCode(StatusCodes.Status403Forbidden, AiErrors.SettingsAdminOnly().ToBody());
            var setup = _handsSetup.State;
            if (!RequestIsFromThisComputer)
                return Conflict(AiErrors
                    .HandsAdminSetupNotLocal(remove ? setup.RemoveCommand : setup.SetupCommand)
                    .ToBody());
            var result = await _handsSetup.RunAdminSetupAsync(remove, cancellationToken);
            // Any outcome other than "failed" counts as success. The fresh hands view is returned
            // so the client need not read it back.
            return result.Outcome != "failed"
                ? Ok(new { outcome = result.Outcome, hands = HandsView() })
                : StatusCode(StatusCodes.Status500InternalServerError,
                    AiErrors.HandsAdminSetupFailed(result.ExitCode, result.Reason).ToBody());
        }

        /// <summary>Installs Git for this computer. Admin only.</summary>
        [HttpPost("hands/git/install")]
        public async Task<IActionResult> PostHandsGitInstall(CancellationToken cancellationToken)
        {
            if (_hands is null || _handsSetup is null)
                return NotFound(AiErrors.HandsNoSandboxHost().ToBody());
            if (!CallerIsAdmin)
                return StatusCode(StatusCodes.Status403Forbidden, AiErrors.SettingsAdminOnly().ToBody());
            var result = await _handsSetup.InstallGitAsync(cancellationToken);
            return result.Failure switch
            {
                null => Ok(new { git = result.Git, hands = HandsView() }),
                // Three provenance failures, three messages — so that what the
                // person is shown is what actually happened, and nothing that
                // happened is shown as something else.
                "unreachable" => StatusCode(StatusCodes.Status502BadGateway,
                    AiErrors.HandsGitUnreachable().ToBody()),
                "digestMismatch" => StatusCode(StatusCodes.Status502BadGateway,
                    AiErrors.HandsGitDigestMismatch().ToBody()),
                "signatureInvalid" => StatusCode(StatusCodes.Status502BadGateway,
                    AiErrors.HandsGitSignatureInvalid().ToBody()),
                _ => StatusCode(StatusCodes.Status500InternalServerError,
                    AiErrors.HandsGitInstallFailed(result.Reason).ToBody()),
            };
        }

        /// <summary>Looks for Git again without installing — for one the person put on PATH themselves after HiNC started, which the running service cannot otherwise learn of.</summary>
        [HttpPost("hands/git/redetect")]
        public async Task<IActionResult> PostHandsGitRedetect(CancellationToken cancellationToken)
        {
            if (_hands is null || _handsSetup is null)
                return NotFound(AiErrors.HandsNoSandboxHost().ToBody());
            var git = await _handsSetup.RedetectGitAsync(cancellationToken);
            return Ok(new { git, hands = HandsView() });
        }

        /// <summary>Ask again whether the administrator has done the one admin setup, so that a new grant is noticed without waiting.</summary>
        [HttpPost("hands/admin-check")]
        public async Task<IActionResult> PostHandsAdminCheck(CancellationToken cancellationToken)
        {
            if (_hands is null || _handsSetup is null)
                return NotFound(AiErrors.HandsNoSandboxHost().ToBody());
            await _handsSetup.RecheckAdminSetupAsync(cancellationToken);
            return Ok(new { hands = HandsView() });
        }

        /// <summary>
        /// Null when there is no config or its settings do not parse. A null never equals an
        /// identity that TryCreate produced, so such a config never lends its key.
        /// </summary>
        private static string? IdentityOf(AiConfig? config) =>
            config != null && AiEndpointIdentity.TryCreate(
                config.Protocol, config.Endpoint, config.UpstreamHost, out var identity)
                ? identity
                : null;

        private AiSettingsView View(AiSettingsSnapshot snapshot)
        {
            var c = snapshot.Config;
            // The trimmed key decides both KeySet and the hint, so a blank-only key reads as not
            // set.
            var key = c?.ApiKey?.Trim() ?? "";
            var editable = CallerIsAdmin;
            // Not editable: said once, in the body, so the client can show why the form is
            // read-only rather than saving and failing afterwards.
            return new AiSettingsView
            {
                Source = snapshot.Source switch
                {
                    AiSettingsSource.Install => "install",
                    AiSettingsSource.Settings => "settings",
                    _ => "none",
                },
                Editable = editable,
                Reason = editable ? null : AiErrors.SettingsAdminOnly().Code,
                InstallAvailable = _settings.InstallAvailable,
                Protocol = AiConfig.CanonicalProtocol(c?.Protocol) ?? c?.Protocol ?? "",
                Endpoint = c?.Endpoint ?? "",
                UpstreamHost = c?.UpstreamHost ?? "",
                Model = c?.Model ?? "",
                KeySet = key.Length > 0,
                // The last 4 characters once the key is 12 or longer — enough to tell two
                // keys apart. A shorter key gets an empty hint, and no key gets none.
                KeyHint = key.Length >= AiSettingsView.KeyHintFromLength ? key[^4..] : key.Length > 0 ? "" : null,
            };
        }
    }

    public sealed class AiSettingsRequest
    {
        public string? Protocol { get; set; }
        public string? Endpoint { get; set; }
        public string? UpstreamHost { get; set; }
        public string? Model { get; set; }
        /// <summary>
        /// One-way. Present: a proposed key. Absent on save: the saved key is kept when
        /// protocol, endpoint and upstream host are unchanged. Absent or empty on test:
        /// the saved key is used. The key is never sent back in any response.
        /// </summary>
        public string? Key { get; set; }
    }

        public sealed class AiSettingsView
        {
        /// <summary>The key length from which the last characters of a key are shown as its hint.</summary>
        public const int KeyHintFromLength = 12;

            /// <summary>"install", "settings" or "none".</summary>
            public string? Source { get; init; }

            /// <summary>Whether this caller may write the settings above — false for any
            /// signed-in account that is not the administrator of this installation.</summary>
            public bool Editable { get; init; }

            /// <summary>Present exactly when <see cref="Editable"/> is false: the stable
            /// error code to show instead of the form.</summary>
            [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
            public string? Reason { get; init; }

            /// <summary>True when an install-time configuration exists, so the UI can offer to discard the override and fall back to it.</summary>
            public bool InstallAvailable { get; init; }

            public string Protocol { get; init; }
            public string Endpoint { get; init; }
            public string UpstreamHost { get; init; }
            public string Model { get; init; }
            public bool KeySet { get; init; }
            /// <summary>Last few characters of a set key, so the field can show it is there without showing it.</summary>
            public string? KeyHint { get; init; }

        }
}
