/*
 * Decides, without side effects, whether a Grim Forest encounter may be fought, revealed, skipped
 * or held, and how popups are handled. Raw map element types and decoded reveal results are first
 * turned into a GrimForestEncounterFamily. EvaluateEncounter then runs policy toggles, zone and
 * observed gates, and boss and uncertain holds in a fixed order. EvaluateDispatch reads both holds
 * from the boss-hold ledger for the target. It consults the energy ledger only after
 * EvaluateEncounter has allowed an energy-spending action.
 */
using System;

namespace ZentaTia.Engine;

/// <summary>
/// The last three members are aliases that share the numeric value of StandardStage, EmptyStage and
/// GrimCrownDefender, so a switch arm for one also matches its alias. ScheduledBoss has no arm in
/// EvaluateEncounter and ends up Blocked by the default case.
/// </summary>
public enum GrimForestEncounterFamily
{
    Unknown,
    StandardStage,
    Ambush,
    GrimCrownDefender,
    AreaBoss,
    FinalBoss,
    TreasureGoblin,
    Mimic,
    EmptyStage,
    Chest,
    ExtraHighZone,
    SideBoss,
    RoamingAreaBoss,
    Curio,
    Altar,
    ScheduledBoss,
    StandardBattle = StandardStage,
    Reveal = EmptyStage,
    Boss = GrimCrownDefender
}

public enum GrimForestZone
{
    Unknown,
    Easy,
    Middle,
    Hard,
    ExtraHigh
}

/// <summary>
/// OpenTeam, ReconcileHeld and BossCoolingHold are aliases of Fight, HoldUncertainOutcome and
/// HoldBossLossLimit. Comparisons and BlockPriority treat each alias and its target as the same
/// decision.
/// </summary>
public enum GrimForestActionDecision
{
    Fight,
    Reveal,
    SkipNonCombat,
    HoldChoicePopup,
    HoldBossLossLimit,
    HoldUncertainOutcome,
    Blocked,
    FootprintNotResolved,
    OpenTeam = Fight,
    ReconcileHeld = HoldUncertainOutcome,
    BossCoolingHold = HoldBossLossLimit
}

/// <summary>Observed account facts gating Grim Forest actions (never persisted here).</summary>
public sealed record GrimForestWave5AObservedGates(bool? LeshunDefeated, int? GrimCrownsObserved);

public sealed record GrimForestWave5AEligibilityResult(
    bool Eligible,
    GrimForestActionDecision Decision,
    bool SpendsEnergy,
    bool RequiresPlayerChoice,
    string Cause);

/// <summary>
/// Pure Grim Forest eligibility / decision evaluator. No energy spend, mutation or file I/O.
/// </summary>
public static class GrimForestGateEvaluator
{
    /// <summary>True for map element types that are mapped, fightable encounters.</summary>
    public static bool IsMappedFightKind(int mapElementType) =>
        mapElementType switch
        {
            1 or 2 or 3 or 4 or 5 or 6 or 7 or 13 or 17 => true,
            _ => false
        };

    /// <summary>
    /// Covers only Chest, Altar and Curio, which are the families
    /// GrimForestMapSelector.IsEligibleCollectible accepts; Mimic is treated as a fight.
    /// </summary>
    public static bool IsCollectibleFamily(GrimForestEncounterFamily family) =>
        family is GrimForestEncounterFamily.Chest or GrimForestEncounterFamily.Altar or GrimForestEncounterFamily.Curio;

    /// <summary>
    /// Ranges 9–12 and 14–16 match the Chest, Curio and Altar types in ClassifyMapElementType. The
    /// codes 100 and 101, which that method also maps to Chest and Altar, fall outside these
    /// ranges.
    /// </summary>
    public static bool IsCollectibleMapKind(int mapElementType) =>
        mapElementType is >= 9 and <= 12 or >= 14 and <= 16;

    /// <summary>Story-result classifier: true mapElementType, no reveal context.</summary>
    public static GrimForestEncounterFamily ClassifyMapElementType(int mapElementType) =>
        mapElementType switch
        {
            1 or 2 or 4 or 5 or 6 => GrimForestEncounterFamily.StandardStage,
            3 => GrimForestEncounterFamily.TreasureGoblin,
            7 => GrimForestEncounterFamily.FinalBoss,
            8 => GrimForestEncounterFamily.EmptyStage,
            9 or 10 or 11 or 100 => GrimForestEncounterFamily.Chest,
            12 => GrimForestEncounterFamily.Curio,
            13 => GrimForestEncounterFamily.AreaBoss,
            14 or 15 or 16 or 101 => GrimForestEncounterFamily.Altar,
            17 => GrimForestEncounterFamily.Mimic,
            _ => GrimForestEncounterFamily.Unknown
        };

