using System;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace SyleMex_webservice.Common {
    /// <summary>
    /// Refuses requests that did not come from the application's own pages.
    /// Where the browser states <c>Sec-Fetch-Site</c>, only <c>same-origin</c>
    /// and <c>none</c> may stand (and, with the gate off, a GET navigation to a
    /// page outside /api); where it is absent, an <c>Origin</c> naming another
    /// host is refused.
    /// </summary>
    public static class CrossSiteRequestGuard {

        /// <summary>
        /// With the login gate off: a cross-site request is refused with 403
        /// and no body; a passed response is marked to be framed only by this
        /// service's own pages.
        /// </summary>
        public static void UseWhenGateIsOff(WebApplication app, AuthConfig auth) {
            // With the gate on, nothing is added here; UseOnApiWhenGateIsOn covers that case.
            if (auth.Enabled) {
                return;
            }
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(CrossSiteRequestGuard));
            app.Use(async (context, next) => {
                var evidence = CrossSiteEvidence(context.Request);
                if (evidence == null) {
                    // The framing headers are set before next() runs, so they are in place before
                    // any body starts.
                    context.Response.Headers.ContentSecurityPolicy = "frame-ancestors 'self'";
                    context.Response.Headers.XFrameOptions = "SAMEORIGIN";
                    await next();
                    return;
                }
                logger.LogInformation(
                    "Refused a cross-site request to {Path} ({Evidence}): the login gate is off, so only this service's own pages may call it.",
                    context.Request.Path.ToUriComponent(), evidence);
                // Setting the status without calling next ends the request here, with no body.
                context.Response.StatusCode = 403;
            });
        }

        /// <summary>
        /// With the login gate on: a request to /api from a page of another
        /// origin, as stated by the browser, is refused with 403 and no body.
        /// </summary>
        public static void UseOnApiWhenGateIsOn(WebApplication app, AuthConfig auth) {
            if (!auth.Enabled) {
                return;
            }
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(CrossSiteRequestGuard));
            app.Use(async (context, next) => {
                var evidence = CrossOriginEvidenceOnApi(context.Request);
                if (evidence == null) {
                    await next();
                    return;
                }
                logger.LogInformation(
                    "Refused a request to {Path} from a page of another origin ({Evidence}): only this service's own pages may call its API from a browser.",
                    context.Request.Path.ToUriComponent(), evidence);
                context.Response.StatusCode = 403;
            });
        }

        /// <summary>
        /// The evidence of a request to /api from a page of another origin,
        /// for the log; null when there is none.
        /// </summary>
        public static string CrossOriginEvidenceOnApi(HttpRequest request) {
            // With the gate on, only /api is guarded; pages and static files pass.
            if (!request.Path.StartsWithSegments("/api")) {
                return null;
            }
            var fetchSite = (string)request.Headers["Sec-Fetch-Site"];
            // A missing header passes, and no Origin check follows in this path. "none" is a
            // request the user started, such as a typed address.
            if (string.IsNullOrEmpty(fetchSite)
                || string.Equals(fetchSite, "same-origin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fetchSite, "none", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            return $"Sec-Fetch-Site: {fetchSite}";
        }

        /// <summary>
        /// The evidence that a request did not arrive from the application's own
        /// pages, when the request gives one, for the refusal's log line; null
        /// when it does not.
        /// </summary>
        public static string CrossSiteEvidence(HttpRequest request) {
            var fetchSite = (string)request.Headers["Sec-Fetch-Site"];
            if (!string.IsNullOrEmpty(fetchSite)) {
                // The navigation case lets a link from another site open a page, but it never
                // admits an /api call.
                if (string.Equals(fetchSite, "same-origin", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fetchSite, "none", StringComparison.OrdinalIgnoreCase)
                    || IsNavigationIntoApplication(request)) {
                    return null;
                }
                return $"Sec-Fetch-Site: {fetchSite}";
            }
            // Origin is consulted only when Sec-Fetch-Site is absent.
            var origin = (string)request.Headers.Origin;
            // A request that carries neither header passes, as one from a client outside a browser
            // does.
            if (string.IsNullOrEmpty(origin) || IsAddressedHost(origin, request)) {
                return null;
            }
            return $"Origin: {origin}";
        }

        /// <summary>
        /// A GET navigation to a document outside /api: a user opening one of
        /// the application's pages from elsewhere.
        /// </summary>
        public static bool IsNavigationIntoApplication(HttpRequest request)
            => HttpMethods.IsGet(request.Method)
            && string.Equals((string)request.Headers["Sec-Fetch-Mode"], "navigate", StringComparison.OrdinalIgnoreCase)
            && string.Equals((string)request.Headers["Sec-Fetch-Dest"], "document", StringComparison.OrdinalIgnoreCase)
            && !request.Path.StartsWithSegments("/api");

        /// <summary>
        /// Whether an Origin header names the host this request addressed.
        /// </summary>
        public static bool IsAddressedHost(string origin, HttpRequest request) {
            var schemeEnd = origin.IndexOf("://", StringComparison.Ordinal);
            return schemeEnd > 0
                && string.Equals(origin.Substring(schemeEnd + 3), request.Host.Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
