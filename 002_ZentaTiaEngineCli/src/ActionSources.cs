using System.Collections.Concurrent;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// One snapshot source per client pid for the life of this process, so the AppModel root a
/// validated read found is reused by every later read of the same process generation.
/// </summary>
internal static class ActionSources
{
    private static readonly ConcurrentDictionary<int, ClientSnapshotSource> Sources = new();

    internal static ClientSnapshotSource For(int pid) => Sources.GetOrAdd(pid, static id => new ClientSnapshotSource(id));
}