    /// <summary>Maps a grounded decode result to the evaluator's family. Fail-closed (unresolved) -> Unknown.</summary>
    public static GrimForestEncounterFamily ClassifyDecodedEncounter(ZentaTia.GameRead.GrimForestDecodedEncounter decoded)
    {
        // A fail-closed decode always maps to Unknown, whatever DecodedFamily holds, so an
        // unresolved tile can never reach a spending decision.
        System.ArgumentNullException.ThrowIfNull(decoded);
        if (decoded.FailClosed)
        {
            return GrimForestEncounterFamily.Unknown;
        }
        // SideBoss, SkullEnemy, SkullBoss and MythicalBoss all collapse to StandardStage, and
        // RoamingAreaBoss collapses to AreaBoss. These therefore take the ordinary fight path in
        // EvaluateEncounter, not its choice-popup hold. Any unlisted string becomes Unknown.
        return decoded.DecodedFamily switch
        {
            "StandardStage" or "SideBoss" or "SkullEnemy" or "SkullBoss" or "MythicalBoss" => GrimForestEncounterFamily.StandardStage,
            "Ambush" => GrimForestEncounterFamily.Ambush,
            "GrimCrownDefender" => GrimForestEncounterFamily.GrimCrownDefender,
            "RoamingAreaBoss" => GrimForestEncounterFamily.AreaBoss,
            "FinalBoss" => GrimForestEncounterFamily.FinalBoss,
            "TreasureGoblin" => GrimForestEncounterFamily.TreasureGoblin,
            "Mimic" => GrimForestEncounterFamily.Mimic,
            "EmptyStage" => GrimForestEncounterFamily.EmptyStage,
            "Chest" => GrimForestEncounterFamily.Chest,
            "CurioChest" => GrimForestEncounterFamily.Curio,
            "Altar" => GrimForestEncounterFamily.Altar,
            _ => GrimForestEncounterFamily.Unknown
        };
    }

    /// <summary>
    /// Post-reveal/story-result decoder: grounded precedence (boss-key disabled SkullEnemy first, then
    /// setup 13/1, enabled SkullBoss/1, MythicalBoss/2 boss keys). Unresolved/conflicting keys fail closed.
    /// </summary>
    public static GrimForestEncounterFamily DecodeEncounterFamily(int mapElementType, int? revealedElementTypeId = null, bool hasMainBossKey = false)
    {
        // The skull-stay setup status is supplied only for map element type 13, as 1. Every other
        // type passes null, so the decoder sees no setup context for it.
        int? setupStayAtSkullStatus = mapElementType == 13 ? 1 : null;
        ZentaTia.GameRead.GrimForestDecodedEncounter decoded = ZentaTia.GameRead.GrimForestElementDecode.DecodeEncounter(
            mapElementType,
            revealedElementTypeId,
            hasMainBossKey,
            setupStayAtSkullStatus);
        return ClassifyDecodedEncounter(decoded);
    }

    /// <summary>Resolves the revealed encounter type from the catalog-grounded reveal elementTypeId.</summary>
    public static int? ResolveRevealedMapElementType(int revealedElementTypeId) =>
        ZentaTia.GameRead.GrimForestElementDecode.DecodeRevealedElement(revealedElementTypeId)?.MapElementTypeId;

    /// <summary>
    /// Checks are ordered so cheaper, family-wide refusals come first. The order is: disabled
    /// policy, Unknown family, chest skip, choice hold, unknown zone, Extra High gates, then the
    /// per-family switch. Because chests and choice families return before the zone checks, a chest
    /// in an Unknown zone is still a SkipNonCombat rather than Blocked.
    /// </summary>
    public static GrimForestEligibilityResult EvaluateEncounter(
        GrimForestPolicy policy,
        GrimForestEncounterFamily family,
        GrimForestZone zone,
        GrimForestObservedGates gates,
        bool bossHeld = false,
        bool uncertainHeld = false)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(gates);

        // Local helpers keep every blocked or uncertain result non-eligible and non-spending. Only
        // the Reveal and Fight returns further down set SpendsEnergy to true.
        GrimForestEligibilityResult Blocked(string cause) =>
            new(false, GrimForestActionDecision.Blocked, false, false, cause);

        GrimForestEligibilityResult HoldUncertain() =>
            new(
                false,
                GrimForestActionDecision.HoldUncertainOutcome,
                false,
                false,
                "GRIM_FOREST_UNCERTAIN_TARGET_HOLD: affected action/target is held pending outcome reconciliation.");

        if (!policy.Enabled)
        {
            return Blocked("GRIM_FOREST_DISABLED: Grim Forest is disabled in the account policy.");
        }

