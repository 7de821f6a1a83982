/*
 * Turns the raw numeric codes that describe a forest map slot into one GrimForestDecodedEncounter.
 * DecodeEncounter checks the renderer fields for agreement first, then takes the element type from
 * the revealed code, the display kind, the receiver type or the model type, in that order. The
 * chosen type is then named, routed and given a family by the table helpers. Any conflict or
 * unrecognised code returns a fail-closed record rather than a guessed encounter.
 */
using System;

namespace ZentaTia.GameRead;

/// <summary>
/// FailClosed is true for Unknown results and Hidden placeholders. It is also true for roaming
/// bosses that have no usable boss key.
/// </summary>
public sealed record GrimForestDecodedEncounter(
    int? EffectiveMapElementTypeId,
    string EffectiveMapElementTypeName,
    string ToKindIdRoute,
    string DecodedFamily,
    bool IsAmbush,
    bool IsGrimCrownDefender,
    bool IsSkull,
    int? RoamingBossHeroBaseTypeId,
    string? StableBossKey,
    bool FailClosed);

public static class GrimForestElementDecode
{
    public const int NormalMainBossKeyResourceId = 10103;
    public const int HardMainBossKeyResourceId = 10203;

    /// <summary>
    /// Returns null for codes outside the table, such as 19 or 99. DecodeEncounter rejects both a
    /// null result and code 0.
    /// </summary>
    public static string? MapElementTypeName(int value) => value switch
    {
        0 => "Unknown",
        1 => "SimpleEnemy",
        2 => "SideBoss",
        3 => "GoldenGoblin",
        4 => "SkullEnemy",
        5 => "SkullBoss",
        6 => "MythicalBoss",
        7 => "MainBoss",
        8 => "EmptyStage",
        9 => "SmallChest",
        10 => "MediumChest",
        11 => "BigChest",
        12 => "CurioChest",
        13 => "Minion",
        14 => "CurioAltar",
        15 => "HeroAltar",
        16 => "RefreshAltar",
        17 => "Mimic",
        18 => "Hidden",
        100 => "Chest",
        101 => "Altar",
        _ => null
    };

    /// <summary>
    /// Minion (13), Mimic (17) and Hidden (18) all route as BattleSlot. Any unlisted code,
    /// including 0, routes as "Unknown".
    /// </summary>
    public static string ToKindIdRoute(int mapElementType) => mapElementType switch
    {
        8 => "EmptySlot",
        9 or 10 or 11 or 12 or 100 => "ChestSlot",
        14 or 15 or 16 or 101 => "AltarSlot",
        1 or 2 or 3 or 4 or 5 or 6 or 7 or 13 or 17 or 18 => "BattleSlot",
        _ => "Unknown"
    };

    /// <summary>
    /// A listed revealed code maps to a map element type; for example, 7 becomes type 8
    /// (EmptyStage). Code 6 or any other unlisted non-null code gives an "Unknown" entry with no
    /// type, which DecodeEncounter rejects. Null returns null.
    /// </summary>
    public static GrimForestRevealedDecode? DecodeRevealedElement(int? revealedElementTypeId)
        => revealedElementTypeId switch
        {
            1 => new(1, "SmallMimicChest", 17, "Mimic", false, true),
            2 => new(2, "MediumMimicChest", 17, "Mimic", false, true),
            3 => new(3, "BigMimicChest", 17, "Mimic", false, true),
            4 => new(4, "SimpleEnemy", 1, "SimpleEnemy", true, true),
            5 => new(5, "SideBoss", 2, "SideBoss", true, true),
            7 => new(7, "TreasureHunt", 8, "EmptyStage", false, true),
            8 => new(8, "SmallRandomChest", 9, "SmallChest", false, true),
            9 => new(9, "MediumRandomChest", 10, "MediumChest", false, true),
            10 => new(10, "BigRandomChest", 11, "BigChest", false, true),
            not null => new(revealedElementTypeId.Value, "Unknown", null, null, false, false),
            _ => null
        };

    /// <summary>
    /// Only types 7 and 13 produce keys. Type 13 with hero id 42 gives "minion:42", while a null,
    /// zero or negative id gives null.
    /// </summary>
    public static string? StableBossKey(int effectiveMapElementTypeId, int? roamingBossHeroBaseTypeId)
        => effectiveMapElementTypeId switch
        {
            7 => "main-boss",
            13 => roamingBossHeroBaseTypeId is > 0 ? $"minion:{roamingBossHeroBaseTypeId.Value}" : null,
            _ => null
        };

    /// <summary>
    /// Uses the same key format as StableBossKey for type 13, but throws instead of returning null
    /// when the id is not positive.
    /// </summary>
    public static string RoamingBossKey(int heroBaseTypeId)
    {
        if (heroBaseTypeId <= 0) throw new ArgumentOutOfRangeException(nameof(heroBaseTypeId), "HeroBaseTypeId must be positive.");
        return $"minion:{heroBaseTypeId}";
    }

