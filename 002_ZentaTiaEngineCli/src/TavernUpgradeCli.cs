/*
 * Runs or inspects the daily tavern upgrade through the engine channel. Before the channel opens,
 * it pins the client's start time and checks identity: the same session, the requested account and
 * the admitted game build. TavernUpgrade.Run then drives the steps, calling Identity between them
 * and Print after each result. The last printed result is handed to log as the desktop outcome,
 * and failures are logged with their code.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The guarded daily tavern upgrade quest: feeds level 1 champions with brews until the quest
/// counts three upgrades. No reward is claimed.
/// </summary>
public static class TavernUpgradeCli
{
    /// <summary>
    /// Inspects (<paramref name="simulate"/>) or runs the quest. The last observed state goes to
    /// <paramref name="log"/> as the desktop outcome.
    /// </summary>
    public static int Run(int pid, long accountId, bool simulate, Action<string>? log = null)
    {
        try
        {
            ClientSnapshotSource source = ActionSources.For(pid);
            ClientObservation Read()
            {
                // A snapshot outcome marked gone counts as having no snapshot, so the read throws.
                SnapshotRouter.SnapshotOutcome outcome = source.Serve();
                return (outcome.Gone ? null : outcome.Snapshot)?.State
                    ?? throw new IOException("The client is unavailable.");
            }
            // Every later identity check compares against this first start time.
            DateTime started = SnapshotPoll.Read(Read, Console.WriteLine).StartedUtc
                ?? throw new IOException("The process creation time is unavailable.");
            // Identity checks the start time, the account id and the game assembly digest against
            // the pinned build.
            void Identity()
            {
                ClientObservation observed = SnapshotPoll.Read(Read, Console.WriteLine);
                if (observed.StartedUtc != started || observed.Account?.AccountId != accountId)
                    throw new IOException("The client process session or account identity changed/unavailable.");
                if (observed.GameAssemblySha256 != ActionBuild.PinnedDigest)
                    throw new IOException("The game build is not admitted for tavern actions.");
            }
            // Identity is checked before the channel opens.
            Identity();
            using EngineChannel channel = EngineChannel.Open(pid);
            // last is updated by Print, so after the run it holds the most recent state.
            TavernUpgrade.Result? last = null;
            void Print(TavernUpgrade.Result result)
            {
                last = result;
                Console.WriteLine(
                    $"tavern-upgrade: state={result.State} quest={result.QuestId} hero={result.HeroId} " +
                    $"heroType={result.HeroTypeId} level={result.Level} affinity={result.Affinity} " +
                    $"brews={result.BrewCount} progress={result.CountCollected}/{result.CountRequired}");
            }
            // Simulate sends one inspect step with zeros and never invokes log.
            if (simulate)
            {
                Identity();
                Print(channel.TavernUpgradeStep("inspect", 0, 0));
                return 0;
            }
            // The upgrade loop waits 250 ms between steps and stops early when a pause is
            // requested for the account.
            TavernUpgrade.Run(channel.TavernUpgradeStep, Identity, () => Thread.Sleep(250), Print,
                log: Console.WriteLine, shouldPause: () => ActionPause.Requested(accountId));
            // No outcome is logged when the loop produced no result.
            if (last is not null) log?.Invoke(DesktopActionOutcome.Tavern(last));
            return 0;
        }
        catch (ChannelException failure)
        {
            Console.Error.WriteLine(failure.Code + ": " + failure.Message);
            log?.Invoke(DesktopActionOutcome.Failure("tavern-upgrade", failure.Code, failure.Message));
            // NAV_PRECONDITION_UNMET exits with 3 and any other channel code with 1; both are
            // logged with their code.
            return failure.Code == "NAV_PRECONDITION_UNMET" ? 3 : 1;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("TAVERN_UPGRADE_UNAVAILABLE: " + failure.Message);
            // Read, identity and build failures share one code and exit 1.
            log?.Invoke(DesktopActionOutcome.Failure("tavern-upgrade", "TAVERN_UPGRADE_UNAVAILABLE", failure.Message));
            return 1;
        }
    }
}
