/*
 * Reads the dungeon-selection state from game memory, with offsets and class names looked up by
 * key in a LayoutManifest. Read follows the app's user wrapper to the stage data, which holds the
 * model's selected difficulty and an optional dictionary of results per stage. When a dialog
 * context is given, ReadSelection also reads the dialog's region, view difficulty and flags. It
 * compares that view difficulty with the model value for the region. A disagreement is returned as
 * an Error string rather than thrown. Guard then re-reads the key pointers and values through
 * _memory and throws if any differ from the sampled ones.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// The difficulty fields are null when the stored value is 9, the "none" id.
/// </summary>
public sealed record DungeonSelection(
    int RegionTypeId,
    int? ViewSelectedDifficulty,
    int? ModelSelectedDifficulty,
    bool IsHardAvailable,
    bool IsDoubleAscend);

/// <summary>
/// Selection and Error are null without a dialog context; StageStatsCount is null when the results
/// dictionary pointer is zero.
/// </summary>
public sealed record DungeonSnapshot(
    DungeonSelection? Selection,
    int? StageStatsCount,
    string? Error);

public sealed class DungeonReader
{
    /// <summary>
    /// Entry cap passed to DictionaryOf for the per-region selected-difficulty dictionary.
    /// </summary>
    public const int DungeonDifficultyIdsCap = 64;
    /// <summary>
    /// Entry cap passed to DictionaryOf for the per-stage battle results dictionary.
    /// </summary>
    public const int StageStatsCap = 2048;
    public DungeonReader(IReadMemory memory)
    {
        _memory = memory;
    }

    public DungeonSnapshot Read(
        long slot,
        long? dialogContext,
        LayoutManifest layout,
        string? gameAssemblyDigest = null)
    {
        // The layout's assembly check runs only when a digest is supplied.
        if (gameAssemblyDigest != null)
            layout.ValidateGameAssembly(gameAssemblyDigest);
        SampleGuard sample = new(_memory);
        var (_, app) = Walk.ResolveApp(sample, slot);
        var user = Walk.UserWrapper(sample, app, null);
        long wrapperField = user + layout.O("dungeon.stage.user.wrapper");
        // The raw pointer is tested for zero before Walk.Typed, so an uninitialized client gets
        // this specific message.
        if (Walk.Int64(sample, wrapperField) == 0)
            throw new System.IO.IOException(
                "StageWrapper pointer is null; the dungeon-selection family is not initialized on this client.");
        long wrapper = Walk.Typed(
            sample, wrapperField, layout.C("dungeon.stage.wrapper.class"));
        long dataField = wrapper + layout.O("dungeon.stage.wrapper.data");
        if (Walk.Int64(sample, dataField) == 0)
            throw new System.IO.IOException(
                "Stage data pointer is null; the dungeon-selection family is not initialized on this client.");
        long data = Walk.Typed(
            sample, dataField, layout.C("dungeon.stage.data.class"));
        long selectedField = data + layout.O("dungeon.stage.data.selectedDifficulty");
        int modelSelected = Walk.Int32(sample, selectedField);
        CheckedDifficulty(modelSelected);
        long resultsField = data + layout.O("dungeon.stage.data.battleResultsByStageId");
        long results = Walk.Int64(sample, resultsField);
        int? stageStats = null;
        // A zero pointer leaves stageStats null, which is distinct from an existing but empty
        // dictionary, whose count is 0.
        if (results != 0)
        {
            Walk.Validate(results);
            var (_, count) = SemanticWalk.DictionaryOf(
                sample, Walk.TypedObject(sample, results, "Dictionary`2"), StageStatsCap);
            stageStats = count;
        }
        var state = dialogContext is { } context
            ? ReadSelection(sample, layout, context, data, modelSelected)
            : null;
        // Built before Guard runs, so a Guard exception discards it.
        DungeonSnapshot observation = new(state?.ToObservation(), stageStats, state?.Error);
        Guard(slot, user, dataField, data,
            selectedField, modelSelected, dialogContext, state);
        sample.Verify();
        return observation;
    }

    private ReadState ReadSelection(
        IReadMemory sample, LayoutManifest layout, long context, long data, int campaignSelected)
    {
        long inner = Walk.Typed(sample, context + 32, layout.C("dungeon.dialog.class"));
        long selectedField = inner + layout.O("dungeon.dialog.selectedDifficulty");
        int regionTypeId = SemanticWalk.IntProperty(
            sample, inner + layout.O("dungeon.dialog.regionTypeId"));
        CheckedRegion(regionTypeId);
        int viewSelected = SemanticWalk.IntProperty(sample, selectedField);
        CheckedDifficulty(viewSelected);
        int? viewSelectedEntry = viewSelected == 9 ? null : viewSelected;
        int? modelSelected;
        // Story regions 101..112 take the campaign-wide value; all other regions look up their own
        // entry in the dictionary.
        if (RegionTypes.IsStory(regionTypeId))
            modelSelected = campaignSelected == 9 ? null : campaignSelected;
        else
        {
            long dictionaryField = data + layout.O("dungeon.stage.data.selectedDungeonDifficultyIds");
            var (entries, count) = SemanticWalk.DictionaryOf(
                sample, Walk.Typed(sample, dictionaryField, "Dictionary`2"),
                DungeonDifficultyIdsCap);
            // Each 16-byte entry holds a hash at offset 0, a region key at 8 and a difficulty at
            // 12. Entries with a negative hash are skipped. For region 201, an entry (hash 5, key
            // 201, value 2) gives model 2; if no entry matches, model stays null.
            byte[] raw = SemanticWalk.EntryBytes(sample, entries, count, 16);
            modelSelected = null;
            for (int at = 0; at < raw.Length; at += 16)
            {
                int hash = System.BitConverter.ToInt32(raw, at);
                if (hash < 0 || System.BitConverter.ToInt32(raw, at + 8) != regionTypeId)
                    continue;
                int stored = System.BitConverter.ToInt32(raw, at + 12);
                CheckedDifficulty(stored);
                modelSelected = stored == 9 ? null : stored;
                break;
            }
        }
        // Only reported when both sides are present and differ, for example view 2 and model 3; a
        // null on either side is not a mismatch.
        string? error = viewSelectedEntry is int view && modelSelected is int model && view != model
            ? $"DUNGEON_SELECTION_MISMATCH: view {view} and model {model} disagree for region {regionTypeId}."
            : null;
        DungeonSelection selection = new(
            regionTypeId,
            viewSelectedEntry,
            modelSelected,
            SemanticWalk.BoolProperty(sample, inner + layout.O("dungeon.dialog.isHardLevelAvailable")),
            SemanticWalk.BoolProperty(sample, inner + layout.O("dungeon.dialog.isDoubleAscend")));
        return new ReadState(inner, selectedField, viewSelected, error, selection);
    }

    /// <summary>
    /// "and" binds tighter than "or", so this rejects values below 1 and values above 4 other than
    /// 9. 0 and 5 throw; 1..4 and 9 pass.
    /// </summary>
    private static void CheckedDifficulty(int difficulty)
    {
        if (difficulty is < 1 or > 4 and not 9)
            throw new System.IO.IOException(
                $"DUNGEON_DIFFICULTY_INVALID: {difficulty} is not a DifficultyId (1, 2, 3, 4, none 9).");
    }

    private static void CheckedRegion(int regionTypeId)
    {
        if (!RegionTypes.IsValid(regionTypeId))
            throw new System.IO.IOException(
                $"DUNGEON_REGION_INVALID: {regionTypeId} is not a RegionTypeId of the enumerated set.");
    }

    /// <summary>
    /// Reads through _memory rather than the sample, and compares the live values with the ones
    /// captured during Read. The dialog checks run only when a selection was read. They cover the
    /// pointer at context + 32 and the Int32 36 bytes into the IntProperty object behind the
    /// selected-difficulty field.
    /// </summary>
    private void Guard(
        long slot,
        long wrapper,
        long dataField,
        long data,
        long selectedField,
        int modelSelected,
        long? dialogContext,
        ReadState? state)
    {
        var (_, app) = Walk.ResolveApp(_memory, slot);
        bool changed = Walk.UserWrapper(_memory, app, null) != wrapper ||
            Walk.Int64(_memory, dataField) != data ||
            Walk.Int32(_memory, selectedField) != modelSelected;
        changed = changed || state is { } bound &&
            (!dialogContext.HasValue ||
                Walk.Int64(_memory, dialogContext.Value + 32) != bound.Inner ||
                Walk.Int32(_memory, Walk.Typed(_memory, bound.SelectedProperty, "IntProperty") + 36) != bound.ViewSelectedValue);
        if (changed)
            throw new System.IO.IOException(
                "DUNGEON_CHANGED_DURING_READ: dungeon selection changed during the sample; discarded. Take a fresh sample.");
    }

    /// <summary>
    /// Holds the addresses and raw view value that Guard re-checks, along with the observation to
    /// return.
    /// </summary>
    private sealed record ReadState(
        long Inner,
        long SelectedProperty,
        int ViewSelectedValue,
        string? Error,
        DungeonSelection Selection)
    {
        public DungeonSelection ToObservation() => Selection;
    }

    private readonly IReadMemory _memory;
}

internal static class RegionTypes
{
    internal static bool IsValid(int value) => Values.Contains(value);

    /// <summary>
    /// Story regions span 101..112 inclusive, and each of these ids is also in Values.
    /// </summary>
    internal static bool IsStory(int value) => value is >= 101 and <= 112;

    private static readonly HashSet<int> Values = new() { -1, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111, 112,
        201, 202, 203, 204, 205, 206, 207, 208, 209, 210, 211, 212, 213, 214, 215, 216, 217, 218, 219,
        301, 401, 501, 502, 503, 505, 506, 507, 508, 509, 510, 511, 512, 513, 514, 515, 516, 517,
        601, 701, 702, 703, 801, 802, 803, 804, 805, 806,
        901, 1001, 1002, 1003, 1004, 1005, 1101, 1102, 1103, 1301, 1302, 1303, 1304,
        1401, 1402, 1403, 1404, 1501 };
}
