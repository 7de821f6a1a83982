/*
 * Reads hero id lists and an optional bonus hero id from sampled memory and validates them.
 * ValidateHeroIds rejects out-of-range or repeated ids by throwing an IOException prefixed with
 * the caller's cause. MatchLimitations is the fixed text attached to every match observation, and
 * Unavailable returns such an observation with every count null.
 */
using System.Runtime.CompilerServices;

namespace ZentaTia.GameRead;

static class GrimForestDrawEvidence
{
    /// <summary>
    /// Ids above this value, or at most zero, are rejected as impossible.
    /// </summary>
    internal const int HeroIdSanityCeiling = 1000000;

    /// <summary>Reads a list of hero ids; null when the list field is empty.</summary>
    internal static IReadOnlyList<int>? ReadHeroIds(IReadMemory sample, long field, int max, string causePrefix)
    {
        // A zero pointer returns null, while a list with no items returns an empty array.
        var list = Walk.Int64(sample, field);
        if (list == 0)
        {
            return null;
        }
        var id = Walk.TypedObject(sample, list, "List`1");
        // Count is capped by max, which the caller supplies.
        var (items, count) = Walk.ListOf(sample, id, max);
        var ids = new int[count];
        for (var index = 0; index < count; index++)
        {
            // Elements are 4-byte ints starting 32 bytes into items; for example, index 2 is read
            // at items + 40.
            ids[index] = Walk.Int32(sample, items + 32 + index * 4);
        }
        ValidateHeroIds(ids, causePrefix);
        return ids;
    }

    /// <summary>Reads the bonus hero id; null when none is set.</summary>
    internal static int? ReadBonusHero(IReadMemory sample, long field, string causePrefix)
    {
        var bonus = SemanticWalk.NullableInt32(sample, field);
        if (bonus is { } value)
        {
            // A single id is checked for range only, since a duplicate cannot occur.
            ValidateHeroIds([value], causePrefix);
        }
        return bonus;
    }

    /// <summary>
    /// Ids must lie in 1..1000000 and be distinct, checked per element in order; [0] fails on
    /// range, [5, 5] fails as a duplicate, and an empty set passes.
    /// </summary>
    internal static void ValidateHeroIds(IEnumerable<int> ids, string causePrefix)
    {
        var seen = new HashSet<int>();
        foreach (var id in ids)
        {
            if (id <= 0 || id > HeroIdSanityCeiling)
            {
                throw new System.IO.IOException(
                    $"{causePrefix}_IMPOSSIBLE_HERO_ID: {id} is outside 1..{HeroIdSanityCeiling}.");
            }
            if (!seen.Add(id))
            {
                throw new System.IO.IOException(
                    $"{causePrefix}_DUPLICATE_HERO_ID: hero id {id} occurs more than once in one draw.");
            }
        }
    }

    /// <summary>
    /// Available is false, every count and flag is null, and Match is "UNAVAILABLE".
    /// </summary>
    static GrimForestDrawMatchObservation Unavailable(string cause) =>
        new(false, cause, null, null, null, "UNAVAILABLE", MatchLimitations);

    /// <summary>Plain-language limitations published with match answers.</summary>
    internal static readonly IReadOnlyList<string> MatchLimitations =
    [
        "IDS_INTERNAL: rolled hero ids are validated and held internal to GameRead; only counts and named status are published.",
        "NOT_ELIGIBLE_SELECTION: set agreement is not proof that a hero is selectable; the game's runtime eligible filter is unmapped.",
        "SAMPLE_ORDER: the raw map is read before the dialog; a draw between the two reads is not detected here. Reconcile from a fresh coherent sample before any action.",
        "NO_METHOD_CALLED: no game method (Draw, Roll, Accept, StartBattle) is invoked by this reader."
    ];
}
