/*
 * Write finds the shared stage trunk objects, or creates them, and builds a fresh set of forest
 * objects from the state's GrimForest section. It points the trunk fields at them and then calls
 * OpenViews, which drops the entries it published on the previous call before adding the current
 * screen's views and writing their view-context payloads. Map and UserMap build one block per
 * difficulty. The small helpers wrap plain values in the property, list, nullable and resource
 * objects that those fields hold.
 */
namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// Lays the state's Grim Forest out as the Grim Forest readers walk it: the forest model under
/// SharedModelManager's statics (static map, loaded rotation maps) and under the UserWrapper (the
/// account's progress and squad cards, the selected difficulty), and the open views (map with its
/// HUD, reward popup, team dialog with its squad, roll overlay, squad level-up, finish dialog,
/// Bastion). The shared trunk objects (StaticData, DynamicData, the stage wrappers) are taken where
/// another section laid them and laid where none did. Every Write lays the forest's blocks anew and
/// repoints the fields last.
/// </summary>
public sealed class GrimForestMemory(GameState state, StandInMemory memory)
{
    public const int MapKey = 2500, HudKey = 2501, TeamKey = 2503, PopupKey = 2507, ResultKey = 2512, RollKey = 2520;
    public const int VendorKey = 2510, ChestInfoKey = 2514, CurioInfoKey = 2505;
    public const int LevelUpKey = 2521, CardSelectionKey = 2522;
    public const int VillageKey = 1032, VillageHudKey = 1033;
    private const int FoggyForestMapSource = 23;

    private NativeLayout Layout => memory.Layout;

    public void Write()
    {
        if (state.GrimForest is not { } forest) return;
        var statics = memory.SharedStatics();
        var staticData = memory.Field(statics + 8, "StaticData", "SharedModel.Meta.Core", 0x100);
        var staticStage = memory.Field(staticData + 72, "StaticStageData", "SharedModel.Meta.Stages", 0x100);
        var settings = memory.Field(staticStage + 48, "StageSettings", "SharedModel.Meta.Stages", 0x100);
        var dynamicStage = memory.Field(memory.Field(statics + 16, "DynamicData", "SharedModel.Meta.Core", 0x40) + 16,
            "DynamicStageData", "SharedModel.Meta.Stages", 0x100);
        var userStage = memory.Field(memory.Field(memory.UserWrapper + 64, "StageWrapper", "Client.Model", 0x40) + 48,
            "UpdatableUserStageData", "SharedModel.Meta.Stages", 0x100);

        var foggySettings = Object("FoggyForestSettings", 0x28);
        Layout.Write(foggySettings + 16, Flag(forest.FeatureEnabled));
        Layout.Write(foggySettings + 32, forest.UnlockLevel);
        var slots = forest.Difficulties.SelectMany(d => d.Slots).DistinctBy(s => s.Id).ToArray();
        var staticMap = Object("StaticFoggyForestMapData", 0x30);
        Layout.Write(staticMap + 40, memory.Dictionary(slots.Select(slot =>
        {
            var row = Object("StaticFoggyForestSlotData", 0x18);
            Layout.Write(row + 16, slot.Id);
            Layout.Write(row + 20, 1400 + slot.Zone);
            return (slot.Id, (long)row);
        }).ToArray()));
        var staticForest = Object("StaticFoggyForestData", 0x20);
        Layout.Write(staticForest + 24, staticMap);

        var dynamic = Object("FoggyForestData", 0x30);
        Layout.Write(dynamic + 16, forest.Rotation);
        Layout.Write(dynamic + 40, memory.List(forest.Difficulties.Select(Map).ToArray()));

        nint user = 0;
        if (forest.Progress is { } progress)
        {
            user = Object("UserFoggyForestData", 0x20);
            Layout.Write(user + 16, progress);
            Layout.Write(user + 24, memory.List(forest.Difficulties.Select(UserMap).ToArray()));
        }
        var wrapper = Object("FoggyForestWrapper", 0x80);
        Nullable(wrapper + 112, forest.Selected);

        Layout.Write(settings + 104, foggySettings);
        Layout.Write(staticStage + 96, staticForest);
        Layout.Write(dynamicStage + 64, dynamic);
        Layout.Write(userStage + 152, user);
        Layout.Write(memory.UserWrapper + 656, wrapper);
        OpenViews(forest);
    }

    private nint Object(string name, int size) => memory.Object(memory.Class(name, "SharedModel.Meta.Stages.FoggyForest"), size);

