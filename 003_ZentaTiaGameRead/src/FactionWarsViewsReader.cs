/*
 * Validates a supplied digest, then takes one guarded memory sample and keeps the views whose
 * Visibility and State are both 1. From those views it locates the team-selection dialog, the
 * battle-finish dialog and, for one digest only, the battle HUD, matching each by class and key.
 * From those dialogs it reads a stage and a finish record, plus the optional quest details (rare
 * hero, rewards, survival) and battle details (super-raid picker, finish multiplier, combat state)
 * the caller asks for, into one FactionWarsViews record. The digest also picks between paired
 * offsets in several readers. Core reads throw IOException on inconsistent data, while the
 * quest-detail readers and part of the combat read turn IOException into null or a partial result.
 */
namespace ZentaTia.GameRead;

/// <summary>Reads the only two promotable Faction Wars views from one final sample.</summary>
public sealed class FactionWarsViewsReader
{
    /// <summary>
    /// Equal to the class names Read passes to Find for the team-selection dialog (key 1104) and
    /// the battle-finish dialog (key 1105).
    /// </summary>
    public const string TeamClass = "HeroesSelectionFractionWarsDialogContext";
    public const string FinishClass = "BattleFinishFractionWarsDialogContext";

    /// <summary>
    /// Each Read wraps this source in a fresh SampleGuard; apart from these two fields the reader
    /// keeps no state between calls.
    /// </summary>
    private readonly IReadMemory memory;
    private readonly IClassLocator locator;

    public FactionWarsViewsReader(IReadMemory memory, IClassLocator locator)
    {
        this.memory = memory;
        this.locator = locator;
    }

    /// <summary>
    /// Both detail flags default to off. Quest details cover the rare hero, rewards and survival;
    /// battle details cover the super raid, the finish multiplier and the battle view used by
    /// combat. Combat also requires the second accepted digest.
    /// </summary>
    public FactionWarsViews Read(string digest, bool readQuestDetails = false, bool readBattleDetails = false)
    {
        // Only two digest values are accepted. Battle is true for this one, which selects the
        // alternative offsets and enables the combat view; the other value reads the same views
        // with the default offsets.
        var battle = digest == "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
        if (digest != "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106" && !battle)
            throw new IOException("FACTION_WARS_BUILD_UNSUPPORTED: the Crypt battle views are not admitted.");

        // Every read below goes through this one sample, so the single Verify call at the end
        // comes after all reads of this call; an exception before then skips it.
        var sample = new SampleGuard(memory);
        // A hidden view, or one whose State is not 1, is dropped here, so it counts as absent
        // rather than as a rival match.
        var views = ArenaReader.ReadViews(sample, locator).Where(view => view is
            { Visibility: 1, State: 1 }).ToArray();

        // Matching on class or key catches a view that carries the right class under the wrong
        // key, or the reverse. No match yields null, and only one row with both the expected key
        // and class succeeds. For example, two visible finish dialogs throw, and so does the
        // finish class shown at key 1015.
        long? Find(string context, int key)
        {
            var rows = views.Where(view => view.ContextClass == context || view.Key == key).ToArray();
            if (rows.Length == 0)
                return null;
            if (rows is not [{ Key: var actual, ContextClass: var actualClass, Context: var dialog }] ||
                actual != key || actualClass != context)
                throw new IOException(
                    $"FACTION_WARS_VIEW_AMBIGUOUS: {context} is not uniquely visible at view {key}.");
            // The dialog's typed binding sits at TemplateBindingOffset and is walked with the same
            // class name that was used to match the view.
            return Walk.Typed(sample, dialog + TemplateBindingOffset, context);
        }

        var team = Find("HeroesSelectionFractionWarsDialogContext", 1104);
        var finish = Find("BattleFinishFractionWarsDialogContext", 1105);
        // Without both readBattleDetails and the battle digest, the HUD is never looked up, so an
        // ambiguous HUD cannot make Read throw.
        var combat = readBattleDetails && battle ? Find("BattleHUDContext", 1015) : null;
        // The stage exists only when a team dialog is visible and throws if it is not an admitted
        // Crypt stage; ReadSuperRaid reuses it to cross-check the picker.
        var stage = team is { } value ? ReadStage(sample, value + TeamStageOffset) : (int?)null;
        var visibleClasses = views.Select(view => view.ContextClass).ToArray();
        // ReadFinish is not wrapped in a catch, so an uncorrelated finish dialog makes the whole
        // Read throw.
        var finishResult = finish is { } finishDialog ? ReadFinish(sample, finishDialog, battle) : null;

        // These readers give null both when the detail was not requested and when their own reads
        // fail, so null alone does not tell the two cases apart.
        var rare = readQuestDetails && team is { } teamForRare ? TeamHasRare(sample, teamForRare) : null;
        var rewards = readQuestDetails && finish is { } finishForRewards
            ? ReadRewards(sample, finishForRewards, battle)
            : null;
        var survival = readQuestDetails && finish is { } finishForSurvival ? ReadSurvival(sample, finishForSurvival, battle) : null;
        var result = new FactionWarsViews(visibleClasses, stage, finishResult, rare, rewards, survival);
        result = result with { SuperRaid = readBattleDetails && team is { } selection && stage is { } index
            ? ReadSuperRaid(sample, selection, index)
            : null };
        result = result with { FinishMultiplier = readBattleDetails && finish is { } outcome
            ? ReadFinishMultiplier(sample, outcome, battle)
            : null };
        // The client battle view is looked up only when some visible view has that class. This
        // Find runs outside ReadCombat's try, so an ambiguous battle view still throws from Read.
        result = result with { Combat = combat is { } view
            ? ReadCombat(sample, view, readBattleDetails && views.Any(row => row.ContextClass == "ClientBattleViewContext")
                ? Find("ClientBattleViewContext", 8000)
                : null)
            : null };
        sample.Verify();
        return result;
    }

