/*
 * Immutable tag-arena channel snapshot: state, opponent, battle, result, rounds won and tokens;
 * quest fields default to null.
 */
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record TagArenaChannelState(
    string StateName,
    long OpponentId,
    string BattleId,
    string Result,
    int RoundsWon,
    long Tokens,
    bool? QuestQualified = null,
    IReadOnlyList<long>? QuestOpponentIds = null);
