/*
 * Holds one decoded tile as an immutable value, pairing raw integer codes with name strings, using
 * nullable ids where a value may be absent, plus boolean flags.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// As a sealed positional record, all twenty-eight parameters become init-only properties with
/// value equality and deconstruction.
/// </summary>
public sealed record GrimForestDecodedTile(
    int DifficultyId,
    int SlotId,
    int DisplayStateValue,
    string DisplayStateName,
    int DisplayKindValue,
    string DisplayKindName,
    int ReceiverElementTypeValue,
    string ReceiverElementTypeName,
    int ZoneValue,
    string ZoneName,
    int? ModelElementTypeId,
    string ModelElementTypeName,
    int? ModelStageId,
    bool? ProgressCompleted,
    int? RevealedElementTypeId,
    string RevealedElementTypeName,
    int? RevealedMapElementTypeId,
    string RevealedMapElementTypeName,
    int? RevealedStageId,
    bool HasMainBossKey,
    int? RoamingBossHeroBaseTypeId,
    string StableBossKey,
    string ToKindIdRoute,
    string DecodedFamily,
    bool IsAmbush,
    bool IsGrimCrownDefender,
    bool IsSkull,
    bool FailClosed);
