using System.Globalization;
using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The arena, Iron Twins, squad, multibattle and summon commands, answered from the state: a fight
/// spends a token (Iron Twins: 20 energy, and a key on a victory) and leaves its result, a claim or
/// purchase moves its tokens, gems or heroes, gear moves to the hero that is to wear it. A fight
/// resolves at the first inspection after its start; an Iron Twins run stays running for the
/// state's RunInspections inspections. The inbox resets and the shops' day both end at the next
/// UTC midnight. A step the client's place does not allow is NAV_PRECONDITION_UNMET.
/// </summary>
public sealed class ArenaCommands(GameState state)
{
    private const int FortressKeys = 1101, Energy = 1, Gems = 4;

    /// <summary>The gem price of the next token refill by refills already bought in the reset (both shops).</summary>
    private static readonly int[] ShopPrices = [15, 40, 50, 60, 70, 80, 90, 100];

    public static void Register(CommandTable table, GameState state)
    {
        var commands = new ArenaCommands(state);
        // The memory follows every answered step, so the next read reconciles.
        void Add(string cmd, CommandHandler handler) => table.Add(cmd, (id, payload) =>
        {
            var reply = handler(id, payload);
            state.Memory?.Refresh();
            return reply;
        });
        Add("classic_arena", commands.Classic);
        Add("tag_arena", commands.Tag);
        Add("tag_arena_shop", (id, payload) => commands.Shop(id, payload, "tag_arena_shop"));
        Add("live_arena_shop", (id, payload) => commands.Shop(id, payload, "live_arena_shop"));
        Add("live_arena", commands.Live);
        Add("arena_inbox", commands.Inbox);
        Add("squad_gear", commands.SquadGear);
        Add("iron_twins", commands.IronTwinsStep);
        Add("iron_twins_squad", commands.IronTwinsSquad);
        Add("iron_twins_gear", commands.IronTwinsGear);
        Add("multibattle_rewards", commands.Multibattle);
        Add("summon_champions", commands.Summon);
    }

    private static Refusal Unmet(string target, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet(target, detail));

