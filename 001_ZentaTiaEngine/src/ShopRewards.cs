using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Deterministic claiming of the ready shop rewards of one account: gift retention milestones,
/// free gifts, static retention and progress milestones, and free static items. Claims run in the
/// fixed family order give-retention (with free-give per gift), static-retention, static-progress,
/// free-static over the ascending-id read-back; a refused read-back abandons the whole step
/// untouched (neutral — repeating is always safe); once a claim is SUBMITTED the outcome is
/// ambiguous, so read-back evidence alone decides and the step NEVER replays a submission — a claim
/// that does not reconcile within the verification budget raises <c>STEP_OUTCOME_AMBIGUOUS</c>.
/// Entries that carry a gap kind are never claimed here and are reported as unsupported.
/// </summary>
public static class ShopRewards
{
    /// <summary>The per-step claim cap.</summary>
    public const int MaxClaimsPerRun = 32;

    /// <summary>Read-back attempts after one submitted claim before the outcome counts as unknown.</summary>
    public const int ReconcileAttempts = 24;

    public const string Inspect = "inspect";

    /// <summary>One claim target: <paramref name="Family"/> names the shop family
    /// (<c>give-retention</c>, <c>static-retention</c>, <c>static-progress</c>, <c>free-give</c>,
    /// <c>free-static</c>), <paramref name="Uid"/> the static row id (0 otherwise), and
    /// <paramref name="Key"/> the milestone key (0 for a free item).</summary>
    public sealed record ShopTarget(string Family, int Id, int PromoId, int Uid, int Key);

    /// <summary>
    /// One entry's milestone keys: the ready keys and the already-taken keys.
    /// </summary>
    public sealed record KeyRows(int[] Ready, int[] Taken, int TakenCount, int Other)
    {
        /// <summary>Empty key rows. Returned when an entry has no usable rows.</summary>
        public static readonly KeyRows Empty = new([], [], 0, 0);

        /// <summary>True iff <paramref name="key"/> appears in the ready keys.</summary>
        public bool ReadyContains(int key) => Ready.Contains(key);

        /// <summary>True iff <paramref name="key"/> appears in the already-taken keys.</summary>
        public bool TakenContains(int key) => Taken.Contains(key);
    }

    /// <summary>One gift row.</summary>
    public sealed record GiveEntry(
        int Id,
        int PromoId,
        int StateId,
        bool Free,
        bool Avail,
        bool Instant,
        string Gap,
        KeyRows Retention,
        KeyRows Progress
    );

    /// <summary>One reward-function row.</summary>
    public sealed record StaticEntry(
        int Id,
        int PromoId,
        int StateId,
        KeyRows Retention,
        KeyRows Progress,
        int Purchases = 0
    );

    /// <summary>One reward function definition.</summary>
    public sealed record DefEntry(
        int PromoId,
        bool Free,
        int Avail,
        bool Instant,
        bool Owned,
        string Gap
    );

    /// <summary>One read-back of the shop: a refused state (<c>deferred</c>, <c>unavailable</c>)
    /// carries no trustworthy rows. A reply to a claim echoes the requested
    /// <see cref="ShopTarget"/>.</summary>
    public sealed record Observation(
        string State,
        long AccountId,
        int ServerDay,
        GiveEntry[] Gives,
        StaticEntry[] Statics,
        DefEntry[] Defs,
        ShopTarget? Target
    );

    /// <summary>
    /// The outcome. State: <c>settled</c>, <c>deferred</c>, or <c>unavailable</c> (the read-back was
    /// refused); the per-family claim counts, the sorted unsupported gap kinds, and the number of
    /// eligible targets not yet attempted.
    /// </summary>
    public sealed record Outcome(
        string State,
        int Claims,
        int GiveRetention,
        int StaticRetention,
        int StaticProgress,
        int FreeGive,
        int FreeStatic,
        string[] Unsupported,
        int Remaining
    );

    /// <summary>
    /// One request to the channel loop: a read-back (<c>Claim == false</c>) or a single claim of
    /// <paramref name="Target"/>.
    /// </summary>
    public sealed record ShopRequest(bool Claim, long AccountId, ShopTarget? Target);

