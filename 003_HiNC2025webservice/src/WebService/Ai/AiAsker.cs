using System.Security.Claims;

namespace SyleMex_webservice.Ai;

/// <summary>Who asks a turn: the hub connection and the signed-in user.</summary>
public sealed record AiAsker(string ConnectionId, ClaimsPrincipal User);
