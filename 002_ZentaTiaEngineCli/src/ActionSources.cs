using System.Collections.Concurrent;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// One snapshot source per client pid for the life of this process, so the AppModel root a
/// validated read found is reused by every later read of the same process generation.
/// </summary>
internal static class ActionSources
{
    private static readonly ConcurrentDictionary<int, ClientSnapshotSource> Sources = new();

    internal static ClientSnapshotSource For(int pid) => Sources.GetOrAdd(pid, static id => new ClientSnapshotSource(id));

    /// <summary>
    /// Reads of <paramref name="pid"/> pinned to the account, the deployed build and the process start of
    /// the first read; a read of another account, build or process generation throws, naming the job.
    /// </summary>
    internal static Func<ClientObservation> PinnedReader(int pid, long accountId, string job)
    {
        ClientSnapshotSource source = For(pid);
        ClientObservation Serve()
        {
            SnapshotRouter.SnapshotOutcome outcome = source.Serve();
            return (outcome.Gone ? null : outcome.Snapshot)?.State
                ?? throw new IOException("The client is unavailable.");
        }
        // The first read pins the process start; a restarted client fails every later check.
        DateTime started = SnapshotPoll.Read(Serve, Console.WriteLine).StartedUtc
            ?? throw new IOException("The process creation time is unavailable.");
        return () =>
        {
            ClientObservation observed = SnapshotPoll.Read(Serve, Console.WriteLine);
            if (observed.Status != "candidate-state-validated" || observed.StartedUtc != started ||
                observed.Account?.AccountId != accountId || observed.GameAssemblySha256 != ActionBuild.PinnedDigest)
                throw new IOException($"{job} account, process or build identity is unavailable or changed.");
            return observed;
        };
    }
}
