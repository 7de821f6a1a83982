using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The daily reward, upgrade and Campaign commands: loyalty, shop_rewards, playtime_rewards,
/// gem_mine, close_offers, quest_claim_all, market_shards, tavern_upgrade, arena_weekly,
/// artifact_upgrade, gear_sell, campaign and recover_bastion, answered from the state's sections.
/// An action changes its section (and the account's resources) at once; its own reply still
/// reports what it acted on, and the next inspection shows the result. A step the state does not
/// allow is NAV_PRECONDITION_UNMET; a request for another account is PAYLOAD_INVALID.
/// </summary>
public sealed class RewardCommands(GameState state)
{
    private const int Energy = 1, Silver = 2, Gems = 4;

    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    public static void Register(CommandTable table, GameState state)
    {
        var commands = new RewardCommands(state);
        // The memory follows every step that may have changed the state.
        void Answer(string cmd, CommandHandler handler) => table.Add(cmd, (id, payload) =>
        {
            var reply = handler(id, payload);
            if (!payload.TryGetProperty("step", out var step) || step.GetString() is not ("inspect" or "inspect-menu"))
                state.Memory.Refresh();
            return reply;
        });
        Answer("loyalty", commands.Loyalty);
        Answer("shop_rewards", commands.Shop);
        Answer("playtime_rewards", commands.Playtime);
        Answer("gem_mine", commands.GemMine);
        Answer("close_offers", commands.CloseOffers);
        Answer("quest_claim_all", commands.QuestClaimAll);
        Answer("market_shards", commands.Market);
        Answer("tavern_upgrade", commands.Tavern);
        Answer("arena_weekly", commands.ArenaWeekly);
        Answer("artifact_upgrade", commands.Artifact);
        Answer("gear_sell", commands.GearSell);
        Answer("campaign", commands.Campaign);
        Answer("recover_bastion", commands.RecoverBastion);
    }

