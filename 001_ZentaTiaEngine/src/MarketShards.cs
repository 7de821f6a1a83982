/*
 * Runs a purchase loop over market observations that callbacks supply: step(null) captures the
 * current state, step(target) asks to buy that target, and navigate moves between windows. Run
 * first settles an expired or deferred window through VisitAtExpiry or WaitForBastion. It then
 * loops while the revision stays at its starting value, buying ready targets and passing submitted
 * ones through Reconcile before onBought and the tally see them. Target.Write and Target.Parse
 * share one JSON shape, with the revision carried as a decimal string.
 */
using System.Globalization;
using System.Text.Json;

namespace ZentaTia.Engine;

// Reads the market snapshot and runs the purchase loop. Each ready target is bought
// at most once, and a purchase is only counted after fresh captures confirm it
// against the revision the loop started from.
public static class MarketShards
{
    public sealed record Target(long Revision, int ItemId, int Kind, int Silver)
    {
        /// <summary>
        /// A purchasable target has a positive revision no larger than DateTime.MaxValue.Ticks,
        /// kind 1 or 2, and a positive price; item id 0 still passes here.
        /// </summary>
        internal bool IsValid =>
            Revision > 0 && Revision <= DateTime.MaxValue.Ticks
            && Kind is 1 or 2
            && ItemId >= 0
            && Silver > 0;

        /// <summary>
        /// This is the all-zero shape that carries only a revision, e.g. (5, 0, 0, 0); revision 0
        /// is accepted here although IsValid rejects it.
        /// </summary>
        internal bool IsBoard =>
            Revision >= 0 && Revision <= DateTime.MaxValue.Ticks
            && Kind == 0 && ItemId == 0 && Silver == 0;

        internal void Write(Utf8JsonWriter writer)
        {
            // The revision is written as a string, which is the only form Parse accepts for it.
            writer.WriteString("revision", Revision.ToString(CultureInfo.InvariantCulture));
            writer.WriteNumber("itemId", ItemId);
            writer.WriteNumber("kind", Kind);
            writer.WriteNumber("silver", Silver);
        }

        internal static Target? Parse(JsonElement payload)
        {
            // The revision must be canonical decimal: NumberStyles.None refuses signs and
            // whitespace, and the round-trip comparison refuses leading zeros, so "007" parses to
            // 7 but fails because "7" differs.
            if (!payload.TryGetProperty("revision", out JsonElement revisionElement)
                || revisionElement.ValueKind != JsonValueKind.String
                || !long.TryParse(revisionElement.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out long revision)
                || revision.ToString(CultureInfo.InvariantCulture) != revisionElement.GetString()
                || !ReadInt(payload, "itemId", out int itemId)
                || !ReadInt(payload, "kind", out int kind)
                || !ReadInt(payload, "silver", out int silver))
            {
                return null;
            }
            var target = new Target(revision, itemId, kind, silver);
            // A record that is neither valid nor board, such as kind 3, yields null rather than a
            // target.
            if (!target.IsValid && !target.IsBoard)
            {
                return null;
            }
            return target;
        }

        private static bool ReadInt(JsonElement payload, string name, out int value)
        {
            value = 0;
            // This needs a JSON number that fits in an int, so 1.5, the string "5" or 3000000000
            // all fail and leave value at 0.
            return payload.TryGetProperty(name, out JsonElement element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetInt32(out value);
        }
    }

    public sealed record Observation(string State, Target Target);

    /// <summary>
    /// These are the running totals for one Run: Mystery counts kind 1 buys, Ancient counts kind 2
    /// buys, and Silver sums prices as a long.
    /// </summary>
    public sealed record Batch(
        string State,
        long Revision,
        int Mystery,
        int Ancient,
        long Silver);

