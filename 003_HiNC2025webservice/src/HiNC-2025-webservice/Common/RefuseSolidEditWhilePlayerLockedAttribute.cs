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
/// Refuses a mutating request once the solid that request names is on the toolpath: the part or
/// group key in its body (or a named parameter) is resolved through the disp index
/// (<see cref="IndexService"/>), and an edit of a solid the executing step holds is a
/// <see cref="ConflictObjectResult"/>.
///
/// Where <see cref="RefuseWhilePlayerLockedAttribute"/> locks the whole house while the run
/// is in progress, this locks only what the executing step holds, per body: a part the run does
/// not touch can be remodelled.
///
/// The per-body credential is the body's disp key. A request that carries none, or one the
/// index does not hold, is left alone.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class RefuseSolidEditWhilePlayerLockedAttribute : ActionFilterAttribute
{
    public string KeyParameter { get; }

    public RefuseSolidEditWhilePlayerLockedAttribute(string keyParameter)
    {
        // A blank parameter name is refused when the attribute is built, not at request time.
        KeyParameter = string.IsNullOrWhiteSpace(keyParameter)
            ? throw new ArgumentException(
                "The key parameter's name is required.", nameof(keyParameter))
            : keyParameter;
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Only GET is let through here; HEAD, OPTIONS and the write verbs go on to the checks.
        if (HttpMethods.IsGet(context.HttpContext.Request.Method))
            return;
        // A read answered by the body still carries the write verb this filter is
        // attached to by class; AllowWhilePlayerLockedAttribute opts the one method out.
        if (context.ActionDescriptor.EndpointMetadata
            .OfType<AllowWhilePlayerLockedAttribute>().Any())
            return;
        var refusal = Refusal(context.HttpContext, KeyOf(context.ActionArguments));
        if (refusal is not null)
            context.Result = refusal;
    }

    /// <summary>
    /// The conflict a refused edit of <paramref name="key"/> is answered with, or null when
    /// the edit is not refused: no key, no locking executing step as
    /// <see cref="StepNotBuiltYet.IsLocked"/> judges it, a key the index does not hold, or a
    /// solid the executing step's equipment does not hold.
    /// </summary>
    public static ConflictObjectResult Refusal(HttpContext httpContext, string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var services = httpContext.RequestServices;
        var local = services.GetService<IProjectService>()?.GetLocalProjectService();
        // The lock is checked before the index is asked, so a project with no locking step never
        // looks the key up.
        if (!StepNotBuiltYet.IsLocked(local))
            return null;
        var index = services.GetService<IndexService>();
        // A key the index does not hold, or holds as null, is not refused.
        if (index is null || !index.TryGetValue(key, out var item) || item is null)
            return null;

        // A solid neither the setup nor the machining equipment holds can be edited during the
        // run.
        if (!EquipmentSolids.Hold(
                local.SetupEquipment, local.MachiningEquipment, item))
            return null;
        return new ConflictObjectResult(ApiError.SolidEditRefusedWhileRunning());
    }

    /// <summary>
    /// The part or group key: the argument whose name is the key parameter, or else that
    /// string property of the first body argument that has one. Null when the action names
    /// none or it is empty.
    /// </summary>
    private string KeyOf(System.Collections.Generic.IDictionary<string, object> arguments)
    {
        // A named argument decides on its own: if it is not a non-empty string, the answer is null
        // and the bodies are not searched.
        if (arguments.TryGetValue(KeyParameter, out var direct))
            return direct is string s && s.Length > 0 ? s : null;
        foreach (var value in arguments.Values)
        {
            // Strings and primitives are skipped; only object arguments are searched for a
            // property, matched by name in any case.
            if (value is null || value is string || value.GetType().IsPrimitive) continue;
            var property = value.GetType().GetProperty(KeyParameter,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.IgnoreCase);
            // The first body with a string property of that name decides, even when it is empty;
            // later arguments are not tried.
            if (property?.PropertyType == typeof(string))
                return property.GetValue(value) is string text && text.Length > 0 ? text : null;
        }
        return null;
    }
}
