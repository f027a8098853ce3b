namespace SyleMex_webservice.Execution;

/// <summary>A shared log sink's broadcast service, as its hub asks it for the recent messages.</summary>
public interface ISessionSinkBroadcast
{
    /// <summary>The last <paramref name="limit"/> entries of the sink (runs of alike messages folded) and the sink's count.</summary>
    (List<object> Messages, int TotalCount) GetRecentMessages(int limit);
}
