using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The Cursed City, Faction Wars, dungeon replay and potion mix commands, answered from the state's
/// sections of those names. cursed_city, faction_wars and dungeon_replay move between their
/// screens (bastion, map, team, finish) and start a battle, which ends at once in the section's
/// FightResult: it spends a key (the Crypt's keys, energy) and leaves the stage's counters and a
/// shown result. potion_mix submits one mix (ingredients, potion and silver move; the named quest
/// gains its count) and reports a known attempt's state. Each request must name the account, and a
/// stock it carries must equal the balance. Every receipt echoes its request; the open views and
/// the memory follow each change.
/// </summary>
public sealed class CampaignModesCommands(GameState state)
{
    private const int Energy = 1, Silver = 2, VillageKey = 1032;

    /// <summary>The views each screen shows, by context class and view key (the keys no reader checks
    /// are free choices).</summary>
    private static readonly Dictionary<string, int> Keys = new()
    {
        [CampaignModesMemory.MapContext] = 1185, [CampaignModesMemory.HudContext] = 1175,
        [CampaignModesMemory.FinishContext] = 1179, ["HeroesSelectionCursedCityDialogContext"] = 1176,
        ["CursedCityMainBossUnlockedOverlayContext"] = 1186,
        ["FractionWarsMapContext"] = 1101, ["FractionWarsHUDContext"] = 1102,
        ["HeroesSelectionFractionWarsDialogContext"] = 1104, ["BattleFinishFractionWarsDialogContext"] = 1105,
        ["HeroesSelectionPveDialogContext"] = 1008, ["BattleFinishDungeonDialogContext"] = 1063,
    };

    private static readonly Dictionary<string, string[]> CityScreens = new()
    {
        ["map"] = [CampaignModesMemory.MapContext, CampaignModesMemory.HudContext],
        ["notice"] = [CampaignModesMemory.MapContext, CampaignModesMemory.HudContext, "CursedCityMainBossUnlockedOverlayContext"],
        ["team"] = [CampaignModesMemory.MapContext, CampaignModesMemory.HudContext, "HeroesSelectionCursedCityDialogContext"],
        ["finish"] = [CampaignModesMemory.FinishContext],
    };

    /// <summary>A staged mode: its command, the views of its screens, where a dismissed result lands
    /// and the resource a stage's battle spends.</summary>
    private sealed record Mode(string Cmd, Dictionary<string, string[]> Screens, string AfterFinish, Func<int, int> Resource);

    private static readonly Mode Crypts = new("faction_wars", new()
    {
        ["map"] = ["FractionWarsMapContext", "FractionWarsHUDContext"],
        ["team"] = ["FractionWarsMapContext", "HeroesSelectionFractionWarsDialogContext"],
        ["finish"] = ["BattleFinishFractionWarsDialogContext"],
    }, "map", stageId => stageId / 10_000);

    // The code names no view of a dungeon's stage list, so a dismissed result lands in the Bastion.
    private static readonly Mode Dungeons = new("dungeon_replay", new()
    {
        ["team"] = ["HeroesSelectionPveDialogContext"],
        ["finish"] = ["BattleFinishDungeonDialogContext"],
    }, "bastion", _ => Energy);

    public static void Register(CommandTable table, GameState state)
    {
        var commands = new CampaignModesCommands(state);
        state.Memory.OnRefresh(new CampaignModesMemory(state).Write);
        commands.ShowAll();
        state.Memory.Refresh();
        table.Add("cursed_city", commands.CursedCity);
        table.Add("faction_wars", (id, payload) => commands.Staged(Crypts, state.FactionWars, id, payload));
        table.Add("dungeon_replay", (id, payload) => commands.Staged(Dungeons, state.Dungeons, id, payload));
        table.Add("potion_mix", commands.PotionMix);
    }

