/*
 * Runs the loyalty reward flow for one account, or, with simulate set, only inspects its state.
 * The first snapshot pins the process start time. Assert then re-reads and requires the validated
 * status, that start time, the account id and the pinned game build digest: once before the
 * channel opens, and again inside the loop and popup-closing callbacks. Outside simulate, offer
 * popups are closed first, then LoyaltyReward.Run drives the steps with a 250 ms pause and a limit
 * of 80.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public static class LoyaltyRewardCli
{
    public static int Run(int pid, long accountId, bool simulate)
    {
        bool inspectOnly = simulate;
        try
        {
            ClientSnapshotSource source = ActionSources.For(pid);
            ClientObservation first = Identity(source);
            // A snapshot without a start time cannot be pinned, so the run stops as unavailable.
            DateTime started = first.StartedUtc ??
                throw new IOException("Client process identity unavailable.");
            Assert(started);
            using EngineChannel channel = EngineChannel.Open(pid);
            if (!inspectOnly)
                channel.CloseOfferPopups(
                    () => Assert(started), Console.WriteLine);
            LoyaltyReward.Observation result = inspectOnly
                ? channel.LoyaltyStep("inspect")
                : LoyaltyReward.Run(channel.LoyaltyStep, () => Assert(started),
                    () => Thread.Sleep(250), Console.WriteLine, 80,
                    () => channel.CloseOfferPopups(
                        () => Assert(started), Console.WriteLine));
            if (inspectOnly)
                Console.WriteLine($"loyalty: state={result.State} " +
                    $"program={result.ProgramTypeId} day={result.DayId}/" +
                    $"{result.DayNumber} claims={result.ClaimCount} " +
                    $"claimable={result.Claimable} overlay={result.OverlayOpen} " +
                    $"serverDay={result.ServerDay}");
            else if (result.State is "deferred" or "unavailable")
                Console.WriteLine("loyalty: deferred");
            else Console.WriteLine($"loyalty: settled serverDay={result.ServerDay}");
            return 0;

            // Each call takes a fresh read; any change of status, session start, account or build
            // throws IOException, ending the run with exit 1.
            void Assert(DateTime expected)
            {
                ClientObservation current = Identity(source);
                if (current.Status != "candidate-state-validated" ||
                    current.StartedUtc != expected ||
                    current.Account?.AccountId != accountId ||
                    current.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException(
                        "Loyalty account, session or build identity changed.");
            }
        }
        catch (Exception failure) when (failure is IOException or
            ChannelException or InvalidOperationException or
            UnauthorizedAccessException)
        {
            Console.Error.WriteLine("LOYALTY_UNAVAILABLE: " + failure.Message);
            return 1;
        }
    }

    private static ClientObservation Identity(ClientSnapshotSource source)
    {
        SnapshotRouter.SnapshotOutcome outcome = source.Serve();
        if (outcome.Gone || outcome.Snapshot is null)
            throw new IOException("Client unavailable.");
        return outcome.Snapshot.State;
    }
}
