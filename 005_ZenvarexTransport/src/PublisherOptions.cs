/*
 * Holds publisher limits and checks upstream routing: the source IDs are normalized, then the
 * discovered sources' upstream links are walked from them, and a route that reaches the publishing
 * source again is refused with a feedbackLoop error.
 */
namespace Zenvarex.Transport;

public sealed record PublisherOptions
{
    private const int DefaultMaximumSubscribers=16;
    private const long DefaultMaximumMemoryBytes=1073741824L;
    public int MaxSubscribers{get;init;}=DefaultMaximumSubscribers;
    public Guid[] UpstreamSourceIds{get;init;}=Array.Empty<Guid>();
    public long MaxSharedMemoryBytes{get;init;}=DefaultMaximumMemoryBytes;
}

public static class TransportRouting
{
    private const int MaximumRoutingEntries=32;
    /// <summary>
    /// Removes duplicates and sorts, so {b, a, b} becomes [a, b]; more than 32 distinct IDs, or an
    /// empty GUID, throws.
    /// </summary>
    internal static Guid[]Normalize(IEnumerable<Guid>ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var result=ids.Distinct().Order().ToArray();
        if(result.Length>MaximumRoutingEntries||result.Contains(Guid.Empty))
            throw new ArgumentException($"Routing supports up to {MaximumRoutingEntries} nonempty upstream source IDs.");
        return result;
    }
    public static void EnsureNoCycle(Guid sourceId,IEnumerable<Guid>upstreamSourceIds)
        =>EnsureNoCycle(sourceId,Normalize(upstreamSourceIds),TransportDiscovery.GetSources());
    internal static void EnsureNoCycle(Guid sourceId,Guid[]upstream,IReadOnlyList<SourceDescriptor>sources)
    {
        // The source's own recorded upstream list is left out so the proposed list takes its
        // place; unknown IDs have no entry and end a path.
        var graph=sources.Where(source=>source.SourceId!=sourceId)
            .ToDictionary(source=>source.SourceId,source=>source.UpstreamSourceIds);
        var visited=new HashSet<Guid>();var stack=new Stack<Guid>(upstream);
        while(stack.TryPop(out var current))
        {
            if(current==sourceId)throw new TransportException("feedbackLoop",
                "This route would feed ZENVAREX Transport output back into itself, directly or through another source.");
            // Visited IDs are not expanded twice, so a cycle among other sources still ends the
            // walk.
            if(!visited.Add(current))continue;
            if(graph.TryGetValue(current,out var next))foreach(var id in next)stack.Push(id);
        }
    }
}
