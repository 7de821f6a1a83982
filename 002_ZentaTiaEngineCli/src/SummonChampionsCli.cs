namespace ZentaTia.Engine.Cli;

/// <summary>
/// Summon-step command surface: the <c>SummonChampions.Run</c> loop wired to the
/// attached channel, plus a standalone entry that validates the client process
/// start time, account and pinned game digest before the channel opens and
/// again through the loop's identity callback.
/// </summary>
public static class SummonChampionsCli
{
    /// <summary>
    /// One pass over the attached channel. <c>validateIdentity</c> runs before
    /// each step; <c>shouldPause</c> lets the desktop pause between actions.
    /// </summary>
    public static void Run(
        EngineChannel channel,
        Action validateIdentity,
        bool inspectOnly = false,
        Action<string>? outcome = null,
        Func<bool>? shouldPause = null)
    {
        // Set by Print on each result, so after the loop it holds the most recent one.
        SummonChampions.Result? last = null;

        // Inspect runs one identity check and one step, and never calls outcome.
        if (inspectOnly)
        {
            validateIdentity();
            // Print is a local function, so it can be called before its declaration.
            Print(channel.SummonChampionsStep("inspect", 0, 0));
            return;
        }

        void Print(SummonChampions.Result r)
        {
            last = r;
            Console.WriteLine(
                $"summon: state={r.State} quest={r.QuestId} progress={r.CountCollected}/{r.CountRequired} " +
                $"shards={r.ShardCount} collection={r.CollectionCount}/{r.CollectionCapacity} " +
                $"reserve={r.ReserveCount}/{r.ReserveCapacity} destination={(r.SummonToReserve ? "reserve" : "collection")}");
        }

        SummonChampions.Run(
            channel.SummonChampionsStep,
            validateIdentity,
            () => Thread.Sleep(250),
            Print,
            shouldPause: shouldPause);

        // The last printed result is reported as the structured outcome.
        if (last is not null && outcome is not null)
        {
            // Called only if at least one result was printed and a callback was supplied.
            outcome(DesktopActionOutcome.Summon(last));
        }
    }

    /// <summary>
    /// CLI mode for <c>--summon-champions</c>. A channel fault or an unavailable
    /// client surfaces the standard CLI error exit with a stable code.
    /// </summary>
    public static int Standalone(int pid, long accountId, bool simulate, Action<string>? log = null)
    {
        try
        {
            var source = ActionSources.For(pid);
            DateTime Start()
            {
                var snapshot = source.Serve();
                if (snapshot.Gone || snapshot.Snapshot is null)
                {
                    throw new IOException("The client is unavailable.");
                }

                return snapshot.Snapshot.State.StartedUtc ??
                       throw new IOException("The process creation time is unavailable.");
            }

            // The baseline creation time that every later Identity call compares against.
            var started = Start();
            void Identity()
            {
                var snapshot = source.Serve();
                if (snapshot.Gone || snapshot.Snapshot is null)
                {
                    throw new IOException("The client is unavailable.");
                }

                var observed = snapshot.Snapshot.State;
                // A restarted process, a missing account and a different account all fail with the
                // same message.
                if (observed.StartedUtc != started ||
                    observed.Account is null || observed.Account.AccountId != accountId)
                {
                    throw new IOException("The client process session or account identity changed/unavailable.");
                }

                if (observed.GameAssemblySha256 != ActionBuild.PinnedDigest)
                {
                    throw new IOException("The game build is not admitted for summon actions.");
                }
            }

            // Checked before the channel opens, then again before each step through the loop's
            // callback.
            Identity();
            using var channel = EngineChannel.Open(
                pid,
                null,
                null);
            Run(
                channel,
                Identity,
                simulate,
                log,
                () => ActionPause.Requested(accountId));
            return 0;
        }
        catch (ChannelException failure)
        {
            Console.Error.WriteLine(failure.Code + ": " + failure.Message);
            log?.Invoke(DesktopActionOutcome.Failure("summon-champions", failure.Code, failure.Message));
            return 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
        {
            Console.Error.WriteLine("SUMMON_CHAMPIONS_UNAVAILABLE: " + ex.Message);
            log?.Invoke(DesktopActionOutcome.Failure(
                "summon-champions", "SUMMON_CHAMPIONS_UNAVAILABLE", ex.Message));
            return 1;
        }
    }
}
