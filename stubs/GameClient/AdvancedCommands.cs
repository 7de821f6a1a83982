using System.Globalization;
using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// forge_craft, gear_ascension, glyph_apply, mastery_unlock and weekly_clan_boss, answered from the
/// state. A quote prices the target against the account's current stocks; a submit whose quote or
/// stocks no longer match is refused (NAV_PRECONDITION_UNMET, or a Forge "conflict"), otherwise it
/// pays, changes the target, credits the request's quest and records the attempt, which an inspect
/// then reports. Every step checks the signed-in account.
/// </summary>
public sealed class AdvancedCommands(GameState state)
{
    public static void Register(CommandTable table, GameState state)
    {
        var memory = new AdvancedMemory(state, state.Memory);
        memory.Write();
        state.Memory.OnRefresh(memory.Write);
        var commands = new AdvancedCommands(state);
        table.Add("forge_craft", commands.ForgeCraft);
        table.Add("gear_ascension", commands.GearAscension);
        table.Add("glyph_apply", commands.GlyphApply);
        table.Add("mastery_unlock", commands.MasteryUnlock);
        table.Add("weekly_clan_boss", commands.WeeklyClanBoss);
    }

    private byte[] ForgeCraft(long id, JsonElement payload)
    {
        const string Cmd = "forge_craft";
        var forge = state.Forge ?? throw new Refusal("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled("forge", "this account's Forge"));
        var step = CommandTable.Text(Cmd, payload, "step");
        Account(Cmd, payload);
        int recipe = CommandTable.Int(Cmd, payload, "recipeId"), charm = CommandTable.Int(Cmd, payload, "charmId");
        var relicSlots = CommandTable.OptionalText(Cmd, payload, "relicSlots");
        var attempt = CommandTable.Text(Cmd, payload, "attemptId");
        // The price in ascending resource order, the order the request's stocks are written in.
        var price = (relicSlots is null
                ? forge.Recipes.GetValueOrDefault(recipe) ?? throw Unmet(Cmd, step, $"recipe {recipe} is not in the Forge")
                : relicSlots.Split(',').Select(slot => int.Parse(slot, CultureInfo.InvariantCulture)).GroupBy(slot => slot)
                    .ToDictionary(group => group.Key, group => group.Count() * forge.RelicUnits))
            .OrderBy(row => row.Key).ToArray();
        int CharmStock() => charm == 0 ? 0 : forge.Charms.GetValueOrDefault(charm);
        var stocks = string.Join(',', price.Select(row => Balance(row.Key).ToString(CultureInfo.InvariantCulture)));
        bool payable = stocks == CommandTable.Text(Cmd, payload, "stocks") && price.All(row => Balance(row.Key) >= row.Value)
            && (charm == 0 || CharmStock() > 0 && (step == "quote" || CharmStock() == CommandTable.Int(Cmd, payload, "charmBefore")));
        ForgeCraftSection? made = null;
        var replyState = step switch
        {
            "quote" => payable ? "quoted" : "conflict",
            "submit" when forge.Crafts.ContainsKey(attempt) || !payable => "conflict",
            "submit" => "submitted",
            _ => forge.Crafts.TryGetValue(attempt, out made) ? "succeeded" : "absent",
        };
        if (replyState == "submitted")
        {
            foreach (var (resource, amount) in price) Pay(resource, amount);
            if (charm != 0) forge.Charms[charm]--;
            int result = forge.NextResultId++;
            forge.Crafts[attempt] = relicSlots is null
                ? new() { ArtifactId = result, SetId = recipe / 1000, RarityId = forge.Rarity, Rank = 2 + recipe % 1000 / 10 }
                : new() { RelicResultId = result };
            Credit(CommandTable.Int(Cmd, payload, "questId"), 1);
            state.Memory.Refresh();
        }
        return CommandTable.Success(id, w =>
        {
            Echo(w, payload);
            w.WriteString("state", replyState);
            w.WriteNumber("charmStock", CharmStock());
            w.WriteNumber("artifactId", made?.ArtifactId ?? 0);
            w.WriteNumber("setId", made?.SetId ?? 0);
            w.WriteNumber("rarityId", made?.RarityId ?? 0);
            w.WriteNumber("rank", made?.Rank ?? 0);
            w.WriteBoolean("inbox", false);
            if (relicSlots is not null) w.WriteNumber("relicResultId", made?.RelicResultId ?? 0);
        });
    }

    private byte[] GearAscension(long id, JsonElement payload)
    {
        const string Cmd = "gear_ascension";
        Account(Cmd, payload);
        var gear = StoredGear(Cmd, CommandTable.Int(Cmd, payload, "gearId"));
        if (payload.GetProperty("quote") is { ValueKind: JsonValueKind.Object } quoted)
        {
            // A submit: the quote must still be the item's current one.
            var price = AscensionPrice(gear) ?? throw Unmet(Cmd, "ascend", $"gear {gear.Id} cannot ascend further");
            if (CommandTable.Int(Cmd, quoted, "revision") != gear.Revision || CommandTable.Int(Cmd, quoted, "level") != gear.Level
                || CommandTable.Int(Cmd, quoted, "resourceId") != price.ResourceId || CommandTable.Int(Cmd, quoted, "units") != price.Units
                || quoted.GetProperty("balance").GetInt64() != Balance(price.ResourceId) || Balance(price.ResourceId) < price.Units)
                throw Unmet(Cmd, "ascend", $"the quote of gear {gear.Id} is no longer current");
            Pay(price.ResourceId, price.Units);
            gear.Level++;
            gear.Revision++;
            Credit(CommandTable.Int(Cmd, payload, "questId"), 1);
            state.Memory.Refresh();
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("accountId", state.Account.Id);
            w.WriteNumber("gearId", gear.Id);
            w.WriteNumber("revision", gear.Revision);
            w.WriteNumber("level", gear.Level);
            w.WriteNumber("kind", gear.Kind);
            w.WriteNumber("rank", gear.Rank);
            if (AscensionPrice(gear) is not { } next)
            {
                w.WriteNull("quote");
                return;
            }
            w.WriteStartObject("quote");
            w.WriteNumber("revision", gear.Revision);
            w.WriteNumber("level", gear.Level);
            w.WriteNumber("resourceId", next.ResourceId);
            w.WriteNumber("units", next.Units);
            w.WriteNumber("balance", Balance(next.ResourceId));
            w.WriteEndObject();
        });
    }

