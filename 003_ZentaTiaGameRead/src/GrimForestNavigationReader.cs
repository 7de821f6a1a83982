/*
 * Reads game memory to work out which Grim Forest-related screen is showing, along with HUD,
 * deck-setup overlay and rotation-expired overlay details, and classifies monthly roster
 * readiness. Read is the entry point: it checks the build digest, reads the open views once
 * through a SampleGuard, keeps only visible ones, and hands class-filtered subsets to ReadHud and
 * ReadDeckSetupOverlays. It then calls Verify on the sample before building the observation.
 * EvaluateDeckSetupReadiness is a static step that combines a model observation with a navigation
 * observation, and LegUnavailable supplies the navigation input when no sample could be taken.
 * GrimForestOpenViews captures an unfiltered view list under its own guard so that a caller can
 * verify it again later.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

/// <summary>
/// Exact, refusing reader for the active Grim Forest UI path:
/// Village context (view 1032), Bastion HUD (view 1033), and the shared
/// BattleModeSelection Normal/Hard dialog (view 1022). The reader never
/// invokes a navigation action and never decides confirmation; it only
/// exposes the current open-view/difficulty facts and proves the selected
/// monthly roster readiness from independent model/HUD reads.
/// </summary>
public sealed class GrimForestNavigationReader
{
    /// <summary>Runtime class names of the views and objects this reader walks.</summary>
    public const string VillageClass = "VillageContext";
    public const string VillageHudClass = "VillageHUDContext";
    public const string BattleModeSelectionClass = "BattleModeSelectionDialogContext";
    public const string MapClass = "FoggyForestMapContext";
    public const string HudClass = "FoggyForestHUDContext";
    public const string DifficultyDropdownClass = "FoggyForestDifficultyDropdownContext";
    public const string ExpirePolicyClass = "FoggyForestExpirePolicy";
    public const string DeckSetupIntroOverlayClass = "FoggyForestDeckSetupIntroOverlayContext";
    public const string DeckSetupOverlayClass = "FoggyForestDeckSetupOverlayContext";
    public const string DeckSetupOverlayStateClass = "State";
    public const string RotationExpiredOverlayClass = "FoggyForestRotationExpiredOverlayContext";

    /// <summary>Runtime _openViewKey values. Grim Forest map / HUD / intro / setup /
    /// rotation-expired use 2500 / 2501 / 2508 / 2509 / 1203; Village 1032,
    /// Village HUD 1033, Battle-mode selection 1022.</summary>
    public const int VillageViewKey = 1032;
    public const int VillageHudViewKey = 1033;
    public const int BattleModeSelectionViewKey = 1022;
    public const int MapViewKey = 2500;
    public const int HudViewKey = 2501;
    public const int DeckSetupIntroOverlayViewKey = 2508;
    public const int DeckSetupOverlayViewKey = 2509;
    public const int RotationExpiredOverlayViewKey = 1203;

    /// <summary>
    /// Passed as the limit argument to Walk.ListOf when reading the dropdown's difficulty list.
    /// </summary>
    private const int MaxDifficulties = 8;

    /// <summary>Limitations naming only this slice's admitted facts.</summary>
    private static readonly IReadOnlyList<string> ReadLimitations =
    [
        "READ_ONLY: no navigation open, difficulty switch, or deck-setup overlay action is invoked.",
        "NO_AUTO_ROSTER_CONFIRM: FoggyForestDeckSetupIntroOverlayContext (2508) and FoggyForestDeckSetupOverlayContext (2509) are detected read-only so unconfirmed difficulties can be skipped cleanly; the bot never opens or confirms them.",
        "VIEW_SNAPSHOT_ONLY: visible view counts and HUD properties reflect the open UI; model-side UserFoggyForestDifficultyData.DecksData remains the cross-difficulty source of truth when off-map or on the other difficulty."
    ];

    /// <summary>
    /// Assigned only in the constructor. Each Read call builds a fresh SampleGuard over this
    /// memory, so no read state carries over between calls.
    /// </summary>
    private IReadMemory memory;
    private IClassLocator locator;

    /// <summary>Creates a reader over the given memory and class locator.</summary>
    public GrimForestNavigationReader(IReadMemory memory, IClassLocator locator)
    {
        this.memory = memory;
        this.locator = locator;
    }

    /// <summary>Read the exact Grim Forest navigation facts within one verified
    /// sample. Throws <see cref="IOException"/> when the build digest is not
    /// admitted or a value inside the exact paths is unreadable.</summary>
    public GrimForestNavigationObservation Read(string digest)
    {
        // Exact string comparison against the one admitted build hash. Any other digest, null
        // included, is refused before memory is touched, because the fixed offsets used below
        // belong to that layout only.
        if (digest != ResourceCatalog.BuildSha256)
        {
            throw new IOException(
                "GRIM_FOREST_NAV_BUILD_UNSUPPORTED: the Grim Forest navigation layout is not admitted for this build.");
        }

        SampleGuard sample = new SampleGuard(memory);
        // Only views with Visibility == 1 are kept. Every count, flag and class list below comes
        // from this filtered array, so hidden views never affect the location or the counts.
        ArenaReader.OpenView[] views = ArenaReader.ReadViews(sample, locator)
            .Where(v => v.Visibility == 1).ToArray();
        // Keeps every visible class name in view order, including non-Grim Forest views and
        // duplicates.
        string[] observedClasses = views.Select(v => v.ContextClass).ToArray();
        bool villageVisible = views.Any(v => v.ContextClass == VillageClass);
        bool villageHudVisible = views.Any(v => v.ContextClass == VillageHudClass);
        bool battleModeVisible = views.Any(v => v.ContextClass == BattleModeSelectionClass);
        ArenaReader.OpenView[] maps = views.Where(v => v.ContextClass == MapClass).ToArray();
        // A map view with any key other than 2500 aborts the whole read. A map with the expected
        // key only adds to the count; none of its fields are read.
        foreach (ArenaReader.OpenView item in maps)
        {
            if (item.Key != MapViewKey)
            {
                throw new IOException(
                    $"GRIM_FOREST_NAV_MAP_VIEW_KEY_UNKNOWN: view key {item.Key} is not {MapViewKey}.");
            }
        }

        ArenaReader.OpenView[] huds = views.Where(v => v.ContextClass == HudClass).ToArray();
        // The total visible count is passed only so the HUD-absent cause can report how many views
        // were open.
        GrimForestHudObservation hud = ReadHud(sample, huds, views.Length);
        ArenaReader.OpenView[] intros = views.Where(v => v.ContextClass == DeckSetupIntroOverlayClass).ToArray();
        ArenaReader.OpenView[] setups = views.Where(v => v.ContextClass == DeckSetupOverlayClass).ToArray();
        // IOExceptions raised while walking an overlay are collected into UnreadableCause instead
        // of aborting Read. A wrong map, HUD or expired-overlay key still throws.
        GrimForestDeckSetupOverlayObservation overlays = ReadDeckSetupOverlays(sample, intros, setups);
        ArenaReader.OpenView[] expired = views.Where(v => v.ContextClass == RotationExpiredOverlayClass).ToArray();
        // Stays null unless exactly one rotation-expired view is visible. With two or more, only
        // the count is reported and no error is raised.
        bool? closingExpired = null;
        if (expired.Length == 1)
        {
            if (expired[0].Key != RotationExpiredOverlayViewKey)
            {
                throw new IOException(
                    $"GRIM_FOREST_NAV_EXPIRED_VIEW_KEY_UNKNOWN: view key {expired[0].Key} is not {RotationExpiredOverlayViewKey}.");
            }

            // Same pattern as the HUD and overlay walks: the context reference at +32 is resolved
            // and checked against the expected class, then a strict 0/1 closing byte is read at
            // +100.
            long expiredThis = Walk.Typed(sample, expired[0].Context + 32, RotationExpiredOverlayClass);
            closingExpired = ReadBoolByte(sample, expiredThis + 100, "GRIM_FOREST_NAV_EXPIRED_CLOSING_UNREADABLE");
        }

        // Uses only the map and HUD counts and the Village and battle-mode flags. Village HUD
        // visibility does not change the location.
        string location = ClassifyLocation(villageVisible, battleModeVisible, maps.Length, huds.Length);
        // Runs after every memory read and before the observation is built, so a failing check
        // returns no observation at all.
        sample.Verify();
        return new GrimForestNavigationObservation(
            Available: true,
            Cause: null,
            ScreenLocation: location,
            BastionVisible: villageVisible,
            BastionHudVisible: villageHudVisible,
            BattleModeSelectionVisible: battleModeVisible,
            MapViewCount: maps.Length,
            HudViewCount: huds.Length,
            RotationExpiredOverlayCount: expired.Length,
            RotationExpiredOverlayClosing: closingExpired,
            VisibleContexts: observedClasses,
            Hud: hud,
            DeckSetupOverlays: overlays,
            Limitations: ReadLimitations);
    }

    /// <summary>
    /// Decide whether selected-difficulty monthly roster setup is complete, conflicted, or
    /// still cleanly skippable. Model DeckSetUp for the selected difficulty is primary.
    /// A visible HUD _deckSetUpped for the same HUD-observed selected difficulty is
    /// corroboration. If a visible intro/setup overlay is present (2508/2509), deck
    /// setup is NOT confirmed.
    /// </summary>
    public static GrimForestDeckReadiness EvaluateDeckSetupReadiness(
            GrimForestObservation model, GrimForestNavigationObservation nav, int difficultyId)
    {
        // Throws for any id outside 1 and 2 before any other work, so an unknown difficulty never
        // reaches classification.
        string name = DifficultyName(difficultyId);
        // A missing model row leaves modelDeck and modelCount null, so the model side counts as
        // unknown rather than false.
        GrimForestDifficulty? row = model.Difficulties.FirstOrDefault(d => d.DifficultyId == difficultyId);
        bool? modelDeck = row?.DeckSetUp;
        int? modelCount = row?.DeckCount;
        bool? hudDeck = null;
        GrimForestHudObservation? hudObs = nav?.Hud;
        // The HUD flag is used only when navigation and HUD are both available and the dropdown
        // shows the same difficulty. For example, asking about Hard (2) while the HUD shows Normal
        // (1) leaves hudDeck null.
        if (nav is not null && nav.Available && hudObs is not null && hudObs.Available &&
            hudObs.DifficultyDropdown?.SelectedDifficultyId == difficultyId)
        {
            hudDeck = nav.Hud!.DeckSetUpped;
        }

        GrimForestDeckSetupOverlayObservation? overlays = nav?.DeckSetupOverlays;
        // This check comes before every model/HUD comparison. Any present overlay makes the result
        // not ready, even when its fields could not be read.
        bool overlayVisible = nav is not null && nav.Available && overlays is not null &&
                              overlays.AnyDeckSetupOverlayPresent;
        if (overlayVisible)
        {
            GrimForestDeckSetupOverlayObservation seen = overlays!;
            // The replacement case needs no intro, exactly one setup overlay, a confirmed
            // replacement flag and no unreadable cause. Anything else with an overlay present
            // falls through to the generic setup-overlay result.
            if (seen.IntroOverlayCount == 0 && seen.SetupOverlayCount == 1 &&
                seen.SetupOverlayIsReplacement == true && seen.UnreadableCause is null)
            {
                string targetName = seen.SetupOverlayDifficultyName ?? "unknown difficulty";
                return new GrimForestDeckReadiness(
                    difficultyId,
                    name,
                    "DeckReplacementOverlayOpen",
                    false,
                    modelDeck,
                    modelCount,
                    hudDeck,
                    true,
                    "GRIM_FOREST_DECK_REPLACEMENT_OVERLAY_OPEN: hero-replacement deck overlay (" + targetName +
                    ") is open; operator must close it.");
            }

            // The suffix is empty when the overlay difficulty was not read, for example after a
            // difficulty mismatch was recorded as a cause.
            string? targetSuffix = seen.SetupOverlayDifficultyName is null ? "" : " (targeting " + seen.SetupOverlayDifficultyName + ")";
            return new GrimForestDeckReadiness(
                difficultyId,
                name,
                "DeckSetupOverlayOpen",
                false,
                modelDeck,
                modelCount,
                hudDeck,
                true,
                "GRIM_FOREST_DECK_SETUP_OVERLAY_OPEN: monthly initial-roster overlay" + targetSuffix +
                " is visible; operator must complete or close it.");
        }

        // A conflict needs both sides known and different. If either is null, the other side
        // decides alone below, and overlayVisible is false from here on because the overlay case
        // has already returned.
        if (modelDeck != hudDeck && modelDeck is not null && hudDeck is not null)
        {
            return new GrimForestDeckReadiness(
                difficultyId,
                name,
                "Conflict",
                false,
                modelDeck,
                modelCount,
                hudDeck,
                overlayVisible,
                "GRIM_FOREST_DECK_SETUP_CONFLICT: model DeckSetUp=" + modelDeck +
                " disagrees with HUD _deckSetUpped=" + hudDeck + ".");
        }

        // A single false is enough. For example, model false with HUD null gives DeckNotSetUp;
        // true against false was already caught as Conflict.
        if (modelDeck == false || hudDeck == false)
        {
            return new GrimForestDeckReadiness(
                difficultyId,
                name,
                "DeckNotSetUp",
                false,
                modelDeck,
                modelCount,
                hudDeck,
                overlayVisible,
                "GRIM_FOREST_DECK_NOT_SET_UP: " + name +
                " initial monthly roster is not confirmed yet; skip cleanly without clicking tiles.");
        }

        // Reached only with no false on either side. For example, model true with HUD null, or
        // model null with HUD true, gives Ready.
        if (modelDeck == true || hudDeck == true)
        {
            return new GrimForestDeckReadiness(
                difficultyId,
                name,
                "Ready",
                true,
                modelDeck,
                modelCount,
                hudDeck,
                overlayVisible,
                Cause: null);
        }

        // Both sides null, for example no model row and the HUD not showing this difficulty.
        return new GrimForestDeckReadiness(
            difficultyId,
            name,
            "Unknown",
            false,
            modelDeck,
            modelCount,
            hudDeck,
            overlayVisible,
            "GRIM_FOREST_DECK_SETUP_UNKNOWN: neither model DecksData nor HUD _deckSetUpped could establish " +
            name + " deck-setup state.");
    }

    /// <summary>Unavailable navigation sample with an explicit cause.</summary>
    public static GrimForestNavigationObservation LegUnavailable(string cause)
    {
        // The HUD and overlay parts are also marked unavailable with zero counts. Because
        // Available is false, EvaluateDeckSetupReadiness ignores them and relies on the model
        // alone.
        return new GrimForestNavigationObservation(
            Available: false,
            Cause: cause,
            ScreenLocation: "Unknown",
            BastionVisible: false,
            BastionHudVisible: false,
            BattleModeSelectionVisible: false,
            MapViewCount: 0,
            HudViewCount: 0,
            RotationExpiredOverlayCount: 0,
            RotationExpiredOverlayClosing: null,
            VisibleContexts: [],
            Hud: new GrimForestHudObservation(false, cause, null, null, null, null, null, null),
            DeckSetupOverlays: new GrimForestDeckSetupOverlayObservation(false, 0, null, false, 0, null, null, null, null, null, null, null),
            Limitations: ReadLimitations);
    }

    /// <summary>Difficulty names (1 Normal, 2 Hard).</summary>
    public static string DifficultyName(int value)
    {
        // Also used elsewhere purely as a validator with its result discarded. The doubled braces
        // in the message print a literal {1,2}.
        return value switch
        {
            1 => "Normal",
            2 => "Hard",
            _ => throw new IOException(
                $"GRIM_FOREST_NAV_DIFFICULTY_UNKNOWN: {value} is outside {{1,2}}.")
        };
    }

    /// <summary>Location from fail-closed open-view facts.</summary>
    private static string ClassifyLocation(bool bastionVisible, bool battleModeVisible, int mapCount, int hudCount)
    {
        // Ambiguity is checked first. For example, one map with two HUDs gives Ambiguous, not
        // GrimForestMap.
        if (mapCount > 1 || hudCount > 1)
        {
            return "Ambiguous";
        }

        // A single map or HUD wins over the battle-mode dialog and the Village. For example, one
        // map together with a visible battle-mode dialog gives GrimForestMap.
        if (mapCount == 1 || hudCount == 1)
        {
            return "GrimForestMap";
        }

        if (battleModeVisible)
        {
            return "BattleModeSelection";
        }

        if (bastionVisible)
        {
            return "Bastion";
        }

        return "Other";
    }

    /// <summary>Exact-one HUD walk reading deck-setup, selection and dropdown state.</summary>
    private static GrimForestHudObservation ReadHud(
            IReadMemory sample, ArenaReader.OpenView[] huds, int visibleCount)
    {
        // An absent or duplicated HUD returns an unavailable observation with a cause instead of
        // throwing, so Read can still report location and overlays.
        if (huds.Length == 0)
        {
            return new GrimForestHudObservation(
                false,
                "GRIM_FOREST_HUD_ABSENT: no visible " + HudClass + " among " + visibleCount + " open views.",
                null,
                null,
                null,
                null,
                null,
                null);
        }

        if (huds.Length != 1)
        {
            return new GrimForestHudObservation(
                false,
                "GRIM_FOREST_HUD_AMBIGUOUS: " + huds.Length + " visible " + HudClass + " views.",
                null,
                null,
                null,
                null,
                null,
                null);
        }

        ArenaReader.OpenView hud = huds[0];
        // Unlike the absent and ambiguous cases, a single HUD with an unexpected key aborts the
        // whole Read.
        if (hud.Key != HudViewKey)
        {
            throw new IOException(
                $"GRIM_FOREST_HUD_VIEW_KEY_UNKNOWN: view key {hud.Key} is not {HudViewKey}.");
        }

        // The context reference at +32 is resolved and type-checked. The fields below are read at
        // fixed offsets from that object.
        long view = Walk.Typed(sample, hud.Context + 32, HudClass);
        bool deckSetup = SemanticWalk.BoolProperty(sample, view + 112);
        bool hardSelection = SemanticWalk.BoolProperty(sample, view + 120);
        // May be null when the policy reference is zero. The dropdown has its own optional policy
        // at +128.
        long? policy = ReadOptionalPolicyRevision(sample, view + 176);
        long dropdownThis = Walk.Typed(sample, view + 136, DifficultyDropdownClass);
        bool dropdownIsOpen = SemanticWalk.BoolProperty(sample, dropdownThis + 96);
        // The selected id is validated through DifficultyName. A value outside 1 and 2 throws and
        // aborts Read, not just the HUD part.
        int selected = SemanticWalk.IntProperty(sample, dropdownThis + 104);
        string selectedName = DifficultyName(selected);
        long? dropdownPolicy = ReadOptionalPolicyRevision(sample, dropdownThis + 128);
        IReadOnlyList<int>? dropdownList = ReadOptionalDifficultyList(sample, dropdownThis + 136);
        // Key and State are copied from the open-view entry, not from the HUD object.
        return new GrimForestHudObservation(
            true,
            null,
            hud.Key,
            hud.State,
            hardSelection,
            deckSetup,
            policy,
            new GrimForestDifficultyDropdownObservation(selected, selectedName, dropdownIsOpen, dropdownList, dropdownPolicy));
    }
    /// <summary>Distinct read-only detector for the monthly initial-roster setup overlays.
    /// Reads the intro overlay closing flag and the setup overlay's closing flag,
    /// monthly-reward flag, replacement flags (cross-checked against State) and
    /// difficulty (cross-checked between two fields); each view belongs exactly to
    /// FoggyForestDeckSetupIntroOverlayContext (2508) or
    /// FoggyForestDeckSetupOverlayContext (2509).</summary>
    private static GrimForestDeckSetupOverlayObservation ReadDeckSetupOverlays(
            IReadMemory sample, ArenaReader.OpenView[] intros, ArenaReader.OpenView[] setups)
    {
        // Both flags are true for any count, including ambiguous counts whose details are not
        // read.
        bool introVisible = intros.Length > 0;
        bool setupVisible = setups.Length > 0;
        bool? introClosing = null;
        bool? setupClosing = null;
        int? setupDifficulty = null;
        string? setupDifficultyName = null;
        bool? setupReplacement = null;
        bool? stateReplacement = null;
        bool? anyMonthlyReward = null;
        // Causes from both overlays accumulate here and are joined with " | " at the end. An empty
        // list yields a null cause.
        List<string> unreadableCauses = [];
        if (intros.Length == 1)
        {
            try
            {
                // Thrown inside the try so that a wrong key becomes an unreadable cause instead of
                // aborting Read.
                if (intros[0].Key != DeckSetupIntroOverlayViewKey)
                {
                    throw new IOException(
                        $"GRIM_FOREST_NAV_DECK_INTRO_VIEW_KEY_UNKNOWN: view key {intros[0].Key} is not {DeckSetupIntroOverlayViewKey}.");
                }

                long thisAddress = Walk.Typed(
                    sample, intros[0].Context + 32, DeckSetupIntroOverlayClass);
                introClosing = ReadBoolByte(
                    sample, thisAddress + 100, "GRIM_FOREST_NAV_DECK_INTRO_CLOSING_UNREADABLE");
            }
            catch (IOException ex)
            {
                unreadableCauses.Add(ex.Message);
            }
        }
        else if (intros.Length > 1)
        {
            unreadableCauses.Add(
                "GRIM_FOREST_NAV_DECK_INTRO_AMBIGUOUS: " + intros.Length + " visible " +
                DeckSetupIntroOverlayClass + " views.");
        }

        if (setups.Length == 1)
        {
            try
            {
                if (setups[0].Key != DeckSetupOverlayViewKey)
                {
                    throw new IOException(
                        $"GRIM_FOREST_NAV_DECK_SETUP_VIEW_KEY_UNKNOWN: view key {setups[0].Key} is not {DeckSetupOverlayViewKey}.");
                }

                long thisAddress = Walk.Typed(
                    sample, setups[0].Context + 32, DeckSetupOverlayClass);
                setupClosing = ReadBoolByte(
                    sample, thisAddress + 100, "GRIM_FOREST_NAV_DECK_SETUP_CLOSING_UNREADABLE");
                // Fields are assigned as they are read. If a later step throws, the values already
                // read stay in the result while the rest remain null.
                anyMonthlyReward = SemanticWalk.BoolProperty(sample, thisAddress + 112);
                stateReplacement = SemanticWalk.BoolProperty(sample, thisAddress + 120);
                bool thisReplacement = SemanticWalk.BoolProperty(sample, thisAddress + 144);
                // A zero State reference skips the cross-check, and _isReplacement at +144 is then
                // taken alone.
                long state = Walk.Int64(sample, thisAddress + 104);
                if (state != 0)
                {
                    long stateThis = Walk.TypedObject(sample, state, DeckSetupOverlayStateClass);
                    bool stateBit = ReadBoolByte(
                        sample, stateThis + 16, "GRIM_FOREST_NAV_DECK_SETUP_STATE_UNREADABLE");
                    // The State object's byte at +16 must match the overlay's own flag. On a
                    // mismatch, setupReplacement stays null and the cause is recorded.
                    if (stateBit != thisReplacement)
                    {
                        throw new IOException(
                            $"GRIM_FOREST_NAV_DECK_SETUP_REPLACEMENT_MISMATCH: State.IsReplacement={stateBit} disagrees with _isReplacement={thisReplacement}.");
                    }
                }
                setupReplacement = thisReplacement;

                // Two difficulty fields are read: a property at +176 and a raw Int32 at +340. Both
                // are validated as 1 or 2 and must agree before either is reported.
                int thisDifficultyId = SemanticWalk.IntProperty(sample, thisAddress + 176);
                int thisDifficulty = Walk.Int32(sample, thisAddress + 340);
                string thisDifficultyName = DifficultyName(thisDifficultyId);
                DifficultyName(thisDifficulty);
                if (thisDifficultyId != thisDifficulty)
                {
                    throw new IOException(
                        $"GRIM_FOREST_NAV_DECK_SETUP_DIFFICULTY_MISMATCH: _difficultyId={thisDifficultyId} disagrees with _difficulty={thisDifficulty}.");
                }

                setupDifficulty = thisDifficulty;
                setupDifficultyName = thisDifficultyName;
            }
            catch (IOException ex)
            {
                unreadableCauses.Add(ex.Message);
            }
        }
        else if (setups.Length > 1)
        {
            unreadableCauses.Add(
                "GRIM_FOREST_NAV_DECK_SETUP_AMBIGUOUS: " + setups.Length + " visible " +
                DeckSetupOverlayClass + " views.");
        }

        return new GrimForestDeckSetupOverlayObservation(
            IntroOverlayVisible: introVisible,
            IntroOverlayCount: intros.Length,
            IntroOverlayClosing: introClosing,
            SetupOverlayVisible: setupVisible,
            SetupOverlayCount: setups.Length,
            SetupOverlayClosing: setupClosing,
            SetupOverlayDifficultyId: setupDifficulty,
            SetupOverlayDifficultyName: setupDifficultyName,
            SetupOverlayIsReplacement: setupReplacement,
            SetupOverlayStateIsReplacement: stateReplacement,
            SetupOverlayAnyMonthlyReward: anyMonthlyReward,
            UnreadableCause: unreadableCauses.Count == 0 ? null : string.Join(" | ", unreadableCauses));
    }

    /// <summary>Optional ExpirePolicy revision;
    /// absent (null) is admitted, references are walked and revision read in-sample.</summary>
    private static long? ReadOptionalPolicyRevision(IReadMemory sample, long field)
    {
        // A zero reference means no policy and yields null. Otherwise the object is type-checked
        // as the expire policy and the Int64 at +16 is returned.
        long policy = Walk.Int64(sample, field);
        if (policy == 0)
        {
            return null;
        }

        long thisAddress = Walk.TypedObject(sample, policy, ExpirePolicyClass);
        return Walk.Int64(sample, thisAddress + 16);
    }

    /// <summary>
    /// Reads the dropdown's optional list of difficulty ids. Returns null for a zero reference, and
    /// throws on an id outside 1 and 2 or on a repeated id.
    /// </summary>
    private static IReadOnlyList<int>? ReadOptionalDifficultyList(IReadMemory sample, long field)
    {
        long address = Walk.Int64(sample, field);
        if (address == 0)
        {
            return null;
        }

        long list = Walk.TypedObject(sample, address, "List`1");
        (long items, int count) = Walk.ListOf(sample, list, MaxDifficulties);
        List<int> values = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            // Element i sits 32 bytes into the items block plus 4 bytes per int. For example, i =
            // 2 reads at items + 40.
            int value = Walk.Int32(sample, items + 32 + (i * 4));
            // Discards the name and uses only the range check, so a value such as 3 throws here.
            DifficultyName(value);
            if (values.Contains(value))
            {
                throw new IOException($"GRIM_FOREST_NAV_DUPLICATE_DIFFICULTY: duplicate difficulty {value} in dropdown list.");
            }

            values.Add(value);
        }

        return values;
    }

    private static bool ReadBoolByte(IReadMemory sample, long address, string code)
    {
        // Only 0 and 1 are accepted. Any other byte, for example 2, throws with the caller's code
        // as the message prefix.
        byte value = sample.Read(address, 1)[0];
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new IOException($"{code}: byte {value} is not 0 or 1.")
        };
    }
}

/// <summary>
/// Captures every open view, without the visibility filter Read applies, under one guard. The
/// private constructor means instances come only from Capture.
/// </summary>
public sealed class GrimForestOpenViews
{
    /// <summary>
    /// The guard is kept after capture so that Verify can repeat the check later.
    /// </summary>
    private readonly SampleGuard guard;

    public IReadOnlyList<ArenaReader.OpenView> Views { get; }

    private GrimForestOpenViews(SampleGuard guard, IReadOnlyList<ArenaReader.OpenView> views)
    {
        this.guard = guard;
        Views = views;
    }

    public static GrimForestOpenViews Capture(IReadMemory memory, IClassLocator locator)
    {
        // Both arguments are checked before any memory is read.
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(locator);
        SampleGuard sample = new SampleGuard(memory);
        IReadOnlyList<ArenaReader.OpenView> views = ArenaReader.ReadViews(sample, locator);
        // Verified once before the instance is returned; a failing check means no instance is
        // created.
        sample.Verify();
        return new GrimForestOpenViews(sample, views);
    }

    public void Verify()
    {
        // Repeats the check on the guard used at capture, with no new view read.
        guard.Verify();
    }
}
