
namespace ZentaTia.GameRead;

/// <summary>
/// Reads the Foggy Forest team selection dialog once and publishes observation-only facts.
///
/// Exactly one visible HeroesSelectionFoggyForestDialogContext must exist. Typed
/// fields are read: +384 had-rolled flag, +416 difficulty, +424 refresh count,
/// +496 Stage, +504 account id, +512 forest slot id, +520 deck hero ids list,
/// +528 rolled heroes. No game method (StartBattle, StartBattleClick,
/// OnBattleSlotClick) is called, and no game UI action is taken.
///
/// Publishes identity, view, difficulty/stage/slot, the deck and rolled hero
/// counts, _hadRolledHeroes, _refreshCount, the named draw state, limitations
/// and the count of visible roll overlays from the CALLER's open-view list.
/// Rolled hero ids are validated and held internal.
/// </summary>
public sealed class GrimForestTeamDialogReader
{
    private readonly IReadMemory memory;
    private readonly IClassLocator locator;

    public const string ContextClass = "HeroesSelectionFoggyForestDialogContext";
    public const string StageClass = "Stage";
    private const int MinSlot = 1;
    private const int MaxSlot = 403;
    private const int MaxDeckHeroesNormal = 20;
    private const int MaxDeckHeroesHard = 40;
    private const int MaxRolledHeroes = 256; // sanity cap on the bound rolled-hero list

    /// <summary>
    /// Class of the roll overlay whose visible instances are counted among
    /// the open views.
    /// </summary>
    internal const string RollOverlayClass = "FoggyForestRollHeroesOverlayContext";

    private static readonly IReadOnlyList<string> ReadLimitations =
    [
        "NO_ACTION_READINESS: this is a displayed dialog read only; no team selection, Start eligibility, energy delta, result or first-clear state is inferred.",
        "HERO_IDS_INTERNAL: rolled hero ids are validated and held internal to GameRead; only counts and named status are published.",
        "NO_METHOD_CALLED: no game method (StartBattle, StartBattleClick, OnBattleSlotClick) is invoked by this reader.",
        "REFRESH_COUNT_RAW: _refreshCount is the game's raw counter; 0 does not prove a first draw or that a draw was spent.",
        "HAD_ROLLED_RAW: _hadRolledHeroes is the game's raw flag; no initial-draw or spend inference is made from it.",
        "NO_ELIGIBLE_SELECTION: the rolled pool is not the eligible team; the game's runtime eligible filter is unmapped.",
    ];

    public GrimForestTeamDialogReader(IReadMemory memory, IClassLocator locator)
    {
        this.memory = memory;
        this.locator = locator;
    }

    /// <summary>
    /// Reads with its own fresh sample and view enumeration. Prefer the
    /// shared-enumeration overload when sibling Foggy Forest leg readers
    /// share one view list.
    /// </summary>
    public GrimForestTeamDialogObservation Read(string digest)
    {
        // The gate comes before any read, because the field offsets below are admitted only for
        // this build.
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_TEAM_DIALOG_BUILD_UNSUPPORTED: the team dialog layout is not admitted for this build.");
        }

