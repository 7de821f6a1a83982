/*
 * Registers Grim Forest command handlers on a CommandTable. Each handler checks the request
 * against the shared GrimForestSection and the account, and throws a Refusal when a precondition
 * fails. Otherwise it changes that state and returns a success reply that echoes chosen payload
 * members. Every accepted command ends in Changed, which rewrites the forest memory and refreshes
 * state.Memory; Register does this once up front, so memory matches the state before any command
 * runs. The handlers share the forest's screen, popups, team dialog and result, so a fight only
 * works in order: open_team sets the dialog, draw fills the slot's heroes, team needs at least
 * five drawn and leaves a result, and finish clears that result.
 */
using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// foggy_forest_*, grim_forest_* and area_quest, answered from the state's Grim Forest. A footprint
/// spends one Distorted Energy and reveals its tile (an empty one is passed and opens its links); a
/// draw fills the slot's drawn heroes and shows the roll overlay; a team start closes the overlay
/// and dialog, spends one energy and fights at once, leaving the finish dialog (a win passes the
/// tile); a chest close shows the next popup; a trait card is taken on the level-up's card
/// selection. Each echoes its request. A step the client's screen or the forest does not allow is
/// NAV_PRECONDITION_UNMET.
/// </summary>
public sealed class GrimForestCommands(GameState state, GrimForestMemory memory)
{
    public static void Register(CommandTable table, GameState state)
    {
        var memory = new GrimForestMemory(state, state.Memory);
        memory.Write();
        state.Memory.Refresh();
        var commands = new GrimForestCommands(state, memory);
        table.Add("foggy_forest_footprint", commands.Footprint);
        table.Add("foggy_forest_chest", commands.Chest);
        table.Add("foggy_forest_draw", commands.Draw);
        table.Add("foggy_forest_team", commands.Team);
        table.Add("foggy_forest_open_team", commands.OpenTeam);
        table.Add("foggy_forest_collect", commands.Collect);
        table.Add("foggy_forest_finish", commands.Finish);
        table.Add("foggy_forest_navigation", commands.Navigation);
        table.Add("grim_forest_vendor", commands.Vendor);
        table.Add("grim_forest_trait_card", commands.TraitCard);
        table.Add("area_quest", commands.AreaQuest);
    }

    private long Energy
    {
        get => (long)state.Account.Resources.GetValueOrDefault(GrimForestSection.Energy);
        set => state.Account.Resources[GrimForestSection.Energy] = value;
    }

    private static Refusal Unmet(string cmd, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet(cmd, detail));

    /// <summary>The forest of the request's account and rotation.</summary>
    private GrimForestSection Forest(string cmd, JsonElement payload, bool rotation = true)
    {
        var forest = state.GrimForest ?? throw new Refusal("CAPABILITY_DISABLED",
            ErrorMessages.CapabilityDisabled("grim-forest", "this account's Grim Forest"));
        if (CommandTable.Long(cmd, payload, "accountId") != state.Account.Id) throw Unmet(cmd, "the account is not the client's");
        if (rotation && CommandTable.Long(cmd, payload, "rotation") != forest.Rotation)
            throw Unmet(cmd, $"rotation {forest.Rotation} is loaded");
        return forest;
    }

    /// <summary>The slot of an idle map of the request's difficulty, with nothing over it.</summary>
    private static GrimForestSlotSection MapSlot(string cmd, GrimForestSection forest, JsonElement payload)
    {
        int difficulty = (int)CommandTable.Long(cmd, payload, "difficulty"), id = (int)CommandTable.Long(cmd, payload, "slot");
        if (forest.Screen != "map" || forest.MapDifficulty != difficulty)
            throw Unmet(cmd, $"the map of difficulty {difficulty} is not open");
        if (forest.Popups.Count > 0 || forest.Team != null || forest.Result != null)
            throw Unmet(cmd, "a popup or dialog covers the map");
        var slot = forest.Difficulty(difficulty)?.Slot(id) ?? throw Unmet(cmd, $"slot {id} is not on the map");
        if (slot.State != "Opened" || slot.Opened) throw Unmet(cmd, $"slot {id} is not open");
        return slot;
    }

    /// <summary>A tile passed: its progress completed and its hidden links opened.</summary>
    private static void Pass(GrimForestDifficultySection difficulty, GrimForestSlotSection slot)
    {
        slot.Opened = true;
        slot.State = "Passed";
        foreach (var link in slot.Connections.Select(difficulty.Slot))
            if (link is { State: "Hidden" or "Visible" }) link.State = "Opened";
    }

    private byte[] Changed(byte[] reply)
    {
        memory.Write();
        state.Memory.Refresh();
        return reply;
    }

