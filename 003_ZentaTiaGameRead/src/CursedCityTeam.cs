using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

/// <summary>Game-created hero picker item with exact hero identity and eligibility grade.</summary>
public sealed record CursedCityEligibleHero(int HeroId, int DoubleAscendGrade);

/// <summary>
/// Result of the read-only Cursed City team-management captures. Ownership and
/// eligibility are sampled from live game objects; no score or team rule is
/// inferred from a grade without the reviewed requirement identity.
/// </summary>
public sealed record CursedCityTeamObservation(
    bool Available,
    string? Cause,
    long? CurrentUserId,
    int? StageId,
    int? DifficultyId,
    int? TeamMaximum,
    IReadOnlyList<int>? SelectedHeroIds,
    IReadOnlyList<CursedCityEligibleHero>? EligibleHeroes,
    int? CurrentDoubleAscendGradeTotal,
    int? RequiredDoubleAscendGradeTotal,
    IReadOnlyList<string> Limitations);

/// <summary>
/// Reads the Eclipse mode-selected dialog and its game-created hero/squad
/// contexts: stage, server capacity, requirement condition, awakening total,
/// character list, ownership, and selected squad. Passive.
/// </summary>
public sealed class CursedCityTeamReader(IReadMemory memory, IClassLocator locator)
{
    public const string ContextClass = "HeroesSelectionCursedCityDialogContext";
    private const string StageClass = "Stage";
    private const int MaxHeroes = 4096, MaxTeamSize = 40, HeroIdCeiling = 1_000_000;
    private static readonly IReadOnlyList<string> ReadLimitations =
    [
        "GAME_FILTER_OUTPUT: the game-created selectable contexts are used; effective Locked states 3..8 are excluded, and CursedCityLockCause is not reimplemented.",
        "AWAKENING_GRADE: avatar DoubleAscendGrade is the owned hero's current double-ascend grade; no score or eligibility is inferred from it.",
        "READ_ONLY: no selection, Start, or game method is invoked.",
        "BUILD_PIN: layout admitted only for the pinned Raid GameAssembly digest.",
    ];

    public CursedCityTeamObservation Read(string digest)
    {
        // Ordinal, case-sensitive match; any other digest throws before any memory is read.
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException("CURSED_CITY_TEAM_BUILD_UNSUPPORTED: the team layout is not admitted for this build.");
        }
        // Every return, whether available or not, calls Verify on this sample first; paths that
        // throw skip it.
        var sample = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(sample, locator);
        var anchors = views.Where(view =>
            view.Visibility == ContextVisibility.Visible && view.ContextClass == ContextClass).ToArray();
        // Zero or several visible dialogs are reported as unavailable, not thrown, since either
        // can occur while the game runs normally.
        if (anchors.Length == 0)
        {
            sample.Verify();
            return Unavailable($"CURSED_CITY_TEAM_ABSENT: no visible {ContextClass} among {views.Count} open views.");
        }
        if (anchors.Length != 1)
        {
            sample.Verify();
            return Unavailable($"CURSED_CITY_TEAM_AMBIGUOUS: {anchors.Length} visible {ContextClass} views.");
        }
        var context = sample.Typed(anchors[0].Context + 32, ContextClass);

        // The dialog state and resolved Stage must agree before any dependent list.
        var state = sample.Typed(context + 96, "State");
        var stageId = sample.Int32(state + 16);
        var stage = sample.Typed(context + 432, StageClass);
        var resolvedStageId = sample.Int32(stage + 16);
        // A non-positive ID is refused before decoding difficulty, so DecodeStageDifficulty only
        // ever sees a positive stage ID that matches the dialog state.
        if (resolvedStageId <= 0 || resolvedStageId != stageId)
        {
            throw new IOException("CURSED_CITY_TEAM_STAGE_MISMATCH: dialog state and resolved stage disagree.");
        }
        var difficultyId = CursedCityReader.DecodeStageDifficulty(resolvedStageId);
        // Current account ownership belongs to the same open dialog/server copy.
        // No other process, login state, or cached team is treated as the viewer.
        var currentUserId = sample.Int64(context + 0x1b8);
        if (currentUserId <= 0)
        {
            throw new IOException("CURSED_CITY_TEAM_ACCOUNT_UNKNOWN: dialog has no positive current user ID.");
        }
        var maximum = sample.Int32(stage + 40);
        if (maximum is < 1 or > MaxTeamSize)
        {
            throw new IOException($"CURSED_CITY_TEAM_CAPACITY_INVALID: {maximum} is outside 1..{MaxTeamSize}.");
        }