        if (family == GrimForestEncounterFamily.Unknown)
        {
            return Blocked("GRIM_FOREST_UNKNOWN_ENCOUNTER_FAMILY: unknown encounter families never spend energy.");
        }

        // Non-mimic chests are never walked into; only a mimic chest is ever attacked.
        if (family == GrimForestEncounterFamily.Chest)
        {
            return new(false, GrimForestActionDecision.SkipNonCombat, false, false, "GRIM_FOREST_NON_COMBAT_CHEST: non-mimic chests are never fought.");
        }

        // Side bosses, roaming area bosses, curios and altars require a player choice and always hold.
        if (family is GrimForestEncounterFamily.SideBoss or GrimForestEncounterFamily.RoamingAreaBoss
                or GrimForestEncounterFamily.Curio or GrimForestEncounterFamily.Altar)
        {
            return new(false, GrimForestActionDecision.HoldChoicePopup, false, true,
                $"GRIM_FOREST_CHOICE_HOLD_{family.ToString().ToUpperInvariant()}: {family} requires a player choice and holds without fighting or spending.");
        }

        if (zone == GrimForestZone.Unknown)
        {
            return Blocked("GRIM_FOREST_UNKNOWN_ZONE: unknown zones never spend energy.");
        }

        // The ExtraHighZone family triggers these gates even when zone is Easy, Middle or Hard. A
        // null LeshunDefeated is refused separately from false, so an unobserved status never
        // counts as defeated.
        if (zone == GrimForestZone.ExtraHigh || family == GrimForestEncounterFamily.ExtraHighZone)
        {
            if (!policy.ExtraHighZoneEnabled)
            {
                return Blocked("GRIM_FOREST_EXTRA_HIGH_ZONE_DISABLED: Extra High zone fights are disabled in the account policy.");
            }

            if (gates.LeshunDefeated is null)
            {
                return Blocked("GRIM_FOREST_LESHUN_GATE_UNKNOWN: Leshun defeat status was not observed.");
            }

            if (gates.LeshunDefeated == false)
            {
                return Blocked("GRIM_FOREST_LESHUN_NOT_DEFEATED: Leshun must be defeated before Extra High zone fights.");
            }
        }

