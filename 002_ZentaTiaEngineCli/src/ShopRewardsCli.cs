/*
 * Inspects or claims shop rewards for one account in one client process. Run reads a snapshot
 * through ActionSources to record the process start time, then Identity checks that a fresh
 * snapshot still has that start time, the given account id, and a game assembly digest equal to
 * ActionBuild.PinnedDigest. The check runs before the channel opens and is also handed to
 * ShopRewards.Run, so the claim loop can repeat it. With simulate set, Run only takes one
 * non-claim ShopStep and prints counts. Channel faults and the IO, access and invalid-operation
 * exceptions return 1, and both other paths return 0.
 */
namespace ZentaTia.Engine.Cli;

/// <summary>
/// Shop/conquest-reward command: inspects the shop state or claims the
/// eligible rewards over the attached channel.
/// </summary>
public static class ShopRewardsCli
{
    public static int Run(int pid, long accountId, bool simulate)
    {
        // Simulate means inspect only; no claim request is sent on that path.
        bool inspectOnly = simulate;
        try
        {
            var source = ActionSources.For(pid);
            // A gone or missing snapshot throws IOException, which the last handler reports as
            // SHOP_REWARDS_UNAVAILABLE.
            var before = SnapshotPoll.Read(() =>
            {
                var snapshot = source.Serve();
                if (snapshot.Gone || snapshot.Snapshot is null)
                {
                    throw new IOException("The client is unavailable.");
                }

                return snapshot.Snapshot.State;
            }, Console.WriteLine);
            // This start time anchors Identity: a later snapshot with a different StartedUtc, for
            // example after the client restarted, fails the check.
            var started = before.StartedUtc ??
                          throw new IOException("The process creation time is unavailable.");
            void Identity()
            {
                var observed = SnapshotPoll.Read(() =>
                {
                    var snapshot = source.Serve();
                    if (snapshot.Gone || snapshot.Snapshot is null)
                    {
                        throw new IOException("The client is unavailable.");
                    }

                    return snapshot.Snapshot.State;
                }, Console.WriteLine);
                if (observed.StartedUtc != started)
                {
                    throw new IOException("The client process session changed.");
                }

                // A missing account is treated the same as a different account id.
                if (observed.Account is null || observed.Account.AccountId != accountId)
                {
                    throw new IOException("The client account does not match this run or is unreadable.");
                }

                if (observed.GameAssemblySha256 != ActionBuild.PinnedDigest)
                {
                    throw new IOException("The game build is not admitted for shop rewards.");
                }
            }

            // Runs before the channel opens, so a client that fails the check never gets a
            // channel.
            Identity();
            using var channel = EngineChannel.Open(
                pid,
                null,
                null);
            if (inspectOnly)
            {
                // Repeated after the open, so the single inspect step follows a fresh identity
                // check.
                Identity();
                // Claim is false, so this is a plain read step.
                var view = channel.ShopStep(new ShopRewards.ShopRequest(false, accountId, null));
                var eligible = ShopRewards.Eligible(view).Count();
                var gaps = ShopRewards.SupportedGaps(view);
                Console.WriteLine(
                    $"shop-rewards: inspect state={view.State} account={view.AccountId} " +
                    $"gives={view.Gives.Length} statics={view.Statics.Length} defs={view.Defs.Length} " +
                    $"eligible={eligible} unsupported={(gaps.Length > 0 ? string.Join(",", gaps) : "none")}");
                return 0;
            }

            var outcome = ShopRewards.Run(
                accountId,
                request =>
                {
                    // The claim leg first closes every offer popup that rendered
                    // over the surface; reads use the plain step.
                    if (request.Claim)
                    {
                        // Identity and the logger are passed in, so popup closing can recheck the
                        // client and report as it goes.
                        channel.CloseOfferPopups(Identity, Console.WriteLine);
                    }

                    return channel.ShopStep(request);
                },
                Identity,
                () => Thread.Sleep(250),
                Console.WriteLine,
                shouldPause: () => ActionPause.Requested(accountId));
            // Deferred and unavailable print only the compact marker, and every other state prints
            // the settled summary; both return 0.
            switch (outcome.State)
            {
                case "deferred":
                case "unavailable":
                    // Compact marker the shell localises (the reasoned state
                    // detail stays on the diagnostic line above).
                    Console.WriteLine("shop-rewards: deferred");
                    break;
                default:
                    Console.WriteLine(
                        $"shop-rewards: settled claims={outcome.Claims} " +
                        $"(give-retention={outcome.GiveRetention} static-retention={outcome.StaticRetention} " +
                        $"static-progress={outcome.StaticProgress} free-give={outcome.FreeGive} " +
                        $"free-static={outcome.FreeStatic}) " +
                        $"unsupported={(outcome.Unsupported.Length > 0 ? string.Join(",", outcome.Unsupported) : "none")} " +
                        $"remaining={outcome.Remaining}");
                    if (outcome.Remaining > 0)
                    {
                        // Compact marker the shell localises: the bounded claim
                        // count was reached while eligible mapped rewards remain.
                        Console.WriteLine(
                            $"SHOP_REWARDS_REMAINING: {outcome.Remaining} mapped eligible reward(s) " +
                            "exceeded this run's bounded claim count; the next check continues them.");
                    }

                    break;
            }

            return 0;
        }
        catch (ChannelException failure)
        {
            Console.Error.WriteLine(failure.Code + ": " + failure.Message);
            return 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
        {
            Console.Error.WriteLine("SHOP_REWARDS_UNAVAILABLE: " + ex.Message);
            return 1;
        }
    }
}