    private AscensionPriceSection? AscensionPrice(StoredGearSection gear) => gear.Level >= gear.Rank ? null
        : state.AscensionPrices.FirstOrDefault(row => row.Accessory == gear.Kind >= 7 && row.Rank == gear.Rank && row.ToLevel == gear.Level + 1);

    private byte[] GlyphApply(long id, JsonElement payload)
    {
        const string Cmd = "glyph_apply";
        var step = CommandTable.Text(Cmd, payload, "step");
        Account(Cmd, payload);
        var gear = StoredGear(Cmd, CommandTable.Int(Cmd, payload, "gearId"));
        int material = CommandTable.Int(Cmd, payload, "materialId");
        var glyph = state.Glyphs.GetValueOrDefault(material) ?? throw Unmet(Cmd, step, $"glyph {material} is not sold");
        var bonus = gear.Substats.FirstOrDefault(stat => !stat.Glyph && stat.StatId == glyph.StatId && stat.Absolute == glyph.Absolute);
        var reservation = payload.GetProperty("reservation");
        string replyState = "quoted";
        if (step == "submit")
        {
            var held = reservation.GetProperty("quote");
            if (bonus is null || glyph.Stock < 1 || Balance(2) < glyph.Price || CommandTable.Int(Cmd, held, "revision") != gear.Revision
                || CommandTable.Int(Cmd, held, "stock") != glyph.Stock || held.GetProperty("silver").GetInt64() != Balance(2)
                || CommandTable.Int(Cmd, held, "price") != glyph.Price)
                throw Unmet(Cmd, step, $"the quote of gear {gear.Id} and glyph {material} is no longer current");
            glyph.Stock--;
            Pay(2, glyph.Price);
            bonus.Glyph = true;
            gear.Applied[CommandTable.Text(Cmd, reservation, "attemptId")] = ++gear.Revision;
            Credit(CommandTable.Int(Cmd, reservation, "questId"), 1);
            state.Memory.Refresh();
            replyState = "submitted";
        }
        else if (step == "inspect")
            replyState = gear.Applied.ContainsKey(CommandTable.Text(Cmd, reservation, "attemptId")) ? "improved" : "absent";
        return CommandTable.Success(id, w =>
        {
            Echo(w, payload);
            w.WriteString("state", replyState);
            w.WriteStartObject("quote");
            w.WriteNumber("revision", gear.Revision);
            w.WriteNumber("stock", glyph.Stock);
            w.WriteNumber("silver", Balance(2));
            w.WriteNumber("price", glyph.Price);
            w.WriteBoolean("unusedBonus", bonus is { Glyph: false });
            w.WriteEndObject();
            w.WriteNumber("resultRevision", gear.Revision);
        });
    }