    /// <summary>
    /// Rejects the multi-run picker unless its own stage equals the dialog stage and the
    /// multiplier, the run count and the dialog value at +424 all lie in 1..3. For example,
    /// multiplier 2, runs 3 and value 1 pass, but runs 0 throws. The flags come from the picker at
    /// +96, +104, +112 and +137 and from the auto-battle checkbox at +80, +88 and +96.
    /// </summary>
    private static FactionWarsSuperRaidView ReadSuperRaid(
        IReadMemory sample,
        long dialog,
        int stage)
    {
        var selection = Walk.Typed(sample, dialog + 384, "MultiRunContext");
        var multiplier = SemanticWalk.IntProperty(sample, selection + 128);
        var runs = Walk.Int32(sample, selection + 152);
        var finish = Walk.Int32(sample, dialog + 424);
        if (ReadStage(sample, selection + 144) != stage ||
            multiplier is < 1 or > 3 || runs is < 1 or > 3 || finish is < 1 or > 3)
            throw new IOException("FACTION_WARS_SUPER_RAID_UNAVAILABLE: the picker multiplier does not match an admitted stage.");
        var auto = Walk.Typed(sample, dialog + 392, "AutoBattleCheckboxContext");
        return new FactionWarsSuperRaidView(
            multiplier,
            runs,
            finish,
            SemanticWalk.BoolProperty(sample, selection + 96),
            SemanticWalk.BoolProperty(sample, selection + 104),
            SemanticWalk.BoolProperty(sample, selection + 112),
            SemanticWalk.Bool(sample, selection + 137),
            SemanticWalk.BoolProperty(sample, auto + 80),
            SemanticWalk.BoolProperty(sample, auto + 88),
            SemanticWalk.BoolProperty(sample, auto + 96));
    }

    /// <summary>
    /// Walks from the dialog state to the result and then the setup, reading the multiplier at 332
    /// for the battle digest or at 308 otherwise; a value outside 1..3 throws rather than being
    /// clamped.
    /// </summary>
    private static int ReadFinishMultiplier(IReadMemory sample, long dialog, bool raid1200)
    {
        var outcome = Walk.Typed(sample, dialog + 96, "BattleFinishDialogState");
        var result = Walk.Typed(sample, outcome + 16, "BattleResult");
        var setup = Walk.Typed(sample, result + 24, "BattleSetup");
        var multiplier = Walk.Int32(sample, setup + (raid1200 ? FiveMinuteMultiplierOffset : TwoMinuteMultiplierOffset));
        if (multiplier is < 1 or > 3)
            throw new IOException("FACTION_WARS_SUPER_RAID_UNAVAILABLE: the finish multiplier is unknown.");
        return multiplier;
    }

