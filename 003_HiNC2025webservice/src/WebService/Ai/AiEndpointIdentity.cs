/*
 * Normalizes endpoint URLs and upstream host names, and joins protocol, endpoint and upstream host
 * into one identity string that decides whether a saved key still belongs to a configuration.
 * TryParse does all endpoint validation, and TryNormalizeEndpoint, HostToShow and TryCreate build
 * their output only when it succeeds.
 */
using System;

namespace SyleMex_webservice.Ai
{
    /// <summary>The normalized request URI and upstream host both opt into the same remembered key.</summary>
    public static class AiEndpointIdentity
    {
        public static bool TryNormalizeEndpoint(string? endpoint, out string? normalized)
        {
            normalized = null;
            if (!TryParse(endpoint, out var uri, out var host)) return false;
            normalized = uri!.IsDefaultPort
                ? uri.Scheme + "://" + host + PathOf(uri)
                : WithPort(uri, host!);
            return true;
        }

        public static string? HostToShow(string? endpoint) =>
            TryParse(endpoint, out var uri, out var host) ? host!.TrimStart('[').TrimEnd(']') : null;

        public static bool TryCreate(string? protocol, string? endpoint, string? upstreamHost, out string? identity)
        {
            identity = null;
            var canonical = AiConfig.CanonicalProtocol(protocol);
            if (canonical == null || !TryParse(endpoint, out var uri, out var host) ||
                !TryNormalizeUpstreamHost(upstreamHost, out var normalizedHost)) return false;
            identity = canonical.ToLowerInvariant() + "\n" + WithPort(uri!, host!) + "\n" + normalizedHost;
            return true;
        }

        public static bool TryNormalizeUpstreamHost(string? upstreamHost, out string? normalized)
        {
            var host = upstreamHost?.Trim() ?? "";
            // An empty or blank value passes and normalizes to "", so a blank upstream host is not
            // rejected.
            if (host.Length > 0 && Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                normalized = null;
                return false;
            }
            normalized = host.ToLowerInvariant();
            return true;
        }

        private static bool TryParse(string? endpoint, out Uri? uri, out string? host)
        {
            uri = null;
            host = null;
            var raw = endpoint?.Trim();
            // Backslash, query and fragment characters are refused in the raw text before any
            // parsing.
            if (string.IsNullOrEmpty(raw) || raw.IndexOfAny(['\\', '?', '#']) >= 0) return false;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) ||
                parsed.UserInfo.Length > 0 ||
                parsed.Query.Length > 0 ||
                parsed.Fragment.Length > 0 ||
                string.IsNullOrEmpty(parsed.Host)) return false;
            try
            {
                // IdnHost gives the ASCII form of an internationalized name; for IPv6 Host is used
                // instead and keeps its brackets, which HostToShow strips.
                var hostName = parsed.IdnHost;
                // An IPv6 address carrying a zone ID is not accepted.
                if (parsed.HostNameType == UriHostNameType.IPv6)
                {
                    if (hostName.Contains('%')) return false;
                    host = parsed.Host.ToLowerInvariant();
                }
                else host = hostName.ToLowerInvariant();
            }
            catch (UriFormatException) { return false; }
            if (host.Length == 0) return false;
            uri = parsed;
            return true;
        }

        private static string WithPort(Uri uri, string host) => $"{uri.Scheme}://{host}:{uri.Port}{PathOf(uri)}";
        /// <summary>
        /// Trailing slashes are dropped so "/v1/" matches "/v1", and a root path becomes "".
        /// </summary>
        private static string PathOf(Uri uri) => uri.AbsolutePath.TrimEnd('/');
    }
}
