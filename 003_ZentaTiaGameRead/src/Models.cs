using System.Collections.Generic;

namespace ZentaTia.GameRead;

/// <summary>
/// Squads read live from game memory. Each value is a type id.
/// SlotsOffset is the absolute address of the slot grid the squads were read from.
/// </summary>
public sealed record TagSquads(IReadOnlyList<IReadOnlyList<int>> Squads, long SlotsOffset);

/// <summary>
/// The draft currently in progress, read live from game memory: the phase, whose turn
/// it is, both sides' type ids, and the banned and leader slots.
/// </summary>
public sealed record LiveDraft(
    int Phase,
    bool OurTurn,
    bool WeStarted,
    IReadOnlyList<int> EnemyTypeIds,
    IReadOnlyList<int> OurTypeIds,
    int EnemyBannedSlot,
    int OurBannedSlot,
    int ProposedEnemyBan,
    int EnemyLeaderSlot,
    int OurLeaderSlot);

/// <summary>
/// The screen shown at the end of a battle, with the game's result type and finish cause.
/// </summary>
public sealed record BattleFinish(string Screen, int ResultType, int FinishCause);
