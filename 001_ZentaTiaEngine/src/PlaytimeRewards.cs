/*
 * Claims playtime rewards by sending named steps through a caller-supplied function and acting on
 * the observation each step returns. Run inspects first. It returns early on deferred or settled,
 * and refuses a pending claim. It then sends open when ready, claim when the menu shows something
 * claimable, and close inside Settle, each one once. Until polls with inspect between steps and
 * throws a non-recoverable ambiguous-outcome exception if its condition never holds. Ids found by
 * the claim poll are kept in locals that Settle later logs and returns, and NeverShrinks checks
 * every polled observation inside the claim and close loops.
 */
namespace ZentaTia.Engine;

/// <summary>
/// Decision flow for claiming the game's playtime rewards through a remote
/// step channel. Every mutating step (open, claim, close) is sent at most once;
/// when its result cannot be confirmed the run fails as ambiguous instead of
/// replaying it.
/// </summary>
public static class PlaytimeRewards
{
    /// <summary>
    /// Run never calls this or IsState; the wire validator uses both to reject unknown values.
    /// </summary>
    public static bool IsStep(string step) => step is "inspect" or "open" or "claim" or "close";

    public static bool IsState(string state) =>
        state is "settled" or "ready" or "menu-open" or "rewards-open" or "pending" or "deferred";

    /// <summary>
    /// Each member corresponds to one member of the reply that PlaytimeRewardsWire validates.
    /// </summary>
    public sealed record Observation(
        string State,
        bool HasAnyRegular,
        bool HasAnyPlarium,
        bool AllCollected,
        bool AllPlariumCollected,
        bool Ended,
        bool PlariumEnded,
        bool Stale,
        int PlaytimeRegular,
        int PlaytimePlarium,
        int[] ReceivedRegular,
        int[] ReceivedPlarium,
        bool MenuOpen,
        bool RewardsOpen);

    /// <summary>
    /// Remaining is a 0/1 flag for whether anything claimable was still reported, not a count.
    /// </summary>
    public sealed record Outcome(string State, int[] ClaimedRegular, int[] ClaimedPlarium, int Remaining);

