/*
 * Runs one trait step of a level-up: it checks a starting observation, picks a card when the
 * selection is already showing, observes again to confirm nothing changed, submits once, then
 * polls for a result. Observing, submitting, cancellation checks and waiting all come from caller
 * delegates, so Run keeps no state between calls. Choose ranks the offers by stat priority and
 * then by rarity.
 */
namespace ZentaTia.Engine;

/// <summary>
/// Owns the exact moment between a level-up Continue command and its trait selection.
/// </summary>
/// <remarks>
/// Only difficulties 1 and 2 are handled. The presentation is observed again and
/// compared before the single submission, and the following frames are watched for
/// the selection to close or the chosen trait's rank to be reached.
/// No click command is issued from this file; callers supply the single pointer owner.
/// </remarks>
public static class GrimForestTraitCards
{
    /// <summary>
    /// Closed means the selection screen appeared after a Continue, and Collected means the chosen
    /// card's rank is now owned. SelectionOpened and Applied share those values, so either name
    /// compares equal.
    /// </summary>
    public enum Outcome
    {
        Refused,
        Closed,
        Collected,
        Uncertain,
        SelectionOpened = Closed,
        Applied = Collected
    }

    /// <summary>
    /// Only Refused stops Run before polling, so Unknown still goes on to watch frames. Failed and
    /// Dispatched are aliases of Refused and Submitted.
    /// </summary>
    public enum Submission
    {
        Refused,
        Submitted,
        Unknown,
        Failed = Refused,
        Dispatched = Submitted
    }

    public sealed record Observation(
        long AccountId,
        long ProcessStartTicks,
        long Rotation,
        int DifficultyId,
        int Level,
        bool LevelUpVisible,
        bool SelectionVisible,
        IReadOnlyList<Offer>? Offers,
        IReadOnlyDictionary<int, int>? OwnedRanks,
        IReadOnlyList<int> PendingOfferIds);

    public sealed record Offer(int Id, int Rank, int Rarity, IReadOnlyList<int> StatIds);

    public static Outcome Run(
        Observation initial,
        Func<Observation?> observe,
        Func<Observation, int?, Submission> submit,
        Func<bool> cancelled,
        Action delay)
    {
        // Exactly one of the level-up and selection presentations must be visible, so a frame
        // showing both or neither is refused.
        if (initial.DifficultyId is not (1 or 2) || initial.Level <= 0 ||
            initial.LevelUpVisible == initial.SelectionVisible)
            return Outcome.Refused;

        // A null card means this step is a Continue on the level-up presentation, and the
        // submission then carries a null card id.
        var chosen = initial.SelectionVisible
            ? initial.Offers is { } cards ? Choose(cards) : null
            : null;
        if (initial.SelectionVisible && (chosen is null || initial.OwnedRanks is null))
            return Outcome.Refused;

        var before = chosen is null
            ? 0
            : initial.OwnedRanks!.GetValueOrDefault(chosen.Id, 0);
        // Because && binds tighter than ||, this refuses when the card would not raise the owned
        // rank or when cancelled. For example, a rank 2 card is refused when rank 2 is already
        // owned.
        if (chosen is not null && chosen.Rank <= before || cancelled())
            return Outcome.Refused;

        // This fresh observation is the one submitted, so it must match the initial one's
        // identity, level and visibility.
        var freshCandidate = observe();
        var samePresentation = freshCandidate is not null &&
            SameTarget(initial, freshCandidate) &&
            freshCandidate.LevelUpVisible == initial.LevelUpVisible &&
            freshCandidate.SelectionVisible == initial.SelectionVisible;
        // A missing owned rank reads as 0, so a card that was never owned still matches before =
        // 0.
        var sameCards = chosen is null ||
            SameOffers(initial.Offers!, freshCandidate?.Offers) &&
            (freshCandidate!.OwnedRanks is not null &&
             freshCandidate.OwnedRanks.GetValueOrDefault(chosen.Id) == before);
        if (!samePresentation || !sameCards || cancelled() ||
            freshCandidate is null ||
            submit(freshCandidate, chosen?.Id) == Submission.Refused)
            return Outcome.Refused;

        // Up to six frames are read, with five delays between them and none after the last read.
        for (var attempt = 0; attempt < 6 && !cancelled(); attempt++)
        {
            var frame = observe();
            var sameFrame = frame is not null && SameDifficulty(initial, frame);
            // Without a chosen card, the same level's selection screen with the
            // original pending offers shows that the level-up presentation closed.
            if (sameFrame && chosen is null && frame!.Level == initial.Level &&
                !frame.LevelUpVisible && frame.SelectionVisible &&
                frame.Offers is { Count: 2 or 3 })
            {
                if (initial.PendingOfferIds.Count == 0 ||
                    SamePendingOffers(initial, frame))
                    return Outcome.Closed;
            }
            // Collection needs the owned rank to equal the card's rank exactly and the pending
            // offers to have changed. A higher level is accepted.
            if (sameFrame && chosen is not null &&
                frame!.Level >= initial.Level &&
                frame.OwnedRanks?.GetValueOrDefault(chosen.Id) == chosen.Rank &&
                !SamePendingOffers(initial, frame))
                return Outcome.Collected;

            if (attempt < 5) delay();
        }

        return Outcome.Uncertain;
    }

