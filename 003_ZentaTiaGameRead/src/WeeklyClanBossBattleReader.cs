/*
 * Reads the weekly clan boss screens (Hydra and Chimera) from game memory for one known build and
 * returns them as a single WeeklyClanBossViews snapshot. Read keeps the visible, active views from
 * ArenaReader and locates each relevant dialog context once through FindUnique. It then passes
 * each context to ReadSquad, ReadActive, ReadFinish or ReadQuick, and those pass battle setups on
 * to ReadSetup. All reads go through one SampleGuard, and any disagreement between views raises
 * IOException instead of returning partial data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZentaTia.GameRead;

/// <summary>
/// Snapshot returned by Read: the open view class names in filter order, the enemy list type when
/// that dialog is open, and whichever squad, running battle and finished battle could be read;
/// absent parts are null.
/// </summary>
public sealed record WeeklyClanBossViews(
    IReadOnlyList<string> Contexts,
    int? ListEnemyType,
    WeeklyClanBossSquad? Squad,
    WeeklyClanBossBattle? ActiveBattle,
    WeeklyClanBossBattle? Finish);

/// <summary>
/// Holds only the memory and locator it is given; each Read call builds its own SampleGuard, so
/// nothing carries over between calls.
/// </summary>
public sealed class WeeklyClanBossBattleReader
{
    private readonly IReadMemory memory;
    private readonly IClassLocator locator;

    public WeeklyClanBossBattleReader(IReadMemory memory, IClassLocator locator)
    {
        this.memory = memory;
        this.locator = locator;
    }

    public WeeklyClanBossViews Read(string digest)
    {
        // The offsets below are used only with ResourceCatalog.BuildSha256 or one other fixed
        // digest; any other digest throws before memory is read.
        if (digest != ResourceCatalog.BuildSha256 &&
            digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
        {
            throw new IOException("The weekly clan boss battle layout is unavailable for this build.");
        }
        // One guard wraps every read of this call, so the Verify at the end covers all of them.
        var sample = new SampleGuard(memory);
        // Null entries are dropped, and only views with Visibility 1 and State 1 are kept.
        var views = ArenaReader.ReadViews(sample, locator).Where(view =>
            view != null && view.Visibility == 1 && view.State == 1).ToArray();
        long enemy = FindUnique(sample, views, "AllianceEnemiesDialogContext", 1071);
        // The list type is read only when the enemies dialog was found; otherwise it stays null.
        int? listType = enemy != 0 ? Walk.Int32(sample, Walk.Typed(sample, enemy + 200, "AllianceEnemiesBattlesContext") + 192) : null;

        long hydraSelection = FindUnique(sample, views, "HeroesSelectionHydraDialogContext", 1139);
        long chimeraSelection = FindUnique(sample, views, "HeroesSelectionChimeraDialogContext", 1080);
        long hydraFinish = FindUnique(sample, views, "BattleFinishAllianceHydraDialogContext", 1140);
        long chimeraFinish = FindUnique(sample, views, "BattleFinishAllianceChimeraDialogContext", 1082);
        long hydraOverlay = FindUnique(sample, views, "QuickBattleFinishHydraOverlayContext", 2234);
        long chimeraOverlay = FindUnique(sample, views, "QuickBattleFinishChimeraOverlayContext", 2457);
        // Hydra open alone gives 1, Chimera open alone gives 2, and neither gives null; both open
        // is rejected just below.
        int? selectionClasses = (hydraSelection != 0, chimeraSelection != 0) switch
        {
            (true, false) => 1,
            (false, true) => 2,
            _ => null,
        };
        // Counts open finish screens of every form. For example, a Hydra finish dialog plus a
        // Chimera quick overlay gives 2 and throws, while a single screen gives 1.
        int finishClasses =
            (hydraFinish != 0 ? 1 : 0) + (chimeraFinish != 0 ? 1 : 0) +
            (hydraOverlay != 0 ? 1 : 0) + (chimeraOverlay != 0 ? 1 : 0);
        if ((hydraSelection != 0 && chimeraSelection != 0) || finishClasses > 1)
        {
            throw new IOException("Two different weekly clan boss views are open.");
        }
        var kind = selectionClasses switch
        {
            1 => WeeklyClanBossKind.Hydra,
            2 => WeeklyClanBossKind.Chimera,
            _ => (WeeklyClanBossKind?)null,
        };
        var squad = kind.HasValue ? ReadSquad(sample, selectionClasses == 1 ? hydraSelection : chimeraSelection, kind.Value) : null;
        var finish = hydraFinish != 0 ? ReadFinish(sample, hydraFinish, WeeklyClanBossKind.Hydra) :
            chimeraFinish != 0 ? ReadFinish(sample, chimeraFinish, WeeklyClanBossKind.Chimera) : null;

        long foreground = FindUnique(sample, views, "BattleLoadingDialogContext", 1012);
        long client = FindUnique(sample, views, "ClientBattleViewContext", null);
        // The loading dialog and the client battle view keep their setup arrays at different
        // offsets in differently named state types, hence 16 and 32.
        var active = foreground != 0 ? ReadActive(sample, foreground, "BattleSetupState", 16) : null;
        var activeView = client != 0 ? ReadActive(sample, client, "BattleViewContextState", 32) : null;
        var quick = hydraOverlay != 0 ? ReadQuick(sample, hydraOverlay, WeeklyClanBossKind.Hydra) :
            chimeraOverlay != 0 ? ReadQuick(sample, chimeraOverlay, WeeklyClanBossKind.Chimera) :
            (null, null);
        // When the loading screen and the battle view both show a battle, it must be the same
        // battle.
        if (active is not null && activeView is not null && active.BattleId != activeView.BattleId)
        {
            throw new IOException("The queued and active weekly clan boss battle IDs differ.");
        }
        if (quick.Queued is not null && (active is not null || activeView is not null))
        {
            throw new IOException("A Quick Battle and a foreground fight are both visible.");
        }
        // Verify is reached only after every cross-check above has passed.
        sample.Verify();
        // A foreground battle wins over the battle view, which wins over a queued Quick Battle; a
        // finish dialog wins over a Quick Battle report.
        return new WeeklyClanBossViews(
            views.Select(view => view.ContextClass).ToArray(),
            listType,
            squad,
            active ?? activeView ?? quick.Queued,
            finish ?? quick.Report);
    }

    /// <summary>
    /// Returns null while the state, preset or squad pointer is still zero; past that point it
    /// throws rather than return an out-of-range target.
    /// </summary>
    private static WeeklyClanBossSquad? ReadSquad(IReadMemory sample, long context, WeeklyClanBossKind kind)
    {
        bool hydra = kind == WeeklyClanBossKind.Hydra;
        if (Walk.Int64(sample, context + 96) == 0 ||
            Walk.Int64(sample, context + 304) == 0 ||
            Walk.Int64(sample, context + 312) == 0)
        {
            return null;
        }
        long state = Walk.Typed(sample, context + 96, "State");
        // Hydra difficulty is a 32-bit value at +20 and Chimera difficulty a 64-bit value at +24.
        // The valid ranges are 0..3 for Hydra and 1..6 for Chimera, and price must be positive.
        long difficulty = hydra
            ? Walk.Int32(sample, state + 20)
            : Walk.Int64(sample, state + 24);
        int price = Walk.Int32(sample, state + 16);
        if (difficulty < (hydra ? 0 : 1) ||
            difficulty > (hydra ? 3 : 6) || price <= 0)
        {
            throw new IOException("The weekly clan boss squad target is invalid.");
        }
        long preset = Walk.Typed(sample, context + 304, "Int32[]");
        // The preset array length at +24 decides the index: length 0 gives 0, length 1 gives the
        // single element at +32, and any other length throws.
        int index = Walk.Int64(sample, preset + 24) == 0
            ? 0
            : Walk.Int64(sample, preset + 24) == 1
            ? Walk.Int32(sample, preset + 32)
            : throw new IOException("The weekly clan boss squad has multiple presets.");
        long squad = Walk.Typed(sample, context + 312, "HeroesSquadContext`1");
        long list = Walk.Typed(sample, squad + 168, "ContextList`1");
        int slotCapacity = hydra ? 6 : 5;
        var (items, count) = Walk.ListOf(sample, Walk.Typed(sample, list + 120, "List`1"), slotCapacity);
        var champions = new List<int>(count);
        for (int slot = 0; slot < count; slot++)
        {
            long hero = Walk.Typed(sample, items + 32 + slot * 8, "HeroSlotContext");
            int value = Walk.Int32(sample, hero + 208);
            // Zero marks an empty slot and is skipped; a negative id or a repeated nonzero id
            // throws. For example, slots 12, 0, 12 fail on the third slot.
            if (value < 0 || value > 0 && champions.Contains(value))
            {
                throw new IOException("The weekly clan boss squad has an invalid slot.");
            }
            if (value > 0)
            {
                champions.Add(value);
            }
        }
        return new WeeklyClanBossSquad(kind, (int)difficulty, price, index, champions);
    }

    /// <summary>
    /// Returns null when any pointer on the way is zero or the setup array does not hold exactly
    /// one entry; the result is passed as null because the fight has not ended.
    /// </summary>
    private static WeeklyClanBossBattle? ReadActive(IReadMemory sample, long context, string stateType, int setupsOffset)
    {
        if (Walk.Int64(sample, context + 96) == 0)
        {
            return null;
        }
        long state = Walk.Typed(sample, context + 96, stateType);
        if (Walk.Int64(sample, state + setupsOffset) == 0)
        {
            return null;
        }
        long setups = Walk.Typed(sample, state + setupsOffset, "BattleSetup[]");
        if (Walk.Int64(sample, setups + 24) != 1)
        {
            return null;
        }
        return Walk.Int64(sample, setups + 32) == 0
            ? null
            : ReadSetup(sample, Walk.Typed(sample, setups + 32, "BattleSetup"), null);
    }

    /// <summary>
    /// Unlike ReadActive, this throws on any mismatch once a result exists. The setup must be of
    /// the expected kind, the outcome must be 1..3, and a stored difficulty, when present, must
    /// equal the setup's difficulty.
    /// </summary>
    private static WeeklyClanBossBattle? ReadFinish(IReadMemory sample, long context, WeeklyClanBossKind kind)
    {
        if (Walk.Int64(sample, context + 96) == 0)
        {
            return null;
        }
        long state = Walk.Typed(sample, context + 96, "BattleFinishDialogState");
        if (Walk.Int64(sample, state + 16) == 0)
        {
            return null;
        }
        long result = Walk.Typed(sample, state + 16, "BattleResult");
        int outcome = Walk.Int32(sample, result + 16);
        long setup = Walk.Typed(sample, result + 24, "BattleSetup");
        var battle = ReadSetup(sample, setup, outcome);
        int? difficulty = SemanticWalk.NullableInt32(sample, state + 160);
        if (battle is null || battle.Kind != kind || outcome is < 1 or > 3 ||
            difficulty.HasValue && difficulty != battle.Difficulty)
        {
            throw new IOException("The weekly clan boss result disagrees with its battle setup.");
        }
        return battle;
    }

    /// <summary>
    /// Returns default (both null) until the state and its setup pointer are set; a queued setup of
    /// the other boss kind throws.
    /// </summary>
    private static (WeeklyClanBossBattle? Queued, WeeklyClanBossBattle? Report) ReadQuick(
        IReadMemory sample,
        long context,
        WeeklyClanBossKind kind)
    {
        if (Walk.Int64(sample, context + 104) == 0)
        {
            return default;
        }
        long quick = Walk.Typed(sample, context + 104, "QuickBattleSetupState");
        if (Walk.Int64(sample, quick + 16) == 0)
        {
            return default;
        }
        var queued = ReadSetup(sample, Walk.Typed(sample, quick + 16, "BattleSetup"), null);
        if (queued is null || queued.Kind != kind)
        {
            throw new IOException("The weekly Quick Battle setup belongs to a different boss.");
        }
        // The report is withheld, leaving only the queued battle, when the bool at +100 is set,
        // the property at +120 is false, or no result pointer is stored.
        if (SemanticWalk.Bool(sample, context + 100) ||
            !SemanticWalk.BoolProperty(sample, context + 120) ||
            Walk.Int64(sample, context + 224) == 0)
        {
            return (queued, null);
        }
        long result = Walk.Typed(sample, context + 224, "BattleResult");
        int outcome = Walk.Int32(sample, result + 16);
        var report = ReadSetup(sample, Walk.Typed(sample, result + 24, "BattleSetup"), outcome);
        // The report must match the queued battle on kind and BattleId, and the outcome must be
        // 1..3.
        if (report is null || report.Kind != kind || report.BattleId != queued.BattleId || outcome is < 1 or > 3)
        {
            throw new IOException("The weekly Quick Battle result disagrees with its captured setup.");
        }
        return (queued, report);
    }

    /// <summary>
    /// Returns null for any battle type other than 5 (Hydra) or 8 (Chimera), so callers can tell
    /// other battles apart from malformed weekly ones, which throw.
    /// </summary>
    private static WeeklyClanBossBattle? ReadSetup(IReadMemory sample, long setup, int? result)
    {
        int battleType = Walk.Int32(sample, setup + 36);
        if (battleType is not (5 or 8))
        {
            return null;
        }
        bool hydra = battleType == 5;
        // Difficulty is at +88 for Hydra and at +96 for Chimera; it must be present and fall
        // within the same ranges that ReadSquad enforces.
        int? difficulty = SemanticWalk.NullableInt32(sample, setup + (hydra ? 88 : 96));
        var battleId = new Guid(sample.Read(setup + 16, 16));
        int raidType = Walk.Int32(sample, setup + 56);
        long ourTeam = Walk.Typed(sample, setup + 40, "TeamSetup");
        long owner = Walk.Int64(sample, ourTeam + 24);
        int battleTeamCapacity = hydra ? 6 : 5;
        var (list, readSlots) = Walk.ListOf(sample, Walk.Typed(sample, ourTeam + 40, "List`1"), battleTeamCapacity);
        // The team must be exactly full, with six slots for Hydra and five for Chimera; a partial
        // team throws.
        if (battleId == Guid.Empty || raidType <= 0 || owner <= 0 ||
            difficulty is null || difficulty < (hydra ? 0 : 1) || difficulty > (hydra ? 3 : 6) ||
            readSlots != battleTeamCapacity)
        {
            throw new IOException("The weekly clan boss setup identity or squad size is invalid.");
        }
        // Champions come back ordered by slot uid, not by list order. For example, uids 7 then 3
        // holding heroes 40 and 55 yield [55, 40].
        var slotsByUid = new SortedDictionary<int, int>();
        var heroIds = new HashSet<int>();
        for (int slot = 0; slot < readSlots; slot++)
        {
            long setupSlot = Walk.Typed(sample, list + 32 + slot * 8, "HeroSlotSetup");
            int uid = Walk.Int32(sample, setupSlot + 28);
            int heroId = Walk.Int32(sample, setupSlot + 44);
            // Each slot must belong to the team owner and carry a positive hero id, and neither
            // the hero id nor the uid may repeat.
            if (Walk.Int64(sample, setupSlot + 32) != owner || heroId <= 0 ||
                !heroIds.Add(heroId) || !slotsByUid.TryAdd(uid, heroId))
            {
                throw new IOException("The weekly clan boss setup contains a foreign or duplicate champion.");
            }
        }
        long? justBefore = SemanticWalk.NullableInt64(sample, setup + 104);
        return new WeeklyClanBossBattle(
            hydra ? WeeklyClanBossKind.Hydra : WeeklyClanBossKind.Chimera,
            difficulty.Value,
            raidType,
            battleId,
            owner,
            [.. slotsByUid.Values],
            result,
            justBefore);
    }

    /// <summary>
    /// Matches by class name or by key, so a view that shares the key under another name also
    /// counts. No match gives 0, while several matches, or one match whose name or key disagrees,
    /// throws.
    /// </summary>
    private static long FindUnique(IReadMemory sample, ArenaReader.OpenView[] views, string name, int? key)
    {
        var matches = views.Where(view => view.ContextClass == name || view.Key == key).ToArray();
        if (matches.Length == 0)
        {
            return 0;
        }
        if (matches.Length != 1 || matches[0] is not { } view ||
            name != view.ContextClass || (key.HasValue && view.Key != key))
        {
            throw new IOException($"The weekly clan boss view {name} is ambiguous.");
        }
        return Walk.Typed(sample, view.Context + 32, name);
    }
}

/// <summary>
/// Pairs a difficulty id with the health left and an optional count of own spent keys.
/// </summary>
public sealed record WeeklyClanBossDifficulty(
    int Id,
    long HealthLeft,
    int? OwnSpentKeys);
