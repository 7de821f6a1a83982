namespace ZentaTia.GameRead;

/// <summary>
/// A saved team. CryptId is set only for Faction Wars teams whose heroes all share one faction.
/// </summary>
public sealed record RaidTeamPreset(string Id, string Name, IReadOnlyList<int> HeroIds)
{
    public int? CryptId { get; init; }
}
