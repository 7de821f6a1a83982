namespace ZentaTia.Engine;

/// <summary>Deterministic support-slot rotation policy for the campaign.</summary>
public static class CampaignTeamSelection
{
    public sealed record Hero(int Id, int Rank, int Level);

    public sealed record TeamMember(int Slot, Hero Hero);

    /// <summary>
    /// Slot 1 stays fixed. Max-level heroes in slots 2 to 4 are replaced by the
    /// lowest-rank eligible heroes; empty slots 2 to 4 are filled only when slot 1 is present.
    /// Heroes already on the team and max-level heroes are never picked.
    /// </summary>
    public static IReadOnlyList<TeamMember> Select(IReadOnlyList<TeamMember> currentTeam, IReadOnlyList<Hero> collection)
    {
        ArgumentNullException.ThrowIfNull(currentTeam);
        ArgumentNullException.ThrowIfNull(collection);

        HashSet<int> currentIds = currentTeam.Select(member => member.Hero.Id).ToHashSet();
        // Candidates must be rank 2 to 6, below their level cap and off the team, ordered by rank
        // then ID. ToArray runs the conflict check before any slot changes.
        IEnumerator<Hero> replacements = collection
            .Where(hero => hero.Id > 0 && hero.Rank is >= 2 and <= 6 && hero.Level >= 1 &&
                        hero.Level < hero.Rank * 10 && !currentIds.Contains(hero.Id))
            .GroupBy(hero => hero.Id)
            .Select(group =>
            {
                Hero first = group.First();
                // Records compare by value, so exact duplicates collapse to one; a differing rank
                // or level for the same ID throws.
                if (group.Any(hero => hero != first))
                    throw new ArgumentException($"Collection contains conflicting records for hero ID {first.Id}.", nameof(collection));
                return first;
            })
            .OrderBy(hero => hero.Rank)
            .ThenBy(hero => hero.Id)
            .ToArray()
            .AsEnumerable()
            .GetEnumerator();

        var result = new List<TeamMember>(Math.Max(currentTeam.Count, 4));
        var seenSlots = new HashSet<int>();
        foreach (TeamMember member in currentTeam)
        {
            seenSlots.Add(member.Slot);
            // MoveNext comes last so a candidate is only consumed by a slot that takes it; with
            // none left, the max-level hero stays.
            if (member.Slot is >= 2 and <= 4 && IsMaxLevel(member.Hero) && replacements.MoveNext())
                result.Add(new(member.Slot, replacements.Current));
            else
                result.Add(member);
        }

        // The same enumerator continues here, so no hero is picked twice; filled slots are
        // appended, not sorted by slot.
        if (seenSlots.Contains(1))
            for (int slot = 2; slot <= 4; slot++)
                if (!seenSlots.Contains(slot) && replacements.MoveNext())
                    result.Add(new(slot, replacements.Current));

        return result;
    }

    /// <summary>
    /// Once a support hero has grown far enough, returns exactly three available heroes
    /// ordered by rank and ID. Fewer than three available heroes intentionally returns nothing.
    /// </summary>
    public static IReadOnlyList<Hero> Queue(
        IReadOnlyList<TeamMember> team,
        IReadOnlyList<Hero> collection)
    {
        // Rank 2 at level 12 or more, or rank 3 at 26 or more; other ranks never trigger a queue.
        bool grown = team.Any(m => m.Slot is >= 2 and <= 4 &&
            ((m.Hero.Rank == 2 && m.Hero.Level >= 12) || (m.Hero.Rank == 3 && m.Hero.Level >= 26)));
        if (!grown)
            return [];

        HashSet<int> used = team.Select(m => m.Hero.Id).ToHashSet();
        Hero[] selected = collection
            .Where(h => h.Id > 0 && !used.Contains(h.Id) && h.Rank is >= 2 and <= 6 &&
                        h.Level >= 1 && h.Level < h.Rank * 10)
            .DistinctBy(h => h.Id)
            .OrderBy(h => h.Rank)
            .ThenBy(h => h.Id)
            .Take(3)
            .ToArray();
        return selected.Length == 3 ? selected : [];
    }

    /// <summary>
    /// Cap is rank times ten, e.g. rank 3 maxes at level 30.
    /// </summary>
    private static bool IsMaxLevel(Hero hero) => hero.Rank > 0 && hero.Level >= hero.Rank * 10;
}