    /// <summary>
    /// Inspects the playtime rewards, opens the menu when rewards are ready,
    /// requests claim-all once when anything is claimable, reconciles the
    /// received rewards and closes the overlays. Deferred and settled states
    /// return without a claim; a pending earlier claim is never replayed.
    /// </summary>
    public static Outcome Run(Func<string, Observation> step,
                              Action validateIdentity,
                              Action delay,
                              Action<string> log,
                              int attempts = 80)
    {
        // With zero attempts Until would throw without ever testing its seed, so every wait would
        // fail.
        if (attempts < 1) throw new ArgumentOutOfRangeException(nameof(attempts));
        Observation Inspect()
        {
            validateIdentity();
            return step("inspect");
        }

        // Tests the condition on the seed and then on fresh inspections, for up to attempts tests,
        // calling delay before each re-inspection; it throws rather than resending the step that
        // caused the wait.
        Observation Until(Observation seed,
                          Func<Observation, bool> done,
                          string failure)
        {
            var observed = seed;
            for (var i = 0; i < attempts; i++)
            {
                if (done(observed)) return observed;
                delay();
                observed = Inspect();
            }
            throw Unknown(failure);
        }

        // These are assigned only by the claim poll, so Settle reports empty arrays when no claim
        // was sent or nothing new arrived.
        var claimedRegular = Array.Empty<int>();
        var claimedPlarium = Array.Empty<int>();
        Outcome Settle(Observation seed, Observation observed)
        {
            if (observed.State is "rewards-open" or "menu-open")
            {
                // Counts consecutive polls with only the menu visible; a poll without it resets
                // the count, so menu, menu, menu ends the wait at 3.
                var quiet = 0;
                observed = Until(step("inspect"), after =>
                {
                    // NeverShrinks either returns true or throws, so here and at the close poll it
                    // acts as a guard rather than a condition.
                    NeverShrinks(seed, after);
                    if (after.RewardsOpen || after.State is not ("rewards-open" or "menu-open")) return true;
                    quiet = after.MenuOpen ? quiet + 1 : 0;
                    return quiet >= 3;
                }, "Playtime overlays did not settle; cleanup was not replayed.");
                // Close is sent only once, after the overlays have stopped changing, and is not
                // retried if the later poll fails.
                validateIdentity();
                step("close");
                observed = Until(step("inspect"), after =>
                    NeverShrinks(seed, after) && after.State is not ("rewards-open" or "menu-open"),
                    "Playtime overlays did not close; cleanup was not replayed.");
            }

            var final = Inspect();
            NeverShrinks(seed, final);
            // A deferral seen after cleanup still ends the run without reporting the claimed ids.
            if (final.State == "deferred") return NoClaim(final);
            if (final.MenuOpen || final.RewardsOpen)
                throw Unknown("Playtime overlays remained visible after cleanup; no replay.");
            var claimed = claimedRegular.Concat(claimedPlarium).ToArray();
            log(claimed.Length == 0
                ? "playtime-rewards: settled claims=0"
                : $"playtime-rewards: settled claims={claimed.Length} ({string.Join(",", claimed)})");
            return new Outcome("settled", claimedRegular, claimedPlarium,
                final.HasAnyRegular || final.HasAnyPlarium ? 1 : 0);
        }

        var initial = Inspect();
        if (initial.State == "deferred") return NoClaim(initial);
        if (initial.State == "pending")
            throw Unknown("An earlier playtime claim remains unreconciled; do not replay it.");
        if (initial.State == "settled")
        {
            log("playtime-rewards: settled claims=0 (nothing claimable)");
            return NoClaim(initial);
        }
        var observed = initial;
        if (observed.State == "rewards-open")
            return Settle(initial, observed);
        if (observed.State == "ready")
        {
            validateIdentity();
            step("open");
            observed = Until(step("inspect"), after => after.State == "menu-open",
                             "The playtime menu did not arrive; open was not replayed.");
        }
        // Reached either when the first inspection showed the menu or after the open step brought
        // it up.
        if (observed.State == "menu-open")
        {
            if (observed.HasAnyRegular || observed.HasAnyPlarium)
            {
                validateIdentity();
                step("claim");
                log("Requested the playtime rewards claim-all once; verifying received rewards.");
                // A received delta proves the claim; the claim is never re-sent,
                // only reconciled against later observations.
                observed = Until(step("inspect"), after =>
                {
                    NeverShrinks(initial, after);
                    if (after.ReceivedRegular.Length > initial.ReceivedRegular.Length ||
                        after.ReceivedPlarium.Length > initial.ReceivedPlarium.Length)
                    {
                        claimedRegular = after.ReceivedRegular.Except(initial.ReceivedRegular).ToArray();
                        claimedPlarium = after.ReceivedPlarium.Except(initial.ReceivedPlarium).ToArray();
                        return true;
                    }
                    return !after.HasAnyRegular && !after.HasAnyPlarium && after.State != "pending";
                }, "Playtime claim did not reconcile; collection was not replayed.");
            }
            return Settle(initial, observed);
        }

        // Reached only for a state that none of the branches above handles, since Run itself does
        // not validate the state.
        throw Unknown($"Playtime rewards state {observed.State} is not actionable.");
    }

    private static bool NeverShrinks(Observation before, Observation after)
    {
        if (after.ReceivedRegular.Length < before.ReceivedRegular.Length ||
            after.ReceivedPlarium.Length < before.ReceivedPlarium.Length)
            throw Unknown("Playtime received rewards changed unexpectedly; reconcile without replay.");
        return true;
    }

    private static Outcome NoClaim(Observation observation) =>
        new(observation.State, Array.Empty<int>(), Array.Empty<int>(),
            observation.HasAnyRegular || observation.HasAnyPlarium ? 1 : 0);

    private static ChannelException Unknown(string message) =>
        new("STEP_OUTCOME_AMBIGUOUS", message, recoverable: false);
}
