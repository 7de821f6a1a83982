/*
 * Joins a raw Grim Forest model sample with an optional displayed map view sample into one
 * preflight observation. Join returns an unavailable observation with a cause and no candidates
 * when the view is missing or does not show exactly one difficulty. Otherwise it indexes that
 * difficulty's raw slots and progress rows by slot id. It then builds footprint candidates only
 * from Opened EmptyStage tiles, each with its own limitations, and decodes every displayed tile in
 * slot order. The shared limitations list grows as conditions are found and is returned on every
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZentaTia.GameRead;

public sealed record GrimForestPreflightObservation(
    long AccountId,
    int? ActiveDifficultyId,
    long? DistortedEnergy,
    long RotationRevision,
    long? ProgressRevision,
    bool Available,
    string? Cause,
    IReadOnlyList<GrimForestFootprintCandidate> Candidates,
    IReadOnlyList<string> Limitations)
{
    /// <summary>
    /// Stays null unless Join reaches its final return and the model has a row for the active
    /// difficulty.
    /// </summary>
    public IReadOnlyList<GrimForestRoamingBoss>? RoamingBosses { get; init; }

    /// <summary>
    /// Defaults to empty so the early unavailable results never carry a null tile list.
    /// </summary>
    public IReadOnlyList<GrimForestDecodedTile> DecodedTiles { get; init; } = Array.Empty<GrimForestDecodedTile>();
}

public static class GrimForestPreflight
{
    public static GrimForestPreflightObservation Join(
        GrimForestObservation model,
        GrimForestMapViewObservation? view,
        string? viewCause)
    {
        // These three entries appear on every returned observation, including both early failure
        // returns.
        var limitations = new List<string>
        {
            "CLASSIFICATIONS_SEPARATE: the raw model element id, the displayed kind and the receiver _mapElementType are distinct values; DecodedTiles publishes read-only decode without authorizing dispatch.",
            "NO_ACTIVATION_PROOF: connection lists and the Opened display state do not establish the game's activation predicate; no tile is tagged activatable.",
            "NO_ACTION: no game method was invoked, no popup was handled and no energy was spent."
        };

        if (view is null)
        {
            // A caller-supplied viewCause takes precedence; the fallback text is used only when it
            // is null.
            return new GrimForestPreflightObservation(
                model.AccountId, null, model.DistortedEnergy, model.RotationRevision, model.ProgressRevision,
                false, viewCause ?? "GRIM_FOREST_MAP_VIEW_UNAVAILABLE: no displayed map view sample.",
                Array.Empty<GrimForestFootprintCandidate>(), limitations);
        }

        // Tiles with difficulties {1, 1, 2} give Length 2 and are rejected as ambiguous; an empty
        // Tiles list gives Length 0 and is rejected the same way.
        var difficulties = view.Tiles.Select(tile => tile.Difficulty).Distinct().ToArray();
        if (difficulties.Length != 1)
        {
            return new GrimForestPreflightObservation(
                model.AccountId, null, model.DistortedEnergy, model.RotationRevision, model.ProgressRevision,
                false, $"GRIM_FOREST_ACTIVE_DIFFICULTY_AMBIGUOUS: the open view displays {difficulties.Length} difficulties.",
                Array.Empty<GrimForestFootprintCandidate>(), limitations);
        }

        var active = difficulties[0];
        limitations.Add("SINGLE_DIFFICULTY_VIEW: only the open view's difficulty has displayed evidence; the other difficulty stays model-only.");

        // A missing model difficulty does not stop the join: slots and progress stay null, so each
        // later lookup leaves its fields null.
        var difficulty = model.Difficulties.FirstOrDefault(row => row.DifficultyId == active);
        if (difficulty is null)
        {
            limitations.Add("MODEL_DIFFICULTY_MISSING: the active difficulty has no raw map in this sample.");
        }
        // ToDictionary throws on a repeated SlotId, so slot ids within one difficulty must be
        // unique.
        var slots = difficulty?.Slots.ToDictionary(row => row.SlotId);
        // A null Progress is kept apart from an empty one: null marks the dictionary as
        // unreadable, while empty means it was read and had no rows.
        var progress = difficulty?.Progress?.ToDictionary(row => row.SlotId);

        var candidateRows = new List<GrimForestFootprintCandidate>();
        foreach (var tile in view.Tiles.Where(row => row.StateName == "Opened" && row.KindName == "EmptyStage"))
        {
            GrimForestSlot? element = null;
            slots?.TryGetValue(tile.Slot, out element);
            // Separates an unreadable dictionary from an absent row, because each adds a different
            // tile limitation below.
            var progressOk = progress is not null;
            GrimForestSlotProgress? row = null;
            if (progressOk)
            {
                progress!.TryGetValue(tile.Slot, out row);
            }

            // Receives null when there is no progress row, and its result may itself be null,
            // hence the null-conditional reads in the initializer.
            var revealedDecode = GrimForestElementDecode.DecodeRevealedElement(row?.RevealedElementTypeId);
            var tileLimitations = new List<string>
            {
                "ACTIVATABLE_NOT_PUBLISHED: the view exposes a display state, not the game's activation predicate.",
                "ON_CLICK_GATE_NOT_CALLED: OnClick reads _state and _mapElementType, and OnEmptySlotClick rejects Passed and low energy; this probe never invokes them."
            };
            if (model.DistortedEnergy is null) tileLimitations.Add("ENERGY_UNAVAILABLE: no observed Distorted Energy balance.");
            if (difficulty is null) tileLimitations.Add("MODEL_DIFFICULTY_MISSING: no raw map for the active difficulty.");
            if (element is null) tileLimitations.Add("MODEL_SLOT_MISSING: no raw slot for this difficulty and slot id.");
            // Only one of the two progress codes can be added, because a missing row is reported
            // only after the dictionary was read.
            if (!progressOk) tileLimitations.Add("PROGRESS_DICTIONARY_UNREADABLE: no successfully read complete dictionary for this difficulty; completion stays unknown, not false.");
            else if (row is null) tileLimitations.Add("PROGRESS_ROW_ABSENT: the dictionary was read and has no row for this slot; the game's State rule consults opened/visible for an absent row.");
            // A mismatch is recorded but does not drop the tile from the candidates.
            if (tile.ReceiverElementTypeValue != tile.KindValue)
            {
                tileLimitations.Add($"RECEIVER_DISPLAY_KIND_MISMATCH: receiver _mapElementType+0xF0={tile.ReceiverElementTypeValue} differs from view _type+0x70={tile.KindValue}; both are published, neither proves activatability.");
            }

            candidateRows.Add(new GrimForestFootprintCandidate(
                active,
                tile.Slot,
                tile.StateValue,
                tile.StateName,
                tile.KindValue,
                tile.KindName,
                tile.ReceiverElementTypeValue,
                tile.ReceiverElementTypeName,
                element?.ElementTypeId,
                difficulty?.CompletedFor(tile.Slot),
                row?.RevealedElementTypeId,
                model.DistortedEnergy,
                model.RotationRevision,
                model.ProgressRevision,
                tileLimitations)
            {
                RevealedElementTypeName = revealedDecode?.ElementTypeName,
                RevealedMapElementTypeId = revealedDecode?.MapElementTypeId,
                RevealedMapElementTypeName = revealedDecode?.MapElementTypeName,
                IsRevealedAmbush = revealedDecode?.IsAmbush ?? false
            });
        }

        // An empty candidate list still yields Available true; this entry is the only sign that
        // nothing qualified.
        if (candidateRows.Count == 0)
        {
            limitations.Add("NO_OPENED_EMPTY_STAGE_CANDIDATE: the open view has no Opened EmptyStage tile in this sample.");
        }

        // Decode every displayed tile, regardless of state or kind.
        var tiles = new List<GrimForestDecodedTile>();
        // Sorting by slot gives a stable output order; here a missing progress dictionary just
        // leaves row null, with no per-tile limitation.
        foreach (var tile in view.Tiles.OrderBy(row => row.Slot))
        {
            GrimForestSlot? element = null;
            slots?.TryGetValue(tile.Slot, out element);
            GrimForestSlotProgress? row = null;
            progress?.TryGetValue(tile.Slot, out row);
            var revealedDecode = GrimForestElementDecode.DecodeRevealedElement(row?.RevealedElementTypeId);
            var decoded = GrimForestElementDecode.DecodeEncounter(
                element?.ElementTypeId, row?.RevealedElementTypeId, element?.HasMainBossKey,
                element?.RoamingBossHeroBaseTypeId, tile.StateValue, tile.KindValue, tile.ReceiverElementTypeValue);
            tiles.Add(new GrimForestDecodedTile(
                active, tile.Slot, tile.StateValue, tile.StateName, tile.KindValue, tile.KindName,
                tile.ReceiverElementTypeValue, tile.ReceiverElementTypeName, tile.ZoneValue, tile.ZoneName,
                element?.ElementTypeId, element is null ? null : GrimForestElementDecode.MapElementTypeName(element.ElementTypeId) ?? "Unknown", element?.StageId, difficulty?.CompletedFor(tile.Slot),
                row?.RevealedElementTypeId, revealedDecode?.ElementTypeName,
                revealedDecode?.MapElementTypeId, revealedDecode?.MapElementTypeName, row?.RevealedStageId,
                element?.HasMainBossKey ?? false, decoded.RoamingBossHeroBaseTypeId, decoded.StableBossKey,
                decoded.ToKindIdRoute, decoded.DecodedFamily, decoded.IsAmbush, decoded.IsGrimCrownDefender,
                decoded.IsSkull, decoded.FailClosed));
        }

        // This is the only path that sets Available true with a null Cause and a non-null active
        // difficulty.
        return new GrimForestPreflightObservation(
            model.AccountId, active, model.DistortedEnergy, model.RotationRevision, model.ProgressRevision,
            true, null, candidateRows, limitations)
        {
            RoamingBosses = difficulty?.RoamingBosses,
            DecodedTiles = tiles
        };
    }
}