        switch (family)
        {
            // Reveal ignores bossHeld and only respects the uncertain hold, so a boss loss limit
            // never stops revealing an opened footprint.
            case GrimForestEncounterFamily.EmptyStage:
                if (uncertainHeld)
                {
                    return HoldUncertain();
                }

                return new(true, GrimForestActionDecision.Reveal, true, false, "GRIM_FOREST_REVEAL_ELIGIBLE: opened footprint is eligible for 1-energy reveal.");

            case GrimForestEncounterFamily.Mimic:
                if (!policy.MimicsEnabled)
                {
                    return Blocked("GRIM_FOREST_MIMICS_DISABLED: Mimics are disabled in the account policy.");
                }

                // Each special family checks its own toggle and then jumps into the shared
                // StandardStage arm. The family variable keeps its original value there, which
                // lets the TreasureGoblin exemption below still recognise goblins.
                goto case GrimForestEncounterFamily.StandardStage;

            case GrimForestEncounterFamily.TreasureGoblin:
                if (!policy.TreasureGoblinsEnabled)
                {
                    return Blocked("GRIM_FOREST_TREASURE_GOBLINS_DISABLED: Treasure Goblins (Phrygius) are disabled in the account policy.");
                }

                goto case GrimForestEncounterFamily.StandardStage;

            case GrimForestEncounterFamily.AreaBoss:
                if (!policy.AreaBossesEnabled)
                {
                    return Blocked("GRIM_FOREST_AREA_BOSSES_DISABLED: Area bosses are disabled in the account policy.");
                }

                goto case GrimForestEncounterFamily.StandardStage;

            case GrimForestEncounterFamily.FinalBoss:
                if (!policy.FinalBossEnabled)
                {
                    return Blocked("GRIM_FOREST_FINAL_BOSS_DISABLED: Final boss (Leshun) is disabled in the account policy.");
                }

                // A negative count is treated like a missing one. With crowns observed as 2 and a
                // required count of 3, the next check blocks with the text "2/3 Grim Crowns
                // observed".
                if (gates.GrimCrownsObserved is null or < 0)
                {
                    return Blocked("GRIM_FOREST_CROWNS_UNKNOWN: observed Grim Crown count is unavailable.");
                }

                if (gates.GrimCrownsObserved < GrimForestExpectedOutcome.LeshunRequiredCrowns)
                {
                    return Blocked($"GRIM_FOREST_CROWNS_INSUFFICIENT: {gates.GrimCrownsObserved}/{GrimForestExpectedOutcome.LeshunRequiredCrowns} Grim Crowns observed; 3 are required for Leshun.");
                }

                goto case GrimForestEncounterFamily.StandardStage;

            case GrimForestEncounterFamily.StandardStage:
            case GrimForestEncounterFamily.Ambush:
            case GrimForestEncounterFamily.GrimCrownDefender:
            case GrimForestEncounterFamily.ExtraHighZone:
                // The uncertain hold is checked before the boss hold. A target that is both held
                // reports HoldUncertainOutcome.
                if (uncertainHeld)
                {
                    return HoldUncertain();
                }

                // The boss loss hold applies to every family reaching this arm except
                // TreasureGoblin, including plain stages, whenever the ledger reports the boss key
                // as held.
                if (bossHeld && family != GrimForestEncounterFamily.TreasureGoblin)
                {
                    return new(false, GrimForestActionDecision.HoldBossLossLimit, false, false, "GRIM_FOREST_BOSS_TWO_LOSS_HOLD: this boss has two consecutive confirmed defeats in the current game day.");
                }

                return new(true, GrimForestActionDecision.Fight, true, false, "GRIM_FOREST_FIGHT_ELIGIBLE: encounter satisfies policy toggles, observed gates and holds.");

            default:
                return Blocked("GRIM_FOREST_UNKNOWN_ENCOUNTER_FAMILY: unknown encounter families never spend energy.");
        }
    }

    /// <summary>
    /// Blocker/popup policy (stage-report seed 5B.12): only mapped non-choice chest reward overlays are
    /// dismissible; mapped choice popups and unknown/unmapped blockers hold and never select or purchase.
    /// </summary>
    public static GrimForestPopupResult EvaluatePopup(GrimForestPopupFamily popup) =>
        popup switch
        {
            GrimForestPopupFamily.NonChoiceChestReward => new(true, GrimForestPopupDecision.DismissNonChoiceReward, "GRIM_FOREST_CHEST_REWARD_DISMISSIBLE: mapped non-choice chest reward overlay."),
            _ when (int)popup is >= 2 and <= 6 => new(false, GrimForestPopupDecision.HoldChoicePopup, $"GRIM_FOREST_CHOICE_POPUP_HOLD_{popup.ToString().ToUpperInvariant()}: {popup} popup holds Grim Forest without automatic selection or purchase."),
            _ => new(false, GrimForestPopupDecision.HaltAccount, "GRIM_FOREST_UNKNOWN_POPUP_BLOCKER: unmapped foreground blocker halts account actions.")
        };

    /// <summary>
    /// Dispatch composition (Windows row): policy/gate law, then boss/uncertain holds, then the
    /// bounded local energy ledger. Live input/popup handling remains the tick callers'.
    /// </summary>
    public static GrimForestEligibilityResult EvaluateDispatch(
        GrimForestPolicy policy,
        GrimForestEncounterFamily family,
        GrimForestZone zone,
        GrimForestObservedGates gates,
        GrimForestEnergyLedger energyLedger,
        long? observedEnergy,
        GrimForestBossHoldLedger holdLedger,
        GrimForestTarget target,
        DateTimeOffset now,
        int energyCost = 1)
    {
        // Policy and gates are null-checked inside EvaluateEncounter. Only the extra dispatch
        // arguments are checked here.
        ArgumentNullException.ThrowIfNull(energyLedger);
        ArgumentNullException.ThrowIfNull(holdLedger);
        ArgumentNullException.ThrowIfNull(target);

        // The uncertain hold is keyed by difficulty, slot and action class. A held reveal on a
        // slot therefore does not hold a fight on it, and the reverse is also true.
        string actionClass = family == GrimForestEncounterFamily.EmptyStage ? "reveal" : "fight";
        bool bossHeld = holdLedger.IsBossHeld(target.DifficultyId, target.BossKey, now);
        bool uncertainHeld = holdLedger.IsActionUncertainHeld(target.DifficultyId, target.SlotId, actionClass);
        GrimForestEligibilityResult result = EvaluateEncounter(policy, family, zone, gates, bossHeld, uncertainHeld);
        // Non-spending outcomes such as holds, skips and blocks return without touching the energy
        // ledger. The ledger is consulted only for an eligible Fight or Reveal.
        if (!result.Eligible || !result.SpendsEnergy)
        {
            return result;
        }

        GrimForestEnergyLedger.DispatchEvaluation energyDecision = energyLedger.EvaluateDispatch(observedEnergy, energyCost, now);
        if (!energyDecision.Allowed)
        {
            // An energy refusal keeps the ledger's cause when it supplies one. A null cause falls
            // back to a fixed code.
            return new(false, GrimForestActionDecision.Blocked, false, false, energyDecision.Cause ?? "GRIM_FOREST_ENERGY_UNAVAILABLE");
        }

        return result;
    }
}