    private static Refusal Invalid(string cmd, string reason) => new("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, reason));

    private static Refusal Unmet(string step, string detail) =>
        new("NAV_PRECONDITION_UNMET", ErrorMessages.NavigationPreconditionUnmet(step, detail));

    private static int Int(string cmd, JsonElement payload, string name) =>
        CommandTable.Long(cmd, payload, name) is var number and >= int.MinValue and <= int.MaxValue
            ? (int)number
            : throw Invalid(cmd, $"member '{name}' is not a 32-bit integer");

    private static int[] Ids(string cmd, JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => item.TryGetInt32(out var number)
                ? number
                : throw Invalid(cmd, $"member '{name}' holds a non-integer")).ToArray()
            : throw Invalid(cmd, $"member '{name}' is not an array");

    private static string Step(string cmd, JsonElement payload, params string[] steps)
    {
        var step = CommandTable.Text(cmd, payload, "step");
        return steps.Contains(step) ? step : throw Invalid(cmd, $"step '{step}' is unsupported");
    }

    /// <summary>The request's account, which must be the client's own.</summary>
    private long Account(string cmd, JsonElement payload)
    {
        var account = CommandTable.Long(cmd, payload, "accountId");
        return account == state.Account.Id ? account : throw Invalid(cmd, $"account {account} is not the client's account");
    }

    private long Resource(int resource) => (long)state.Account.Resources.GetValueOrDefault(resource);

    private void Add(int resource, long amount) => state.Account.Resources[resource] = Resource(resource) + amount;

    private static void WriteIds(Utf8JsonWriter w, string name, IEnumerable<int> values)
    {
        w.WriteStartArray(name);
        foreach (var value in values) w.WriteNumberValue(value);
        w.WriteEndArray();
    }

    // ------------------------------------------------------------------ loyalty

    /// <summary>open shows the overlay; collect takes the day's claim and closes it.</summary>
    private byte[] Loyalty(long id, JsonElement payload)
    {
        var step = Step("loyalty", payload, "inspect", "open", "collect");
        var loyalty = state.Loyalty;
        if (loyalty != null && step == "open") loyalty.OverlayOpen = true;
        if (loyalty != null && step == "collect")
        {
            if (!loyalty.OverlayOpen) throw Unmet("loyalty collect", "the daily login overlay is not open");
            if (loyalty.Claimable) loyalty.ClaimCount++;
            loyalty.Claimable = loyalty.OverlayOpen = false;
        }
        var shown = loyalty ?? new LoyaltySection();
        var result = loyalty is null ? "unavailable" : shown.Claimable ? "ready" : "collected";
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", result);
            w.WriteNumber("programTypeId", shown.ProgramTypeId);
            w.WriteNumber("dayId", shown.DayId);
            w.WriteNumber("dayNumber", shown.DayNumber);
            w.WriteNumber("claimCount", shown.ClaimCount);
            w.WriteBoolean("claimable", shown.Claimable);
            w.WriteBoolean("overlayOpen", shown.OverlayOpen);
            w.WriteNumber("serverDay", shown.ServerDay);
        });
    }

    // ------------------------------------------------------------------ shop_rewards

    /// <summary>A claim takes one ready milestone key (or acquires one free item) of the named row.</summary>
    private byte[] Shop(long id, JsonElement payload)
    {
        const string cmd = "shop_rewards";
        var step = Step(cmd, payload, "inspect", "claim");
        var account = Account(cmd, payload);
        var shop = state.Shop;
        ShopRewards.ShopTarget? target = null;
        if (step == "claim")
        {
            target = new(CommandTable.Text(cmd, payload, "family"), Int(cmd, payload, "id"), Int(cmd, payload, "promoId"),
                Int(cmd, payload, "uid"), Int(cmd, payload, "key"));
            if (shop != null) Claim(shop, target);
        }
        var shown = shop ?? new ShopSection();
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", shop is null ? "unavailable" : step == "claim" ? "pending" : "ready");
            w.WriteNumber("accountId", account);
            w.WriteNumber("serverDay", shown.ServerDay);
            w.WritePropertyName("gives");
            JsonSerializer.Serialize(w, shown.Gives, Wire);
            w.WritePropertyName("statics");
            JsonSerializer.Serialize(w, shown.Statics, Wire);
            w.WritePropertyName("defs");
            JsonSerializer.Serialize(w, shown.Defs, Wire);
            if (target is null) return;
            w.WriteStartObject("target");
            w.WriteString("family", target.Family);
            w.WriteNumber("id", target.Id);
            w.WriteNumber("promoId", target.PromoId);
            w.WriteNumber("uid", target.Uid);
            w.WriteNumber("key", target.Key);
            w.WriteEndObject();
        });
    }

    private static void Claim(ShopSection shop, ShopRewards.ShopTarget target)
    {
        var give = shop.Gives.FirstOrDefault(g => g.Id == target.Id && g.PromoId == target.PromoId);
        var row = shop.Statics.FirstOrDefault(s => s.PromoId == target.PromoId && s.Id == target.Uid);
        var def = shop.Defs.FirstOrDefault(d => d.PromoId == target.PromoId && d.Free && d.Avail == 0);
        var taken = target.Family switch
        {
            "give-retention" => Take(give?.Retention, target.Key),
            "static-retention" => Take(row?.Retention, target.Key),
            "static-progress" => Take(row?.Progress, target.Key),
            "free-give" when give is { Free: true, Avail: true, StateId: not (8 or 10) } => (give.StateId = 8) > 0,
            "free-static" when def != null => (def.Avail = 1) > 0,
            _ => false,
        };
        if (!taken) throw Unmet("shop_rewards claim", $"{target.Family} {target.Id} key {target.Key} is not ready");
    }

    private static bool Take(ShopRows? rows, int key)
    {
        if (rows is null || !rows.Ready.Remove(key)) return false;
        rows.Taken = [.. rows.Taken.Append(key).Order()];
        rows.TakenCount++;
        return true;
    }

    // ------------------------------------------------------------------ playtime_rewards

    /// <summary>open shows the menu; claim takes every reward whose minutes are reached and shows
    /// the rewards panel; close closes both.</summary>
    private byte[] Playtime(long id, JsonElement payload)
    {
        var step = Step("playtime_rewards", payload, "inspect", "open", "claim", "close");
        var playtime = state.Playtime;
        if (playtime != null)
            switch (step)
            {
                case "open":
                    playtime.MenuOpen = true;
                    break;
                case "claim":
                    if (!playtime.MenuOpen) throw Unmet("playtime_rewards claim", "the playtime menu is not open");
                    playtime.ReceivedRegular.AddRange(Claimable(playtime.Regular, playtime.ReceivedRegular, playtime.PlaytimeRegular));
                    playtime.ReceivedPlarium.AddRange(Claimable(playtime.Plarium, playtime.ReceivedPlarium, playtime.PlaytimePlarium));
                    playtime.RewardsOpen = true;
                    break;
                case "close":
                    playtime.MenuOpen = playtime.RewardsOpen = false;
                    break;
            }
        var shown = playtime ?? new PlaytimeSection();
        bool regular = Claimable(shown.Regular, shown.ReceivedRegular, shown.PlaytimeRegular).Any();
        bool plarium = Claimable(shown.Plarium, shown.ReceivedPlarium, shown.PlaytimePlarium).Any();
        var result = playtime is null ? "deferred"
            : shown.RewardsOpen ? "rewards-open" : shown.MenuOpen ? "menu-open" : regular || plarium ? "ready" : "settled";
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", result);
            w.WriteBoolean("hasAnyRegular", regular);
            w.WriteBoolean("hasAnyPlarium", plarium);
            w.WriteBoolean("allCollected", shown.Regular.Keys.All(shown.ReceivedRegular.Contains));
            w.WriteBoolean("allPlariumCollected", shown.Plarium.Keys.All(shown.ReceivedPlarium.Contains));
            w.WriteBoolean("ended", false);
            w.WriteBoolean("plariumEnded", false);
            w.WriteBoolean("stale", false);
            w.WriteNumber("playtimeRegular", shown.PlaytimeRegular);
            w.WriteNumber("playtimePlarium", shown.PlaytimePlarium);
            WriteIds(w, "receivedRegular", shown.ReceivedRegular);
            WriteIds(w, "receivedPlarium", shown.ReceivedPlarium);
            w.WriteBoolean("menuOpen", shown.MenuOpen);
            w.WriteBoolean("rewardsOpen", shown.RewardsOpen);
        });
    }

    private static IEnumerable<int> Claimable(Dictionary<int, int> rewards, List<int> received, int minutes) =>
        rewards.Where(reward => reward.Value <= minutes && !received.Contains(reward.Key)).Select(reward => reward.Key).Order().ToArray();

    // ------------------------------------------------------------------ gem_mine

    /// <summary>A claim collects what the mine produced into the account's gems; its reply
    /// reports the mine as it was when submitted.</summary>
    private byte[] GemMine(long id, JsonElement payload)
    {
        var step = Step("gem_mine", payload, "inspect", "claim");
        var account = Account("gem_mine", payload);
        var mine = state.GemMine;
        int produced = mine?.Produced ?? 0;
        var reply = CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteNumber("accountId", account);
            w.WriteString("state", mine is null ? "deferred" : produced > 0 ? step == "claim" ? "submitted" : "ready" : "settled");
            w.WriteNumber("produced", produced);
            w.WriteNumber("gems", Resource(Gems));
            w.WriteNumber("collectedAtTicks", mine?.CollectedAtTicks ?? 0);
        });
        if (mine != null && step == "claim" && produced > 0)
        {
            Add(Gems, produced);
            mine.Produced = 0;
            mine.CollectedAtTicks = Math.Max(DateTime.UtcNow.Ticks, mine.CollectedAtTicks + 1);
        }
        return reply;
    }

    // ------------------------------------------------------------------ close_offers

    /// <summary>A close closes the offer popup on top.</summary>
    private byte[] CloseOffers(long id, JsonElement payload)
    {
        var step = Step("close_offers", payload, "inspect", "close");
        if (step == "close")
        {
            if (state.Offers.Count == 0) throw Unmet("close_offers close", "no offer popup is showing");
            state.Offers.RemoveAt(0);
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", state.Offers.Count > 0 ? "offer" : "clear");
        });
    }

    // ------------------------------------------------------------------ quest_claim_all

    private static readonly string[] QuestClaimAllSections = ["daily", "weekly", "monthly", "advanced"];

    /// <summary>
    /// The menu steps report the Quests menu (remaining 0 while it is open, 1 while closed); a
    /// section's remaining counts its completed quests whose prize is not given, and a claim gives
    /// all of them (their prizes land in the account's resources).
    /// </summary>
    private byte[] QuestClaimAll(long id, JsonElement payload)
    {
        const string cmd = "quest_claim_all";
        var step = Step(cmd, payload, "inspect", "claim", "open", "inspect-menu", "close");
        var section = CommandTable.Text(cmd, payload, "section");
        bool menu = step is "open" or "inspect-menu" or "close";
        if (!QuestClaimAllSections.Contains(section) || menu && section != "daily")
            throw Invalid(cmd, $"section '{section}' is unsupported for step '{step}'");
        if (step is "open" or "close") state.QuestMenuOpen = step == "open";
        if (step == "claim")
        {
            if (!state.QuestMenuOpen) throw Unmet("quest_claim_all claim", "the Quests menu is not open");
            foreach (var quest in Claimable(section))
            {
                quest.PrizeGiven = true;
                foreach (var (resource, amount) in quest.Prize) Add(resource, (long)amount);
            }
        }
        var remaining = menu ? state.QuestMenuOpen ? 0 : 1 : Claimable(section).Count();
        return CommandTable.Success(id, w =>
        {
            w.WriteString("command", cmd);
            w.WriteString("step", step);
            w.WriteString("section", section);
            w.WriteNumber("remaining", remaining);
        });
    }

    /// <summary>The section's completed quests (state 30, or every objective done) with no prize given.</summary>
    private QuestState[] Claimable(string section) => state.Quests.Where(quest => !quest.PrizeGiven &&
        (section == "advanced" ? quest.CategoryId == 16
            : quest.CategoryId == 3 && quest.PeriodicGroupId == Array.IndexOf(QuestClaimAllSections, section) + 1) &&
        (quest.StateId == 30 || quest.Objectives.Count > 0 && quest.Objectives.All(objective =>
            objective.StateId == 9 || objective.Required > 0 && objective.Collected >= objective.Required))).ToArray();

    // ------------------------------------------------------------------ market_shards

    /// <summary>
    /// The board of one revision: inspect shows the next offer to buy, the one receipt of a
    /// submitted purchase, or an idle, expired or deferred board; a submit buys the named offer for
    /// silver; a visit of an expired board opens the next revision's window, and leave closes it.
    /// </summary>
    private byte[] Market(long id, JsonElement payload)
    {
        const string cmd = "market_shards";
        var step = Step(cmd, payload, "inspect", "submit", "visit", "leave");
        var account = Account(cmd, payload);
        var market = state.Market;
        MarketOffer? offer = null;
        string result;
        if (market is null)
            result = "deferred";
        else if (step == "visit")
        {
            result = "opened";
            market.Open = true;
            if (market.Expired)
            {
                market.Revision++;
                market.Expired = false;
            }
        }
        else if (step == "leave")
        {
            result = "closed";
            market.Open = false;
        }
        else if (step == "submit")
        {
            var revision = CommandTable.Text(cmd, payload, "revision");
            offer = market.Offers.FirstOrDefault(o => o.ItemId == Int(cmd, payload, "itemId") && !o.Bought);
            if (revision != market.Revision.ToString() || market.Expired || offer is null ||
                offer.Kind != Int(cmd, payload, "kind") || offer.Silver != Int(cmd, payload, "silver"))
                throw Unmet("market_shards submit", "the offer is not on the current board");
            if (Resource(Silver) < offer.Silver)
                result = "unavailable";
            else
            {
                Add(Silver, -offer.Silver);
                offer.Bought = true;
                market.Receipt = offer.ItemId;
                result = "submitted";
            }
        }
        else if (market.Expired)
            result = "expired";
        else if (market.Offers.FirstOrDefault(o => o.ItemId == market.Receipt) is { } bought)
        {
            // The purchase receipt shows once.
            (offer, result, market.Receipt) = (bought, "bought", null);
        }
        else
        {
            offer = market.Offers.FirstOrDefault(o => !o.Bought);
            result = offer is null ? "idle" : "ready";
        }
        return CommandTable.Success(id, w =>
        {
            w.WriteNumber("accountId", account);
            w.WriteString("step", step);
            w.WriteString("state", result);
            w.WriteString("revision", (market?.Revision ?? 0).ToString());
            w.WriteNumber("itemId", offer?.ItemId ?? 0);
            w.WriteNumber("kind", offer?.Kind ?? 0);
            w.WriteNumber("silver", offer?.Silver ?? 0);
        });
    }

    // ------------------------------------------------------------------ tavern_upgrade

    /// <summary>inspect reports the named hero, or the first level 1 champion; a feed spends one
    /// brew on the named hero, which levels up and counts for the quest.</summary>
    private byte[] Tavern(long id, JsonElement payload)
    {
        const string cmd = "tavern_upgrade";
        var step = Step(cmd, payload, "inspect", "feed");
        int questId = Int(cmd, payload, "questId"), heroId = Int(cmd, payload, "heroId");
        var tavern = state.Tavern;
        var hero = heroId > 0
            ? tavern?.Heroes.FirstOrDefault(h => h.Id == heroId)
            : tavern?.Heroes.FirstOrDefault(h => h.Level == 1);
        if (step == "feed")
        {
            if (tavern is null || tavern.QuestId != questId || hero is not { Level: 1 } || tavern.Brews < 1 ||
                tavern.CountCollected >= tavern.CountRequired)
                throw Unmet("tavern_upgrade feed", $"champion {heroId} cannot be fed for quest {questId}");
            tavern.Brews--;
            hero.Level++;
            tavern.CountCollected++;
        }
        var result = tavern is null || tavern.QuestId <= 0 ? "no-quest"
            : tavern.CountCollected >= tavern.CountRequired ? "complete"
            : hero is null ? "no-champion"
            : tavern.Brews < 1 ? "no-brew" : "ready";
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", result);
            w.WriteNumber("questId", tavern?.QuestId ?? 0);
            w.WriteNumber("heroId", hero?.Id ?? 0);
            w.WriteNumber("heroTypeId", hero?.TypeId ?? 0);
            w.WriteNumber("level", hero?.Level ?? 0);
            w.WriteNumber("affinity", hero?.Affinity ?? 0);
            w.WriteNumber("brewCount", tavern?.Brews ?? 0);
            w.WriteNumber("countCollected", tavern?.CountCollected ?? 0);
            w.WriteNumber("countRequired", tavern?.CountRequired ?? 0);
        });
    }

    // ------------------------------------------------------------------ arena_weekly

    /// <summary>A claim collects the week's reward; the week then reads collected.</summary>
    private byte[] ArenaWeekly(long id, JsonElement payload)
    {
        const string cmd = "arena_weekly";
        var step = Step(cmd, payload, "inspect", "claim");
        var mode = CommandTable.Text(cmd, payload, "mode");
        if (!ArenaWeeklyRewards.IsMode(mode)) throw Invalid(cmd, $"mode '{mode}' is unsupported");
        var account = Account(cmd, payload);
        var week = state.ArenaWeekly.GetValueOrDefault(mode);
        string result;
        if (step == "claim" && week is { Ready: true })
        {
            (week.Ready, week.Collected) = (false, Math.Max(week.Amount, 1));
            result = "submitted";
        }
        else
            result = week is { Collected: > 0 } ? "collected" : step == "inspect" && week is { Ready: true } ? "ready" : "idle";
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("mode", mode);
            w.WriteNumber("accountId", account);
            w.WriteString("state", result);
            w.WriteNumber("amount", result == "collected" ? week!.Collected : 0);
        });
    }

    // ------------------------------------------------------------------ artifact_upgrade

    /// <summary>
    /// The daily (or, with an accessory approval, the accessory) artifact quest and its next
    /// level 0 piece; an upgrade rolls the piece to +4 for its silver cost and fills the quest. Its
    /// reply reports the piece, quest and silver as they were when submitted.
    /// </summary>
    private byte[] Artifact(long id, JsonElement payload)
    {
        const string cmd = "artifact_upgrade";
        var step = Step(cmd, payload, "inspect", "upgrade");
        int questId = Int(cmd, payload, "questId"), artifactId = Int(cmd, payload, "artifactId");
        long? maxSilver = null;
        if (payload.TryGetProperty("accessory", out var approval) && approval.ValueKind == JsonValueKind.Object)
        {
            Account(cmd, approval);
            maxSilver = CommandTable.Long(cmd, approval, "maxSilver");
        }
        var section = state.Artifacts ?? new ArtifactSection();
        var quest = section.Quests.FirstOrDefault(q => q.Accessory == maxSilver.HasValue && (questId == 0 || q.Id == questId));
        var piece = artifactId > 0
            ? section.Pieces.FirstOrDefault(p => p.Id == artifactId)
            : section.Pieces.FirstOrDefault(p => p.Accessory == maxSilver.HasValue && p.Level == 0);
        var silver = Resource(Silver);
        var result = quest is null ? "no-quest"
            : quest.CountCollected >= quest.CountRequired ? "complete"
            : piece is null ? "no-artifact"
            : piece.SilverCost > maxSilver ? "above-limit"
            : piece.SilverCost > silver ? "no-silver" : "ready";
        if (step == "upgrade" && (result != "ready" || quest!.Id != questId || piece!.Id != artifactId))
            throw Unmet("artifact_upgrade upgrade", $"piece {artifactId} of quest {questId} is not ready ({result})");
        var reply = CommandTable.Success(id, w =>
        {
            w.WriteString("command", cmd);
            w.WriteString("step", step);
            w.WriteString("state", step == "upgrade" ? "pending" : result);
            w.WriteNumber("questId", quest?.Id ?? 0);
            w.WriteNumber("artifactId", piece?.Id ?? 0);
            w.WriteNumber("artifactRevision", piece?.Revision ?? 0);
            w.WriteNumber("level", piece?.Level ?? 0);
            w.WriteNumber("rankId", piece?.RankId ?? 0);
            w.WriteBoolean("isAccessory", piece?.Accessory ?? maxSilver.HasValue);
            w.WriteNumber("silverCost", piece?.SilverCost ?? 0);
            w.WriteNumber("silverBalance", silver);
            w.WriteNumber("failedUpgrades", section.FailedUpgrades);
            w.WriteNumber("countCollected", quest?.CountCollected ?? 0);
            w.WriteNumber("countRequired", quest?.CountRequired ?? 0);
        });
        if (step == "upgrade")
        {
            Add(Silver, -piece!.SilverCost);
            piece.Level = ArtifactUpgrade.TargetLevel;
            piece.Revision++;
            quest!.CountCollected = quest.CountRequired;
        }
        return reply;
    }

    // ------------------------------------------------------------------ gear_sell

    /// <summary>
    /// inspect lists the presented gear (with ids: only those still presented); sell removes the
    /// named items and pays their price, its reply reporting the balance it started from;
    /// acknowledge stops presenting the named items.
    /// </summary>
    private byte[] GearSell(long id, JsonElement payload)
    {
        const string cmd = "gear_sell";
        var step = Step(cmd, payload, "inspect", "inspect-rewards", "sell", "acknowledge", "confirm-reward");
        var account = Account(cmd, payload);
        int[] storage = Ids(cmd, payload, "storageArtifactIds"), inbox = Ids(cmd, payload, "inboxItemIds");
        bool Named(GearItemSection item) =>
            item.Location == "storage" ? storage.Contains(item.Id) : inbox.Contains(item.InboxItemId);
        var named = state.Gear.Where(Named).ToList();
        if (step == "sell" && named.Count != storage.Length + inbox.Length)
            throw Unmet("gear_sell sell", "an item to sell is no longer presented");
        var reply = CommandTable.Success(id, w =>
        {
            w.WriteString("command", cmd);
            w.WriteString("step", step);
            w.WriteNumber("accountId", account);
            w.WriteNumber("silverBalance", Resource(Silver));
            w.WriteNumber("expectedSilverGain", step == "sell" ? named.Sum(item => (long)item.SellPrice) : 0);
            WriteIds(w, "submittedStorageIds", step == "sell" ? storage : []);
            WriteIds(w, "submittedInboxItemIds", step == "sell" ? inbox : []);
            w.WritePropertyName("items");
            JsonSerializer.Serialize(w, step is "sell" or "acknowledge" ? [] : storage.Length + inbox.Length > 0 ? named : state.Gear, Wire);
        });
        if (step is "sell" or "acknowledge") state.Gear.RemoveAll(named.Contains);
        if (step == "sell") Add(Silver, named.Sum(item => (long)item.SellPrice));
        return reply;
    }

    // ------------------------------------------------------------------ campaign

    /// <summary>
    /// The Campaign screens: navigate opens team selection, set-team (or select-explicit-team)
    /// saves the team, open-settings and configure-background set up Auto Battles, and
    /// start-background fights up to the battle limit at once (energy per battle, stopping at a
    /// loss) and leaves its result in the background slot; return-to-bastion goes home, and
    /// open-results then collect-results pick the result up.
    /// </summary>
    private byte[] Campaign(long id, JsonElement payload)
    {
        const string cmd = "campaign";
        var step = CommandTable.Text(cmd, payload, "step");
        if (!CampaignQuest.IsStep(step)) throw Invalid(cmd, $"step '{step}' is unsupported");
        int questId = Int(cmd, payload, "questId"), stageId = Int(cmd, payload, "stageId");
        int limit = Int(cmd, payload, "battleLimit");
        int[] heroIds = Ids(cmd, payload, "heroIds"), queueIds = Ids(cmd, payload, "queueIds");
        var campaign = state.Campaign;
        if (campaign is null)
            return CampaignReply(id, step, null);
        if (step != "inspect" && (questId != campaign.QuestId || stageId != campaign.StageId))
            throw Unmet($"campaign {step}", $"quest {questId} on stage {stageId} is not the selected Campaign daily");
        void Require(bool holds, string detail)
        {
            if (!holds) throw Unmet($"campaign {step}", detail);
        }
        switch (step)
        {
            case "navigate":
                Require(campaign.Screen is "bastion" or "collected", "a Campaign screen or run is already open");
                (campaign.Screen, campaign.AtBastion) = ("team-selection", false);
                break;
            case "set-team" or "select-explicit-team":
                Require(campaign.Screen == "team-selection", "team selection is not open");
                Require(heroIds.All(hero => state.Roster.Any(h => h.Id == hero && !h.InStorage && !h.InBathhouse)),
                    "a champion of the team is not available");
                campaign.HeroIds = [.. heroIds];
                campaign.QueuedHeroIds = [.. queueIds];
                break;
            case "open-settings":
                Require(campaign.Screen == "team-selection", "team selection is not open");
                campaign.Screen = "settings";
                break;
            case "configure-background":
                Require(campaign.Screen is "settings" or "background-ready", "the Auto Battles settings are not open");
                if (Resource(Energy) < (long)campaign.EnergyCost * limit)
                    throw new Refusal("NAV_PRECONDITION_UNMET", "Campaign energy balance cannot cover the full configured background count");
                (campaign.BattleLimit, campaign.StopOnLoss, campaign.StopOnMaxLevel, campaign.SuperRaids) = (limit, true, true, false);
                campaign.QueuedHeroIds = [.. queueIds];
                campaign.Screen = "background-ready";
                break;
            case "start-background":
                Require(campaign.Screen == "background-ready" && campaign.HeroIds.Count == 4, "Auto Battles are not configured");
                Fight(campaign);
                break;
            case "return-to-bastion":
                if (campaign.Screen is "team-selection" or "settings" or "background-ready") campaign.Screen = "bastion";
                campaign.AtBastion = true;
                break;
            case "open-results":
                Require(campaign.Screen == "background-complete" && campaign.AtBastion, "no finished background run waits at Bastion");
                campaign.Screen = "rewards-pending";
                break;
            case "collect-results":
                Require(campaign.Screen == "rewards-pending", "the background run's results are not open");
                campaign.Screen = "collected";
                break;
        }
        return CampaignReply(id, step, campaign);
    }

    /// <summary>The configured battles, one outcome each, until the limit, the quest or a loss.</summary>
    private void Fight(CampaignSection campaign)
    {
        // The run id is the hex of the run's 16 GUID bytes, as a background handoff saves it.
        campaign.BattleId = Convert.ToHexStringLower(Guid.NewGuid().ToByteArray());
        campaign.BattleResult = "win";
        for (var battle = 0; battle < campaign.BattleLimit && campaign.CountCollected < campaign.CountRequired; battle++)
        {
            Add(Energy, -campaign.EnergyCost);
            var outcome = campaign.Outcomes.Count > 0 ? campaign.Outcomes[0] : "win";
            if (campaign.Outcomes.Count > 0) campaign.Outcomes.RemoveAt(0);
            if (outcome != "win")
            {
                campaign.BattleResult = "loss";
                break;
            }
            campaign.CountCollected++;
        }
        campaign.Screen = "background-complete";
    }

    private byte[] CampaignReply(long id, string step, CampaignSection? campaign)
    {
        var shown = campaign ?? new CampaignSection();
        var result = campaign is null ? "no-quest"
            : campaign.Screen == "bastion" && campaign.CountCollected >= campaign.CountRequired ? "complete"
            : campaign.Screen == "bastion" ? "ready" : campaign.Screen;
        return CommandTable.Success(id, w =>
        {
            w.WriteString("step", step);
            w.WriteString("state", result);
            w.WriteNumber("questId", shown.QuestId);
            w.WriteString("resetId", shown.ResetId);
            w.WriteNumber("countCollected", shown.CountCollected);
            w.WriteNumber("countRequired", shown.CountRequired);
            w.WriteNumber("stageId", shown.StageId);
            w.WriteNumber("energy", Math.Max(0, Resource(Energy)));
            w.WriteNumber("energyCost", shown.EnergyCost);
            WriteIds(w, "heroIds", shown.HeroIds);
            w.WriteStartArray("heroes");
            foreach (var hero in campaign is null ? [] : state.Roster)
            {
                w.WriteStartObject();
                w.WriteNumber("id", hero.Id);
                w.WriteNumber("rank", hero.Grade);
                w.WriteNumber("level", hero.Level);
                w.WriteBoolean("inStorage", hero.InStorage);
                w.WriteBoolean("inBathhouse", hero.InBathhouse);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteString("battleId", shown.BattleId);
            w.WriteString("battleResult", shown.BattleResult);
            WriteIds(w, "queuedHeroIds", shown.QueuedHeroIds);
            w.WriteNumber("battleLimit", shown.BattleLimit);
            w.WriteBoolean("stopOnLoss", shown.StopOnLoss);
            w.WriteBoolean("stopOnMaxLevel", shown.StopOnMaxLevel);
            w.WriteBoolean("superRaids", shown.SuperRaids);
            w.WriteBoolean("atBastion", shown.AtBastion);
        });
    }

    // ------------------------------------------------------------------ recover_bastion

    /// <summary>
    /// One step home: closes the top view that covers the village (or an open arena dialog, or
    /// leaves the Campaign), else lands at the village; "bastion" once only the village, its HUD and
    /// passive overlays show.
    /// </summary>
    private byte[] RecoverBastion(long id, JsonElement payload)
    {
        Account("recover_bastion", payload);
        var active = state.OpenViews.Where(view => view is { State: 1, Visibility: 1 }).ToArray();
        var covering = active.LastOrDefault(view => view.Context is not ("VillageContext" or "VillageHUDContext") &&
            !PassiveContexts.Contains(view.Context));
        string result = "dispatched";
        if (covering != null)
            state.OpenViews.Remove(covering);
        else if (state.ClassicArena is { Screen: not "bastion" } classic)
            classic.Screen = "bastion";
        else if (state.TagArena is { Screen: not "bastion" } tag)
            tag.Screen = "bastion";
        else if (state.Campaign is { AtBastion: false } campaign)
        {
            if (campaign.Screen is "team-selection" or "settings" or "background-ready") campaign.Screen = "bastion";
            campaign.AtBastion = true;
        }
        else if (active.Count(view => view.Context == "VillageContext") == 1 && active.Count(view => view.Context == "VillageHUDContext") == 1)
            result = "bastion";
        else
        {
            state.OpenViews.RemoveAll(view => view.Context is "VillageContext" or "VillageHUDContext");
            state.OpenViews.InsertRange(0, [new() { Key = 1, Context = "VillageContext" }, new() { Key = 2, Context = "VillageHUDContext" }]);
        }
        return CommandTable.Success(id, w => w.WriteString("state", result));
    }

    private static readonly HashSet<string> PassiveContexts =
    [
        "BlockingViewContext", "BackgroundBattleStatusOverlayContext", "BackgroundBattleRewardListOverlayContext",
        .. GrimForestChestClose.PassiveNotificationContexts,
    ];
}
