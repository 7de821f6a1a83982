namespace ZentaTia.GameRead;

/// <summary>
/// Null members mean the client held no value; LockedChampionIds is sorted and duplicate-free.
/// </summary>
public sealed record AbyssDevourerPlayerState(
    int? LastRotation,
    int? LastRaid,
    long? KeyRefreshRevision,
    DateTime? NextKeyRefreshUtc,
    int HighestDifficulty,
    IReadOnlyList<int>? LockedChampionIds,
    DateTime? SearchStartedUtc,
    string? LobbyId,
    string? DraftBattleId,
    bool BattleInProcess,
    string? BattleId);
