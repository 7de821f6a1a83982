/*
 * Collects a daily login reward through a caller-supplied step function, sending "open" and
 * "collect" at most once each and polling "inspect" to confirm what happened. Every inspect first
 * runs validateIdentity, and each later observation must match the first on server day, program
 * and day. A deferred or unavailable state ends the run by returning that observation. When an
 * outcome stays unclear, the run throws a non-retryable ChannelException instead of repeating a
 * step.
 */
using System;

namespace ZentaTia.Engine;

public static class LoyaltyReward
{
    public sealed record Observation(string State, int ProgramTypeId, int DayId,
        int DayNumber, int ClaimCount, bool Claimable, bool OverlayOpen, int ServerDay);

    public static Observation Run(Func<string, Observation> step, Action validateIdentity,
        Action delay, Action<string> log, int attempts = 80, Action? prepareForeground = null)
    {
        Observation Read() { validateIdentity(); return step("inspect"); }
        // Zero or negative attempts throw at once, before any step is called.
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        var first = Read();
        if (first.State is "deferred" or "unavailable") return first;
        if (first.State == "pending")
            throw Unknown("An earlier loyalty operation remains pending; do not replay it.");
        // Nothing is left to claim and no menu is showing, so the first observation is returned
        // unchanged.
        if (!first.Claimable && !first.OverlayOpen) return first;
        var current = first;
        if (!current.OverlayOpen)
        {
            validateIdentity();
            var opened = step("open");
            if (opened.State == "deferred") return opened;
            // Polls until the overlay reports open, calling delay only after a read that still
            // shows it closed.
            for (var i = 0; i < attempts; i++)
            {
                current = Read(); RequireSameDay(first, current);
                if (current.OverlayOpen) break; delay();
            }
            if (!current.OverlayOpen)
                throw Unknown("Loyalty menu did not arrive; open was not replayed.");
        }
        prepareForeground?.Invoke();
        current = Read(); RequireSameDay(first, current);
        if (current.State is "deferred" or "unavailable") return current;
        validateIdentity();
        var collected = step("collect");
        if (collected.State is "deferred" or "unavailable") return collected;
        log("Requested daily login reward collection and close once; verifying model and overlay.");
        for (var i = 0; i < attempts; i++)
        {
            current = Read(); RequireSameDay(first, current);
            // A claimable start expects exactly one more claim: starting at 3 and claimable, 4 is
            // expected and 5 throws.
            var expectedCount = first.ClaimCount + (first.Claimable ? 1 : 0);
            if (current.ClaimCount > expectedCount)
                throw Unknown("Loyalty claim count changed unexpectedly.");
            // Success needs the expected count, nothing still claimable and the overlay closed, so
            // collect must also have closed the menu.
            if (!current.Claimable && !current.OverlayOpen && current.ClaimCount == expectedCount)
                return current with { State = "collected" };
            delay();
        }
        throw Unknown("Loyalty reward/close did not reconcile; collection was not replayed.");
    }

    private static void RequireSameDay(Observation before, Observation after)
    {
        if (before.ServerDay != after.ServerDay || before.ProgramTypeId != after.ProgramTypeId
            || before.DayId != after.DayId || before.DayNumber != after.DayNumber)
            throw Unknown("Loyalty program/day changed during pickup; reconcile without replay.");
    }

    private static ChannelException Unknown(string message) =>
        new("STEP_OUTCOME_AMBIGUOUS", message, retryable: false);
}