    public static Batch Run(
        Func<Target?, Observation> step,
        Action validateIdentity,
        Func<bool> pauseRequested,
        Action wait,
        Action<Target> onBought,
        Func<string, Observation>? navigate = null)
    {
        // A null argument only observes; passing a target asks step to buy it.
        Observation observation = step(null);
        // An expired window is observed by visiting it; a deferred one is left first and
        // then awaited until a fresh, non-deferred observation shows up.
        if (observation.State == "expired" && navigate != null && !pauseRequested())
        {
            validateIdentity();
            if (!pauseRequested())
            {
                observation = VisitAtExpiry(observation, navigate, step, pauseRequested, wait);
            }
        }
        else if (observation.State == "deferred" && navigate != null && !pauseRequested())
        {
            validateIdentity();
            if (!pauseRequested() && navigate("leave").State == "closed")
            {
                observation = WaitForBastion(
                    observation, observation.Target!.Revision, step, pauseRequested, wait);
            }
        }
        // The loop is pinned to this revision, and once an observation reports another one it
        // ends; every return keeps state deferred except the idle and unconfirmed cases.
        long initial = observation.Target!.Revision;
        var tally = new Batch("deferred", initial, 0, 0, 0);
        var purchased = new HashSet<int>();
        // The guard allows at most 129 passes.
        for (var guard = 0; guard <= 128 && observation.Target.Revision == initial; guard += 1)
        {
            Target target = observation.Target;
            switch (observation.State)
            {
                case "idle":
                    return tally with { State = "settled" };
                case "unconfirmed":
                    return tally with { State = "unconfirmed" };
                // A bought target is counted whether step reported it directly or Reconcile
                // confirmed it after a submit.
                case "bought":
                {
                    onBought(target);
                    tally = tally with
                    {
                        Mystery = tally.Mystery + (target.Kind == 1 ? 1 : 0),
                        Ancient = tally.Ancient + (target.Kind == 2 ? 1 : 0),
                        Silver = tally.Silver + target.Silver,
                    };
                    if (pauseRequested())
                    {
                        return tally;
                    }
                    observation = step(null);
                    continue;
                }
                case "ready":
                    break;
                default:
                    return tally;
            }
            // The run stops on a repeated item id or after 64 distinct ones, so each item is
            // attempted at most once; Add is checked last, so a pause does not record the item.
            if (pauseRequested() || purchased.Count == 64 || !purchased.Add(target.ItemId))
            {
                return tally;
            }
            validateIdentity();
            if (pauseRequested())
            {
                return tally;
            }
            Observation attempt = step(target);
            // An unavailable reply falls through to a fresh observation, a submitted one goes to
            // Reconcile, and any other reply ends the run.
            if (attempt.State != "unavailable")
            {
                if (attempt.State != "submitted")
                {
                    return tally;
                }
                // A confirmed bought observation loops back to the bought case, and an unconfirmed
                // one returns through its own case.
                observation = Reconcile(step, target, wait);
                if (observation.State == "pending")
                {
                    // The purchase was still pending after all 20 of Reconcile's polls.
                    return tally with { State = "unconfirmed" };
                }
                continue;
            }
            if (pauseRequested())
            {
                return tally;
            }
            observation = step(null);
        }
        return tally;
    }

    // Opens the window through a visit/leave pair and waits for the revision to move.
    // When it does not move, or the visit does not open, the original observation
    // returns unchanged.
    private static Observation VisitAtExpiry(
        Observation expired,
        Func<string, Observation> navigate,
        Func<Target?, Observation> step,
        Func<bool> pauseRequested,
        Action wait)
    {
        long visited;
        var sold = false;
        try
        {
            Observation open = navigate("visit");
            if (open.State != "opened")
            {
                return expired;
            }
            // visited is assigned before sold can become true, so it is always set when the code
            // after the try reads it.
            visited = open.Target!.Revision;
            for (var attempt = 0; attempt < 32 && !pauseRequested(); attempt += 1)
            {
                // A revision beyond the one seen at opening counts as sold, checked over up to 32
                // polls.
                if (step(null).Target!.Revision > visited)
                {
                    sold = true;
                    break;
                }
                wait();
            }
        }
        finally
        {
            // leave runs on every path, including the early return and any exception from step or
            // wait.
            navigate("leave");
        }

        if (!sold || pauseRequested())
        {
            return expired;
        }
        // At least one revision past the visit is required, e.g. visited 40 needs 41.
        return WaitForBastion(expired, visited + 1, step, pauseRequested, wait);
    }

    private static Observation WaitForBastion(
        Observation deferred,
        long minimumRevision,
        Func<Target?, Observation> step,
        Func<bool> pauseRequested,
        Action wait)
    {
        // This makes up to 16 polls; from Run's deferred branch the minimum is the current
        // revision, so any non-deferred capture at that revision qualifies.
        for (var attempt = 0; attempt < 16 && !pauseRequested(); attempt += 1)
        {
            Observation next = step(null);
            if (next.Target!.Revision >= minimumRevision && next.State != "deferred")
            {
                return next;
            }
            wait();
        }
        return deferred;
    }

    // The server may land the purchase after the view has shifted, so the target is
    // reconciled against fresh captures before any silver is counted; a different
    // target or an unexpected state unconfirms.
    private static Observation Reconcile(
        Func<Target?, Observation> step,
        Target target,
        Action wait)
    {
        for (var attempt = 0; attempt < 20; attempt += 1)
        {
            Observation observation = step(null);
            // Record equality compares all four fields, so a changed price or revision for the
            // same item also unconfirms.
            if (observation.Target != target
                || observation.State is not ("pending" or "bought" or "unconfirmed"))
            {
                return new Observation("unconfirmed", target);
            }
            if (observation.State != "pending")
            {
                return observation;
            }
            wait();
        }
        // Reached only when all 20 polls stayed pending with the same target.
        return new Observation("pending", target);
    }
}