        // One sample brackets view discovery and all field reads below, and is verified once at
        // the end.
        var sample = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(sample, locator);
        return ReadFromViews(sample, views, sharedViews: null);
    }

    /// <summary>
    /// Runner path for the UI probe leg: reuses ONE view list
    /// (<see cref="GrimForestOpenViews"/>) shared with
    /// <see cref="GrimForestSquadSelectionReader"/>.
    /// </summary>
    public GrimForestTeamDialogObservation Read(string digest, GrimForestOpenViews openViews)
    {
        ArgumentNullException.ThrowIfNull(openViews);
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_TEAM_DIALOG_BUILD_UNSUPPORTED: the team dialog layout is not admitted for this build.");
        }

        // The views are shared with the squad reader. This leg still opens its own sample for its
        // field reads.
        return ReadFromViews(new SampleGuard(memory), openViews.Views, openViews);
    }

    private static GrimForestTeamDialogObservation ReadFromViews(
        SampleGuard sample,
        IReadOnlyList<ArenaReader.OpenView> views,
        GrimForestOpenViews? sharedViews)
    {
        var candidates = views
            .Where(view => view.Visibility == 1
                           && view.ContextClass == ContextClass)
            .ToArray();

        // Absence and ambiguity return Unavailable rather than throwing. The shared list is
        // verified first.
        if (candidates.Length == 0)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_TEAM_DIALOG_ABSENT: no visible {ContextClass} among {views.Count} open views.");
        }

        if (candidates.Length != 1)
        {
            sample.Verify();
            sharedViews?.Verify();
            return Unavailable(
                $"GRIM_FOREST_TEAM_DIALOG_AMBIGUOUS: {candidates.Length} visible {ContextClass} views.");
        }

        var view = candidates[0];
        // The context is typed at view +32 before any field offset is read.
        var context = Walk.Typed(sample, view.Context + 32, ContextClass);
        var difficulty = SemanticWalk.IntProperty(sample, context + 416);
        if (difficulty != 1 && difficulty != 2)
        {
            throw new IOException(
                $"GRIM_FOREST_TEAM_DIALOG_DIFFICULTY_UNKNOWN: {difficulty} is outside {{1,2}}.");
        }

        var stage = Walk.Typed(sample, context + 496, StageClass);
        var stageId = Walk.Int32(sample, stage + 16);

        var accountId = Walk.Int64(sample, context + 504);
        var forestSlotId = Walk.Int32(sample, context + 512);
        if (forestSlotId < MinSlot || forestSlotId > MaxSlot)
        {
            throw new IOException(
                $"GRIM_FOREST_TEAM_DIALOG_SLOT_UNKNOWN: {forestSlotId} is outside {MinSlot}..{MaxSlot}.");
        }

        // The deck bound follows difficulty: 1 allows 20 heroes and 2 allows 40. It is passed as
        // the bound to ListOf.
        var deckCapacity = difficulty == 1 ? MaxDeckHeroesNormal : MaxDeckHeroesHard;
        // DeckHeroCount is null when the deck list pointer is null, and 0 when the list exists but
        // is empty.
        var deckHeroCount = ReadListCount(sample, context + 520, deckCapacity, "_heroesIdsInDeck");
        var hadRolled = SemanticWalk.BoolProperty(sample, context + 384);
        var refreshCount = SemanticWalk.IntProperty(sample, context + 424);

        var heroIds = GrimForestDrawEvidence.ReadHeroIds(
            sample,
            context + 528,
            MaxRolledHeroes,
            "GRIM_FOREST_TEAM_DIALOG");

        // Each draw state has its own source: a null id list gives LIST_MISSING, an empty list
        // gives NO_DRAW, and one or more ids gives DRAWN.
        var heroState = heroIds == null
            ? "LIST_MISSING"
            : heroIds.Count == 0 ? "NO_DRAW" : "DRAWN";

        // Verification comes after the last field read and before anything is published.
        sample.Verify();
        sharedViews?.Verify();

        return new GrimForestTeamDialogObservation(
            Available: true,
            Cause: null,
            ViewKey: view.Key,
            ViewState: view.State,
            CurrentUserId: accountId,
            DifficultyId: difficulty,
            StageId: stageId,
            ForestSlotId: forestSlotId,
            DeckHeroCount: deckHeroCount,
            RolledHeroCount: heroIds?.Count,
            Limitations: ReadLimitations)
        {
            HadRolledHeroes = hadRolled,
            RefreshCount = refreshCount,
            RolledHeroState = heroState,
            RolledHeroIds = heroIds,
            VisibleRollOverlayCount = CountVisibleOverlay(views),
        };
    }

    /// <summary>
    /// This counts every visible roll overlay in the list, not one tied to this dialog, so the
    /// result can exceed 1.
    /// </summary>
    private static int CountVisibleOverlay(IReadOnlyList<ArenaReader.OpenView> views)
        => views.Count(v => v.Visibility == 1
                         && v.ContextClass == RollOverlayClass);

    /// <summary>
    /// A null list pointer returns null instead of 0, so a missing list stays distinct from an
    /// empty one.
    /// </summary>
    private static int? ReadListCount(IReadMemory sample, long field, int max, string what)
    {
        var list = Walk.Int64(sample, field);
        if (list == 0)
        {
            return null;
        }

        var listObject = Walk.TypedObject(sample, list, "List`1");
        return Walk.ListOf(sample, listObject, max).Item2;
    }

    /// <summary>
    /// A leg that suppressed its own failure. The runner runs BOTH Foggy
    /// Forest legs against ONE shared open-view enumeration
    /// (GrimForestOpenViews); a shared enumeration failure is therefore NOT a
    /// per-reader cause, and each leg downgrades rather than aborting its
    /// sibling. The caller supplies the cause.
    /// </summary>
    public static GrimForestTeamDialogObservation LegUnavailable(string cause)
        => Unavailable(cause);

    /// <summary>
    /// Only the published facts are nulled here. The init-only properties keep their defaults, so
    /// VisibleRollOverlayCount reads 0.
    /// </summary>
    private static GrimForestTeamDialogObservation Unavailable(string cause)
        => new(
            Available: false,
            Cause: cause,
            ViewKey: null,
            ViewState: null,
            CurrentUserId: null,
            DifficultyId: null,
            StageId: null,
            ForestSlotId: null,
            DeckHeroCount: null,
            RolledHeroCount: null,
            Limitations: ReadLimitations);
}