    private static bool SameTarget(Observation expected, Observation actual) =>
        SameDifficulty(expected, actual) && expected.Level == actual.Level;

    private static bool SameDifficulty(Observation expected, Observation actual) =>
        expected.AccountId == actual.AccountId &&
        expected.ProcessStartTicks == actual.ProcessStartTicks &&
        expected.Rotation == actual.Rotation &&
        expected.DifficultyId == actual.DifficultyId;

    /// <summary>
    /// The comparison ignores order but counts duplicates, so [3,1] matches [1,3] but not [1,3,3].
    /// </summary>
    private static bool SamePendingOffers(Observation expected, Observation actual) =>
        expected.PendingOfferIds.Order().SequenceEqual(actual.PendingOfferIds.Order());

    /// <summary>
    /// Offers must match position by position, including the order of their stats.
    /// </summary>
    private static bool SameOffers(
        IReadOnlyList<Offer> expected,
        IReadOnlyList<Offer>? actual) =>
        actual is not null && expected.Count == actual.Count &&
        expected.Zip(actual).All(pair =>
            pair.First.Id == pair.Second.Id && pair.First.Rank == pair.Second.Rank &&
            pair.First.Rarity == pair.Second.Rarity &&
            pair.First.StatIds.SequenceEqual(pair.Second.StatIds));

    /// <summary>
    /// Returns null unless there are 2 or 3 offers with distinct positive ids, rank 1 to 5, rarity
    /// 2 to 5, and 1 to 64 distinct positive stats.
    /// </summary>
    public static Offer? Choose(IReadOnlyList<Offer> offers)
    {
        if (offers.Count is not (2 or 3) ||
            offers.Select(card => card.Id).Distinct().Count() != offers.Count ||
            offers.Any(card => card.Id <= 0 || card.Rank is < 1 or > 5 ||
                card.Rarity is < 2 or > 5 || card.StatIds.Count is < 1 or > 64 ||
                card.StatIds.Distinct().Count() != card.StatIds.Count ||
                card.StatIds.Any(stat => stat <= 0)))
            return null;

        // Cards are compared by their stat priorities, highest first, then by rarity.
        // Stat order: 10, 4, 8, 6, 2, 5, 3, 1; any other stat ranks lowest.
        return offers.OrderByDescending(card => card.StatIds.Select(Priority).OrderDescending().ToArray(),
                Comparer<int[]>.Create((left, right) =>
                    left.AsSpan().SequenceCompareTo(right.AsSpan())))
            .ThenByDescending(card => card.Rarity)
            .First();
    }

    /// <summary>
    /// Stats {4,1} give [7,1] and stats {8,10} give [8,6], so the second card wins. [7] loses to
    /// [7,1], because an equal prefix ranks the shorter array lower. Full ties fall to rarity, and
    /// then to the earlier offer.
    /// </summary>
    private static int Priority(int stat) => stat switch
    {
        10 => 8,
        4 => 7,
        8 => 6,
        6 => 5,
        2 => 4,
        5 => 3,
        3 => 2,
        1 => 1,
        _ => 0
    };
}