    private static byte[] Echo(long id, JsonElement payload, params string[] members) =>
        CommandTable.Success(id, w => Members(w, payload, members));

    private static void Members(Utf8JsonWriter w, JsonElement payload, params string[] members)
    {
        foreach (var name in members)
        {
            w.WritePropertyName(name);
            payload.GetProperty(name).WriteTo(w);
        }
    }

    private byte[] Footprint(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_footprint";
        var forest = Forest(cmd, payload);
        var slot = MapSlot(cmd, forest, payload);
        if (GrimForestMemory.DisplayKind(slot) != 8 || slot.Revealed != null) throw Unmet(cmd, $"slot {slot.Id} is no unrevealed footprint");
        if (CommandTable.Long(cmd, payload, "energy") != Energy || Energy < 1) throw Unmet(cmd, $"the Distorted Energy balance is {Energy}");
        Energy -= 1;
        slot.Revealed = slot.Reveals;
        if (GrimForestMemory.DisplayKind(slot) == 8) Pass(forest.Difficulty(forest.MapDifficulty)!, slot);
        return Changed(Echo(id, payload, "accountId", "difficulty", "slot", "energy", "rotation"));
    }

    private byte[] Chest(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_chest";
        var forest = Forest(cmd, payload, rotation: false);
        var popup = forest.Popups.FirstOrDefault() ?? throw Unmet(cmd, "no reward popup is open");
        if (CommandTable.Long(cmd, payload, "rewardType") != popup.RewardType || CommandTable.Long(cmd, payload, "prizes") != popup.Prizes)
            throw Unmet(cmd, $"the open popup is reward {popup.RewardType} with {popup.Prizes} prizes");
        if (payload.GetProperty("energy").ValueKind != JsonValueKind.Null && CommandTable.Long(cmd, payload, "energy") != Energy)
            throw Unmet(cmd, $"the Distorted Energy balance is {Energy}");
        forest.Popups.RemoveAt(0);
        return Changed(Echo(id, payload, "accountId", "rewardType", "prizes", "energy"));
    }

    /// <summary>The open team dialog of the request's difficulty and slot.</summary>
    private static GrimForestTeamSection Dialog(string cmd, GrimForestSection forest, JsonElement payload)
    {
        int difficulty = (int)CommandTable.Long(cmd, payload, "difficulty"), slot = (int)CommandTable.Long(cmd, payload, "slot");
        return forest.Team is { } team && team.Difficulty == difficulty && team.Slot == slot
            ? team
            : throw Unmet(cmd, $"the team dialog of {difficulty}/{slot} is not open");
    }

    private byte[] Draw(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_draw";
        var forest = Forest(cmd, payload);
        var team = Dialog(cmd, forest, payload);
        var slot = forest.Difficulty(team.Difficulty)!.Slot(team.Slot)!;
        if (team.HadRolled || slot.Drawn is { Count: > 0 }) throw Unmet(cmd, "the slot is already drawn; a redraw has a price");
        if (forest.HeroPool.Count == 0) throw Unmet(cmd, "no heroes can be drawn");
        slot.Drawn = [.. forest.HeroPool.Distinct()];
        team.HadRolled = true;
        team.Overlay = true;
        return Changed(Echo(id, payload, "accountId", "difficulty", "slot", "rotation"));
    }

    private byte[] Team(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_team";
        var forest = Forest(cmd, payload);
        var team = Dialog(cmd, forest, payload);
        var difficulty = forest.Difficulty(team.Difficulty)!;
        var slot = difficulty.Slot(team.Slot)!;
        if (slot.Drawn is not { Count: >= 5 } drawn) throw Unmet(cmd, "fewer than five heroes are drawn");
        if (team.Squad.Count(hero => hero != 0) is not (0 or 5)) throw Unmet(cmd, "the squad is partly filled");
        if (Energy < 1) throw Unmet(cmd, "no Distorted Energy is left");
        team.Overlay = false;
        team.Squad = [.. drawn.Take(5)];
        Energy -= 1;
        bool won = forest.NextFightWon();
        forest.Team = null;
        forest.Result = new GrimForestResultSection
        {
            BattleSetupId = Guid.NewGuid().ToString("D"), ResultType = won ? 1 : 2, StageId = slot.StageId ?? 0,
            Slot = slot.Id, Difficulty = difficulty.Id, Revision = forest.Rotation,
        };
        if (won) Pass(difficulty, slot);
        return Changed(Echo(id, payload, "accountId", "difficulty", "slot", "rotation"));
    }