    /// <summary>
    /// A HUD stage that fails IsCryptStage returns null, and the reads up to the basic result are
    /// not guarded. The battle view adds BattleId and Multiplier only when its setup array holds
    /// exactly one entry with a non-empty id, a multiplier of 1..3, the value 1 at +36 and the same
    /// stage at +56. Any other shape, or an IOException, keeps the basic result.
    /// </summary>
    private static FactionWarsCombatView? ReadCombat(IReadMemory sample, long dialog, long? battleView)
    {
        var stateObject = Walk.Typed(sample, dialog + 96, "State");
        var stage = Walk.Int32(sample, stateObject + 20);
        if (!IsCryptStage(stage))
            return null;
        var result = new FactionWarsCombatView(
            stage,
            Walk.Int32(sample, stateObject + 28),
            Walk.Int32(sample, stateObject + 24),
            SemanticWalk.Bool(sample, stateObject + 16));
        if (battleView is not { } viewState)
            return result;
        try
        {
            var battleState = Walk.Typed(sample, viewState + 96, "BattleViewContextState");
            var team = Walk.Typed(sample, battleState + 32, "BattleSetup[]");
            if (Walk.Int64(sample, team + 24) != 1)
                return result;
            var setup = Walk.Typed(sample, team + 32, "BattleSetup");
            var battleId = new Guid(sample.Read(setup + 16, 16));
            var multiplier = Walk.Int32(sample, setup + 332);
            return battleId == Guid.Empty || multiplier is < 1 or > 3 ||
                   Walk.Int32(sample, setup + 36) != 1 || Walk.Int32(sample, setup + 56) != stage
                    ? result
                    : result with { BattleId = battleId, Multiplier = multiplier };
        }
        catch (IOException)
        {
            return result;
        }
    }

