/*
 * Records for a weekly clan boss squad and a read battle; ResultType and Revision may be absent.
 */
namespace ZentaTia.GameRead;

public sealed record WeeklyClanBossSquad(WeeklyClanBossKind Kind, int Difficulty, int StageId, int PresetId, IReadOnlyList<int> Heroes);
public sealed record WeeklyClanBossBattle(WeeklyClanBossKind Kind, int Difficulty, int StageId, Guid BattleId, long AccountId, IReadOnlyList<int> Heroes, int? ResultType, long? Revision);