    private nint Map(GrimForestDifficultySection difficulty)
    {
        var map = Object("FoggyForestDifficultyData", 0x58);
        Layout.Write(map + 16, difficulty.Id);
        Layout.Write(map + 48, memory.Dictionary(difficulty.Slots.Select(slot =>
        {
            var row = Object("FoggyForestSlotData", 0x40);
            Layout.Write(row + 16, slot.Id);
            Nullable(row + 20, slot.StageId);
            Layout.Write(row + 28, slot.Kind);
            Layout.Write(row + 48, Ints(slot.Connections));
            return (slot.Id, (long)row);
        }).ToArray()));
        if (difficulty.RoamingBosses is { } bosses)
        {
            // Entries of 16 bytes: hash, next, hero base type id, slot id.
            var entries = memory.Object(memory.Class("Entry[]", "System.Collections.Generic"), 0x20 + 16 * Math.Max(bosses.Count, 1));
            Layout.Write(entries + 0x18, (long)bosses.Count);
            int at = 0x20;
            foreach (var (hero, slot) in bosses)
            {
                Layout.Write(entries + at, hero & int.MaxValue);
                Layout.Write(entries + at + 4, -1);
                Layout.Write(entries + at + 8, hero);
                Layout.Write(entries + at + 12, slot);
                at += 16;
            }
            // Only the entries array and the count are set, and no buckets array is laid. A walk
            // over the entries finds every boss, but a hashed lookup would not, unlike a .NET
            // Dictionary, which indexes its entries through its buckets.
            var dictionary = memory.Object(memory.Class("Dictionary`2", "System.Collections.Generic"), 0x50);
            Layout.Write(dictionary + 0x18, entries);
            Layout.Write(dictionary + 0x20, bosses.Count);
            Layout.Write(map + 80, dictionary);
        }
        return map;
    }

    private nint UserMap(GrimForestDifficultySection difficulty)
    {
        var map = Object("UserFoggyForestDifficultyData", 0x48);
        Layout.Write(map + 16, difficulty.Id);
        if (difficulty.DeckSetUp is { } setUp)
        {
            var decks = Object("UserFoggyForestDecksData", 0x18);
            Layout.Write(decks + 16, memory.List(setUp ? [Object("UserFoggyForestDeckData", 0x18)] : []));
            Layout.Write(map + 32, decks);
        }
        if (difficulty.HasProgress)
        {
            Layout.Write(map + 56, memory.Dictionary(difficulty.Slots.Where(slot => slot.HasRow).Select(slot =>
            {
                var row = Object("UserFoggyForestStageSlot", 0x30);
                Layout.Write(row + 16, Flag(slot.Opened));
                Layout.Write(row + 24, slot.Drawn is { } drawn ? Ints(drawn) : 0);
                if (slot.Revealed is { } revealed)
                {
                    var content = Object("UserFoggyForestSlotContent", 0x20);
                    Nullable(content + 24, revealed);
                    Layout.Write(row + 40, content);
                }
                return (slot.Id, (long)row);
            }).ToArray()));
        }
        if (difficulty.Squad is { } squad)
        {
            var cards = Object("UserFoggyForestSquadData", 0x28);
            Layout.Write(cards + 16, squad.Level);
            Layout.Write(cards + 24, memory.List(squad.Cards.Select(card =>
            {
                var owned = Object("UserFoggyForestTraitCard", 0x18);
                Layout.Write(owned + 16, card.Key);
                Layout.Write(owned + 20, card.Value);
                return owned;
            }).ToArray()));
            Layout.Write(cards + 32, memory.List(squad.Offers.Select(card =>
            {
                var offer = Object("FoggyForestTraitCardOffer", 0x30);
                Layout.Write(offer + 16, card.Id);
                Nullable(offer + 20, card.Rank);
                Nullable(offer + 28, card.Rarity);
                Layout.Write(offer + 40, Ints(card.Stats));
                return offer;
            }).ToArray()));
            Layout.Write(map + 64, cards);
        }
        return map;
    }