    private byte[] OpenTeam(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_open_team";
        var forest = Forest(cmd, payload);
        var slot = MapSlot(cmd, forest, payload);
        if (GrimForestMemory.DisplayKind(slot) != CommandTable.Long(cmd, payload, "mapElementType"))
            throw Unmet(cmd, $"slot {slot.Id} shows element {GrimForestMemory.DisplayKind(slot)}");
        forest.Team = new GrimForestTeamSection { Difficulty = forest.MapDifficulty, Slot = slot.Id };
        return Changed(Echo(id, payload, "accountId", "difficulty", "slot", "mapElementType", "rotation"));
    }

    private byte[] Collect(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_collect";
        var forest = Forest(cmd, payload);
        var slot = MapSlot(cmd, forest, payload);
        var kind = GrimForestMemory.DisplayKind(slot);
        if (kind != CommandTable.Long(cmd, payload, "mapElementType")) throw Unmet(cmd, $"slot {slot.Id} shows element {kind}");
        if (CommandTable.Long(cmd, payload, "energy") != Energy || Energy < 1) throw Unmet(cmd, $"the Distorted Energy balance is {Energy}");
        Energy -= 1;
        Pass(forest.Difficulty(forest.MapDifficulty)!, slot);
        // A chest (9 small .. 11 big) shows its pick (63 bronze .. 61 gold); an altar its allocation.
        forest.Popups.Add(kind is >= 9 and <= 12
            ? new GrimForestPopupSection { RewardType = kind == 12 ? 61 : 72 - kind, Prizes = 1 }
            : new GrimForestPopupSection { RewardType = kind + 51 });
        return Changed(Echo(id, payload, "accountId", "difficulty", "slot", "mapElementType", "energy", "rotation"));
    }

    private byte[] Finish(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_finish";
        var forest = Forest(cmd, payload);
        var battle = CommandTable.Text(cmd, payload, "battleSetupId");
        if (forest.Result is not { } result || result.BattleSetupId != battle || result.ResultType != CommandTable.Long(cmd, payload, "resultType"))
            throw Unmet(cmd, $"no finish dialog of battle {battle} is open");
        forest.Result = null;
        return Changed(Echo(id, payload, "accountId", "battleSetupId", "resultType", "rotation"));
    }

    private byte[] Navigation(long id, JsonElement payload)
    {
        const string cmd = "foggy_forest_navigation";
        var forest = Forest(cmd, payload, rotation: false);
        var operation = CommandTable.Text(cmd, payload, "operation");
        if (forest.Popups.Count > 0 || forest.Team != null || forest.Result != null)
            throw Unmet(cmd, "a popup or dialog is open");
        switch (operation)
        {
            case "enter" when forest.Screen == "bastion":
                forest.Screen = "map";
                forest.MapDifficulty = forest.Selected ?? 1;
                break;
            case "hard" or "normal" when forest.Screen == "map":
                forest.Selected = operation == "hard" ? 2 : 1;
                forest.MapDifficulty = forest.Selected.Value;
                break;
            case "leave" when forest.Screen == "map":
                forest.Screen = "bastion";
                break;
            default:
                throw Unmet(cmd, $"'{operation}' is not possible from the {forest.Screen}");
        }
        return Changed(Echo(id, payload, "accountId", "operation"));
    }

    /// <summary>Step 0 opens the Vendor over the idle map, 1 opens an offer's confirmation, 2 buys
    /// the confirmed offer (its price leaves the balance), 3 closes the Vendor.</summary>
    private byte[] Vendor(long id, JsonElement payload)
    {
        const string cmd = "grim_forest_vendor";
        var forest = Forest(cmd, payload);
        int step = (int)CommandTable.Long(cmd, payload, "step"), item = (int)CommandTable.Long(cmd, payload, "itemId");
        if (forest is not { Screen: "map", Vendor: { } vendor } || CommandTable.Long(cmd, payload, "difficultyId") != forest.MapDifficulty)
            throw Unmet(cmd, "no Grim Forest vendor is on this map");
        if (forest.Popups.Count > 0 || forest.Team != null || forest.Result != null)
            throw Unmet(cmd, "a popup or dialog covers the map");
        if (step == 0 ? vendor.Open : !vendor.Open || vendor.Detail != null && step != 2)
            throw Unmet(cmd, vendor.Open ? "the Vendor is already open or shows a confirmation" : "the Vendor is not open");
        if (step is 1 or 2)
        {
            var offer = vendor.Offers.FirstOrDefault(o => o.ItemId == item && o.Currency == CommandTable.Long(cmd, payload, "currencyId")
                && o.Price == CommandTable.Long(cmd, payload, "amount") && o.Count == CommandTable.Long(cmd, payload, "purchaseCount"))
                ?? throw Unmet(cmd, $"no offer {item} at that price and count is listed");
            if (step == 2)
            {
                var balance = state.Account.Resources.GetValueOrDefault(offer.Currency);
                if (vendor.Detail != item || balance < offer.Price || offer.Locked || offer.Count >= offer.Limit)
                    throw Unmet(cmd, $"offer {item} is not confirmed or not affordable");
                state.Account.Resources[offer.Currency] = balance - offer.Price;
                offer.Count++;
                offer.Purchased |= offer.Type == 2;
            }
            vendor.Detail = step == 1 ? item : null;
        }
        else
            vendor.Open = step == 0;
        return Changed(Echo(id, payload, "accountId", "rotation", "difficultyId", "step", "itemId", "currencyId", "amount", "purchaseCount"));
    }

