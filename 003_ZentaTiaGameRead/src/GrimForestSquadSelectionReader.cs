
namespace ZentaTia.GameRead;

/// <summary>
/// Reads the Foggy Forest TEAM-CONFIGURATION SELECTION: the distinct typed hero
/// membership currently selected into the resolved squad (_mySquad).
///
/// HARD BOUNDARIES:
///  - only the HeroesSelectionFoggyForestDialogContext is resolved, and only
///    its typed fields are read (VisibleSelf+32 -> context -> +416 difficulty,
///    +496 Stage, +504 _currentUser, +512 _forestSlotId)
///  - _mySquad +312 -> HeroesSquadContext`1 -> _slots +168, ContextList`1
///    -> _list +120, List`1 header, then the BACKING item array; membership
///    is the distinct non-zero +208 ids of the HeroSlotContext elements;
///    positions are internal only
///  - NONE of GetSelectedCount/SelectedHeroIds is called; the backing storage
///    is read directly
///  - capacity (Stage+40) is the ONLY total; the backing slot count may not
///    exceed it
/// </summary>
public sealed class GrimForestSquadSelectionReader
{
    private readonly IReadMemory memory;
    private readonly IClassLocator locator;

    public const string ContextClass = "HeroesSelectionFoggyForestDialogContext";
    public const string StageClass = "Stage";
    private const int MinSlot = 1;
    private const int MaxSlot = 403;
    private const int MaxCapacity = 40;         // Hard two-deck squad ceiling
    private const int MaxSquadSlots = 40;       // same ceiling for the backing list
    private const int SlotListSanityCap = 256;
    private const int HeroIdSanityCeiling = 1_000_000;

    private static readonly IReadOnlyList<string> ReadLimitations =
    [
        "IDS_INTERNAL: the exact slot positions and selected hero ids are held internal to GameRead; only counts and named status are published.",
        "NO_ELIGIBLE_FILTER: this is the typed backing selection, not a proved pickable list. HeroLockCause (RVA 0x3549AD0) blocks non-drawn champions and the runtime eligible filter is unmapped; drawn membership is not sufficient eligibility.",
        "NO_METHOD_CALLED: SelectedHeroIds (vtable slot 51, shared RVA 0x724550) is proved as the backing accessor but is never invoked; its storage is read directly.",
        "IDENTITY_GUARD: one re-verified sample carries account, difficulty, stage and slot; the caller still applies the unchanged probe account/process/session cross-check.",
        "NO_ACTION_READINESS: capacity, count and status describe a displayed selection only; no Start eligibility, energy delta, result or first-clear state is inferred.",
    ];

    public GrimForestSquadSelectionReader(IReadMemory memory, IClassLocator locator)
    {
        this.memory = memory;
        this.locator = locator;
    }

    /// <summary>
    /// Default path: own one fresh bracketed sample around view discovery and
    /// this leg's reads.
    /// </summary>
    public GrimForestSquadSelectionObservation Read(string digest)
    {
        // The build gate runs before any memory is touched, because every offset below is admitted
        // only for this build. A mismatch throws instead of returning Unavailable.
        if (digest != ResourceCatalog.BuildSha256)
        {
            // A structure change is loud, never silently doubted.
            throw new IOException(
                "GRIM_FOREST_SQUAD_BUILD_UNSUPPORTED: the selected-team layout is not admitted for this build.");
        }

        // This one SampleGuard brackets both the view discovery and every field read below, so the
        // final Verify covers the whole leg.
        var sample = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(sample, locator);
        return ReadFromViews(sample, views, sharedViews: null);
    }

    /// <summary>
    /// Runner path for the UI probe leg: ONE shared open-view enumeration
    /// (<see cref="GrimForestOpenViews"/>) drives both Foggy Forest leg readers,
    /// so the discovery walk is not repeated.
    /// </summary>
    public GrimForestSquadSelectionObservation Read(string digest, GrimForestOpenViews openViews)
    {
        ArgumentNullException.ThrowIfNull(openViews);
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_SQUAD_BUILD_UNSUPPORTED: the selected-team layout is not admitted for this build.");
        }

