/*
 * Inspects the Market shard offer or buys shard offers for one account through the engine channel.
 * Validate re-reads the client and throws when status, pinned start, account or game build digest
 * differ. It runs once before the channel opens and is then handed to MarketShards.Run together
 * with the step, pause, sleep, report and navigate callbacks. The submitted flag is set by the
 * step callback once a non-null target is sent. It decides whether a precondition or
 * disabled-capability error is still a refusal with exit 3 or an ordinary failure with exit 1.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public static class MarketShardsCli
{
    /// <summary>
    /// Inspects the Market's shard offer, or buys each ready Mystery or Ancient shard once. The
    /// desktop passes the process start it already validated as <paramref name="nowUtc"/>, so a
    /// newer client is never served; without it the first read pins the start.
    /// </summary>
    public static int Run(int pid, long accountId, bool simulate, DateTime? nowUtc = null)
    {
        // Once a purchase was submitted, a refusal can no longer mean that nothing was bought.
        bool submitted = false;
        try
        {
            ClientSnapshotSource source = ActionSources.For(pid);
            // When no nowUtc is given and the first read has no start time, the run stops as
            // unavailable before the channel opens.
            DateTime started = nowUtc ?? source.Serve().Snapshot?.State.StartedUtc
                ?? throw new IOException("The client process identity is unavailable.");
            void Validate()
            {
                SnapshotRouter.SnapshotOutcome outcome = source.Serve();
                ClientObservation? state = outcome.Snapshot?.State;
                if (outcome.Gone || state == null || state.Status != "candidate-state-validated"
                    || state.StartedUtc != started || state.Account?.AccountId != accountId
                    || state.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The Market account, session or game build changed.");
            }
            Validate();
            using EngineChannel channel = EngineChannel.Open(pid);
            // Simulate sends one step without a target and prints the offer, so nothing is bought
            // and submitted stays false.
            if (simulate)
            {
                MarketShards.Observation observation = channel.MarketShardsStep(accountId);
                MarketShards.Target? target = observation.Target;
                Console.WriteLine($"market-shards: inspect state={observation.State} revision={target?.Revision} " +
                    $"itemId={target?.ItemId} kind={target?.Kind} silver={target?.Silver}");
                return 0;
            }
            MarketShards.Batch batch = MarketShards.Run(
                target =>
                {
                    // Only a step that carries a target sets submitted; plain reads with a null
                    // target leave it unchanged.
                    if (target is not null) submitted = true;
                    return channel.MarketShardsStep(accountId, target);
                },
                Validate,
                () => ActionPause.Requested(accountId),
                () => Thread.Sleep(250),
                bought => Console.WriteLine(
                    $"market-shards: bought itemId={bought.ItemId} kind={bought.Kind} silver={bought.Silver}"),
                step => channel.MarketShardsNavigate(accountId, step));
            Console.WriteLine(DesktopActionOutcome.MarketShards(batch));
            // An unconfirmed batch has already printed its outcome line, and it still exits 1 with
            // MARKET_OUTCOME_UNCONFIRMED naming the revision.
            return batch.State == "unconfirmed"
                ? Unconfirmed($"a Market purchase of revision {batch.Revision} was not confirmed by fresh captures.")
                : 0;
        }
        catch (ChannelException error) when (!submitted && error.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED")
        {
            // After a submission these codes skip this catch and fall to the next one, so they
            // exit 1 instead of 3.
            Console.Error.WriteLine(error.Code + ": " + error.Message);
            return Refused(error.Code, error.Message);
        }
        catch (ChannelException error)
        {
            Console.Error.WriteLine(error.Code + ": " + error.Message);
            return 1;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("MARKET_SHARDS_UNAVAILABLE: " + error.Message);
            return 1;
        }
    }

    private static int Refused(string code, string message)
    {
        // The refusal outcome goes to standard output; exit 3 keeps it apart from the exit 1
        // failures.
        Console.WriteLine(DesktopActionOutcome.Failure(
            "market-shards", code, message));
        return 3;
    }

    private static int Unconfirmed(string message)
    {
        Console.Error.WriteLine("MARKET_OUTCOME_UNCONFIRMED: " + message);
        return 1;
    }
}