    /// <summary>Publishes the forest's views in the open-view list (after any other views the
    /// state holds) and writes their payloads.</summary>
    private void OpenViews(GrimForestSection forest)
    {
        state.OpenViews.RemoveAll(_published.Contains);
        _published.Clear();
        void Add(int key, string name, int visibility = 1)
        {
            _published.Add(new OpenViewState { Key = key, Context = name, Visibility = visibility });
            state.OpenViews.Add(_published[^1]);
        }
        if (forest.Screen == "bastion")
        {
            Add(VillageKey, "VillageContext");
            Add(VillageHudKey, "VillageHUDContext");
        }
        else if (forest.Screen == "map")
        {
            MapContext(forest, memory.ViewContext("FoggyForestMapContext"));
            Add(MapKey, "FoggyForestMapContext");
            Hud(forest, memory.ViewContext("FoggyForestHUDContext"));
            Add(HudKey, "FoggyForestHUDContext");
        }
        if (forest is { Screen: "map", Vendor: { Open: true } vendor })
        {
            var shop = memory.ViewContext("FoggyForestShopDialogContext");
            var items = Context("UserContextList`1", 0x80);
            Layout.Write(items + 120, memory.List(vendor.Offers.Select(offer => Offer(forest, offer)).ToArray()));
            Layout.Write(shop + 104, items);
            Add(VendorKey, "FoggyForestShopDialogContext");
            if (vendor.Offers.FirstOrDefault(offer => offer.ItemId == vendor.Detail) is { } detail)
            {
                var name = detail.Type == 2 ? "FoggyForestShopChestInfoOverlayContext" : "FoggyForestShopCurioInfoOverlayContext";
                var info = memory.Object(memory.Class("State", "Client.ViewModel.Contextes.Shop"), 0x28);
                Layout.Write(info + 0x10, detail.ItemId);
                Layout.Write(info + 0x14, forest.MapDifficulty);
                if (detail.Type == 2)
                {
                    Layout.Write(info + 0x18, Price(detail));
                    Layout.Write(info + 0x20, detail.BlackMarketItemId % 100 - 31);
                }
                else
                    Layout.Write(info + 0x20, Price(detail));
                Layout.Write(memory.ViewContext(name) + 0x68, info);
                Add(detail.Type == 2 ? ChestInfoKey : CurioInfoKey, name);
            }
        }
        if (forest is { Screen: "map", LevelUp: { } levelUp })
        {
            var name = levelUp.Screen == "level-up" ? "FoggyForestLevelUpOverlayContext" : "FoggyForestLevelUpCardSelectionOverlayContext";
            Layout.Write(memory.ViewContext(name) + 112, IntProperty(levelUp.Difficulty));
            Add(levelUp.Screen == "level-up" ? LevelUpKey : CardSelectionKey, name, levelUp.Screen == "closed" ? 0 : 1);
        }
        if (forest.Popups.FirstOrDefault() is { } popup)
        {
            var name = popup.RewardType switch
            {
                >= 61 and <= 63 => "GachaChestOverlayContext",
                >= 65 and <= 67 => "FoggyForestAltarRewardOverlayContext",
                68 => "FoggyForestMainBossKeysAcquiredOverlayContext",
                69 => "FoggyForestMainBossUnlockedOverlayContext",
                _ => "CuriosCongratulationsOverlayContext",
            };
            var overlay = memory.ViewContext(name);
            Layout.Write(overlay + 100, (byte)0);
            if (popup.RewardType is >= 61 and <= 63)
            {
                var chest = memory.Object(memory.Class("State", "Client.ViewModel.Contextes.Chests"), 0x28);
                Layout.Write(chest + 24, memory.List(Enumerable.Range(0, popup.Prizes)
                    .Select(_ => memory.Object(memory.Class("UserPrize", "SharedModel.Meta.Prizes"), 0x20)).ToArray()));
                Layout.Write(chest + 32, popup.RewardType);
                Layout.Write(overlay + 104, chest);
            }
            else if (popup.RewardType is >= 65 and <= 67)
                Layout.Write(overlay + 112, IntProperty(popup.RewardType - 65));
            Add(PopupKey, name);
        }
        if (forest.Team is { } team)
        {
            TeamDialog(forest, team, memory.ViewContext("HeroesSelectionFoggyForestDialogContext"));
            Add(TeamKey, "HeroesSelectionFoggyForestDialogContext");
            if (team.Overlay)
            {
                var roll = memory.ViewContext("FoggyForestRollHeroesOverlayContext");
                Layout.Write(roll + 112, IntProperty(team.Difficulty));
                Layout.Write(roll + 120, team.Slot);
                Layout.Write(roll + 128, Ints(Drawn(forest, team)));
                Add(RollKey, "FoggyForestRollHeroesOverlayContext");
            }
        }
        if (forest.Result is { } result)
        {
            Finish(result, memory.ViewContext("BattleFinishFoggyForestDialogContext"));
            Add(ResultKey, "BattleFinishFoggyForestDialogContext");
        }
    }