    /// <summary>
    /// Verify the account, read the shop sections, and claim eligible rewards.
    /// <paramref name="step"/> performs exactly one shop gm per call (a read-back or one claim),
    /// <paramref name="validateIdentity"/> re-proves the account before calls,
    /// <paramref name="delay"/> waits between read-backs, <paramref name="log"/> writes an audit
    /// note, <paramref name="claims"/> and <paramref name="attempts"/> bound the two loops, and
    /// <paramref name="shouldPause"/> ends the claims between two claims — each claim is individually
    /// reconciled, so a pause can never strand an ambiguous outcome.
    /// </summary>
    /// <exception cref="ChannelException">
    /// STEP_OUTCOME_AMBIGUOUS when the server day changes, a read-back is refused after a
    /// submission, or a submitted claim does not reconcile within the verification budget (never
    /// replayed); CHANNEL_FAULT when a reply names another account or does not echo the claimed
    /// target.
    /// </exception>
    public static Outcome Run(
        long accountId,
        Func<ShopRequest, Observation> step,
        Action validateIdentity,
        Action delay,
        Action<string> log,
        int claims = MaxClaimsPerRun,
        int attempts = ReconcileAttempts,
        Func<bool>? shouldPause = null
    )
    {
        // A cap of zero makes no claim and returns settled, with every eligible target counted in
        // Remaining. At least one read-back is required, so every submission is checked at least
        // once.
        ArgumentOutOfRangeException.ThrowIfLessThan(claims, 0);
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);

