namespace ZentaTia.GameRead;

/// <summary>
/// Typed battle identity from the finish dialog's own <c>BattleResult</c> and
/// <c>BattleSetup</c>.
///
/// The stage id is read at setup +0x38, <c>FoggyForestStageSlot</c> at setup
/// +0xA0 and <c>FoggyForestRevision</c> at setup +0xA8. Source 0, the team
/// dialog, marks battles with no Foggy Forest map source.
/// <c>ResultTypeMatches</c> is always true on an available value because a
/// mismatch fails closed.
/// </summary>
public sealed record GrimForestResultIdentity(
    bool Available,
    string? Cause,
    string? BattleSetupId,
    int? StageId,
    int? ForestSlotId,
    long? ForestRevision,
    int? SourceId,
    string? SourceName,
    int? TypedResultType,
    bool? ResultTypeMatches)
{
    // The damage the battle's golden goblin took, read from the finish dialog
    // state at +0x80 as a nullable Int64. Null when unavailable.
    public long? GoldenGoblinDamage { get; init; }
}
