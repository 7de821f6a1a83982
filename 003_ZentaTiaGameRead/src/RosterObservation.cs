/*
 * Holds one account's hero roster as immutable records and checks it before use. FromReader copies
 * a RosterSnapshot into these records and then calls Validate. Validate throws IOException with a
 * coded message prefix at the first broken rule, so a returned observation has passed every check.
 */
using System.IO;

namespace ZentaTia.GameRead;

/// <summary>Immutable hero fields needed by planning.</summary>
public sealed record RosterHeroObservation(
    int Id,
    int TypeId,
    int Grade,
    int Level,
    bool Locked,
    bool InStorage,
    bool InBathhouse,
    int Marker = 0);

/// <summary>Current-account hero roster.</summary>
public sealed record RosterObservation(
    long AccountId,
    int HeroCount,
    IReadOnlyList<RosterHeroObservation> Heroes)
{
    public void Validate(long? expectedAccountId)
    {
        // A null expectedAccountId always fails, since it never equals a long. AccountId must lie
        // in 1..2^53−1, the range a double holds exactly.
        if (AccountId is <= 0 or > (1L << 53) - 1 || expectedAccountId != AccountId)
            throw new IOException("ROSTER_ACCOUNT_MISMATCH: roster must belong to the observed account.");
        // An empty roster passes only with HeroCount 0, and a count of 120 with 119 heroes throws.
        if (Heroes is null || HeroCount is < 0 or > 2048 || HeroCount != Heroes.Count)
            throw new IOException("ROSTER_TRUNCATED: only a complete roster within the 2048 hero bound can be published.");
        int previous = 0;
        foreach (RosterHeroObservation hero in Heroes)
        {
            // Comparing each id with the previous one, which starts at 0, forces ids to be
            // strictly ascending, and so unique and positive. Level is capped at ten per grade, so
            // grade 3 allows levels 1 to 30.
            if (hero is null || hero.Id <= previous || hero.TypeId <= 0 ||
                hero.Grade is < 1 or > 6 || hero.Level < 1 || hero.Level > hero.Grade * 10 ||
                hero.Marker < 0)
                throw new IOException("ROSTER_HERO_INVALID: require unique ascending positive IDs, " +
                    "exact positive TypeIds, valid grade/level and non-negative marker.");
            previous = hero.Id;
        }
    }

    internal static RosterObservation FromReader(
        long accountId,
        RosterSnapshot snapshot)
    {
        // HeroCount comes from the summary, separately from the list, so Validate can detect a
        // list that disagrees with it. Because accountId is also the expectation, only its range
        // is effectively checked.
        var observation = new RosterObservation(
            accountId,
            snapshot.Summary.HeroCount,
            snapshot.Heroes.Select(h => new RosterHeroObservation(
                h.Id, h.TypeId, h.Grade, h.Level, h.Locked, h.InStorage,
                h.InBathhouse, h.Marker)).ToArray());
        observation.Validate(accountId);
        return observation;
    }
}
