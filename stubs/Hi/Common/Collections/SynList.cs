// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;

namespace Hi.Common.Collections;

/// <summary>A copy of a growing message list taken at one moment, safe to enumerate while the list grows.</summary>
public class SynList<T>
{
    /// <summary>Copies the messages <paramref name="source"/> holds now.</summary>
    public SynList(MessageList<T> source)
    {
        var data = source.Data;
        var count = data.Count;
        var copy = new List<T>(count);
        // The list only grows between clears: the first count entries stay put while it grows.
        for (var i = 0; i < count && i < data.Count; i++)
            copy.Add(data[i]);
        Data = copy;
    }

    /// <summary>The copied messages in their order.</summary>
    public List<T> Data { get; }
}
