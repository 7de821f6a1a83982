/*
 * Immutable records describe a live arena draft match: hero lists and candidates, the slots each
 * side marked as banned or leader, both players, and turn and phase state, with nullable members
 * for values that may be absent.
 */
using System;
using System.Collections.Generic;

namespace ZentaTia.GameRead;

public sealed record LiveArenaHero(int InstanceId, int TypeId);
public sealed record LiveArenaCandidate(int InstanceId, int TypeId, int Marker, int? PowerRank);
public sealed record LiveArenaPlayer(string Name, string ClanName);

/// <summary>
/// Records compare by value, but list members are compared with their own Equals, which for lists
/// and arrays means by reference, so two matches holding equal but separate lists are unequal.
/// </summary>
public sealed record LiveArenaDraftMatch(
    string MatchId,
    bool Friendly,
    int? Revision,
    int? Phase,
    DateTime? TurnEndsAtUtc,
    bool? OurTurn,
    bool? WeStarted,
    bool? CanConfirm,
    IReadOnlyList<LiveArenaHero>? OurHeroes,
    IReadOnlyList<LiveArenaHero>? EnemyHeroes,
    int? OurBannedSlot,
    int? OurLeaderSlot,
    int? EnemyBannedSlot,
    int? EnemyLeaderSlot,
    int LeagueId,
    IReadOnlyList<LiveArenaCandidate>? Candidates,
    Guid? SetupId,
    IReadOnlyList<int>? PowerOrder,
    LiveArenaPlayer OurPlayer,
    LiveArenaPlayer EnemyPlayer);