    /// <summary>The open-view entries the last Write published.</summary>
    private readonly List<OpenViewState> _published = [];

    /// <summary>One FoggyForestShopItemContext: its flags, displayed type and counts, ids and price.</summary>
    private nint Offer(GrimForestSection forest, GrimForestOfferSection offer)
    {
        var item = Context("FoggyForestShopItemContext", 0xE0);
        Layout.Write(item + 0x58, BoolProperty(offer.Locked));
        Layout.Write(item + 0x60, BoolProperty(offer.Purchased));
        Layout.Write(item + 0x68, BoolProperty(offer.FullyUpgraded));
        Layout.Write(item + 0x70, IntProperty(offer.Type));
        Layout.Write(item + 0x80, IntProperty(offer.Count));
        Layout.Write(item + 0x88, IntProperty(offer.Limit));
        Layout.Write(item + 0xBC, offer.ItemId);
        Layout.Write(item + 0xC0, offer.BlackMarketItemId);
        Layout.Write(item + 0xC4, offer.Type);
        Layout.Write(item + 0xC8, forest.MapDifficulty);
        Layout.Write(item + 0xD8, Price(offer));
        return item;
    }

    /// <summary>The generated cost: Resources with one currency entry (a double amount).</summary>
    private nint Price(GrimForestOfferSection offer)
    {
        var resources = memory.Object(memory.Class("Resources", "SharedModel.Meta.Resources"), 0x20);
        Layout.Write(resources + 0x10, memory.Dictionary([(offer.Currency, BitConverter.DoubleToInt64Bits(offer.Price))]));
        return resources;
    }

    private nint Context(string name, int size) => memory.Object(memory.Class(name, "Client.ViewModel"), size);

    private void MapContext(GrimForestSection forest, nint map)
    {
        var tiles = forest.Difficulty(forest.MapDifficulty)?.Slots.Select(slot =>
        {
            var tile = Context("FoggyForestMapItemContext", 0x100);
            var kind = DisplayKind(slot);
            Layout.Write(tile + 104, IntProperty(slot.Id));
            Layout.Write(tile + 112, IntProperty(kind));
            Layout.Write(tile + 120, IntProperty(slot.Zone));
            Layout.Write(tile + 128, IntProperty(slot.StateValue));
            Layout.Write(tile + 208, forest.MapDifficulty);
            Layout.Write(tile + 212, slot.Id);
            Layout.Write(tile + 240, kind);
            return tile;
        }).ToArray() ?? [];
        var items = Context("UserContextList`1", 0x80);
        Layout.Write(items + 120, memory.List(tiles));
        Layout.Write(map + 144, items);
    }

    /// <summary>What a tile shows: Hidden until seen, then the revealed element or the raw one.</summary>
    internal static int DisplayKind(GrimForestSlotSection slot) => slot.StateValue == 1 ? 18 : slot.Revealed switch
    {
        1 or 2 or 3 => 17,
        4 => 1,
        5 => 2,
        7 => 8,
        8 => 9,
        9 => 10,
        10 => 11,
        _ => slot.Kind,
    };

    private void Hud(GrimForestSection forest, nint hud)
    {
        var policy = Context("FoggyForestExpirePolicy", 0x18);
        Layout.Write(policy + 16, forest.Rotation);
        var dropdown = Context("FoggyForestDifficultyDropdownContext", 0x90);
        Layout.Write(dropdown + 96, BoolProperty(false));
        Layout.Write(dropdown + 104, IntProperty(forest.MapDifficulty));
        Layout.Write(dropdown + 128, policy);
        Layout.Write(dropdown + 136, Ints(forest.Difficulties.Select(d => d.Id).ToArray()));
        // The reader publishes +120 as the deck set-up flag and +112 as the quest-reward flag.
        Layout.Write(hud + 112, BoolProperty(false));
        Layout.Write(hud + 120, BoolProperty(forest.Difficulty(forest.MapDifficulty)?.DeckSetUp == true));
        Layout.Write(hud + 136, dropdown);
        Layout.Write(hud + 176, policy);
    }

    private static IReadOnlyList<int> Drawn(GrimForestSection forest, GrimForestTeamSection team) =>
        forest.Difficulty(team.Difficulty)?.Slot(team.Slot)?.Drawn ?? [];