    /// <summary>On the level-up overlay of the request's difficulty and squad level, no card opens
    /// the card selection; on the selection, a card takes that offer at its rank, clears the offers
    /// and leaves the overlay listed hidden.</summary>
    private byte[] TraitCard(long id, JsonElement payload)
    {
        const string cmd = "grim_forest_trait_card";
        var forest = Forest(cmd, payload);
        var difficulty = (int)CommandTable.Long(cmd, payload, "difficultyId");
        if (forest is not { Screen: "map", LevelUp: { Screen: "level-up" or "selection" } levelUp } || levelUp.Difficulty != difficulty
            || forest.Difficulty(difficulty)?.Squad is not { } squad)
            throw Unmet(cmd, $"no level-up of difficulty {difficulty} is open");
        if (CommandTable.Long(cmd, payload, "level") != squad.Level) throw Unmet(cmd, $"the squad is at level {squad.Level}");
        var card = payload.GetProperty("cardId");
        if (card.ValueKind == JsonValueKind.Null != (levelUp.Screen == "level-up"))
            throw Unmet(cmd, levelUp.Screen == "level-up" ? "the card selection is not open" : "the card selection is open");
        if (card.ValueKind == JsonValueKind.Null)
            levelUp.Screen = "selection";
        else
        {
            var offer = squad.Offers.FirstOrDefault(o => o.Id == card.GetInt32()) ?? throw Unmet(cmd, $"card {card} is not offered");
            squad.Cards[offer.Id] = offer.Rank;
            squad.Offers.Clear();
            levelUp.Screen = "closed";
        }
        return Changed(Echo(id, payload, "accountId", "difficultyId", "level", "rotation", "cardId"));
    }

    /// <summary>A forest target is an opened quest row of the Grim Forest category (27) whose
    /// reward a claim gives; a city target is one of the state's area quest rewards.</summary>
    private byte[] AreaQuest(long id, JsonElement payload)
    {
        const string cmd = "area_quest";
        if (CommandTable.Long(cmd, payload, "accountId") != state.Account.Id) throw Unmet(cmd, "the account is not the client's");
        string kind = CommandTable.Text(cmd, payload, "kind"), step = CommandTable.Text(cmd, payload, "step");
        int difficulty = (int)CommandTable.Long(cmd, payload, "difficulty"), target = (int)CommandTable.Long(cmd, payload, "targetId");
        if (step is not ("claim" or "inspect"))
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"step '{step}' is neither claim nor inspect"));
        if (kind == "forest" && state.GrimForest is { } forest && CommandTable.Long(cmd, payload, "rotation") != forest.Rotation)
            throw Unmet(cmd, $"rotation {forest.Rotation} is loaded");
        var row = kind == "forest" ? state.Quests.FirstOrDefault(q => q.Id == target && q.CategoryId == 27) : null;
        var reward = kind == "forest" ? null : state.AreaQuests.FirstOrDefault(q => q.Kind == kind && q.Difficulty == difficulty && q.TargetId == target);
        bool claimed = row?.PrizeGiven ?? reward?.Claimed ?? false;
        if (step == "claim")
        {
            if (row is not { StateId: 30, PrizeGiven: false } && reward is not { Claimed: false })
                throw Unmet(cmd, $"{kind} target {target} has no reward to claim");
            if (row != null)
            {
                row.PrizeGiven = true;
                foreach (var (resource, amount) in row.Prize)
                    state.Account.Resources[resource] = state.Account.Resources.GetValueOrDefault(resource) + amount;
            }
            if (reward != null) reward.Claimed = true;
        }
        var reply = step == "claim" ? "pending" : claimed ? "succeeded" : "unknown";
        return Changed(CommandTable.Success(id, w =>
        {
            Members(w, payload, "accountId", "rotation", "kind", "difficulty", "targetId", "step");
            w.WriteString("state", reply);
        }));
    }
}
