/*
 * Concurrent store of objects by string key. It is emptied, then raises Cleared, each time the
 * project service raises MachiningProjectChanging, so entries from the old project are dropped.
 */
using System.Collections.Concurrent;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Common;

public class IndexService : ConcurrentDictionary<string, object>
{
    public IndexService(LocalProjectService projectService)
    {
        projectService.MachiningProjectChanging += (_, _) => ClearForProjectChange();
    }

    public event Action? Cleared;

    private void ClearForProjectChange()
    {
        Clear();
        Cleared?.Invoke();
    }

    public ActionResult? TryGetValue<T>(ControllerBase controller, string key, out T? v)
    {
        if (!base.TryGetValue(key, out object? value))
        {
            v = default;
            return controller.NotFound("modelKey[" + key + "] not found.");
        }

        // A stored null fails this test and gives 409 with an empty actual type name.
        if (value is not T typed)
        {
            v = default;
            return controller.Conflict($"type mismatch. Expected[{typeof(T).Name}]; But[{value?.GetType()?.Name}]");
        }

        v = typed;
        return null;
    }
}
