using System;
using System.Collections.Concurrent;
using System.Security.Claims;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Turn-scoped bearer tokens for the assistant: issued for a request's principal, revoked when the
/// turn ends, and resolved back to that principal on <c>/api</c>, so that a chat tool's own
/// <c>/api/...</c> request is authorized as the person who asked.
/// Not used while sign-in is off (<see cref="AuthConfig"/>).
/// </summary>
public sealed class AiTurnTokens
{
    /// <summary>Issues a fresh token for <paramref name="user"/>'s request: unguessable (256 bits),
    /// URL-safe, unique among the tokens currently issued.</summary>
    public string Issue(ClaimsPrincipal user)
    {
        ArgumentNullException.ThrowIfNull(user);

        string token;
        // TryAdd fails only for a token already live, and the loop draws again rather than hand
        // the same token out twice.
        do
        {
            // 32 random bytes are 44 Base64 characters with one '=' pad. Trimmed and made
            // URL-safe, that is 43 characters.
            token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        } while (!_live.TryAdd(token, user));

        return token;
    }

    /// <summary>Revokes <paramref name="token"/>; absent and already-revoked tokens have no effect.</summary>
    public void Revoke(string token)
    {
        if (token is not null)
        {
            // ConcurrentDictionary throws on a null key, hence the check.
            _live.TryRemove(token, out _);
        }
    }

    /// <summary>The principal of the request that issued a live token.</summary>
    public bool TryGet(string token, out ClaimsPrincipal user)
    {
        user = null;
        // An empty token is refused before the lookup; null would make the dictionary throw.
        return !string.IsNullOrEmpty(token) && _live.TryGetValue(token, out user);
    }

    /// <summary>Tokens currently issued.</summary>
    public int LiveCount => _live.Count;

    /// <summary>
    /// Wires the turn tokens into the request pipeline: a request on <c>/api</c> presenting a live
    /// turn token is authorized as the principal the token was issued for.
    /// No-op while sign-in is off.
    /// </summary>
    public static void UseOnApi(WebApplication app)
    {
        // Read once when the pipeline is built. Sign-in turned on later adds no middleware.
        if (!app.Services.GetRequiredService<AuthConfig>().Enabled)
        {
            return;
        }

        var tokens = app.Services.GetRequiredService<AiTurnTokens>();
        app.Use((context, next) =>
        {
            // StartsWithSegments matches whole segments, so /api and /api/x match and /apix does
            // not.
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                var token = BearerOf(context.Request.Headers.Authorization.ToString());
                if (token is not null && tokens.TryGet(token, out var turnUser))
                {
                    // Replaces the principal for this request only. Without a live token, the
                    // request keeps the principal it had.
                    context.User = turnUser;
                }
            }

            return next(context);
        });
    }

    /// <summary>
    /// <paramref name="header"/>'s bearer credential, or <c>null</c> where there is none: no
    /// header, a header of another scheme (case-insensitive, as the HTTP scheme tokens are), or an
    /// empty credential.
    /// </summary>
    internal static string BearerOf(string header)
    {
        // "Bearer abc" and "bearer abc" both give "abc". "Bearer" with no space gives null.
        if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // "Bearer   abc " gives "abc".
        var token = header["Bearer ".Length..].Trim();
        return token.Length > 0 ? token : null;
    }

    /// <summary>
    /// Ordinal comparison, so tokens differing only in case are different tokens.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClaimsPrincipal> _live = new(StringComparer.Ordinal);
}
