/*
 * Runs once for each action while MVC builds its application model, and marks the write actions of
 * the engine's controllers for project-generation handling. Actions from other assemblies, the
 * NotCompared entries and actions whose every selector allows only GET, HEAD or OPTIONS are left
 * unchanged. Every other action gets one HeldToProjectGenerationAttribute instance, added both as
 * a filter and to each selector's endpoint metadata. Each selector also gets
 * ProjectChangeNotWaitedForAttribute, and ProjectGenerationComparedOnArrivalAttribute unless the
 * action is listed in HeldForTheWholeAction.
 */
using System.Reflection;
using System.Linq;
using SyleMex_webservice.Common;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;

namespace SyleMex_webservice.Common;

/// <summary>
/// 運転エンジンのアセンブリにあるコントローラーの操作のうち、読み取りだけでない
/// 操作に <see cref="HeldToProjectGenerationAttribute"/> のフィルターと
/// エンドポイントのメタデータを付ける規約。
/// <para>
/// <see cref="NotCompared"/> の操作と、GET・HEAD・OPTIONS だけの操作には何も付けない。
/// <see cref="HeldForTheWholeAction"/> 以外の操作には
/// <see cref="ProjectGenerationComparedOnArrivalAttribute"/> も付ける。
/// </para>
/// </summary>
public sealed class EngineControllersProjectGenerationConvention : IActionModelConvention
{
    /// <summary>運転エンジンのコントローラーが入っているアセンブリ。</summary>
    internal static readonly Assembly EngineAssembly = typeof(LocalProjectService).Assembly;

    /// <summary>
    /// 操作の全体を通して保持する操作。
    /// これには <see cref="ProjectGenerationComparedOnArrivalAttribute"/> を付けない。
    /// </summary>
    internal static readonly IReadOnlySet<(Type Controller, string Action)> HeldForTheWholeAction =
        new HashSet<(Type, string)>
        {
            (typeof(SessionShellController), nameof(SessionShellController.SetToolSetupAngle_deg)),
            (typeof(SessionShellController), nameof(SessionShellController.SetUniformFlutingOffsetAngle_deg)),
            (typeof(SessionShellController), nameof(SessionShellController.SetStickMachiningToolObservationHeight_mm)),
            (typeof(SessionShellController), nameof(SessionShellController.SetNcResolutionFeedPerCycle)),
            (typeof(SessionShellController), nameof(SessionShellController.SetNcResolutionFeedPerTooth)),
            (typeof(SessionShellController), nameof(SessionShellController.SetNcResolutionFixed)),
            (typeof(SessionShellController), nameof(SessionShellController.ClearTimeMappingData)),
            (typeof(SessionShellController), nameof(SessionShellController.AddTimeDataByFile)),
            (typeof(LocalProjectServiceController), nameof(LocalProjectServiceController.EnableCollisionDetection)),
            (typeof(LocalProjectServiceController), nameof(LocalProjectServiceController.SetMachiningResolution_mm)),
            (typeof(SetupController), nameof(SetupController.SaveProject)),
            (typeof(SetupController), nameof(SetupController.ApplyClMillingDevice)),
            (typeof(SetupController), nameof(SetupController.LoadFixture)),
        };

    /// <summary>
    /// この規約の対象から外す操作。
    /// </summary>
    internal static readonly IReadOnlySet<(Type Controller, string Action)> NotCompared =
        new HashSet<(Type, string)>
        {
            (typeof(SessionShellController), nameof(SessionShellController.Pause)),
        };

    public void Apply(ActionModel action)
    {
        // AsType turns the TypeInfo into the Type that both sets use in their keys.
        Type controller = action.Controller.ControllerType.AsType();
        if (controller.Assembly != EngineAssembly) return;
        // Matching uses the method name, which is what the nameof entries hold, not the routed
        // action name; overloads that share a name share an entry.
        string name = action.ActionMethod.Name;
        if (NotCompared.Contains((controller, name))) return;
        // 読み取りだけの操作には付けない。
        if (TakesReadsAlone(action)) return;
        // Actions in this set are held for their whole run, so they skip the comparison on
        // arrival.
        bool awaitsAppliedVersion = HeldForTheWholeAction.Contains((controller, name));
        var held = new HeldToProjectGenerationAttribute();
        // The same instance goes into the filter list and into every selector's metadata, so both
        // refer to one object.
        action.Filters.Add(held);
        foreach (SelectorModel selector in action.Selectors)
        {
            selector.EndpointMetadata.Add(held);
            selector.EndpointMetadata.Add(new ProjectChangeNotWaitedForAttribute());
            if (!awaitsAppliedVersion)
            {
                selector.EndpointMetadata.Add(new ProjectGenerationComparedOnArrivalAttribute());
            }
        }
    }

    private static bool TakesReadsAlone(ActionModel action)
    {
        // An action with no selectors has no known verb restriction, so it is treated as a write
        // action and gets the filter.
        if (action.Selectors.Count == 0) return false;
        return action.Selectors.All(selector =>
        {
            List<string> methods = selector.EndpointMetadata
                .OfType<IHttpMethodMetadata>()
                .SelectMany(m => m.HttpMethods)
                .ToList();
            // A selector without HTTP method metadata accepts any verb, so it counts as writing.
            // For example, an action with one [HttpGet] selector and one [HttpPost] selector is
            // treated as writing.
            return methods.Count > 0 &&
                methods.All(m => HttpMethods.IsGet(m) || HttpMethods.IsHead(m) || HttpMethods.IsOptions(m));
        });
    }
}
