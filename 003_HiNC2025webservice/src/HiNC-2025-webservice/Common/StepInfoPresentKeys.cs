using Hi.MachiningProcs;
using Hi.MachiningSteps;
using SyleMex_webservice.Environments;

namespace SyleMex_webservice.Common;

/// <summary>
/// The step presents the step information card can show: the user's presents (the built-in presents of
/// <see cref="MachiningStep"/> and the added ones) joined with the open project's step properties (its step
/// colour trees and step variables).
/// </summary>
public static class StepInfoPresentKeys
{
    /// <summary>Every present the card can show, by key; a project's step property replaces a user's present of the same key.</summary>
    public static Dictionary<string, PresentAccess> GetAccessDictionary(UserService userService, LocalProjectService projectService)
        => GetAccessDictionary(userService, projectService, out _);

    /// <summary>
    /// Every present the card can show, by key, and in <paramref name="stepVariables"/> the keys among them that
    /// are the project's step variables.
    /// </summary>
    public static Dictionary<string, PresentAccess> GetAccessDictionary(
        UserService userService, LocalProjectService projectService, out HashSet<string> stepVariables)
    {
        var accesses = new Dictionary<string, PresentAccess>(StringComparer.Ordinal);
        if (userService != null)
        {
            foreach (var (key, access) in userService.StepPresentAccessDictionary)
                accesses[key] = access;
        }
        var properties = projectService?.StepPropertyAccessDictionary;
        if (properties != null)
        {
            foreach (var (key, access) in properties)
            {
                if (access is PresentAccess present)
                    accesses[key] = present;
            }
        }

        stepVariables = new HashSet<string>(StringComparer.Ordinal);
        foreach (var variable in projectService?.MachiningProject?.StepVariableList ?? new List<StepVariable>())
        {
            if (!string.IsNullOrEmpty(variable?.Key) && accesses.ContainsKey(variable.Key))
                stepVariables.Add(variable.Key);
        }
        return accesses;
    }

    /// <summary>
    /// The presents the user chose to show, in the user's order: keys the card cannot show are left out, and so
    /// are physics keys while physics are not enabled.
    /// </summary>
    public static List<KeyValuePair<string, PresentAccess>> GetDisplayedAccessList(UserService userService, LocalProjectService projectService)
    {
        var displayed = new List<KeyValuePair<string, PresentAccess>>();
        if (userService == null)
            return displayed;
        var accesses = GetAccessDictionary(userService, projectService);
        var enablePhysics = userService.EnablePhysics;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in userService.UserConfig?.DisplayedStepPresentKeyList ?? new List<string>())
        {
            if (string.IsNullOrEmpty(key) || !seen.Add(key))
                continue;
            if (!enablePhysics && StepPhysicsKeys.IsPhysics(key))
                continue;
            if (accesses.TryGetValue(key, out var access))
                displayed.Add(new KeyValuePair<string, PresentAccess>(key, access));
        }
        return displayed;
    }
}