        validateIdentity();
        var observation = Checked(step, accountId, new ShopRequest(false, accountId, null));
        string initialState = observation.State;
        // A refused first read ends the step before anything is submitted, so repeating the step
        // loses nothing.
        if (initialState is not ("deferred" or "unavailable"))
        {
            // ShopTarget is a record, so this set compares all five fields. A target that was
            // submitted once is never picked again, even if a later read still shows it ready.
            var attempted = new HashSet<ShopTarget>();
            var counts = new Dictionary<string, int>();
            int refreshes = 0;
            for (int round = 0; round < claims; round++)
            {
                var pick = Eligible(observation).FirstOrDefault(t => !attempted.Contains(t));
                // The extra read happens at most once per run, and only after at least one claim.
                // With nothing attempted and nothing eligible, the loop ends without it.
                if (pick is null && attempted.Count > 0 && refreshes < 1)
                {
                    // Once nothing is left, the shop is read back once more before the step is
                    // declared settled.
                    refreshes++;
                    // Passing the first read's server day makes any day change during the run
                    // throw instead of mixing rows from two days.
                    observation = Checked(
                        step,
                        accountId,
                        new ShopRequest(false, accountId, null),
                        observation.ServerDay
                    );
                    pick = Eligible(observation).FirstOrDefault(t => !attempted.Contains(t));
                }
                if (pick is null)
                    break;

                var target = pick;
                // Identity is re-proved and the pause is checked before the claim is sent. A pause
                // here leaves nothing in flight.
                validateIdentity();
                if (shouldPause is not null && shouldPause())
                    break;
                var submitted = Checked(
                    step,
                    accountId,
                    new ShopRequest(true, accountId, target),
                    observation.ServerDay
                );
                string submittedState = submitted.State;
                // A refused claim reply returns before the target joins the attempted set. It
                // therefore counts in Remaining, and Claims covers only earlier, reconciled
                // claims.
                if (submittedState is "deferred" or "unavailable")
                    return Partial(submittedState, counts, observation, accountId, attempted);
                // Every target in this set either reconciled or ended the run by throwing. So
                // Claims in the outcome equals the sum of the per-family counts.
                attempted.Add(target);
                log(
                    $"shop-rewards: submitted {target.Family} id={target.Id} key={target.Key}; "
                        + "verifying the same item."
                );

                var current = submitted;
                bool reconciled = false;
                // The delay runs after each read-back that does not reconcile. Read-backs only
                // observe and are never followed by another submission.
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    validateIdentity();
                    current = Checked(
                        step,
                        accountId,
                        new ShopRequest(false, accountId, null),
                        observation.ServerDay
                    );
                    string currentState = current.State;
                    // A refused read after a submission cannot tell whether the claim landed, so
                    // the step throws rather than returning a partial result.
                    if (currentState is "deferred" or "unavailable")
                        throw new ChannelException(
                            "STEP_OUTCOME_AMBIGUOUS",
                            "Shop read-back became unavailable after submission; reconcile before continuing, never replay.",
                            false
                        );
                    // The check compares against the read the target was picked from, where it
                    // still showed as ready.
                    if (Reconciled(target, observation, current))
                    {
                        reconciled = true;
                        break;
                    }
                    delay();
                }
                if (!reconciled)
                    throw new ChannelException(
                        "STEP_OUTCOME_AMBIGUOUS",
                        $"Shop reward {target.Family} id={target.Id} key={target.Key} did not reconcile "
                            + "within the bounded read-back; the outcome is unknown and the claim is never replayed.",
                        false
                    );

                counts[target.Family] = Count(counts, target.Family) + 1;
                // The next pick comes from the read that proved this claim, so a target that just
                // became ready is seen without another read.
                observation = current;
            }
            // This is reached both when nothing is left and when the cap or a pause stops the
            // loop. Remaining tells these cases apart.
            return Partial("settled", counts, observation, accountId, attempted);
        }

        return Partial(initialState, new Dictionary<string, int>(), observation, accountId, []);
    }

    private static Observation Checked(
        Func<ShopRequest, Observation> step,
        long accountId,
        ShopRequest request,
        int? serverDay = null
    )
    {
        var observation = step(request);
        if (observation.AccountId != accountId)
            throw new ChannelException(
                "CHANNEL_FAULT",
                $"Shop reply reports account {observation.AccountId}, not this run's account {accountId}.",
                false
            );
        // The day is checked only when one is passed. The first read sets the day every later
        // reply must match.
        if (serverDay is int day && observation.ServerDay != day)
            throw new ChannelException(
                "STEP_OUTCOME_AMBIGUOUS",
                "The shop server day changed during collection; reconcile before continuing, never replay.",
                false
            );
        // Only claim requests carry a target. The echo must equal it field by field, and a missing
        // echo fails.
        if (request.Target is { } requested && !requested.Equals(observation.Target))
            throw new ChannelException(
                "CHANNEL_FAULT",
                "Shop claim reply does not echo the requested target; the outcome stays unknown.",
                false
            );
        return observation;
    }

    private static Outcome Partial(
        string state,
        Dictionary<string, int> counts,
        Observation current,
        long accountId,
        HashSet<ShopTarget> attempted
    ) =>
        new(
            state,
            attempted.Count,
            Count(counts, "give-retention"),
            Count(counts, "static-retention"),
            Count(counts, "static-progress"),
            Count(counts, "free-give"),
            Count(counts, "free-static"),
            SupportedGaps(current),
            Eligible(current).Count(t => !attempted.Contains(t))
        );

    private static int Count(Dictionary<string, int> counts, string family) =>
        counts.TryGetValue(family, out int value) ? value : 0;

    /// <summary>
    /// Supported claimable rows to attempt this step, in deterministic fixed-family (give,
    /// static retention, static progress, free static) asc-id order.
    /// </summary>
    public static IEnumerable<ShopTarget> Eligible(Observation o)
    {
        // Gifts with a gap kind are skipped entirely. Within each gift, its retention keys come
        // first in ascending order, then its free item.
        foreach (var entry in o.Gives.Where(g => g.Gap.Length == 0).OrderBy(g => g.Id))
        {
            foreach (int key in entry.Retention.Ready.OrderBy(d => d))
                yield return new ShopTarget("give-retention", entry.Id, entry.PromoId, 0, key);
            // States 8 and 10 are excluded, and GiveAcquired later takes state 8 as proof that the
            // gift was acquired.
            if (entry.Free && entry.Avail && entry.StateId is not (8 or 10))
                yield return new ShopTarget("free-give", entry.Id, entry.PromoId, 0, 0);
        }
        // Static rows are ordered by PromoId, not by row id. The target's Id carries the PromoId
        // and its Uid carries the row id, which FindStatic needs to find the row.
        foreach (var entry in o.Statics.Where(s => s.StateId == 8).OrderBy(s => s.PromoId))
        {
            foreach (int key in entry.Retention.Ready.OrderBy(d => d))
                yield return new ShopTarget(
                    "static-retention",
                    entry.PromoId,
                    entry.PromoId,
                    entry.Id,
                    key
                );
            foreach (int key in entry.Progress.Ready.OrderBy(d => d))
                yield return new ShopTarget(
                    "static-progress",
                    entry.PromoId,
                    entry.PromoId,
                    entry.Id,
                    key
                );
        }
        // Only free definitions with Avail 0 are offered. Reconciliation takes Avail 1 or 2 as
        // proof of the claim.
        foreach (
            var entry in o
                .Defs.Where(d => d.Gap.Length == 0 && d.Free && d.Avail == 0)
                .OrderBy(d => d.PromoId)
        )
            yield return new ShopTarget("free-static", entry.PromoId, entry.PromoId, 0, 0);
    }

    /// <summary>
    /// The deterministically sorted set of unsupported gap kinds — gift progress milestones and the
    /// gap kinds of gifts and definitions that hold something claimable — present in the
    /// observation.
    /// </summary>
    public static string[] SupportedGaps(Observation o)
    {
        var gaps = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entry in o.Gives)
        {
            // Gift progress milestones are never claimed by Eligible, so any ready one is reported
            // whether or not the gift has a gap kind.
            if (entry.Progress.Ready.Length > 0)
                gaps.Add("give-progress");
            // A gap kind is reported only when its gift holds something Eligible would otherwise
            // have claimed.
            if (
                entry.Gap.Length > 0
                && (
                    entry.Retention.Ready.Length > 0
                    || entry.Progress.Ready.Length > 0
                    || entry.Free && entry.Avail && entry.StateId is not (8 or 10)
                )
            )
                gaps.Add(entry.Gap);
        }
        foreach (var entry in o.Defs.Where(d => d.Gap.Length > 0 && d.Free && d.Avail == 0))
            gaps.Add(entry.Gap);
        // With ordinal ordering, the same observation always yields the same array, independent of
        // culture.
        return gaps.ToArray();
    }

    /// <summary>
    /// True iff after-observation evidence proves the submitted claim: a milestone key enters the
    /// taken list, and a free item reads as acquired.
    /// </summary>
    public static bool Reconciled(ShopTarget target, Observation before, Observation after)
    {
        // A target that was not ready before the claim proves nothing. It returns false, so its
        // claim ends as ambiguous once the read-backs run out.
        if (!IsReady(before, target))
            return false;
        // Milestone claims count as proven only when the key appears in the taken keys of the same
        // row. A missing row counts as not proven.
        bool done = target.Family switch
        {
            "give-retention" => KeyDone(
                FindGive(after, target.Id, target.PromoId)?.Retention,
                target.Key
            ),
            "static-retention" => KeyDone(
                FindStatic(after, target.PromoId, target.Uid)?.Retention,
                target.Key
            ),
            "static-progress" => KeyDone(
                FindStatic(after, target.PromoId, target.Uid)?.Progress,
                target.Key
            ),
            "free-give" => GiveAcquired(
                after,
                target.Id,
                target.PromoId,
                FindGive(before, target.Id, target.PromoId)
            ),
            "free-static" => after.Statics.Any(s =>
                    s.PromoId == target.PromoId
                    && (s.StateId is 8 or 10 || s.Purchases > 0)
                    && (
                        FindStatic(before, s.PromoId, s.Id) is not { } previous
                        || s.Purchases > previous.Purchases
                        || previous.StateId is not (8 or 10) && s.StateId is 8 or 10
                    )
                )
                || after.Defs.Any(d =>
                    d.PromoId == target.PromoId && d.Free && d.Avail is 1 or 2
                ),
            _ => false,
        };
        return done;
    }

    private static bool KeyDone(KeyRows? rows, int key) =>
        rows is not null && rows.TakenContains(key);

    private static bool GiveAcquired(
        Observation after,
        int id,
        int promo,
        GiveEntry? before
    )
    {
        var entry = FindGive(after, id, promo);
        return entry is not null && entry.StateId == 8;
    }

    private static GiveEntry? FindGive(Observation o, int id, int promo) =>
        o.Gives.FirstOrDefault(g => g.Id == id && g.PromoId == promo);

    private static StaticEntry? FindStatic(Observation o, int promo, int uid) =>
        o.Statics.FirstOrDefault(s => s.PromoId == promo && s.Id == uid);

    private static bool IsReady(Observation o, ShopTarget t) =>
        t.Family switch
        {
            "give-retention" => FindGive(o, t.Id, t.PromoId)?.Retention.ReadyContains(t.Key)
                == true,
            "static-retention" => FindStatic(o, t.PromoId, t.Uid)?.Retention.ReadyContains(t.Key)
                == true,
            "static-progress" => FindStatic(o, t.PromoId, t.Uid)?.Progress.ReadyContains(t.Key)
                == true,
            "free-give" => FindGive(o, t.Id, t.PromoId) is { Free: true } g && g.Avail,
            "free-static" => o.Defs.Any(d => d.PromoId == t.PromoId && d.Free && d.Avail == 0),
            _ => false,
        };
}