    private byte[] CursedCity(long id, JsonElement payload)
    {
        const string cmd = "cursed_city";
        var city = state.CursedCity ?? throw Unmet(cmd, "city", "the account shows no Cursed City");
        Account(cmd, payload);
        var operation = CommandTable.Text(cmd, payload, "operation");
        var difficulty = (int)Long(cmd, payload, "difficulty");
        var stageId = (int)Long(cmd, payload, "stageId");
        if (Long(cmd, payload, "rotation") != city.Rotation)
            throw Unmet(cmd, operation, $"the city is on rotation {city.Rotation}");
        var screen = city.Screen;
        switch (operation, screen)
        {
            case ("enter", "bastion"):
                city.Screen = "map";
                break;
            case ("notice", "notice"):
                city.Screen = "map";
                break;
            case ("leave", _):
                city.Screen = "bastion";
                break;
            case ("difficulty", "map") when difficulty is 1 or 2:
                city.Difficulty = difficulty;
                break;
            case ("open", "map") when difficulty == city.Difficulty && city.Open.Contains(stageId):
                (city.Screen, city.TeamStageId) = ("team", stageId);
                break;
            case ("start", "team") when stageId == city.TeamStageId:
                // Amius needs no key; every other stage spends one.
                bool amius = stageId == CursedCitySection.AmiusStage(difficulty);
                if (!amius && state.Account.Resources.GetValueOrDefault(CursedCitySection.Keys) < 1)
                    throw Unmet(cmd, operation, "the account has no Cursed City key");
                if (!amius) state.Account.Resources[CursedCitySection.Keys] -= 1;
                if (city.FightResult == 1 && city.Open.Remove(stageId)) city.Cleared.Add(stageId);
                city.Finish = new() { BattleId = Guid.NewGuid(), StageId = stageId, Result = city.FightResult };
                city.Screen = "finish";
                break;
            case ("finish", "finish") when city.Finish is { } shown && shown.StageId == stageId &&
                                           shown.BattleId.ToString("D") == CommandTable.OptionalText(cmd, payload, "battleId"):
                (city.Screen, city.Finish) = ("map", null);
                break;
            case ("enter" or "notice" or "difficulty" or "open" or "start" or "finish", _):
                throw Unmet(cmd, operation, $"the client shows the {screen} (difficulty {city.Difficulty})");
            default:
                throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"operation '{operation}' is not a Cursed City operation"));
        }
        Show(CityScreens, city.Screen);
        state.Memory.Refresh();
        return Echo(id, payload);
    }

    private byte[] Staged(Mode mode, StagedModeSection? section, long id, JsonElement payload)
    {
        var cmd = mode.Cmd;
        var step = CommandTable.Text(cmd, payload, "step");
        if (section is null) throw Unmet(cmd, step, "the account shows no such mode");
        Account(cmd, payload);
        var stageId = (int)Long(cmd, payload, "stageId");
        var resource = mode.Resource(stageId);
        var balance = (long)Math.Floor(state.Account.Resources.GetValueOrDefault(resource));
        bool StockHolds() => Long(cmd, payload, "stock") == balance;
        var screen = section.Screen;
        switch (step, screen)
        {
            case ("open", "bastion" or "map") when section.Stages.ContainsKey(stageId) && StockHolds():
                (section.Screen, section.StageId) = ("team", stageId);
                break;
            case ("prepare", "team") when section.StageId == stageId:
                break;
            case ("start", "team") when section.StageId == stageId && StockHolds():
                var counters = section.Stages[stageId];
                // A Crypt victory costs its victory keys and counts one win per multiplier; any other
                // result costs the start keys. A dungeon battle costs its energy whatever its result.
                long cost = cmd == "faction_wars"
                    ? Long(cmd, payload, section.FightResult == 1 ? "victoryKeys" : "startKeys")
                    : Long(cmd, payload, "energy");
                int wins = cmd == "faction_wars" ? (int)Long(cmd, payload, "multiplier") : 1;
                if (cost > balance) throw Unmet(cmd, step, $"the account holds {balance} of resource {resource}");
                state.Account.Resources[resource] = balance - cost;
                if (section.FightResult == 1) counters.Wins += wins;
                else if (section.FightResult == 2) counters.Defeats += 1;
                else counters.Draws += 1;
                section.Finish = new() { BattleId = Guid.NewGuid(), StageId = stageId, Result = section.FightResult };
                section.Screen = "finish";
                break;
            case ("finish", "finish") when section.Finish is { } shown && shown.StageId == stageId &&
                                           shown.BattleId.ToString("D") == CommandTable.OptionalText(cmd, payload, "battleId"):
                (section.Screen, section.Finish) = (mode.AfterFinish, null);
                break;
            case ("leave", _):
                section.Screen = "bastion";
                break;
            case ("open" or "prepare" or "start" or "arm-auto" or "finish", _):
                // Battles here end as they start, so none is ever running for arm-auto.
                throw Unmet(cmd, step, $"the client shows the {screen}; resource {resource} is {balance}");
            default:
                throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"step '{step}' is not a {cmd} step"));
        }
        Show(mode.Screens, section.Screen);
        state.Memory.Refresh();
        return Echo(id, payload);
    }

    private byte[] PotionMix(long id, JsonElement payload)
    {
        const string cmd = "potion_mix";
        var mixes = state.PotionMix ??= new();
        Account(cmd, payload);
        var step = CommandTable.Text(cmd, payload, "step");
        var attempt = Guid.TryParseExact(CommandTable.Text(cmd, payload, "attemptId"), "D", out var parsed) ? parsed
            : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'attemptId' is not a GUID"));
        string result;
        if (step == "inspect")
            result = mixes.Attempts.GetValueOrDefault(attempt, "absent");
        else if (step != "submit")
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"step '{step}' is not a potion mix step"));
        else
        {
            var output = (int)Long(cmd, payload, "outputId");
            var cost = output % 10 == 2 ? 20_000 : 100_000;
            var resources = state.Account.Resources;
            long Balance(int resource) => (long)Math.Floor(resources.GetValueOrDefault(resource));
            // A known attempt, or stocks that moved since the request was built, is a conflict.
            bool matches = !mixes.Attempts.ContainsKey(attempt) && Long(cmd, payload, "ingredients") == Balance(output - 1) &&
                Long(cmd, payload, "potionStock") == Balance(output) && Long(cmd, payload, "silver") == Balance(Silver) &&
                Balance(output - 1) >= 10 && Balance(Silver) >= cost;
            result = matches ? "submitted" : "conflict";
            if (matches)
            {
                resources[output - 1] = Balance(output - 1) - 10;
                resources[output] = Balance(output) + 1;
                resources[Silver] = Balance(Silver) - cost;
                mixes.Attempts[attempt] = "succeeded";
                var questId = Long(cmd, payload, "questId");
                if (state.Quests.FirstOrDefault(quest => quest.Id == questId) is { Objectives: [var objective, ..] } quest)
                {
                    objective.Collected += 1;
                    if (objective.Collected >= objective.Required) quest.StateId = 30;
                }
                state.Memory.Refresh();
            }
        }
        return CommandTable.Success(id, writer =>
        {
            foreach (var member in payload.EnumerateObject()) member.WriteTo(writer);
            writer.WriteString("state", result);
        });
    }

    /// <summary>Shows every section's current screen (at start, from the state file).</summary>
    private void ShowAll()
    {
        if (state.CursedCity is { } city) Show(CityScreens, city.Screen);
        if (state.FactionWars is { } crypts) Show(Crypts.Screens, crypts.Screen);
        if (state.Dungeons is { } dungeons) Show(Dungeons.Screens, dungeons.Screen);
    }

    /// <summary>Replaces the views of <paramref name="screens"/> with those of <paramref name="screen"/>;
    /// the Bastion adds the village view when none is open.</summary>
    private void Show(Dictionary<string, string[]> screens, string screen)
    {
        var known = screens.Values.SelectMany(contexts => contexts).ToHashSet();
        state.OpenViews.RemoveAll(view => known.Contains(view.Context));
        state.OpenViews.AddRange(screens.GetValueOrDefault(screen, []).Select(context => new OpenViewState { Key = Keys[context], Context = context }));
        if (screen == "bastion" && !state.OpenViews.Any(view => view.Context == "VillageContext"))
            state.OpenViews.Add(new() { Key = VillageKey, Context = "VillageContext" });
    }

    private void Account(string cmd, JsonElement payload)
    {
        if (Long(cmd, payload, "accountId") != state.Account.Id)
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'accountId' names another account"));
    }

    private static byte[] Echo(long id, JsonElement payload) =>
        CommandTable.Success(id, writer => { foreach (var member in payload.EnumerateObject()) member.WriteTo(writer); });

    private static long Long(string cmd, JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"member '{name}' is not an integer"));

    private static Refusal Unmet(string cmd, string step, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet($"{cmd} {step}", detail));
}
