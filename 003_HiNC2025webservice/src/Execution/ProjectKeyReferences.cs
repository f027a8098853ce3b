using Hi.Coloring;
using Hi.MachiningProcs;
using Hi.MillingStepUtils;
using SyleMex_webservice.Environments;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Execution;

/// <summary>
/// Rewrites every project-config reference to a step key when that step is
/// renamed: the color-guide dictionary, the strip-chart item configs, the
/// step color trees, and the persisted user-config display lists.
/// </summary>
public static class ProjectKeyReferences
{
    /// <summary>
    /// Rewrites the project configuration. Only what references
    /// <paramref name="oldKey"/> is replaced.
    /// </summary>
    public static void Rename(LocalProjectService svc, MachiningProject project, string oldKey, string newKey)
    {
        // Build a fresh dictionary with the guide moved to its new key.
        var guide = project.DictionaryColorGuide;
        Dictionary<string, IColorGuide>? renamedGuides = null;
        if (guide != null && guide.KeyToColorGuide.TryGetValue(oldKey, out var oldGuide))
        {
            renamedGuides = new Dictionary<string, IColorGuide>(guide.KeyToColorGuide);
            renamedGuides.Remove(oldKey);
            // A FuncRangeColorGuide is replaced by a new instance that keeps only its
            // RangeColorRule; any other guide moves as the same instance. An existing entry under
            // newKey is overwritten.
            renamedGuides[newKey] = oldGuide is FuncRangeColorGuide func
                ? new FuncRangeColorGuide(null, func.RangeColorRule)
                : oldGuide;
        }

        var cl = project.MillingGuide?.ClStripChartConfig;
        Dictionary<string, ClStripChartItemConfig>? renamedItemConfigs = null;
        if (cl != null && cl.ItemConfigDictionary.TryGetValue(oldKey, out var itemConfig))
        {
            renamedItemConfigs = new Dictionary<string, ClStripChartItemConfig>(cl.ItemConfigDictionary);
            renamedItemConfigs.Remove(oldKey);
            renamedItemConfigs[newKey] = itemConfig;
        }

        // Only rebuilt when some tree references the key.
        var trees = project.StepColorTreeList;
        List<StepColorTree>? renamedTrees = null;
        // Matching is ordinal. Null entries in the list stay null in the rebuilt list.
        if (trees != null && trees.Any(t => t != null && t.GetReferencedKeys().Contains(oldKey, StringComparer.Ordinal)))
            renamedTrees = trees.Select(t => t?.WithKeyRenamed(oldKey, newKey)!).ToList();

        // Nothing is assigned until all three replacements are built, so an exception while
        // building them leaves the project unchanged.
        if (renamedGuides != null)
        {
            guide!.KeyToColorGuide = renamedGuides;
            // The selection is refreshed after the swap so it is taken from the renamed
            // dictionary.
            guide.RefreshSelectedColorGuide();
        }
        if (renamedItemConfigs != null)
            cl!.ItemConfigDictionary = renamedItemConfigs;
        if (renamedTrees != null)
            project.StepColorTreeList = renamedTrees;

        // Keep the inspected step under its new key.
        if (svc.InspectingKey == oldKey)
            svc.InspectingKey = newKey;
    }

    /// <summary>
    /// Inserts the new key into the persisted user-config display lists
    /// immediately after the old key's first occurrence, and persists when
    /// anything changed.
    /// </summary>
    public static void AddDisplayedKey(UserService userService, ILogger logger, string oldKey, string newKey)
    {
        var config = userService.UserConfig;
        var presentKeys = WithKeyAfter(config.DisplayedStepPresentKeyList, oldKey, newKey);
        var variableKeys = WithKeyAfter(config.DisplayedStepVariableKeyList, oldKey, newKey);

        // Nothing is saved when neither list changed.
        if (presentKeys == null && variableKeys == null)
            return; // nothing changed

        if (presentKeys != null)
            config.DisplayedStepPresentKeyList = presentKeys;
        if (variableKeys != null)
            config.DisplayedStepVariableKeyList = variableKeys;

        try
        {
            userService.SaveUserConfig();
        }
        catch (Exception ex)
        {
            // In-memory config is updated; keep the request successful.
            logger?.LogWarning(ex, "The user settings were not saved after renaming [{OldKey}] to [{NewKey}].", oldKey, newKey);
        }
    }

    /// <summary>
    /// Returns a copy with <paramref name="newKey"/> inserted immediately after
    /// the first occurrence of <paramref name="oldKey"/>, or null when the
    /// transfer has nothing to do (no occurrence, or the new key is present).
    /// </summary>
    private static List<string>? WithKeyAfter(List<string>? keys, string oldKey, string newKey)
    {
        var index = keys?.IndexOf(oldKey) ?? -1;
        // When newKey is already listed, the list is left as is rather than gaining a duplicate.
        if (index < 0 || keys!.Contains(newKey))
            return null;

        var copy = new List<string>(keys!);
        // oldKey stays in place. For example, ["a", "b"] with oldKey "a" becomes ["a", newKey,
        // "b"].
        copy.Insert(index + 1, newKey);
        return copy;
    }

    /// <summary>
    /// Index of the <paramref name="occurrence"/>-th (0-based) member of
    /// <paramref name="list"/> whose key equals <paramref name="key"/>, or -1.
    /// </summary>
    public static int IndexOfOccurrence<T>(List<T> list, Func<T, string> keyOf, string key, int occurrence)
    {
        int found = 0;
        // The match is compared before found is incremented, so occurrence 0 returns the first
        // match. A negative occurrence never matches and gives -1.
        for (int i = 0; i < list.Count; i++)
            if (keyOf(list[i]) == key && found++ == occurrence)
                return i;
        return -1;
    }
}
