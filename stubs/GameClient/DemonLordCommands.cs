using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The Demon Lord commands, answered from the state's Demon Lord section: demon_lord_navigate
/// moves between the list, the team dialog, the chest overlay, the finish and the village;
/// demon_lord_chest claims a difficulty's waiting chest from the open list; demon_lord_start spends
/// one key (resource 300) on the open team dialog's difficulty and records its damage. Each request
/// must name the account and its current key balance. The dialog showing is the state's open views:
/// village, list, team, chest (the overlay over the list) or finish (over the team dialog); the
/// memory follows every change.
/// </summary>
public sealed class DemonLordCommands(GameState state)
{
    public static void Register(CommandTable table, GameState state)
    {
        state.Memory.OnRefresh(() => DemonLordMemory.Write(state));
        state.Memory.Refresh();
        var commands = new DemonLordCommands(state);
        table.Add("demon_lord_navigate", commands.Navigate);
        table.Add("demon_lord_chest", commands.Chest);
        table.Add("demon_lord_start", commands.Start);
    }

    private byte[] Navigate(long id, JsonElement payload)
    {
        const string cmd = "demon_lord_navigate";
        var step = CommandTable.Text(cmd, payload, "step");
        var (section, difficulty) = Target(cmd, payload);
        var screen = Screen();
        Show((step, screen) switch
        {
            ("open-list", "village" or "list" or "team") => "list",
            ("open-team", "village" or "list" or "team") when section.Boss(difficulty) is not null => "team",
            ("dismiss-chest", "chest") => "list",
            ("finish-return", "finish" or "team" or "village") => "village",
            ("open-list" or "open-team" or "dismiss-chest" or "finish-return", _) => throw Unmet(cmd, step,
                $"the client shows the {screen}"),
            _ => throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, $"step '{step}' is not a Demon Lord step")),
        });
        if (step == "open-team") section.Difficulty = difficulty;
        state.Memory.Refresh();
        return CommandTable.Success(id, writer => writer.WriteString("step", step));
    }

    private byte[] Chest(long id, JsonElement payload)
    {
        const string cmd = "demon_lord_chest";
        var (section, difficulty) = Target(cmd, payload);
        var revision = CommandTable.Long(cmd, payload, "revision");
        if (Screen() != "list") throw Unmet(cmd, "claim", "the difficulty list is not open");
        if (section.Boss(difficulty) is not { HasPrize: true } boss || boss.Chest != revision)
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd,
                $"difficulty {difficulty} has no waiting chest of revision {revision}"));
        boss.Claimed = revision;
        Show("chest");
        state.Memory.Refresh();
        return CommandTable.Success(id, writer =>
        {
            writer.WriteNumber("difficulty", difficulty);
            writer.WriteNumber("revision", revision);
        });
    }

    private byte[] Start(long id, JsonElement payload)
    {
        const string cmd = "demon_lord_start";
        var (section, difficulty) = Target(cmd, payload);
        var stageId = CommandTable.Long(cmd, payload, "stageId");
        var revision = CommandTable.Long(cmd, payload, "revision");
        int? rarePreset = payload.TryGetProperty("rarePreset", out var rare) ? (int)CommandTable.Long(cmd, rare, "presetId") : null;
        if (Screen() != "team" || section.Difficulty != difficulty || section.Boss(difficulty) is not { } boss ||
            boss.StageId != stageId)
            throw Unmet(cmd, "start", $"the team dialog of difficulty {difficulty} stage {stageId} is not open");
        if (boss.Revision != revision || state.Account.Resources.GetValueOrDefault(DemonLordSection.Keys) < 1)
            throw Unmet(cmd, "start", $"difficulty {difficulty} is at revision {boss.Revision} and the account has no key");
        state.Account.Resources[DemonLordSection.Keys] -= 1;
        boss.SpentKeys++;
        boss.Damage += boss.FightDamage;
        if (rarePreset is { } preset) section.PresetId = preset;
        Show("finish");
        state.Memory.Refresh();
        return CommandTable.Success(id, writer =>
        {
            writer.WriteNumber("difficulty", difficulty);
            writer.WriteNumber("stageId", stageId);
            if (rarePreset is { } preset) writer.WriteNumber("rarePresetId", preset);
        });
    }

    /// <summary>The dialog the open views show, the topmost first.</summary>
    private string Screen()
    {
        bool Open(string context) => state.OpenViews.Any(view => view.Context == context && view is { State: 1, Visibility: 1 });
        return Open(DemonLordMemory.FinishContext) ? "finish" : Open(DemonLordMemory.ChestContext) ? "chest"
            : Open(DemonLordMemory.TeamContext) ? "team" : Open(DemonLordMemory.ListContext) ? "list" : "village";
    }

    /// <summary>Replaces the Demon Lord and village views with those of <paramref name="screen"/>.</summary>
    private void Show(string screen)
    {
        state.OpenViews.RemoveAll(view => DemonLordMemory.Views.Any(known => known.Context == view.Context));
        string[] contexts = screen switch
        {
            "list" => [DemonLordMemory.ListContext],
            "team" => [DemonLordMemory.TeamContext],
            "chest" => [DemonLordMemory.ListContext, DemonLordMemory.ChestContext],
            "finish" => [DemonLordMemory.TeamContext, DemonLordMemory.FinishContext],
            _ => [DemonLordMemory.VillageContext],
        };
        state.OpenViews.AddRange(DemonLordMemory.Views.Where(view => contexts.Contains(view.Context))
            .Select(view => new OpenViewState { Key = view.Key, Context = view.Context }));
    }

    /// <summary>The section and requested difficulty, once the request names this account and its
    /// current key balance.</summary>
    private (DemonLordSection Section, int Difficulty) Target(string cmd, JsonElement payload)
    {
        var section = state.DemonLord ?? throw Unmet(cmd, "demon-lord", "the account shows no Demon Lord");
        if (CommandTable.Long(cmd, payload, "accountId") != state.Account.Id)
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'accountId' names another account"));
        if (CommandTable.Long(cmd, payload, "keys") != (long)Math.Floor(state.Account.Resources.GetValueOrDefault(DemonLordSection.Keys)))
            throw Unmet(cmd, "demon-lord", "the key balance differs from the request");
        var difficulty = CommandTable.Long(cmd, payload, "difficulty");
        return difficulty is >= 0 and <= 5 ? (section, (int)difficulty)
            : throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'difficulty' is outside 0..5"));
    }

    private static Refusal Unmet(string cmd, string step, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet($"{cmd} {step}", detail));
}
