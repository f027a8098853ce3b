using Microsoft.AspNetCore.Http;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>
/// A topology edit refused: the status the controller answers with and the error payload it carries. Thrown by
/// <see cref="TopologyEditService"/> and <see cref="EquipmentRoles"/>, answered by the controller's refusal mapping.
/// </summary>
public sealed class TopologyEditRefusal : Exception
{
    private TopologyEditRefusal(int statusCode, string message, object payload) : base(message)
    {
        StatusCode = statusCode;
        Payload = payload;
    }

    /// <summary>The HTTP status the refusal is answered with.</summary>
    public int StatusCode { get; }

    /// <summary>The error payload (an <see cref="Common.ApiError"/> body), or null to answer the message.</summary>
    public object Payload { get; }

    /// <summary>A refusal for something that is not there (404).</summary>
    public static TopologyEditRefusal NotFound(string message, object payload = null) =>
        new(StatusCodes.Status404NotFound, message, payload);

    /// <summary>A refusal for an edit that conflicts with the topology as it stands (409).</summary>
    public static TopologyEditRefusal Conflict(string message, object payload = null) =>
        new(StatusCodes.Status409Conflict, message, payload);

    /// <summary>A refusal for a request that is malformed (400).</summary>
    public static TopologyEditRefusal BadRequest(string message, object payload = null) =>
        new(StatusCodes.Status400BadRequest, message, payload);
}