        // The requirement is game-created; UI state may only label this exact
        // double-ascend condition, never replace it with a copied score rule.
        var conditions = sample.Typed(context + 416, "HeroesSelectionConditionsContext");
        var displayed = SemanticWalk.BoolProperty(sample, conditions + 88);
        var condition = sample.Int64(conditions + 144);
        int? required = null;
        // The UI flag and the condition pointer must agree both ways. Required stays null only
        // when no requirement is displayed and no condition object exists.
        if (displayed)
        {
            if (condition == 0)
            {
                throw new IOException("CURSED_CITY_TEAM_AWAKENING_CONDITION_UNAVAILABLE: UI reports a requirement but the backing condition is null.");
            }
            required = sample.Int32(sample.TypedObject(condition, "StageDoubleAscendCondition") + 16);
        }
        else if (condition != 0)
        {
            throw new IOException("CURSED_CITY_TEAM_AWAKENING_CONDITION_CONFLICT: UI flag and backing condition disagree.");
        }
        var currentTotal = sample.Int32(conditions + 152);
        // A null required fails both patterns, so a missing requirement passes; only a present
        // value or the current total outside 0..36 throws.
        if (required is < 0 or > 36 || currentTotal is < 0 or > 36)
        {
            throw new IOException("CURSED_CITY_TEAM_AWAKENING_TOTAL_INVALID: double-ascend total is outside 0..36.");
        }

        var picker = new FieldScanner(sample).TypedField(
            context, "PickingCollectionContext", "Cursed City picking collection", 16, 576, -1);
        var userList = sample.Typed(picker + 96, "UserContextList`1");
        var characters = sample.Typed(userList + 120, "List`1");
        var (itemBase, count) = sample.ListOf(characters, MaxHeroes);
        var eligible = new List<CursedCityEligibleHero>(count);
        var ids = new HashSet<int>();
        for (var index = 0; index < count; index++)
        {
            // Element references start 32 bytes into the array, 8 bytes each, so index 3 reads
            // itemBase + 56.
            var selectable = sample.Typed(itemBase + 32 + index * 8, "SelectableHeroAvatarContext");
            var avatar = sample.Typed(selectable + 80, "HeroAvatarContext");
            var heroId = sample.Int32(avatar + 280);
            var awakening = sample.Int32(avatar + 300);
            var selection = sample.Int32(selectable + 176);
            // HashSet.Add returns false on a repeat, so one check rejects both out-of-range and
            // duplicate IDs.
            if (heroId is < 1 or > HeroIdCeiling || !ids.Add(heroId))
            {
                throw new IOException("CURSED_CITY_TEAM_HERO_INVALID: invalid or duplicate game-filtered hero ID.");
            }
            if (awakening is < 0 or > 6)
            {
                throw new IOException($"CURSED_CITY_TEAM_AWAKENING_GRADE_INVALID: hero {heroId} has grade {awakening}.");
            }
            if (selection is < 0 or > 8)
            {
                throw new IOException($"CURSED_CITY_TEAM_SELECTION_STATE_INVALID: hero {heroId} has state {selection}.");
            }
            // The game-created selectable list is already the game filter: only
            // states None(0), Selected(1), and Locked(2) are emitted.  Exclude
            // the later effective-lock causes explicitly, including 8.
            // UserContextList's owner/self comparands are absent/null in every
            // reviewed run, so CursedCityLockCause must not be reimplemented.
            if (selection <= 2)
            {
                eligible.Add(new CursedCityEligibleHero(heroId, awakening));
            }
        }

