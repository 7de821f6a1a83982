/*
 * Collects hourly playtime rewards, or in inspect mode only prints their state, for one pid and
 * account. Observe reads the live snapshot, and Fresh checks that snapshot against the session
 * start time recorded at startup, the expected account and the pinned game build. Fresh runs
 * before the channel opens and before the inspect step. It is also passed as the guard to the
 * popup-closing and reward-collection calls. The listed failures print
 * PLAYTIME_REWARDS_UNAVAILABLE and return 1.
 */
using System;
using System.IO;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>Bounded engine-owned collection of starter and canonical Plarium hourly rewards.</summary>
public static class PlaytimeRewardsCli
{
    public static int Run(int pid, long accountId, bool simulate)
    {
        bool inspectOnly = simulate;
        ClientSnapshotSource? source = null;
        DateTime started = default;
        // Reads through the captured source, which is assigned before the first call; a gone or
        // empty snapshot becomes an IOException.
        ClientObservation Observe()
        {
            SnapshotRouter.SnapshotOutcome served = source!.Serve();
            if (served.Gone || served.Snapshot is null)
                throw new IOException("The client is unavailable.");
            return served.Snapshot.State;
        }
        // started stays default until it is set from the first observation, so Fresh is only
        // meaningful after that assignment.
        void Fresh()
        {
            ClientObservation observation = Observe();
            if (observation.Status != "candidate-state-validated"
                || observation.StartedUtc != started
                || observation.Account?.AccountId != accountId
                || observation.GameAssemblySha256 != ActionBuild.PinnedDigest)
            {
                throw new IOException("Playtime account, session or build changed.");
            }
        }
        try
        {
            source = ActionSources.For(pid);
            // A session with no start time cannot be checked later, so it stops the run here.
            started = Observe().StartedUtc
                ?? throw new IOException("Client session unavailable.");
            Fresh();
            using EngineChannel channel = EngineChannel.Open(pid);
            if (inspectOnly)
            {
                Fresh();
                var observation = channel.PlaytimeRewardsStep("inspect");
                Console.WriteLine($"playtime-rewards: inspect state={observation.State} " +
                    $"hasAny={observation.HasAnyRegular || observation.HasAnyPlarium} " +
                    $"regular={observation.PlaytimeRegular}m plarium={observation.PlaytimePlarium}m " +
                    $"received={observation.ReceivedRegular.Length}/{observation.ReceivedPlarium.Length} " +
                    $"allCollected={observation.AllCollected}/{observation.AllPlariumCollected} " +
                    $"menuOpen={observation.MenuOpen} rewardsOpen={observation.RewardsOpen}");
                return 0;
            }
            // Offer popups are closed before collecting, with Fresh as the identity guard between
            // channel steps.
            channel.CloseOfferPopups(Fresh, Console.WriteLine);
            PlaytimeRewards.Outcome outcome = channel.CollectPlaytimeRewards(Fresh, Console.WriteLine);
            if (outcome.State == "deferred")
                Console.WriteLine("playtime-rewards: deferred");
            else
                Console.WriteLine($"playtime-rewards: settled claims={outcome.ClaimedRegular.Length + outcome.ClaimedPlarium.Length} " +
                    $"(regular={string.Join(",", outcome.ClaimedRegular)} plarium={string.Join(",", outcome.ClaimedPlarium)}) " +
                    $"remaining={outcome.Remaining}");
            return 0;
        }
        catch (Exception exception) when (exception is IOException or ChannelException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("PLAYTIME_REWARDS_UNAVAILABLE: " + exception.Message);
            return 1;
        }
    }
}