    /// <summary>
    /// Returns true when some selected hero has rank 3, and false when heroes are present but none
    /// has rank 3. It returns null when no hero is found, any hero fails its checks or a read
    /// throws. A hero id of 0 marks an empty slot and is skipped. A negative or repeated id, an
    /// avatar id at +280 that differs, or a rank outside 1..6 makes the whole answer null. For
    /// example, ranks 2 and 3 give true, and a single rank 5 gives false.
    /// </summary>
    private static bool? TeamHasRare(IReadMemory sample, long dialog)
    {
        try
        {
            var squad = Walk.Typed(sample, dialog + TemplateWrapperOffset, "HeroesSquadContext`1");
            var available = Walk.Typed(sample, squad + AvailableHeroesOffset, "ContextList`1");
            var backing = Walk.Typed(sample, available + ListObjectOffset, "List`1");
            var (items, count) = Walk.ListOf(sample, backing, max: 5);
            var selected = false;
            var seen = new HashSet<int>();
            for (var index = 0; index < count; index++)
            {
                var slot = Walk.Typed(sample, items + (ListElementsOffset + 8L * index), "HeroSlotContext");
                var heroId = Walk.Int32(sample, slot + SlotHeroIdOffset);
                if (heroId == 0)
                    continue;
                var hero = Walk.Typed(sample, slot + 80, "HeroAvatarContext");
                var rank = Walk.Int32(sample, hero + 304);
                if (heroId < 0 || !seen.Add(heroId) || Walk.Int32(sample, hero + 280) != heroId ||
                    rank is < 1 or > 6)
                    return null;
                selected |= rank == 3;
            }

            return seen.Count <= 0 ? null : selected;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the price from the finish dialog's UserPrize at offset 112 for the battle digest or
    /// 104 otherwise; any IOException, including one from ReadPrice, becomes null.
    /// </summary>
    private static IReadOnlyList<FactionWarsStagePrice>? ReadRewards(
        IReadMemory sample,
        long dialog,
        bool raid1200)
    {
        try
        {
            var outcome = Walk.Typed(sample, dialog + 96, "BattleFinishDialogState");
            var prize = Walk.Typed(sample, outcome + StateBattleFinishPrizeOffset, "UserPrize");
            return FactionWarsBattleReader.ReadPrice(
                sample,
                prize + (raid1200 ? FiveMinutePrizeOffset : TwoMinutePrizeOffset));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each attacking hero's byte at HeroDeadOffset must be 0 or 1, and survived stays true only
    /// while every byte is 0. A byte above 1, an empty team or a read error gives null. The
    /// hero-state offset is 208 for the battle digest and 200 otherwise. For example, bytes 0, 0
    /// and 1 give false.
    /// </summary>
    private static bool? ReadSurvival(IReadMemory sample, long dialog, bool raid1200)
    {
        try
        {
            var outcome = Walk.Typed(sample, dialog + 96, "BattleFinishDialogState");
            var result = Walk.Typed(sample, outcome + 16, "BattleResult");
            var state = Walk.Typed(sample, result + ResultStateOffset, "BattleState");
            var attackersObject = Walk.Typed(sample, state + 40, "BattleTeam");
            var backing = Walk.Typed(sample, attackersObject + TeamBackingOffset, "List`1");
            var (items, count) = Walk.ListOf(sample, backing, max: 5);
            if (count == 0)
                return null;
            var survived = true;
            for (var index = 0; index < count; index++)
            {
                var hero =
                    Walk.Typed(sample, items + (ListElementsOffset + 8L * index), "BattleHero");
                var heroState = Walk.Typed(sample, hero +
                    (raid1200 ? RaidHeroStateOffset : TwoMinuteHeroStateOffset),
                    "HeroState");
                var dead = sample.Read(heroState + HeroDeadOffset, 1)[0];
                if (dead > 1)
                    return null;
                survived &= dead == 0;
            }

            return survived;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Throws rather than returning a sentinel, so every caller gets either an admitted Crypt stage
    /// id or an IOException.
    /// </summary>
    private static int ReadStage(IReadMemory sample, long field)
    {
        var boxedStage = Walk.Typed(sample, field, "Stage");
        var id = Walk.Int32(sample, boxedStage + StageIdOffset);
        if (!IsCryptStage(id))
            throw new IOException(
                $"FACTION_WARS_VIEW_STAGE_INVALID: {id} is not an admitted Crypt stage.");
        return id;
    }

    /// <summary>
    /// Splits the id into decimal fields: id / 10000 must be 501..516 but not 504, the thousands
    /// digit must be 2 or 9, and the last three digits must be 1..21. For example, 5012005 gives
    /// 501, digit 2 and 5, so it is admitted. 5042005 fails on 504, and 5013005 fails on digit 3.
    /// </summary>
    private static bool IsCryptStage(int id)
    {
        return id / 10000 is >= 501 and <= 516 and not 504 &&
               id / 1000 % 10 is 2 or 9 && id % 1000 is >= 1 and <= 21;
    }

    /// <summary>
    /// Throws unless the setup id is non-empty, the setup holds 1 at +36 and the dialog's stage at
    /// +56, and the dialog multiplier lies in 1..3 and equals the result value at +16. The stage is
    /// read at +344 for the battle digest and at +336 otherwise. The last record field comes from
    /// the finish state at +36.
    /// </summary>
    private static FactionWarsFinish ReadFinish(IReadMemory sample, long dialog, bool raid1200)
    {
        var state = Walk.Typed(sample, dialog + 96, "BattleFinishDialogState");
        var result = Walk.Typed(sample, state + 16, "BattleResult");
        var setup = Walk.Typed(sample, result + 24, "BattleSetup");
        var battleId = new Guid(sample.Read(setup + TypedDataOffset, 16));
        var stageId = ReadStage(sample, dialog + (raid1200 ? 344 : 336));
        var multiplier = SemanticWalk.IntProperty(sample, dialog + 168);
        return battleId == Guid.Empty || Walk.Int32(sample, setup + 36) != 1 ||
               Walk.Int32(sample, setup + 56) != stageId ||
               multiplier is < 1 or > 3 || Walk.Int32(sample, result + 16) != multiplier
            ? throw new IOException(
                "FACTION_WARS_FINISH_UNCORRELATED: the Crypt result disagrees with its battle setup.")
            : new FactionWarsFinish(
                battleId,
                stageId,
                multiplier,
                Walk.Int32(sample, state + 36));
    }

    /// <summary>
    /// These are byte offsets into the sampled objects. In each TwoMinute/FiveMinute or
    /// TwoMinute/Raid pair, the readers above pick the second offset when the battle digest flag is
    /// set.
    /// </summary>
    private const long TemplateBindingOffset = 32;
    private const long TemplateWrapperOffset = 312;
    private const long TeamStageOffset = 448;
    private const long AvailableHeroesOffset = 168;
    private const long ListObjectOffset = 120;
    /// <summary>
    /// Elements of a list's item array start at this offset and are 8 bytes apart, so index 2 is
    /// read at items + 32 + 16.
    /// </summary>
    private const long ListElementsOffset = 32;
    private const long SlotHeroIdOffset = 208;
    private const long StageIdOffset = 16;
    private const long StateBattleFinishPrizeOffset = 24;
    private const long TwoMinutePrizeOffset = 104;
    private const long FiveMinutePrizeOffset = 112;
    private const long ResultStateOffset = 40;
    private const long TeamBackingOffset = 24;
    private const long TwoMinuteHeroStateOffset = 200;
    private const long RaidHeroStateOffset = 208;
    private const long HeroDeadOffset = 23;
    private const long TwoMinuteMultiplierOffset = 308;
    private const long FiveMinuteMultiplierOffset = 332;
    private const long TypedDataOffset = 16;
}