    private void TeamDialog(GrimForestSection forest, GrimForestTeamSection team, nint dialog)
    {
        var stage = memory.Object(memory.Class("Stage", "SharedModel.Meta.Stages"), 0x30);
        Layout.Write(stage + 16, forest.Difficulty(team.Difficulty)?.Slot(team.Slot)?.StageId ?? 0);
        Layout.Write(stage + 40, team.Capacity);
        var heroSlots = team.Squad.Select(hero =>
        {
            var slot = Context("HeroSlotContext", 0xD8);
            Layout.Write(slot + 208, hero);
            return slot;
        }).ToArray();
        var slotList = Context("ContextList`1", 0x80);
        Layout.Write(slotList + 120, memory.List(heroSlots));
        var squad = Context("HeroesSquadContext`1", 0xB0);
        Layout.Write(squad + 168, slotList);
        Layout.Write(dialog + 312, squad);
        Layout.Write(dialog + 384, BoolProperty(team.HadRolled));
        Layout.Write(dialog + 416, IntProperty(team.Difficulty));
        Layout.Write(dialog + 424, IntProperty(team.RefreshCount));
        Layout.Write(dialog + 496, stage);
        Layout.Write(dialog + 504, state.Account.Id);
        Layout.Write(dialog + 512, team.Slot);
        Layout.Write(dialog + 520, Ints(team.Deck));
        Layout.Write(dialog + 528, Ints(Drawn(forest, team)));
    }

    private void Finish(GrimForestResultSection result, nint dialog)
    {
        var setup = memory.Object(memory.Class("BattleSetup", "SharedModel.Battle.Core"), 0xC0);
        var guid = Guid.Parse(result.BattleSetupId).ToByteArray();
        for (int i = 0; i < guid.Length; i++) Layout.Write(setup + 0x10 + i, guid[i]);
        Layout.Write(setup + 0x38, result.StageId);
        Nullable(setup + 0xA0, result.Slot);
        Layout.Write(setup + 0xA8, (byte)1);
        Layout.Write(setup + 0xB0, result.Revision);
        var battle = memory.Object(memory.Class("BattleResult", "SharedModel.Battle.Core"), 0x20);
        Layout.Write(battle + 0x10, result.ResultType);
        Layout.Write(battle + 0x18, setup);
        var dialogState = memory.Object(memory.Class("BattleFinishDialogState", "Client.ViewModel.Contextes"), 0x90);
        Layout.Write(dialogState + 0x10, battle);
        Layout.Write(dialogState + 0x24, FoggyForestMapSource);
        Layout.Write(dialog + 0x60, dialogState);
        Layout.Write(dialog + 0xA8, IntProperty(result.ResultType));
    }

    /// <summary>An IntProperty wrapper (value at +36).</summary>
    private nint IntProperty(int value)
    {
        var property = memory.Object(memory.Class("IntProperty", "Client.ViewModel.Properties"), 0x28);
        Layout.Write(property + 36, value);
        return property;
    }

    /// <summary>A BoolProperty wrapper (value at +33).</summary>
    private nint BoolProperty(bool value)
    {
        var property = memory.Object(memory.Class("BoolProperty", "Client.ViewModel.Properties"), 0x28);
        Layout.Write(property + 33, Flag(value));
        return property;
    }

    /// <summary>A List`1 of ints (4-byte items from +0x20 of its array).</summary>
    private nint Ints(IReadOnlyList<int> values)
    {
        var array = memory.Object(memory.Class("Int32[]", "System"), 0x20 + 4 * Math.Max(values.Count, 1));
        Layout.Write(array + 0x18, (long)values.Count);
        for (int i = 0; i < values.Count; i++) Layout.Write(array + 0x20 + 4 * i, values[i]);
        var list = memory.Object(memory.Class("List`1", "System.Collections.Generic"), 0x28);
        Layout.Write(list + 0x10, array);
        Layout.Write(list + 0x18, values.Count);
        return list;
    }

    /// <summary>A Nullable&lt;int&gt;: the presence byte, the value 4 bytes on.</summary>
    private void Nullable(nint at, int? value)
    {
        Layout.Write(at, (byte)(value is null ? 0 : 1));
        Layout.Write(at + 4, value ?? 0);
    }

    private static byte Flag(bool value) => (byte)(value ? 1 : 0);
}
