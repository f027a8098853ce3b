using System;
using System.Collections.Generic;
using System.Linq;

namespace SyleMex_webservice.Ai
{
    /// <summary>
    /// One copy of the settings the server can read. A copy is either complete — every
    /// field set, so it can be tried — or not at all; read it after <see cref="IsComplete"/>.
    /// Nothing anywhere names the one model HiNC should speak. Protocol is the shape of the request,
    /// not the provider's brand.
    /// </summary>
    /// <param name="Protocol">How requests are shaped: <c>"OpenAI"</c> or <c>"Anthropic"</c>.</param>
    /// <param name="Endpoint">Base URL of the service.</param>
    /// <param name="Model">Model identifier, chosen by the endpoint being used — there is no default.</param>
    /// <param name="ApiKey">Secret for the endpoint. Never logged, never returned to the browser.</param>
    /// <param name="UpstreamHost">The host gated on this endpoint. Per configuration, never a built-in default.</param>
    public sealed record AiConfig(
        string Protocol,
        string Endpoint,
        string Model,
        string ApiKey,
        string UpstreamHost)
    {
        /// <summary>The configuration section these fields are read from.</summary>
        public const string SettingsSection = "Ai";

        /// <summary>The OpenAI-shaped protocol.</summary>
        public const string OpenAI = "OpenAI";

        /// <summary>The Anthropic-shaped protocol.</summary>
        public const string Anthropic = "Anthropic";

        /// <summary>True when this copy is to be spoken OpenAI's way rather than Anthropic's.</summary>
        public bool IsOpenAI => string.Equals(Protocol?.Trim(), OpenAI, StringComparison.OrdinalIgnoreCase);

        /// <summary>True when this copy is to be spoken Anthropic's way rather than OpenAI's.</summary>
        public bool IsAnthropic => string.Equals(Protocol?.Trim(), Anthropic, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The canonical spelling of a protocol name, or null for a spelling this
        /// server does not know. Names are matched ignoring case and surrounding
        /// white space, but what travels onward and what is saved is the canonical
        /// one, so the rest of the system compares exactly.
        /// </summary>
        public static string? CanonicalProtocol(string? protocol)
        {
            // Trimming first lets " openai " match. A null protocol stays null, matches neither
            // name and yields null.
            var wanted = protocol?.Trim();
            if (string.Equals(wanted, OpenAI, StringComparison.OrdinalIgnoreCase)) return OpenAI;
            if (string.Equals(wanted, Anthropic, StringComparison.OrdinalIgnoreCase)) return Anthropic;
            return null;
        }

        /// <summary>
        /// The names of whatever is missing or not workable, in a fixed order.
        /// White space is not a value: a key or model that is only blank counts as missing.
        /// </summary>
        public IReadOnlyList<string> MissingKeys()
        {
            var missing = new List<string>();
            if (!IsOpenAI && !IsAnthropic) missing.Add(nameof(Protocol));
            // The endpoint must pass the same normalization the controller applies before saving,
            // so a blank or unparseable endpoint counts as missing.
            if (!AiEndpointIdentity.TryNormalizeEndpoint(Endpoint, out _)) missing.Add(nameof(Endpoint));
            if (string.IsNullOrWhiteSpace(Model)) missing.Add(nameof(Model));
            // ApiKey becomes a request header, and header bytes are restricted to
            // printable ASCII. A value holding anything else is not a key, so it
            // counts as missing instead of failing mid-request.
            if (string.IsNullOrWhiteSpace(ApiKey) || !IsSendableKey(ApiKey.Trim())) missing.Add(nameof(ApiKey));
            // A blank upstream host normalizes to "" and passes, so it is never reported missing.
            // Only a non-blank value that is not a host name is.
            if (!AiEndpointIdentity.TryNormalizeUpstreamHost(UpstreamHost, out _)) missing.Add(nameof(UpstreamHost));
            return missing;
        }

        /// <summary>True when <paramref name="key"/> is safe to put in an HTTP header.</summary>
        public static bool IsSendableKey(string key) => key.All(c => c >= 0x20 && c <= 0x7E);

        /// <summary>True when every value needed to commit, test or call this configuration is present.</summary>
        public bool IsComplete => MissingKeys().Count == 0;

        /// <summary>The endpoint's host for display, IPv6 brackets removed.</summary>
        public string? EndpointHost => AiEndpointIdentity.HostToShow(Endpoint);

        /// <summary>
        /// Replaces the record's generated ToString, which would print every member. The key shows
        /// only as "(set)" or "(none)", so logging a config never writes the secret.
        /// </summary>
        public override string ToString() =>
            $"AiConfig {{ Protocol = {Protocol}, Endpoint = {Endpoint}, Model = {Model}, " +
            $"ApiKey = {(string.IsNullOrWhiteSpace(ApiKey) ? "(none)" : "(set)")}, " +
            $"UpstreamHost = {UpstreamHost} }}";
    }
}