    private static Refusal Invalid(string cmd, string reason) =>
        new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, reason));

    private static Refusal Disabled(string capability, string what) =>
        new("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled(capability, what));

    private static void Require(bool holds, string target, string detail)
    {
        if (!holds) throw Unmet(target, detail);
    }

    private static List<int> Numbers(string cmd, JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => item.TryGetInt32(out var number) ? number : throw Invalid(cmd, $"member '{name}' holds a non-integer")).ToList()
            : throw Invalid(cmd, $"member '{name}' is not an array");

    private static long Ticks(string cmd, JsonElement payload, string name) =>
        long.TryParse(CommandTable.Text(cmd, payload, name), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            ? ticks
            : throw Invalid(cmd, $"member '{name}' is not a tick count");

    private void RequireAccount(string cmd, JsonElement payload)
    {
        if (CommandTable.Long(cmd, payload, "accountId") != state.Account.Id)
            throw Unmet(cmd, "the request names another account than the one signed in");
    }

    private double Resource(int id) => state.Account.Resources.GetValueOrDefault(id);

    private void Add(int id, double amount) => state.Account.Resources[id] = Resource(id) + amount;

    /// <summary>The next daily reset: the coming UTC midnight, as ticks.</summary>
    private static long ResetTicks => DateTime.UtcNow.Date.AddDays(1).Ticks;

    private static string NextOutcome(List<string> outcomes, string otherwise)
    {
        if (outcomes.Count == 0) return otherwise;
        var outcome = outcomes[0];
        outcomes.RemoveAt(0);
        return outcome;
    }

    // ---- Classic Arena ----

    private byte[] Classic(long id, JsonElement payload)
    {
        const string cmd = "classic_arena";
        var step = CommandTable.Text(cmd, payload, "step");
        long opponentId = CommandTable.Long(cmd, payload, "opponentId");
        var arena = state.ClassicArena ?? throw Disabled("classic-arena", "this account's Classic Arena");
        bool? qualified = null;
        switch (step)
        {
            case "open":
                Require(arena.Screen is not ("running" or "result"), step, $"the arena shows its {arena.Screen} screen");
                arena.Screen = arena.Recover ? "recover" : "list";
                break;
            case "inspect":
                if (arena.Screen == "running") ResolveClassic(arena);
                break;
            case "refresh":
                Require(arena.Screen == "list" && arena.FreeRefresh == true, step, "no free refresh is offered on the opponent list");
                Refresh(arena.Opponents, arena.RefreshPages);
                arena.FreeRefresh = false;
                break;
            case "bastion":
                Require(arena.Screen != "running", step, "a fight is running");
                (arena.Screen, arena.Recover, arena.OpponentId, arena.BattleId, arena.Result) = ("bastion", false, 0, "", "none");
                break;
            case "select":
                Require(arena.Screen == "list", step, "the opponent list is not open");
                Require(arena.Opponents.Any(o => o.Id == opponentId && o.Status == 0), step, $"opponent {opponentId} is not attackable on the list");
                (arena.Screen, arena.OpponentId) = ("selected", opponentId);
                break;
            case "quest-team":
                Require(arena.Screen == "selected" && arena.OpponentId == opponentId, step, $"opponent {opponentId} is not selected");
                qualified = arena.Opponents.Single(o => o.Id == opponentId).TeamPower > arena.OwnTeamPower;
                break;
            case "start":
                Require(arena.Screen == "selected" && arena.OpponentId == opponentId, step, $"opponent {opponentId} is not selected");
                Require(arena.Tokens >= 1, step, "no arena token is left");
                arena.Tokens--;
                (arena.Screen, arena.BattleId, arena.Result) = ("running", Guid.NewGuid().ToString("N"), "running");
                break;
            case "finish":
                Require(arena.Screen == "result", step, "no fight result is showing");
                (arena.Screen, arena.OpponentId, arena.BattleId, arena.Result) = ("list", 0, "", "none");
                break;
            default:
                throw Invalid(cmd, $"step '{step}' is not a Classic Arena step");
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", arena.Screen);
            w.WriteNumber("opponentId", arena.OpponentId);
            w.WriteString("battleId", arena.BattleId);
            w.WriteString("result", arena.Result);
            w.WriteNumber("tokens", arena.Tokens);
            if (qualified is { } questQualified)
            {
                w.WriteBoolean("questQualified", questQualified);
                w.WriteNumber("ownTeamPower", arena.OwnTeamPower);
            }
            if (step == "inspect" && arena is { Screen: "result", Result: "win", Magisteel: > 0 })
                w.WriteNumber("magisteel", arena.Magisteel);
        });
    }

    /// <summary>The fight ends as the state says; the row shows it (1 defeated, 2 won against us).</summary>
    private static void ResolveClassic(ClassicArenaSection arena)
    {
        arena.Result = NextOutcome(arena.Outcomes, "win");
        arena.Opponents.Single(o => o.Id == arena.OpponentId).Status = arena.Result == "win" ? 1 : 2;
        arena.Screen = "result";
    }

    private static void Refresh(List<ArenaOpponentState> opponents, List<List<ArenaOpponentState>> pages)
    {
        if (pages.Count == 0) return;
        opponents.Clear();
        opponents.AddRange(pages[0]);
        pages.RemoveAt(0);
    }

    // ---- Tag Arena ----

    private byte[] Tag(long id, JsonElement payload)
    {
        const string cmd = "tag_arena";
        var step = CommandTable.Text(cmd, payload, "step");
        long opponentId = CommandTable.Long(cmd, payload, "opponentId");
        var arena = state.TagArena ?? throw Disabled("tag-arena", "this account's Tag Arena");
        List<long>? questOpponents = null;
        switch (step)
        {
            case "open":
                Require(arena.Screen is "bastion" or "list" or "selection", step, $"the arena shows its {arena.Screen} screen");
                if (arena.Screen == "bastion") arena.Screen = "list";
                break;
            case "inspect":
                if (arena.Screen == "active") ResolveTag(arena);
                break;
            case "refresh":
                Require(arena.Screen == "list" && arena.FreeRefresh == true, step, "no free refresh is offered on the opponent board");
                Refresh(arena.Opponents, arena.RefreshPages);
                arena.FreeRefresh = false;
                break;
            case "bastion":
                Require(arena.Screen != "active", step, "a series is running");
                (arena.Screen, arena.OpponentId, arena.BattleId, arena.Result, arena.RoundsWon) = ("bastion", 0, "", "empty", -1);
                break;
            case "select":
                Require(arena.Screen == "list", step, "the opponent board is not open");
                Require(arena.Opponents.Any(o => o.Id == opponentId && o.Status == 0), step, $"opponent {opponentId} is not attackable on the board");
                (arena.Screen, arena.OpponentId) = ("selection", opponentId);
                break;
            case "quest-team":
                Require(arena.Screen == "selection" && arena.OpponentId == opponentId, step, $"opponent {opponentId} is not selected");
                // Qualified against a stronger board; otherwise the stronger rows a qualifying round may face.
                questOpponents = arena.Opponents.Single(o => o.Id == opponentId).TeamPower > arena.OwnTeamPower
                    ? []
                    : arena.Opponents.Where(o => o.Id != opponentId && o.TeamPower > arena.OwnTeamPower).Select(o => o.Id).Take(10).ToList();
                break;
            case "start":
                Require(arena.Screen == "selection" && arena.OpponentId == opponentId, step, $"opponent {opponentId} is not selected");
                Require(arena.Tokens >= 1, step, "no Tag Arena token is left");
                arena.Tokens--;
                (arena.Screen, arena.BattleId) = ("active", Guid.NewGuid().ToString("N"));
                break;
            case "ack-reward":
                Require(arena.Screen == "reward", step, "no series reward is showing");
                arena.Screen = "finished";
                break;
            case "finish":
                Require(arena.Screen is "reward" or "finished", step, "no finished series is showing");
                (arena.Screen, arena.OpponentId, arena.BattleId, arena.Result, arena.RoundsWon) = ("list", 0, "", "empty", -1);
                break;
            default:
                throw Invalid(cmd, $"step '{step}' is not a Tag Arena step");
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", arena.Screen);
            w.WriteNumber("opponentId", arena.OpponentId);
            w.WriteString("battleId", arena.BattleId);
            w.WriteString("result", arena.Result);
            w.WriteNumber("roundsWon", arena.RoundsWon);
            w.WriteNumber("tokens", arena.Tokens);
            if (questOpponents is null) return;
            w.WriteBoolean("questQualified", questOpponents.Count == 0);
            w.WriteStartArray("questOpponentIds");
            foreach (var opponent in questOpponents) w.WriteNumberValue(opponent);
            w.WriteEndArray();
        });
    }

    private static void ResolveTag(TagArenaSection arena)
    {
        (arena.Result, arena.RoundsWon) = NextOutcome(arena.Outcomes, "win") switch
        {
            "win3" => ("win", 3),
            "loss" => ("loss", 1),
            "loss0" => ("loss", 0),
            _ => ("win", 2),
        };
        arena.Opponents.Single(o => o.Id == arena.OpponentId).Status = arena.Result == "win" ? 1 : 2;
        arena.Screen = "reward";
    }

    // ---- The token shops ----

    /// <summary>A quote, or the purchase of one refill at the quoted tier (Tag 10 tokens, Live 5).</summary>
    private byte[] Shop(long id, JsonElement payload, string cmd)
    {
        RequireAccount(cmd, payload);
        bool tag = cmd == "tag_arena_shop";
        long opponentId = tag ? CommandTable.Long(cmd, payload, "opponentId") : 0;
        if (tag && opponentId < 1) throw Invalid(cmd, "member 'opponentId' is not a positive id");
        var step = CommandTable.Text(cmd, payload, "step");
        if (step is not ("inspect" or "purchase")) throw Invalid(cmd, $"step '{step}' is not a shop step");
        var (purchased, tokens) = tag
            ? state.TagArena is { } tagArena ? (tagArena.ShopPurchased, tagArena.Tokens) : throw Disabled("tag-arena", "this account's Tag Arena")
            : state.LiveArena is { } live ? (live.ShopPurchased, live.Tokens) : throw Disabled("live-arena", "this account's Live Arena");
        int price = ShopPrices[Math.Min(purchased, ShopPrices.Length - 1)];
        var reset = ResetTicks.ToString(CultureInfo.InvariantCulture);
        if (step == "purchase")
        {
            Require(CommandTable.Long(cmd, payload, "offerId") == 1 && CommandTable.Long(cmd, payload, "price") == price &&
                    CommandTable.Long(cmd, payload, "purchased") == purchased && CommandTable.Long(cmd, payload, "gems") == (long)Resource(Gems) &&
                    CommandTable.Text(cmd, payload, "resetId") == reset, cmd, "the quote is not the one on offer");
            Require(purchased < ShopPrices.Length, cmd, "every refill of this reset is bought");
            Require(Resource(Gems) >= price, cmd, $"{price} gems are missing");
            Add(Gems, -price);
            purchased++;
            tokens += tag ? 10 : 5;
            if (tag) (state.TagArena!.ShopPurchased, state.TagArena.Tokens) = (purchased, tokens);
            else (state.LiveArena!.ShopPurchased, state.LiveArena.Tokens) = (purchased, tokens);
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("accountId", state.Account.Id);
            if (tag) w.WriteNumber("opponentId", opponentId);
            w.WriteNumber("offerId", 1);
            w.WriteNumber("price", ShopPrices[Math.Min(purchased, ShopPrices.Length - 1)]);
            w.WriteNumber("purchased", purchased);
            w.WriteNumber("gems", (long)Resource(Gems));
            w.WriteNumber("tokens", tokens);
            w.WriteString("resetId", reset);
            w.WriteString("step", step);
        });
    }

    // ---- The arena inbox ----

    /// <summary>The unexpired refills of Classic Arena, or of Tag Arena when a Tag opponent is named.</summary>
    private byte[] Inbox(long id, JsonElement payload)
    {
        const string cmd = "arena_inbox";
        RequireAccount(cmd, payload);
        var step = CommandTable.Text(cmd, payload, "step");
        int itemId = (int)CommandTable.Long(cmd, payload, "itemId");
        bool tag = payload.TryGetProperty("tagOpponentId", out _);
        long now = DateTime.UtcNow.Ticks, reset = ResetTicks;
        var items = state.ArenaInbox.Where(item => item.Arena == (tag ? "tag" : "classic") && item.ExpiresTicks > now).ToList();
        int Tokens() => tag
            ? (state.TagArena ?? throw Disabled("tag-arena", "this account's Tag Arena")).Tokens
            : (state.ClassicArena ?? throw Disabled("classic-arena", "this account's Classic Arena")).Tokens;
        if (step == "claim")
        {
            var item = items.FirstOrDefault(row => row.Id == itemId);
            Require(item is not null && item.Tokens == CommandTable.Long(cmd, payload, "expectedTokens") &&
                    item.ExpiresTicks == Ticks(cmd, payload, "expectedExpiryTicks"), cmd, $"inbox item {itemId} is not in the inbox as quoted");
            Require(Ticks(cmd, payload, "resetId") == reset, cmd, "the daily reset changed since the inbox was read");
            Tokens();
            if (tag) state.TagArena!.Tokens += item!.Tokens;
            else state.ClassicArena!.Tokens += item!.Tokens;
            state.ArenaInbox.Remove(item);
            items.Remove(item);
        }
        else if (step != "inspect") throw Invalid(cmd, $"step '{step}' is not an inbox step");
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("accountId", state.Account.Id);
            w.WriteString("step", step);
            w.WriteNumber("itemId", itemId);
            w.WriteNumber("tokens", Tokens());
            w.WriteString("nowTicks", now.ToString(CultureInfo.InvariantCulture));
            w.WriteString("resetId", reset.ToString(CultureInfo.InvariantCulture));
            w.WriteStartArray("items");
            foreach (var item in items)
            {
                w.WriteStartObject();
                w.WriteNumber("id", item.Id);
                w.WriteNumber("tokens", item.Tokens);
                w.WriteString("expiresTicks", item.ExpiresTicks.ToString(CultureInfo.InvariantCulture));
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    // ---- Live Arena ----

    private byte[] Live(long id, JsonElement payload)
    {
        const string cmd = "live_arena";
        RequireAccount(cmd, payload);
        var step = CommandTable.Text(cmd, payload, "step");
        var matchId = payload.TryGetProperty("matchId", out var match) && match.ValueKind == JsonValueKind.String
            ? match.GetString()! : throw Invalid(cmd, "member 'matchId' is not a string");
        int revision = (int)CommandTable.Long(cmd, payload, "revision");
        var champions = Numbers(cmd, payload, "championIds");
        var live = state.LiveArena ?? throw Disabled("live-arena", "this account's Live Arena");
        payload.TryGetProperty("inbox", out var inbox);
        bool inMatch = live.MatchId.Length > 0 && live.MatchId == matchId;
        switch (step)
        {
            case "open":
                Require(live.Screen is "bastion" or "lobby", step, $"the arena shows its {live.Screen} screen");
                live.Screen = "lobby";
                break;
            case "find-opponent":
                Require(live.Screen == "lobby", step, "the lobby is not open");
                Require(live.Tokens >= 1, step, "no Live Arena token is left");
                live.Tokens--;
                (live.Screen, live.MatchId, live.Revision, live.Leader, live.Auto) = ("draft", Guid.NewGuid().ToString("N"), 0, 0, false);
                live.Picks.Clear();
                live.Bans.Clear();
                break;
            case "pick" or "ban" or "leader":
                Require(live.Screen == "draft" && inMatch && live.Revision == revision, step, $"match {matchId} is not drafting revision {revision}");
                if (step == "pick") live.Picks.AddRange(champions);
                else if (step == "ban") live.Bans.AddRange(champions);
                else live.Leader = champions[0];
                live.Revision++;
                break;
            case "enable-auto":
                Require(live.Screen is "draft" or "battle" && inMatch, step, $"match {matchId} is not being played");
                (live.Screen, live.Auto) = ("battle", true);
                break;
            case "finish-overlay":
                Require(live.Screen is "battle" or "finish" && inMatch, step, $"match {matchId} is not being played");
                live.Screen = "finish";
                break;
            case "finish":
                Require(live.Screen is "draft" or "battle" or "finish" && inMatch, step, $"match {matchId} is not being played");
                (live.Screen, live.MatchId, live.Revision) = ("lobby", "", 0);
                break;
            case "win-streak-check" or "win-streak-cancel":
                Require(live.Screen == "lobby", step, "the lobby is not open");
                if (step == "win-streak-cancel") live.WinStreakOffer = false;
                break;
            case "close-chest":
                Require(live.ChestOpen, step, "no chest is open");
                live.ChestOpen = false;
                break;
            case "collect-reward":
                var reward = live.Rewards.FirstOrDefault(row => row.Kind == matchId && row.Id == revision);
                Require(live.Screen == "lobby" && reward is not null, step, $"no {matchId} reward {revision} waits in the lobby");
                live.Rewards.Remove(reward!);
                live.ChestOpen = matchId is "regular" or "daily-win";
                break;
            case "claim-inbox-refill":
                var target = inbox.ValueKind == JsonValueKind.Object ? inbox : throw Invalid(cmd, "member 'inbox' is missing");
                int itemId = (int)CommandTable.Long(cmd, target, "itemId");
                var item = state.ArenaInbox.FirstOrDefault(row => row.Arena == "live" && row.Id == itemId &&
                    row.Tokens == CommandTable.Long(cmd, target, "tokens") && row.ExpiresTicks == Ticks(cmd, target, "expiresTicks"));
                Require(item is not null && item.ExpiresTicks > DateTime.UtcNow.Ticks, step, $"inbox item {itemId} is not in the inbox as quoted");
                Require(live.Tokens == 0, step, "tokens remain");
                live.Tokens += item!.Tokens;
                state.ArenaInbox.Remove(item);
                break;
            default:
                throw Invalid(cmd, $"step '{step}' is not a Live Arena step");
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("accountId", state.Account.Id);
            w.WriteNumber("revision", revision);
            w.WriteString("step", step);
            w.WriteString("matchId", matchId);
            if (step != "claim-inbox-refill") return;
            w.WritePropertyName("inbox");
            inbox.WriteTo(w);
        });
    }

    // ---- Squads and their gear ----

    /// <summary>read-team installs the named preset(s) into the area's team and reads it back; inspect and
    /// submit check or move the given artifacts onto one hero of the team.</summary>
    private byte[] SquadGear(long id, JsonElement payload)
    {
        const string cmd = "squad_gear";
        RequireAccount(cmd, payload);
        var area = CommandTable.Text(cmd, payload, "area");
        var step = CommandTable.Text(cmd, payload, "step");
        int stageId = payload.TryGetProperty("stageId", out _) ? (int)CommandTable.Long(cmd, payload, "stageId") : 0;
        var key = state.Squads.Teams.ContainsKey($"{area}:{stageId}") ? $"{area}:{stageId}" : area;
        var squads = state.Squads;
        if (step == "read-team")
        {
            var presets = payload.TryGetProperty("tagPresetIds", out _) ? Numbers(cmd, payload, "tagPresetIds") : [];
            if (payload.TryGetProperty("presetId", out _)) presets.Add((int)CommandTable.Long(cmd, payload, "presetId"));
            if (presets.Count > 0)
            {
                Require(presets.All(squads.Presets.ContainsKey), cmd, $"a preset of {string.Join(",", presets)} is not saved");
                squads.Teams[key] = presets.SelectMany(preset => squads.Presets[preset]).Distinct().ToList();
            }
            var team = squads.Teams.GetValueOrDefault(key);
            Require(team is { Count: >= 1 and <= 12 }, cmd, $"no team is set up for {key}");
            return CommandTable.Success(id, w =>
            {
                w.WriteStartArray("heroIds");
                foreach (var hero in team!) w.WriteNumberValue(hero);
                w.WriteEndArray();
            });
        }
        int heroId = (int)CommandTable.Long(cmd, payload, "heroId");
        var artifacts = Numbers(cmd, payload, "artifactIds");
        if (step is not ("inspect" or "submit")) throw Invalid(cmd, $"step '{step}' is not a squad gear step");
        bool member = !squads.Teams.TryGetValue(key, out var heroes) || heroes.Contains(heroId);
        return GearReply(id, heroId, Equip(heroId, artifacts, member, step == "submit"));
    }

    /// <summary>confirmed once the hero wears every artifact; a submit for a hero outside the team fails.</summary>
    private string Equip(int heroId, List<int> artifacts, bool member, bool submit)
    {
        if (submit && !member) return "failed";
        var gear = state.Squads.Gear;
        if (submit)
        {
            foreach (var worn in gear.Values) worn.RemoveAll(artifacts.Contains);
            gear[heroId] = [.. gear.GetValueOrDefault(heroId) ?? [], .. artifacts];
        }
        return artifacts.All((gear.GetValueOrDefault(heroId) ?? []).Contains) ? "confirmed" : "pending";
    }

    private static byte[] GearReply(long id, int heroId, string status) => CommandTable.Success(id, w =>
    {
        w.WriteNumber("heroId", heroId);
        w.WriteString("gearStatus", status);
    });

    // ---- Iron Twins ----

    private IronTwinsSection Twins => state.IronTwins ?? throw Disabled("iron-twins", "this account's Iron Twins Fortress");

    private byte[] IronTwinsStep(long id, JsonElement payload)
    {
        const string cmd = "iron_twins";
        var step = CommandTable.Text(cmd, payload, "step");
        if (!IronTwins.IsStep(step)) throw Invalid(cmd, $"step '{step}' is not an Iron Twins step");
        var twins = Twins;
        bool active = twins.Run is { State: not "collected" };
        switch (step)
        {
            case "inspect":
                if (twins.Run is { State: "running" } running && --running.InspectionsLeft < 0) running.State = "complete";
                break;
            case "open-stage-15":
                Require(!active, step, "a background run is not picked up yet");
                (twins.Screen, twins.Run) = ("stage-15", null);
                break;
            case "open-multi-battle":
                Require(twins.Screen == "stage-15", step, "stage 15 is not open");
                twins.Screen = twins.SuperRaids ? "super-raids" : "multi-battle";
                break;
            case "enable-super-raids":
                Require(twins.Screen == "multi-battle", step, "the Multi-Battle settings are not open");
                (twins.Screen, twins.SuperRaids) = ("super-raids", true);
                break;
            case "start-background" or "start-background-sunday-keys":
                Require(twins.Screen is "multi-battle" or "super-raids" && !active, step, "the Multi-Battle settings are not open");
                Require(Resource(FortressKeys) >= 1 && Resource(Energy) >= 20, step, "no key or not 20 energy is left");
                StartRun(twins, step == "start-background-sunday-keys");
                break;
            case "return-to-bastion":
                twins.Screen = "bastion";
                break;
            case "return-to-stage":
                Require(!active || twins.Run!.State != "opened", step, "the run's rewards are open");
                twins.Screen = "stage-15";
                break;
            case "open-rewards":
                Require(twins.Run is { State: "complete" }, step, "no finished run waits for its rewards");
                (twins.Run!.State, twins.Screen) = ("opened", "rewards");
                break;
            case "collect-rewards":
                Require(twins.Run is { State: "opened" }, step, "the run's rewards are not open");
                twins.Run!.State = "collected";
                break;
        }
        var (shown, run) = IronTwinsShown(twins);
        return RunReply(id, step, shown, run?.RunId, run?.StageId, twins.Screen == "bastion");
    }

    /// <summary>Attempts while energy lasts: 20 energy each, a key on a victory; on a UTC Sunday the
    /// game buys the day's one refill (6 keys, 150 gems) when the keys run out.</summary>
    private void StartRun(IronTwinsSection twins, bool sundayKeys)
    {
        var run = new IronTwinsRunState
        {
            RunId = Guid.NewGuid().ToString("D"), StageId = twins.StageId, InspectionsLeft = twins.RunInspections,
        };
        while (Resource(Energy) >= 20)
        {
            if (Resource(FortressKeys) < 1)
            {
                if (!sundayKeys || twins.RefillBought || Resource(Gems) < 150 || DateTime.UtcNow.DayOfWeek != DayOfWeek.Sunday) break;
                Add(Gems, -150);
                Add(FortressKeys, 6);
                twins.RefillBought = true;
            }
            Add(Energy, -20);
            run.Battles++;
            if (NextOutcome(twins.Outcomes, "win") != "win") continue;
            run.Victories++;
            Add(FortressKeys, -1);
        }
        twins.Run = run;
    }

    private static (string State, IronTwinsRunState? Run) IronTwinsShown(IronTwinsSection twins) => twins.Run switch
    {
        { State: "running" } run => ("background-running", run),
        { State: "complete" } run => ("background-complete", run),
        { State: "opened" } run => ("rewards-ready", run),
        { State: "collected" } run when twins.Screen == "rewards" => ("rewards-collected", run),
        _ => (twins.Screen == "bastion" ? "idle" : twins.Screen, null),
    };

    private static byte[] RunReply(long id, string step, string shown, string? runId, int? stageId, bool atBastion) =>
        CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", shown);
            if (runId is null) w.WriteNull("runId"); else w.WriteString("runId", runId);
            if (stageId is { } stage) w.WriteNumber("stageId", stage); else w.WriteNull("stageId");
            w.WriteBoolean("atBastion", atBastion);
        });

    /// <summary>A nonzero preset is set to the given heroes and becomes the team; preset 0 reads the team.</summary>
    private byte[] IronTwinsSquad(long id, JsonElement payload)
    {
        const string cmd = "iron_twins_squad";
        RequireAccount(cmd, payload);
        int presetId = (int)CommandTable.Long(cmd, payload, "presetId");
        var heroes = Numbers(cmd, payload, "heroIds");
        var twins = Twins;
        if (presetId != 0)
        {
            if (presetId is < 1101 or > 1115 || heroes.Count is < 1 or > 5 || heroes.Distinct().Count() != heroes.Count || heroes.Any(h => h < 1))
                throw Invalid(cmd, "the preset or its heroes are out of range");
            (twins.PresetId, twins.HeroIds) = (presetId, heroes);
            state.Squads.Presets[presetId] = [.. heroes];
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("stageId", twins.StageId);
            w.WriteNumber("presetId", twins.PresetId);
            w.WriteStartArray("heroIds");
            foreach (var hero in twins.HeroIds) w.WriteNumberValue(hero);
            w.WriteEndArray();
        });
    }

    private byte[] IronTwinsGear(long id, JsonElement payload)
    {
        const string cmd = "iron_twins_gear";
        RequireAccount(cmd, payload);
        int heroId = (int)CommandTable.Long(cmd, payload, "heroId");
        var step = CommandTable.Text(cmd, payload, "step");
        if (step is not ("inspect" or "submit")) throw Invalid(cmd, $"step '{step}' is not a gear step");
        return GearReply(id, heroId, Equip(heroId, Numbers(cmd, payload, "artifactIds"), Twins.HeroIds.Contains(heroId), step == "submit"));
    }

    // ---- Multi-Battle rewards ----

    /// <summary>
    /// The one Multi-Battle background slot, whichever area filled it: the Iron Twins run, the Campaign's
    /// background run (its battle id's GUID, its stage, as the Campaign screen stands) or the Doom
    /// Tower's background run (its first stage names it). open-rewards opens a finished run's report,
    /// collect-rewards picks its rewards up. The client is at the Bastion when no area shows a screen.
    /// </summary>
    private byte[] Multibattle(long id, JsonElement payload)
    {
        const string cmd = "multibattle_rewards";
        var step = CommandTable.Text(cmd, payload, "step");
        if (!MultibattleRewards.IsStep(step)) throw Invalid(cmd, $"step '{step}' is not a Multi-Battle step");
        var twins = state.IronTwins;
        var tower = state.DoomTower?.Background is { RunId: not null } background ? background : null;
        var campaign = state.Campaign is { BattleId: not "" } ran ? ran : null;
        string? campaignRun = campaign is null ? null : new Guid(Convert.FromHexString(campaign.BattleId)).ToString("D");
        (string State, string? RunId, int? StageId) Shown()
        {
            if (twins?.Run is { State: not "collected" } || twins?.Run is { } && twins.Screen == "rewards")
            {
                var (shown, run) = IronTwinsShown(twins);
                return (shown, run!.RunId, run.StageId);
            }
            bool campaignOpened = state.MultibattleOpened.Contains(campaignRun ?? "");
            if (campaign?.Screen is "background-complete" or "rewards-pending" || campaign?.Screen == "collected" && campaignOpened)
                return (campaign!.Screen == "collected" ? "rewards-collected" : campaignOpened ? "rewards-ready" : campaign.Screen,
                    campaignRun, campaign.StageId);
            if (tower is null) return ("idle", null, null);
            bool opened = state.MultibattleOpened.Contains(tower.RunId!);
            return (tower.StateId == 1 ? "background-running"
                    : tower.Collectable != false ? opened ? "rewards-ready" : "background-complete"
                    : opened ? "rewards-collected" : "idle",
                tower.RunId, tower.FirstStageId);
        }
        var before = Shown();
        if (step == "open-rewards")
        {
            Require(before.State is "background-complete" or "rewards-pending", step, "no finished run waits for its rewards");
            if (twins?.Run?.RunId == before.RunId) (twins!.Run!.State, twins.Screen) = ("opened", "rewards");
            else state.MultibattleOpened.Add(before.RunId!);
            if (before.RunId == campaignRun) campaign!.Screen = "rewards-pending";
        }
        else if (step == "collect-rewards")
        {
            Require(before.State == "rewards-ready", step, "the run's rewards are not open");
            if (twins?.Run?.RunId == before.RunId) twins!.Run!.State = "collected";
            else if (before.RunId == campaignRun) campaign!.Screen = "collected";
            else tower!.Collectable = false;
        }
        var after = Shown();
        return RunReply(id, step, after.State, after.RunId, after.RunId is null ? null : after.StageId, AtBastion());
    }

    private bool AtBastion() =>
        state.IronTwins?.Screen is null or "bastion" && state.DoomTower?.Screen is null or "village" &&
        state.Campaign?.AtBastion != false && state.ClassicArena?.Screen is null or "bastion" &&
        state.TagArena?.Screen is null or "bastion" && state.LiveArena?.Screen is null or "bastion";

    // ---- The daily summon quest ----

    private byte[] Summon(long id, JsonElement payload)
    {
        const string cmd = "summon_champions";
        var step = CommandTable.Text(cmd, payload, "step");
        int questId = (int)CommandTable.Long(cmd, payload, "questId"), progress = (int)CommandTable.Long(cmd, payload, "expectedProgress");
        bool reserve = payload.TryGetProperty("reserve", out var flag) && flag.ValueKind == JsonValueKind.True;
        var summon = state.Summon ?? new SummonSection();
        Require(questId == 0 || questId == summon.QuestId, cmd, $"quest {questId} is not today's summon quest");
        if (step == "switch-location") summon.SummonToReserve = reserve;
        else if (step == "summon")
        {
            Require(SummonState(summon) == "ready" && progress == summon.CountCollected && reserve == summon.SummonToReserve,
                cmd, "the quest is not ready for a summon at the expected progress and destination");
            Require(reserve ? summon.ReserveCount < summon.ReserveCapacity : summon.CollectionCount < summon.CollectionCapacity,
                cmd, "the destination is full");
            summon.Shards--;
            summon.CountCollected++;
            if (reserve) summon.ReserveCount++; else summon.CollectionCount++;
        }
        else if (step != "inspect") throw Invalid(cmd, $"step '{step}' is not a summon step");
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", SummonState(summon));
            w.WriteNumber("questId", summon.QuestId);
            w.WriteNumber("countCollected", summon.CountCollected);
            w.WriteNumber("countRequired", summon.CountRequired);
            w.WriteNumber("shardCount", summon.Shards);
            w.WriteNumber("collectionCount", summon.CollectionCount);
            w.WriteNumber("collectionCapacity", summon.CollectionCapacity);
            w.WriteNumber("reserveCount", summon.ReserveCount);
            w.WriteNumber("reserveCapacity", summon.ReserveCapacity);
            w.WriteBoolean("summonToReserve", summon.SummonToReserve);
        });
    }

    private static string SummonState(SummonSection summon) =>
        summon.QuestId == 0 ? "no-quest"
        : summon.CountCollected >= summon.CountRequired ? "complete"
        : summon.Shards <= 0 ? "no-shards"
        : summon.CollectionCount < summon.CollectionCapacity ? "ready"
        : summon.ReserveCapacity <= 0 ? "reserve-locked"
        : summon.ReserveCount < summon.ReserveCapacity ? "ready"
        : "no-space";
}
