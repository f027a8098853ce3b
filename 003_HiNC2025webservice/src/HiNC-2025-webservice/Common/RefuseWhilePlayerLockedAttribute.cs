using Hi.Common;
using Hi.MachiningProcs;
using SyleMex_webservice.Execution;
using SyleMex_webservice.Mech.Topology;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace SyleMex_webservice.Common;

/// <summary>
/// Refuses a mutating request while the project is on the toolpath: the project's
/// <see cref="PacePlayer"/> lock against the tool house's mutations, or the project's
/// executing step against the solid house's writes, so the action's code never runs
/// while the run is in progress. A GET request, or an action marked with
/// <see cref="AllowWhilePlayerLockedAttribute"/>, gets past.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class RefuseWhilePlayerLockedAttribute : ActionFilterAttribute
{
    /// <summary>Which house's mutation this applies to.</summary>
    public PlayerLockedEdit Edit { get; }

    /// <summary>
    /// With no argument, the tool house's lock applies.
    /// </summary>
    public RefuseWhilePlayerLockedAttribute(PlayerLockedEdit edit = PlayerLockedEdit.ToolHouse)
    {
        Edit = edit;
    }

    /// <summary>The conflict a refused request of <paramref name="edit"/> is answered with.</summary>
    public static object Payload(PlayerLockedEdit edit)
        => edit == PlayerLockedEdit.Solids
            ? ApiError.SolidEditRefusedWhileRunning()
            : ApiError.ToolEditRefusedWhileRunning();

    /// <summary>
    /// The <see cref="PacePlayer"/> a request of the <see cref="PlayerLockedEdit.ToolHouse"/>
    /// house is resolved through -- the one <see cref="OnActionExecuting"/> tests. Null when
    /// no project service is on the request.
    /// </summary>
    public static PacePlayer PlayerOf(HttpContext httpContext)
        => httpContext.RequestServices.GetService<IProjectService>()
            ?.GetLocalProjectService()?.PacePlayer;

    /// <summary>
    /// Whether the project's executing step holds the solids, as
    /// <see cref="StepNotBuiltYet.IsLocked"/> judges it for the project service on the
    /// request, or for none when there is no such service.
    /// </summary>
    public static bool SolidsLocked(HttpContext httpContext)
        => StepNotBuiltYet.IsLocked(httpContext.RequestServices.GetService<IProjectService>()
            ?.GetLocalProjectService());

    /// <summary>
    /// Answers a non-GET request that is not exempted with a conflict while the house
    /// <see cref="Edit"/> names is locked; no player means not locked.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Only GET is let through; HEAD, OPTIONS and the write verbs are checked.
        if (HttpMethods.IsGet(context.HttpContext.Request.Method))
            return;
        // The exemption is read from endpoint metadata, so a method-level attribute opts out of a
        // filter set on the class.
        if (context.ActionDescriptor.EndpointMetadata
            .OfType<AllowWhilePlayerLockedAttribute>().Any())
            return;
        // Solids are judged by the executing step; the tool house by the player's lock. A missing
        // service or player counts as unlocked.
        var locked = Edit == PlayerLockedEdit.Solids
            ? SolidsLocked(context.HttpContext)
            : PlayerOf(context.HttpContext)?.IsLocked == true;
        if (locked)
            context.Result = new ConflictObjectResult(Payload(Edit));
    }
}

/// <summary>
/// Opts an action out of <see cref="RefuseWhilePlayerLockedAttribute"/> and
/// <see cref="RefuseSolidEditWhilePlayerLockedAttribute"/>, for a read that rides a verb
/// the filters refuse.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class AllowWhilePlayerLockedAttribute : Attribute
{
    /// <summary>
    /// A marker only: it carries no state, and the filters test just whether it is present.
    /// </summary>
    public AllowWhilePlayerLockedAttribute() { }
}