    public static GrimForestDecodedEncounter DecodeEncounter(
        int? modelElementTypeId,
        int? revealedElementTypeId,
        bool? hasMainBossKey,
        int? roamingBossHeroBaseTypeId,
        int? displayStateValue = null,
        int? displayKindValue = null,
        int? receiverElementTypeValue = null)
    {
        // The result is always type 18, whichever input field reported the hidden kind.
        GrimForestDecodedEncounter HiddenPlaceholder() => new(
            18, "Hidden", "BattleSlot", "Hidden", false, false, false, null, null, FailClosed: true);

        // Keeps the raw code and its table name when one exists, so Unknown(5) is named
        // "SkullBoss" but routed "Unknown". Null is looked up as -1 and gets the name "Unknown".
        GrimForestDecodedEncounter Unknown(int? rawType) => new(
            rawType,
            MapElementTypeName(rawType ?? -1) ?? "Unknown",
            "Unknown",
            "Unknown",
            false,
            false,
            false,
            null,
            null,
            FailClosed: true);

        GrimForestDecodedEncounter DecodeRoamingAreaBoss(string typeName, string kindRoute, bool hasCrown, int? heroBaseTypeId)
        {
            // A non-positive id is dropped, so the key is null and the record becomes fail-closed.
            var safeHeroBaseTypeId = heroBaseTypeId is > 0 ? heroBaseTypeId : null;
            var key = StableBossKey(13, safeHeroBaseTypeId);
            return new(13, typeName, kindRoute, "RoamingAreaBoss", false, hasCrown, false, safeHeroBaseTypeId, key, key is null);
        }

        // Two present renderer fields that disagree, for example display 4 and receiver 17, fail
        // closed using the display value.
        if (displayKindValue is not null && receiverElementTypeValue is not null && displayKindValue != receiverElementTypeValue)
            return Unknown(displayKindValue);
        // State 1 never decodes a real encounter. A kind of 18 on either field gives the Hidden
        // placeholder; otherwise the result is Unknown with the display kind, else the receiver
        // type, else 0.
        if (displayStateValue == 1)
        {
            if (displayKindValue == 18 || receiverElementTypeValue == 18) return HiddenPlaceholder();
            return Unknown(displayKindValue ?? receiverElementTypeValue ?? 0);
        }

        // When set from the revealed decode's IsAmbush, this flag later turns types 1 and 2 into
        // the "Ambush" family, unless a crown key is held.
        var decodedFromBossStateTransportField = false;
        if (revealedElementTypeId is not null)
        {
            var revealed = DecodeRevealedElement(revealedElementTypeId);
            // An unverified or typeless revealed decode yields Unknown(null), so the raw code is
            // not kept.
            if (revealed?.Verified != true || revealed.MapElementTypeId is null) return Unknown(null);
            modelElementTypeId = revealed.MapElementTypeId.Value;
            decodedFromBossStateTransportField = revealed.IsAmbush;
            // When all independent renderer fields agree, their value is verified rather than
            // merely inherited. A missing field still uses revealedElementType itself.
            if (displayKindValue is not null && displayKindValue != modelElementTypeId) return Unknown(displayKindValue);
            if (receiverElementTypeValue is not null && receiverElementTypeValue != modelElementTypeId) return Unknown(receiverElementTypeValue);
        }
        else if (displayKindValue is not null)
        {
            // With no revealed code, the display kind overrides the model type and the receiver
            // type comes next. The model type is used only when both are null.
            modelElementTypeId = displayKindValue.Value;
        }
        else if (receiverElementTypeValue is not null)
        {
            modelElementTypeId = receiverElementTypeValue.Value;
        }
        else if (modelElementTypeId is null) return Unknown(null);

        var type = MapElementTypeName(modelElementTypeId.Value);
        // Code 0 is named in the table but is still rejected here.
        if (type is null || modelElementTypeId.Value == 0) return Unknown(modelElementTypeId.Value);
        if (modelElementTypeId.Value == 18) return HiddenPlaceholder();
        var kindRoute = ToKindIdRoute(modelElementTypeId.Value);
        // A null key flag counts as having no crown.
        var hasCrown = hasMainBossKey == true;
        var skull = modelElementTypeId.Value is 4 or 5;

        // A held crown takes precedence over the ambush flag when naming the family. Types 3 and
        // 17 record the crown but keep their own family names. Type 7 and all chest, altar and
        // empty types ignore the crown, and type 7 always gets the "main-boss" key.
        return modelElementTypeId.Value switch
        {
            1 => new(1, type, kindRoute, hasCrown ? "GrimCrownDefender" : (decodedFromBossStateTransportField ? "Ambush" : "StandardStage"), decodedFromBossStateTransportField, hasCrown, false, null, null, false),
            2 => new(2, type, kindRoute, hasCrown ? "GrimCrownDefender" : (decodedFromBossStateTransportField ? "Ambush" : "SideBoss"), decodedFromBossStateTransportField, hasCrown, false, null, null, false),
            3 => new(3, type, kindRoute, "TreasureGoblin", false, hasCrown, false, null, null, false),
            4 => new(4, type, kindRoute, hasCrown ? "GrimCrownDefender" : "SkullEnemy", false, hasCrown, skull, null, null, false),
            5 => new(5, type, kindRoute, hasCrown ? "GrimCrownDefender" : "SkullBoss", false, hasCrown, skull, null, null, false),
            6 => new(6, type, kindRoute, hasCrown ? "GrimCrownDefender" : "MythicalBoss", false, hasCrown, false, null, null, false),
            7 => new(7, type, kindRoute, "FinalBoss", false, false, false, null, "main-boss", false),
            8 => new(8, type, kindRoute, "EmptyStage", false, false, false, null, null, false),
            9 or 10 or 11 or 100 => new(modelElementTypeId.Value, type, kindRoute, "Chest", false, false, false, null, null, false),
            12 => new(12, type, kindRoute, "CurioChest", false, false, false, null, null, false),
            13 => DecodeRoamingAreaBoss(type, kindRoute, hasCrown, roamingBossHeroBaseTypeId),
            14 or 15 or 16 or 101 => new(modelElementTypeId.Value, type, kindRoute, "Altar", false, false, false, null, null, false),
            17 => new(17, type, kindRoute, "Mimic", false, hasCrown, false, null, null, false),
            _ => Unknown(modelElementTypeId.Value)
        };
    }
}