    private byte[] MasteryUnlock(long id, JsonElement payload)
    {
        const string Cmd = "mastery_unlock";
        var mastery = state.Mastery ?? throw new Refusal("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled("mastery", "this account's Masteries"));
        var step = CommandTable.Text(Cmd, payload, "step");
        Account(Cmd, payload);
        int heroId = CommandTable.Int(Cmd, payload, "heroId"), nodeId = CommandTable.Int(Cmd, payload, "nodeId");
        var hero = mastery.Heroes.GetValueOrDefault(heroId) ?? throw Unmet(Cmd, step, $"champion {heroId} is not owned");
        var node = mastery.Nodes.GetValueOrDefault(nodeId) ?? throw Unmet(Cmd, step, $"mastery {nodeId} is not in the catalog");
        var reservation = payload.GetProperty("reservation");
        string replyState = "quoted";
        if (step == "inspect")
            replyState = hero.Unlocks.ContainsKey(CommandTable.Text(Cmd, reservation, "attemptId")) ? "succeeded" : "absent";
        else if (hero.Opened.Contains(nodeId) || !node.Parents.All(hero.Opened.Contains))
            throw Unmet(Cmd, step, $"mastery {nodeId} is open or its prerequisites are not");
        else if (step == "submit")
        {
            var held = reservation.GetProperty("quote");
            if (CommandTable.Text(Cmd, held, "opened") is var opened && opened != Opened(hero)
                || !held.GetProperty("scrolls").EnumerateArray().Select(scroll => scroll.GetInt32()).SequenceEqual(hero.Scrolls)
                || hero.Scrolls.Zip(node.Price).Any(pair => pair.First < pair.Second))
                throw Unmet(Cmd, step, $"the quote of mastery {nodeId} is no longer current");
            for (int i = 0; i < 3; i++) hero.Scrolls[i] -= node.Price[i];
            hero.Opened.Add(nodeId);
            hero.Unlocks[CommandTable.Text(Cmd, reservation, "attemptId")] = nodeId;
            // Scroll quests (kind 2) count the scrolls spent; the others count the unlock.
            Credit(CommandTable.Int(Cmd, reservation, "questId"), CommandTable.Int(Cmd, reservation, "kind") == 2 ? node.Price.Sum() : 1);
            state.Memory.Refresh();
            replyState = "submitted";
        }
        return CommandTable.Success(id, w =>
        {
            Echo(w, payload);
            w.WriteString("state", replyState);
            w.WriteStartObject("quote");
            w.WriteNumber("heroTypeId", hero.TypeId);
            w.WriteNumber("resetCount", hero.ResetCount);
            w.WriteString("opened", Opened(hero));
            foreach (var (name, scrolls) in new[] { ("scrolls", hero.Scrolls), ("price", node.Price) })
            {
                w.WriteStartArray(name);
                foreach (var count in scrolls) w.WriteNumberValue(count);
                w.WriteEndArray();
            }
            w.WriteEndObject();
        });
    }

    private static string Opened(MasteryHeroSection hero) =>
        string.Join(',', hero.Opened.Order().Select(node => node.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Echoes the request: a start spends one of the boss's keys and records its battle.</summary>
    private byte[] WeeklyClanBoss(long id, JsonElement payload)
    {
        const string Cmd = "weekly_clan_boss";
        var clan = state.WeeklyClanBoss ?? throw new Refusal("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled("clan-boss", "this account's clan"));
        var step = CommandTable.Text(Cmd, payload, "step");
        Account(Cmd, payload);
        if (payload.GetProperty("clanId").GetInt64() != clan.ClanId)
            throw Unmet(Cmd, step, $"the account is in clan {clan.ClanId}");
        int keys = CommandTable.Text(Cmd, payload, "kind") == "hydra" ? 1000 : 1050;
        if (step == "start")
        {
            if (Balance(keys) < 1) throw Unmet(Cmd, step, "no key is left");
            Pay(keys, 1);
            clan.Battles[CommandTable.Text(Cmd, payload, "attemptId")] = CommandTable.Int(Cmd, payload, "stageId");
            state.Memory.Refresh();
        }
        return CommandTable.Success(id, w => Echo(w, payload));
    }

    private StoredGearSection StoredGear(string cmd, int gearId) =>
        state.StoredGear.FirstOrDefault(gear => gear.Id == gearId) ?? throw Unmet(cmd, "gear", $"gear {gearId} is not in storage");

    private void Account(string cmd, JsonElement payload)
    {
        if (payload.GetProperty("accountId").GetInt64() != state.Account.Id)
            throw Unmet(cmd, "account", $"the signed-in account is {state.Account.Id}");
    }

    /// <summary>Counts <paramref name="amount"/> towards the quest's first objective, up to its goal.</summary>
    private void Credit(int questId, int amount)
    {
        if (state.Quests.FirstOrDefault(quest => quest.Id == questId)?.Objectives.FirstOrDefault() is { } objective)
            objective.Collected = Math.Min(objective.Required, objective.Collected + amount);
    }

    private long Balance(int resource) => (long)state.Account.Resources.GetValueOrDefault(resource);

    private void Pay(int resource, long amount) => state.Account.Resources[resource] = Balance(resource) - amount;

    private static void Echo(Utf8JsonWriter w, JsonElement payload)
    {
        foreach (var member in payload.EnumerateObject()) member.WriteTo(w);
    }

    private static Refusal Unmet(string cmd, string step, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet($"{cmd} {step}", detail));
}