        var teamList = sample.Int64(picker + 136);
        var selectedIds = ReadIntList(sample, teamList, MaxTeamSize, "selected hero IDs");
        // The picker IDs get the same range and uniqueness rules as the eligible list before they
        // are matched against the squad slots.
        if (selectedIds.Any(id => id is < 1 or > HeroIdCeiling) ||
            selectedIds.Distinct().Count() != selectedIds.Count)
        {
            throw new IOException("CURSED_CITY_TEAM_SELECTED_HERO_INVALID: picker IDs contain invalid or duplicate values.");
        }

        // Game-owned squad slots provide ordered occupancy; their empty sentinel
        // is hero ID 0.  A persisted unsaved ID outside the current eligible set
        // still counts as occupancy, without being shown as an eligible choice.
        var squad = sample.Typed(context + 312, "HeroesSquadContext`1");
        var slotList = sample.Typed(squad + 168, "ContextList`1");
        var slots = sample.Typed(slotList + 120, "List`1");
        var (slotBase, capacity) = sample.ListOf(slots, MaxTeamSize);
        var occupied = new List<int>(capacity);
        for (var index = 0; index < capacity; index++)
        {
            var slot = sample.Typed(slotBase + 32 + index * 8, "HeroSlotContext");
            var heroId = sample.Int32(slot + 208);
            if (heroId != 0)
            {
                // A linear Contains is enough because the slot count is capped at MaxTeamSize.
                if (heroId is < 1 or > HeroIdCeiling || occupied.Contains(heroId))
                {
                    throw new IOException("CURSED_CITY_TEAM_SELECTED_HERO_INVALID: squad has invalid or duplicate IDs.");
                }
                occupied.Add(heroId);
            }
        }
        // Comparing sorted copies lets picker order differ from slot order, but each ID must
        // appear in both. Occupied slots above the stage maximum are rejected even when the lists
        // agree.
        if (occupied.Count > maximum ||
            !occupied.Order().SequenceEqual(selectedIds.Order()))
        {
            throw new IOException("CURSED_CITY_TEAM_SELECTED_SQUAD_MISMATCH: picker IDs and squad slots disagree or exceed capacity.");
        }
        sample.Verify();
        // The returned team is in squad-slot order, not picker order; stageId equals the verified
        // resolved stage ID.
        return new CursedCityTeamObservation(
            true, null, currentUserId, stageId, difficultyId, maximum, occupied, eligible,
            currentTotal, required, ReadLimitations);
    }

    private static IReadOnlyList<int> ReadIntList(IReadMemory sample, long pointer, int max, string what)
    {
        if (pointer == 0)
        {
            // The cause code is built from the label, so "selected hero IDs" yields
            // CURSED_CITY_TEAM_SELECTED_HERO_IDS_UNAVAILABLE.
            throw new IOException($"CURSED_CITY_TEAM_{what.ToUpperInvariant().Replace(' ', '_')}_UNAVAILABLE: list pointer is null.");
        }
        var list = sample.TypedObject(pointer, "List`1");
        var (data, count) = sample.ListOf(list, max);
        var values = new int[count];
        for (var index = 0; index < count; index++)
        {
            // Int32 elements are 4 bytes wide after the same 32-byte header, so index 3 reads data
            // + 44.
            values[index] = sample.Int32(data + 32 + index * 4);
        }
        return values;
    }

    /// <summary>
    /// Limitations are attached even when nothing could be read, so callers always see the same
    /// read rules.
    /// </summary>
    private static CursedCityTeamObservation Unavailable(string cause) => new(
        false, cause, null, null, null, null, null, null, null, null, ReadLimitations);
}
