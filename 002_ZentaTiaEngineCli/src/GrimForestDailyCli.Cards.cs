using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static partial class GrimForestDailyCli
{
    private const int CardReadinessPolls = 6;

    /// <summary>The card progress of the difficulty the open level-up overlay belongs to.</summary>
    private static GrimForestCardProgress? LevelUp(DailyObservation observation)
        => observation.Cards is { Available: true, OverlayDifficultyId: { } difficulty } cards
            ? cards.Progress.FirstOrDefault(progress => progress.DifficultyId == difficulty)
            : null;

    /// <summary>
    /// The trait card sample of one daily observation, or null when the read is not coherent or
    /// carries no card progress. Offers stay null while any rank or rarity is unread.
    /// </summary>
    private static GrimForestTraitCards.Observation? ToTraitObservation(DailyObservation observation)
    {
        if (!observation.SnapshotAvailable || observation.Model is not { } model
            || LevelUp(observation) is not { } progress)
            return null;
        var offers = progress.Offers.All(offer => offer.Rank is not null && offer.Rarity is not null)
            ? progress.Offers.Select(offer => new GrimForestTraitCards.Offer(
                offer.Id, offer.Rank!.Value, offer.Rarity!.Value, offer.StatIds)).ToArray()
            : null;
        // A card owned twice is not a rank the selection can be compared with.
        var owned = progress.OwnedCards.GroupBy(card => card.Id).All(group => group.Count() == 1)
            ? progress.OwnedCards.ToDictionary(card => card.Id, card => card.Rank)
            : null;
        return new GrimForestTraitCards.Observation(observation.AccountId, observation.ProcessStartTicks,
            model.RotationRevision, progress.DifficultyId, progress.Level,
            observation.VisibleContexts.Contains("FoggyForestLevelUpOverlayContext", StringComparer.Ordinal),
            SelectionIsVisible(observation), offers, owned,
            progress.Offers.Select(offer => offer.Id).ToArray());
    }

    /// <summary>A fresh trait card sample of the same client lifetime, or null.</summary>
    private static GrimForestTraitCards.Observation? Observe(DailySeams seams, long processStartTicks)
    {
        var observation = seams.Observe();
        return observation.ProcessStartTicks == processStartTicks ? ToTraitObservation(observation) : null;
    }

    /// <summary>
    /// The visible card selection of <paramref name="difficulty"/> with readable offers and owned
    /// ranks. Reads are retried within the preflight window; when it closes, expired runs and
    /// null is returned.
    /// </summary>
    private static GrimForestTraitCards.Observation? ObserveCardReadiness(DailyObservation initial, DailySeams seams,
        TextWriter log, int difficulty, Action expired)
        => ObserveReady(initial, seams, log, expired, sample => sample.SelectionVisible
            && sample.DifficultyId == difficulty && sample.Offers is not null && sample.OwnedRanks is not null);

    /// <summary>The level-up overlay on the field, before its card selection is opened.</summary>
    private static GrimForestTraitCards.Observation? ObserveFieldLevelUp(DailyObservation initial, DailySeams seams,
        TextWriter log, Action expired)
        => ObserveReady(initial, seams, log, expired, sample => sample.LevelUpVisible && !sample.SelectionVisible);

    private static GrimForestTraitCards.Observation? ObserveReady(DailyObservation initial, DailySeams seams,
        TextWriter log, Action expired, Func<GrimForestTraitCards.Observation, bool> ready)
    {
        if (ToTraitObservation(initial) is { } first && ready(first))
            return first;
        for (var poll = 0; poll < CardReadinessPolls && !seams.Cancelled(); poll++)
        {
            seams.Delay();
            if (seams.Cancelled())
                break;
            if (Observe(seams, initial.ProcessStartTicks) is { } sample && ready(sample))
                return sample;
            log.WriteLine($"grim-forest-cards: poll={poll + 1}/{CardReadinessPolls} reason=not-ready");
        }
        expired();
        return null;
    }
}
