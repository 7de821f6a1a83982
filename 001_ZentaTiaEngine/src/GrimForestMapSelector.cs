/*
 * Picks the next Grim Forest map target from precomputed candidates, each carrying its eligibility
 * result from GrimForestGateEvaluator. SelectNext finds the best collectible, fight and footprint
 * reveal, each sorted by crown distance, zone and slot. It picks among them by crown distance with
 * ties in that order. When nothing is actionable, it reports a held fight and the most relevant
 * blocked candidate for display. IsFrontierExpandingFootprint supplies the frontier flag that
 * footprint ordering prefers. ZoneSortKey gives the shared zone order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// Bounded map-selection candidate. Carries grounded slot/tile identity and the eligibility
/// result; the selector never mutates game state and never selects a locked/hidden/choice target.
/// </summary>
public sealed record GrimForestWave6CMapCandidate(
    string DifficultyId,
    int IslandId,
    int SlotId,
    GrimForestEncounterFamily Family,
    GrimForestZone Zone,
    int MapElementType,
    bool IsFrontierExpanding,
    GrimForestEligibilityResult Eligibility,
    ZentaTia.GameRead.GrimForestMapTile? OpenTile = null,
    ZentaTia.GameRead.GrimForestSlot? Slot = null,
    bool OpenTeamUncertainHeld = false,
    bool CollectUncertainHeld = false,
    int? RevealedElementTypeId = null)
{
    /// <summary>Reveal-eligible tile kinds (1-energy actions on an already opened footprint slot).</summary>
    public bool IsRevealEligible => Eligibility.Decision == GrimForestActionDecision.Reveal;
}

/// <summary>
/// FormattedCollect, OpenTeam and FootprintReveal are aliases with the same numeric values as
/// Collectible, Fight and Footprint.
/// </summary>
public enum GrimForestMapSelectionTier
{
    Collectible,
    Fight,
    Footprint,
    None,
    FormattedCollect = Collectible,
    OpenTeam = Fight,
    FootprintReveal = Footprint
}

/// <summary>
/// When a tier is chosen, only BestCollectible is filled besides Candidate. BestBlockedFight and
/// BestFootprint carry the held fight and the display blocker only in the None case.
/// </summary>
public sealed record GrimForestWave6CMapSelection(
    GrimForestMapSelectionTier Tier,
    GrimForestMapCandidate? Candidate,
    GrimForestMapCandidate? BestCollectible,
    GrimForestMapCandidate? BestBlockedFight,
    GrimForestMapCandidate? BestFootprint);

/// <summary>
/// Pure selection contract (Windows no-click slice). Collectibles, fights and footprint
/// expansion are deterministic and side-effect free. No UI/Adb/input/capture/energy mutation here.
/// </summary>
public static class GrimForestMapSelector
{
    /// <summary>Zone priority: Easy, Middle, Hard, Extra High.</summary>
    public static int ZoneSortKey(GrimForestZone zone) =>
        zone switch
        {
            GrimForestZone.Easy => 1,
            GrimForestZone.Middle => 2,
            GrimForestZone.Hard => 3,
            GrimForestZone.ExtraHigh => 4,
            _ => 99
        };

    /// <summary>True when a candidate slot still needs map expansion (adjacent locked/hidden exists).</summary>
    public static bool IsFrontierExpandingFootprint(
        ZentaTia.GameRead.GrimForestSlot slot,
        ZentaTia.GameRead.GrimForestDifficulty modelDiff,
        IReadOnlyDictionary<int, ZentaTia.GameRead.GrimForestMapTile> viewBySlot)
    {
        // A slot expands the frontier when any other, not completed neighbour is still locked or
        // hidden. Live view tiles decide first: state 1 or 2 means true, and any other state skips
        // the neighbour. A neighbour missing from the view counts only if the model knows it and
        // reports it as definitely not completed; null completion is ignored.
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(modelDiff);
        ArgumentNullException.ThrowIfNull(viewBySlot);
        if (slot.Connections is null || slot.Connections.Count == 0)
        {
            return false;
        }

        HashSet<int> modelSlotIds = modelDiff.Slots.Select(s => s.SlotId).ToHashSet();
        foreach (int connection in slot.Connections)
        {
            if (connection == slot.SlotId)
            {
                continue;
            }

            // For example, slot 5 with connections {5, 6, 7}: 5 is skipped as itself, and 6 is
            // skipped if completed. If the view tile for 7 has state 2, the result is true.
            if (modelDiff.CompletedFor(connection) == true)
            {
                continue;
            }

            if (viewBySlot.TryGetValue(connection, out ZentaTia.GameRead.GrimForestMapTile? neighbor))
            {
                if (neighbor.StateValue == 1
                    || neighbor.StateValue == 2)
                {
                    return true;
                }

                continue;
            }

            if (modelSlotIds.Contains(connection) && modelDiff.CompletedFor(connection) == false)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Selects the next map target. When Grim Crown prioritization applies, Grim Crown defenders and the
    /// slots nearest by crown distance come first; no effect when PrioritizeGrimCrowns is false.
    /// </summary>
    public static GrimForestMapSelection SelectNext(
        IEnumerable<GrimForestMapCandidate> candidates,
        GrimForestPolicy policy,
        GrimForestObservedGates gates,
        bool collectiblesExecutable = false,
        IReadOnlyDictionary<int, int>? crownDistances = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(gates);

        // The candidates are materialised once because they are enumerated five times below. A
        // list that already implements IReadOnlyList is used without copying.
        IReadOnlyList<GrimForestMapCandidate> list = candidates as IReadOnlyList<GrimForestMapCandidate>
            ?? new System.Collections.ObjectModel.ReadOnlyCollection<GrimForestMapCandidate>(candidates.ToList());

        // This parses as PrioritizeGrimCrowns && (count is null or below the required count). Once
        // enough crowns are observed, or the count is unknown but the flag is off, crown ordering
        // is switched off.
        bool prioritizeCrowns = policy.PrioritizeGrimCrowns
            && gates.GrimCrownsObserved is null or < GrimForestExpectedOutcome.LeshunRequiredCrowns;

        // Grim Crown defenders rank at hop 0, and other slots use crownDistances or int.MaxValue.
        // When prioritisation is off, every candidate gets int.MaxValue. The stable OrderBy then
        // leaves the later zone and slot keys in control.
        int CrownHops(GrimForestMapCandidate candidate) =>
            prioritizeCrowns
                ? (candidate.Family == GrimForestEncounterFamily.GrimCrownDefender
                    ? 0
                    : (crownDistances?.GetValueOrDefault(candidate.SlotId, int.MaxValue) ?? int.MaxValue))
                : int.MaxValue;

        GrimForestMapCandidate? collectible = list
            .Where(c => IsEligibleCollectible(c.Family, c.Zone, c.CollectUncertainHeld, policy, gates))
            .OrderBy(CrownHops)
            .ThenBy(c => ZoneSortKey(c.Zone))
            .ThenBy(c => c.SlotId)
            .FirstOrDefault();

        // Within a zone, boss families sort before non-bosses. OpenTeam-held fights are excluded
        // here and reported separately.
        GrimForestMapCandidate? fight = list
            .Where(c => c.Eligibility.Eligible
                        && c.Eligibility.Decision == GrimForestActionDecision.Fight
                        && GrimForestGateEvaluator.IsMappedFightKind(c.MapElementType)
                        && !c.OpenTeamUncertainHeld)
            .OrderBy(CrownHops)
            .ThenBy(c => ZoneSortKey(c.Zone))
            .ThenBy(c => GrimForestBossHoldLedger.IsBossFamily(c.Family) ? 0 : 1)
            .ThenBy(c => c.SlotId)
            .FirstOrDefault();

        // Footprints already carrying a revealed element type are skipped. Frontier-expanding
        // footprints sort ahead of others even across zones, because that key comes before zone.
        GrimForestMapCandidate? footprint = list
            .Where(c => c.Eligibility.Eligible
                        && c.Eligibility.Decision == GrimForestActionDecision.Reveal
                        && !c.RevealedElementTypeId.HasValue)
            .OrderBy(CrownHops)
            .ThenBy(c => c.IsFrontierExpanding ? 0 : 1)
            .ThenBy(c => ZoneSortKey(c.Zone))
            .ThenBy(c => c.SlotId)
            .FirstOrDefault();

        // Uncertain held tiles are preserved for reconciliation and never shown as the best candidate.
        GrimForestMapCandidate? uncertainHeld = list
            .Where(c => c.Eligibility.Eligible
                        && c.Eligibility.Decision == GrimForestActionDecision.Fight
                        && GrimForestGateEvaluator.IsMappedFightKind(c.MapElementType)
                        && c.OpenTeamUncertainHeld)
            .OrderBy(c => ZoneSortKey(c.Zone))
            .ThenBy(c => GrimForestBossHoldLedger.IsBossFamily(c.Family) ? 0 : 1)
            .ThenBy(c => c.SlotId)
            .FirstOrDefault();

        // This is ordered over every candidate, eligible or not. Since it is used only when no
        // tier is actionable, the lower BlockPriority values surface boss holds first, then
        // uncertain holds, choice holds, blocks and skips.
        GrimForestMapCandidate? blockedForDisplay = list
            .OrderBy(c => BlockPriority(c.Eligibility.Decision))
            .ThenBy(c => ZoneSortKey(c.Zone))
            .ThenBy(c => c.SlotId)
            .FirstOrDefault();

        // The collectible competes only when collectiblesExecutable is true. OrderBy is stable, so
        // equal crown hops keep the order Collectible, Fight, Footprint. For example, a
        // collectible at 3 hops loses to a defender fight at 0 hops. With prioritisation off, all
        // hops are equal and the first non-null entry wins.
        var tier = new[]
            {
                (GrimForestMapSelectionTier.Collectible, collectiblesExecutable ? collectible : null),
                (GrimForestMapSelectionTier.Fight, fight),
                (GrimForestMapSelectionTier.Footprint, footprint)
            }
            .Where(choice => choice.Item2 is not null)
            .OrderBy(choice => CrownHops(choice.Item2!))
            .FirstOrDefault();

        // When nothing qualifies, FirstOrDefault returns a default tuple whose Item2 is null. This
        // check sends that case to the None result.
        if (tier.Item2 is not null)
        {
            return new GrimForestMapSelection(tier.Item1, tier.Item2, collectible, null, null);
        }

        return new GrimForestMapSelection(
            GrimForestMapSelectionTier.None,
            null,
            collectible,
            uncertainHeld,
            blockedForDisplay);
    }

    /// <summary>
    /// Collectible eligibility: Grim Forest enabled, a collectible family in a known zone (Extra High only
    /// when enabled and Leshun is defeated) and no uncertain collect hold.
    /// </summary>
    public static bool IsEligibleCollectible(
        GrimForestEncounterFamily family,
        GrimForestZone zone,
        bool collectHeld,
        GrimForestPolicy policy,
        GrimForestObservedGates gates)
    {
        // This mirrors EvaluateEncounter's Extra High rule. A null LeshunDefeated fails the !=
        // true test, so an unobserved status refuses the collectible.
        if (!policy.Enabled || !GrimForestGateEvaluator.IsCollectibleFamily(family))
        {
            return false;
        }

        if (zone == GrimForestZone.Unknown)
        {
            return false;
        }

        if (zone == GrimForestZone.ExtraHigh)
        {
            if (!policy.ExtraHighZoneEnabled || gates.LeshunDefeated != true)
            {
                return false;
            }
        }

        return !collectHeld;
    }

    /// <summary>
    /// Eligible Fight and Reveal decisions fall to 5, the lowest display priority.
    /// </summary>
    private static int BlockPriority(GrimForestActionDecision decision) =>
        decision switch
        {
            GrimForestActionDecision.HoldBossLossLimit => 0,
            GrimForestActionDecision.HoldUncertainOutcome => 1,
            GrimForestActionDecision.HoldChoicePopup => 2,
            GrimForestActionDecision.Blocked => 3,
            GrimForestActionDecision.SkipNonCombat => 4,
            _ => 5
        };
}
