using System.Collections.Generic;

namespace SyleMex_webservice.Common;

/// <summary>
/// Problems the host found while starting, kept for the 'in-product alert' queue.
/// A code may appear more than once.
/// </summary>
public sealed class HostNotices
{
    private readonly List<object> items = new();

    /// <summary>
    /// Each call adds an entry even when the code is already held; the lock lets threads add and
    /// read at once.
    /// </summary>
    public void Add(string code, string message, object args) { lock (items) items.Add(new { Code = code, Message = message, Args = args }); }

    public object[] ToArray() { lock (items) return items.ToArray(); }
}