        // The views come from the shared enumeration. A fresh SampleGuard still brackets this
        // leg's field reads, and the shared list is verified separately through sharedViews.
        return ReadFromViews(new SampleGuard(memory), openViews.Views, openViews);
    }

    private static GrimForestSquadSelectionObservation ReadFromViews(
        SampleGuard sample,
        IReadOnlyList<ArenaReader.OpenView> views,
        GrimForestOpenViews? sharedViews)
    {
        // Only visible instances of the exact context class count. Hidden copies of the dialog are
        // ignored.
        var candidates = views
            .Where(view => view.Visibility == 1
                           && view.ContextClass == ContextClass)
            .ToArray();

        // Absence and ambiguity are ordinary outcomes and return Unavailable without identity. The
        // shared enumeration, if any, is verified before either is reported.
        if (candidates.Length == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_SQUAD_ABSENT: no visible {ContextClass} among {views.Count} open views.");
        }

        if (candidates.Length != 1)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_SQUAD_AMBIGUOUS: {candidates.Length} visible {ContextClass} views.");
        }

        // The view holds the context at +32. It is type-checked as ContextClass before any field
        // offset is trusted.
        var context = Walk.Typed(sample, candidates[0].Context + 32, ContextClass);
        var difficulty = SemanticWalk.IntProperty(sample, context + 416);
        // Only difficulties 1 and 2 are admitted. Any other value throws rather than being
        // published.
        if (difficulty != 1 && difficulty != 2)
        {
            throw new IOException(
                $"GRIM_FOREST_SQUAD_DIFFICULTY_UNKNOWN: {difficulty} is outside {{1,2}}.");
        }

        var stage = Walk.Typed(sample, context + 496, StageClass);
        var stageId = Walk.Int32(sample, stage + 16);
        if (stageId <= 0)
        {
            throw new IOException($"GRIM_FOREST_SQUAD_STAGE_UNKNOWN: {stageId} is not positive.");
        }

        var accountId = Walk.Int64(sample, context + 504);
        var forestSlotId = Walk.Int32(sample, context + 512);
        if (forestSlotId < MinSlot || forestSlotId > MaxSlot)
        {
            throw new IOException(
                $"GRIM_FOREST_SQUAD_SLOT_UNKNOWN: {forestSlotId} is outside {MinSlot}..{MaxSlot}.");
        }

        // Identity is captured before the squad walk, so the null-pointer outcomes below can still
        // say which account, difficulty, stage and slot were shown.
        var identity = (accountId, (int?)difficulty, (int?)stageId, (int?)forestSlotId);

        // Capacity is the stage's declared squad limit and the ONLY total.
        var capacity = Walk.Int32(sample, stage + 40);
        // Capacity 0 is admitted. It then forces zero backing slots, and the status can only be
        // EMPTY.
        if (capacity < 0 || capacity > MaxCapacity)
        {
            throw new IOException(
                $"GRIM_FOREST_SQUAD_CAPACITY_UNKNOWN: {capacity} is outside 0..{MaxCapacity}.");
        }

        // The squad is TYPED graph state (+312 field).
        var squad = Walk.Int64(sample, context + 312);
        // A null pointer at any of the three hops (squad, slot collection, list) is reported, not
        // thrown. The sample and shared views are verified first, as on the success path, and
        // capacity and counts stay null.
        if (squad == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                "GRIM_FOREST_SQUAD_MYSQUAD_UNAVAILABLE: the typed backing squad pointer is null.",
                identity);
        }

        var squadObject = Walk.TypedObject(sample, squad, "HeroesSquadContext`1");
        var slots = Walk.Int64(sample, squadObject + 168);
        if (slots == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                "GRIM_FOREST_SQUAD_SLOTS_UNAVAILABLE: the squad slot collection pointer is null.",
                identity);
        }

        var slotList = Walk.TypedObject(sample, slots, "ContextList`1");
        var list = Walk.Int64(sample, slotList + 120);
        if (list == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                "GRIM_FOREST_SQUAD_SLOTS_UNAVAILABLE: the squad slot list pointer is null.",
                identity);
        }

        var listObject = Walk.TypedObject(sample, list, "List`1");
        // ListOf is bounded by the loose 256 sanity cap. The tighter 40-slot ceiling and the stage
        // capacity are checked after it, so each excess has its own cause. For example, 41 slots
        // throws OVER_CAP, and 12 slots against capacity 10 throws OVER_CAPACITY.
        var (items, slotCount) = Walk.ListOf(sample, listObject, SlotListSanityCap);
        if (slotCount > MaxSquadSlots)
        {
            throw new IOException(
                $"GRIM_FOREST_SQUAD_SLOTS_OVER_CAP: {slotCount} exceeds the {MaxSquadSlots} slot ceiling.");
        }

        if (slotCount > capacity)
        {
            throw new IOException(
                $"GRIM_FOREST_SQUAD_SLOTS_OVER_CAPACITY: {slotCount} backing slots exceed capacity {capacity}.");
        }

        // Read EVERY slot's +208 hero id: non-zero, in range and deduplicated.
        // The ids are validated and held internal; no id is published.
        var slotIds = new int?[slotCount];
        // slotIds keeps one entry per backing position. A zero id leaves its entry null and counts
        // as an empty slot, so zeros never reach the duplicate check.
        var seen = new HashSet<int>();
        for (var index = 0; index < slotCount; index++)
        {
            // Elements are 8-byte references after a 32-byte array header. For example, index 3 is
            // read at items + 56.
            var slotObject = Walk.Typed(
                sample,
                items + 32 + (index * 8),
                "HeroSlotContext");
            var heroId = Walk.Int32(sample, slotObject + 208);
            if (heroId != 0)
            {
                // A non-zero id outside 1..1,000,000 throws instead of being skipped, so a bad
                // read cannot pass as a selection.
                if (heroId < 1 || heroId > HeroIdSanityCeiling)
                {
                    throw new IOException(
                        $"GRIM_FOREST_SQUAD_IMPOSSIBLE_HERO_ID: {heroId} is outside 1..{HeroIdSanityCeiling}.");
                }

                // A repeated id throws, so SelectedCount is always a count of distinct heroes.
                if (!seen.Add(heroId))
                {
                    throw new IOException(
                        $"GRIM_FOREST_SQUAD_DUPLICATE_HERO_ID: hero id {heroId} occurs more than once in the backing squad.");
                }

                slotIds[index] = heroId;
            }
        }

        // Status is derived from the count. With capacity 10, 0 ids give EMPTY, 4 give PARTIAL and
        // 10 give FULL. Because the zero test comes first, capacity 0 yields EMPTY, never FULL.
        var selected = slotIds.Count(id => id.HasValue);
        var status = selected == 0
            ? "EMPTY"
            : selected == capacity ? "FULL" : "PARTIAL";

        // Verification runs after the last read and before the observation is built: this leg's
        // sample first, then the shared enumeration.
        sample.Verify();
        sharedViews?.Verify();

        return new GrimForestSquadSelectionObservation(
            Available: true,
            Cause: null,
            AccountId: accountId,
            DifficultyId: difficulty,
            StageId: stageId,
            ForestSlotId: forestSlotId,
            Capacity: capacity,
            SelectedCount: selected,
            SlotCount: slotCount,
            Status: status,
            Limitations: ReadLimitations)
        {
            Slots = slotIds,
        };
    }

    /// <summary>
    /// A leg that suppressed its own failure. The runner runs BOTH Foggy
    /// Forest legs against ONE shared open-view enumeration
    /// (GrimForestOpenViews); a shared enumeration failure is therefore NOT a
    /// per-reader cause, and each leg downgrades rather than aborting its
    /// sibling. The caller supplies the cause.
    /// </summary>
    public static GrimForestSquadSelectionObservation LegUnavailable(string cause)
        => Unavailable(cause);

    /// <summary>
    /// This form carries no identity. It is used when no single dialog was resolved, and for
    /// caller-supplied leg failures.
    /// </summary>
    private static GrimForestSquadSelectionObservation Unavailable(string cause)
        => new(
            Available: false,
            Cause: cause,
            AccountId: null,
            DifficultyId: null,
            StageId: null,
            ForestSlotId: null,
            Capacity: null,
            SelectedCount: null,
            SlotCount: null,
            Status: "UNAVAILABLE",
            Limitations: ReadLimitations);

    /// <summary>
    /// This form keeps the identity that was already read. Capacity and counts stay null because
    /// the squad walk stopped early.
    /// </summary>
    private static GrimForestSquadSelectionObservation Unavailable(
        string cause,
        (long AccountId, int? DifficultyId, int? StageId, int? ForestSlotId) identity)
        => new(
            Available: false,
            Cause: cause,
            AccountId: identity.AccountId,
            DifficultyId: identity.DifficultyId,
            StageId: identity.StageId,
            ForestSlotId: identity.ForestSlotId,
            Capacity: null,
            SelectedCount: null,
            SlotCount: null,
            Status: "UNAVAILABLE",
            Limitations: ReadLimitations);
}
