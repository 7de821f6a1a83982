namespace ZentaTia.Engine;

using System.Globalization;
using System.Text.Json;
using GameRead;

public static partial class FrameJson
{
    internal static ForgeCraftReceipt ReadForgeCraftReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        // Only this prototype uses the longer reply shape that carries relicSlots and
        // relicResultId. It needs 19 members where every other prototype needs 17.
        bool captainRelicRequest = Int(members, "prototypeId") == 5367006;
        // A reply from any other prototype that carries either relic member is rejected before the
        // count check, so a stray relic field never slips through.
        if (!captainRelicRequest && (members.ContainsKey("relicSlots") || members.ContainsKey("relicResultId"))) return null;
        // The deadline must parse with NumberStyles.None and also print back to the exact same
        // text. Signs, spaces and leading zeros are rejected this way: "007" parses to 7 but
        // prints "7". The attemptId has the same round-trip rule, so only the exact lowercase "D"
        // form passes. Inbox must be a real JSON boolean.
        if (members.Count != (captainRelicRequest ? 19 : 17) || !long.TryParse(String0(members, "deadline"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long deadline) ||
            deadline.ToString(System.Globalization.CultureInfo.InvariantCulture) != String0(members, "deadline") ||
            !Guid.TryParseExact(String0(members, "attemptId"), "D", out Guid attempt) || attempt.ToString("D") != String0(members, "attemptId") ||
            String0(members, "step") is not { } step || String0(members, "state") is not { } state || String0(members, "stocks") is not { } stocks ||
            !members.TryGetValue("inbox", out JsonElement inbox) || inbox.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        // For prototypes without relics, relicSlots is absent, so String0 supplies its value here.
        var request = new ForgeCraftRequest(step, LongRequired(members, "accountId"), Int(members, "questId"), Int(members, "prototypeId"), deadline,
            Int(members, "recipeId"), Int(members, "charmId"), Int(members, "charmBefore"), stocks, attempt, String0(members, "relicSlots"));
        var receipt = new ForgeCraftReceipt(request, state, Int(members, "charmStock"), Int(members, "artifactId"),
            Int(members, "setId"), Int(members, "rarityId"), Int(members, "rank"), inbox.GetBoolean(), captainRelicRequest ? Int(members, "relicResultId") : 0);
        // A step that is not listed rejects every state. For each known step, only the states
        // listed with it are accepted.
        if ((step switch { "quote" => state is "quoted" or "conflict", "submit" => state is "submitted" or "conflict",
                "inspect" => state is "pending" or "unknown" or "failed" or "absent" or "succeeded" or "conflict" or "busy", _ => false }) == false ||
            !request.Valid || receipt.CharmStock < 0 || (request.CharmId == 0 && receipt.CharmStock != 0))
            return null;
        // Every reply that did not succeed must leave all result fields at zero or false.
        if (state != "succeeded")
            return receipt is { ArtifactId: 0, SetId: 0, RarityId: 0, Rank: 0, Inbox: false, RelicResultId: 0 } ? receipt : null;
        // A successful relic craft reports only a positive relic result, with every artifact field
        // at zero. Inbox is not checked on this path.
        if (captainRelicRequest)
            return receipt is { ArtifactId: 0, SetId: 0, RarityId: 0, Rank: 0, RelicResultId: > 0 } ? receipt : null;
        // A worked example: recipeId 12345 gives 345 / 10 = 34, so expectedRank is 36. The rank
        // must then be 36 or 37, and SetId must be 12345 / 1000 = 12.
        int expectedRank = 2 + ((request.RecipeId % 1000) / 10);
        return receipt.ArtifactId > 0 && receipt.SetId == request.RecipeId / 1000 && receipt.RarityId is >= 3 and <= 6 &&
            receipt.Rank >= expectedRank && receipt.Rank <= expectedRank + 1 ? receipt : null;
    }

    /// <summary>
    /// The reply echoes these nine members plus state. That is why ReadPotionMixReceipt demands
    /// exactly ten members.
    /// </summary>
    internal static byte[] EncodePotionMixRequest(long id, PotionMixStep request) => EncodeRequest(id, "potion_mix", w =>
    {
        w.WriteString("step", request.Step);
        w.WriteNumber("accountId", request.AccountId);
        w.WriteNumber("questId", request.QuestId);
        w.WriteString("deadline", request.DeadlineText);
        w.WriteNumber("outputId", request.OutputId);
        w.WriteNumber("ingredients", request.Ingredients);
        w.WriteNumber("potionStock", request.PotionStock);
        w.WriteNumber("silver", request.Silver);
        w.WriteString("attemptId", request.AttemptText);
    });

    internal static PotionMixReceipt ReadPotionMixReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        if (members.Count != 10 || !IntegerMember(members, "accountId", 1, MaxRequestId) || !IntegerMember(members, "questId", 1, int.MaxValue) ||
            !IntegerMember(members, "outputId", 102, 143) || !IntegerMember(members, "ingredients", 10, MaxRequestId) ||
            !IntegerMember(members, "potionStock", 0, MaxRequestId - 1) || !IntegerMember(members, "silver", 20000, MaxRequestId) ||
            !members.TryGetValue("step", out JsonElement rawStep) || rawStep.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("state", out JsonElement rawState) || rawState.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("deadline", out JsonElement rawDeadline) || rawDeadline.ValueKind != JsonValueKind.String ||
            !long.TryParse(rawDeadline.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long deadline) ||
            !members.TryGetValue("attemptId", out JsonElement rawAttempt) || rawAttempt.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(rawAttempt.GetString(), "D", out Guid attempt)) return null;
        var request = new PotionMixStep(rawStep.GetString(), members["accountId"].GetInt64(), members["questId"].GetInt32(),
            deadline, members["outputId"].GetInt32(), members["ingredients"].GetInt64(), members["potionStock"].GetInt64(),
            members["silver"].GetInt64(), attempt);
        string state = rawState.GetString();
        // A submit step accepts only submitted or conflict. Every other step accepts the wider set
        // of states.
        bool acceptable = request.Step == "submit" ? state == "submitted" || state == "conflict"
            : state is "absent" or "busy" or "pending" or "succeeded" or "failed" or "conflict";
        // The raw attempt and deadline texts must equal the texts the rebuilt request would write.
        // Any other spelling of the same value is rejected.
        if (!request.Valid || !acceptable ||
            rawAttempt.GetString() != request.AttemptText || rawDeadline.GetString() != request.DeadlineText) return null;
        return new PotionMixReceipt(request, state);
    }

    /// <summary>
    /// The reply echoes exactly these nine members, matching the count that
    /// ReadDungeonReplayReceipt checks.
    /// </summary>
    internal static byte[] EncodeDungeonReplayRequest(long id, DungeonReplayStep request) => EncodeRequest(id, "dungeon_replay", writer =>
    {
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteString("step", request.Step);
        writer.WriteString("day", request.DayText);
        writer.WriteNumber("stageId", request.StageId);
        writer.WriteNumber("stock", request.Stock);
        writer.WriteNumber("energy", request.Energy);
        writer.WriteNumber("reserve", request.Reserve);
        writer.WriteString("battleId", request.BattleText);
        writer.WriteString("activationId", request.ActivationText);
    });

    internal static DungeonReplayStep ReadDungeonReplayReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        if (members.Count != 9 || !IntegerMember(members, "accountId", 1, MaxRequestId) || !IntegerMember(members, "stageId", 1, int.MaxValue) ||
            !IntegerMember(members, "stock", 0, int.MaxValue) || !IntegerMember(members, "energy", 0, int.MaxValue) || !IntegerMember(members, "reserve", 0, int.MaxValue) ||
            !members.TryGetValue("step", out JsonElement step) || step.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("day", out JsonElement day) || day.ValueKind != JsonValueKind.String ||
            !long.TryParse(day.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long dayValue) ||
            !members.TryGetValue("battleId", out JsonElement rawBattle) || rawBattle.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("activationId", out JsonElement rawActivation) || rawActivation.ValueKind != JsonValueKind.String) return null;
        // A battleId or activationId that is not a "D"-format GUID becomes null here rather than
        // failing. The text comparison in the return decides whether the reply is accepted.
        Guid? battle = Guid.TryParseExact(rawBattle.GetString(), "D", out Guid battleValue) ? battleValue : null;
        Guid? activation = Guid.TryParseExact(rawActivation.GetString(), "D", out Guid activationValue) ? activationValue : null;
        var receipt = new DungeonReplayStep(members["accountId"].GetInt64(), step.GetString(), dayValue, members["stageId"].GetInt32(), members["stock"].GetInt32(),
            members["energy"].GetInt32(), members["reserve"].GetInt32(), battle, activation);
        // The receipt is the echoed step itself, not a separate result type.
        return !receipt.Valid || day.GetString() != receipt.DayText || rawBattle.GetString() != receipt.BattleText || rawActivation.GetString() != receipt.ActivationText ? null : receipt;
    }

    /// <summary>
    /// The reply echoes exactly these eleven members, matching the count that
    /// ReadFactionWarsReceipt checks.
    /// </summary>
    internal static byte[] EncodeFactionWarsRequest(long id, FactionWarsStep request) => EncodeRequest(id, "faction_wars", writer =>
    {
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteString("step", request.Step);
        writer.WriteString("day", request.DayText);
        writer.WriteNumber("stageId", request.StageId);
        writer.WriteNumber("stock", request.Stock);
        writer.WriteNumber("startKeys", request.StartKeys);
        writer.WriteNumber("victoryKeys", request.VictoryKeys);
        writer.WriteString("battleId", request.BattleText);
        writer.WriteString("activationId", request.ActivationText);
        writer.WriteBoolean("requireRare", request.RequireRare);
        writer.WriteNumber("multiplier", request.Multiplier);
    });

    internal static FactionWarsStep ReadFactionWarsReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        // The multiplier must be 1, 2 or 3.
        if (members.Count != 11 || !IntegerMember(members, "multiplier", 1, 3) || !IntegerMember(members, "accountId", 1, MaxRequestId) || !IntegerMember(members, "stageId", 1, int.MaxValue) ||
            !IntegerMember(members, "stock", 0, int.MaxValue) || !IntegerMember(members, "startKeys", 0, int.MaxValue) || !IntegerMember(members, "victoryKeys", 0, int.MaxValue) ||
            !members.TryGetValue("step", out JsonElement step) || step.ValueKind != JsonValueKind.String || !members.TryGetValue("day", out JsonElement day) ||
            day.ValueKind != JsonValueKind.String || !long.TryParse(day.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long dayValue) ||
            !members.TryGetValue("battleId", out JsonElement rawBattle) || rawBattle.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("activationId", out JsonElement rawActivation) || rawActivation.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("requireRare", out JsonElement rare) || rare.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        string rawBattleText = rawBattle.GetString();
        Guid? battle = Guid.TryParseExact(rawBattleText, "D", out Guid battleValue) ? battleValue : null;
        string rawActivationText = rawActivation.GetString();
        Guid? activation = Guid.TryParseExact(rawActivationText, "D", out Guid activationValue) ? activationValue : null;
        var receipt = new FactionWarsStep(members["accountId"].GetInt64(), step.GetString(), dayValue, members["stageId"].GetInt32(), members["stock"].GetInt32(),
            members["startKeys"].GetInt32(), members["victoryKeys"].GetInt32(), battle, activation, rare.GetBoolean(), members["multiplier"].GetInt32());
        return !receipt.Valid || day.GetString() != receipt.DayText || rawBattleText != receipt.BattleText || rawActivationText != receipt.ActivationText ? null : receipt;
    }

    internal static byte[] EncodeGrimForestTraitCardRequest(long id, GrimForestTraitCards.Observation sample, int? cardId) => EncodeRequest(id, "grim_forest_trait_card", writer =>
    {
        writer.WriteNumber("accountId", sample.AccountId);
        writer.WriteNumber("difficultyId", sample.DifficultyId);
        writer.WriteNumber("level", sample.Level);
        writer.WriteNumber("rotation", sample.Rotation);
        // cardId is always present, written as JSON null when no card is chosen, rather than left
        // out.
        if (cardId.HasValue) writer.WriteNumber("cardId", cardId.Value);
        else writer.WriteNull("cardId");
        writer.WriteStartArray("offers");
        // Offers are written only when a card is chosen. Otherwise the offers array is sent empty.
        if (cardId.HasValue) foreach (GrimForestTraitCards.Offer offer in sample.Offers)
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", offer.Id);
            writer.WriteNumber("rank", offer.Rank);
            writer.WriteNumber("rarity", offer.Rarity);
            writer.WriteStartArray("statIds");
            // Stat ids are sorted, so the same set of stats always encodes to the same bytes.
            foreach (int statId in offer.StatIds.Order()) writer.WriteNumberValue(statId);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    public static byte[] EncodeLoyaltyRequest(long id, string step) => EncodeRequest(id, "loyalty",
        w => w.WriteString("step", step));
    public static byte[] EncodeGemMineRequest(long id, string step, long accountId) => EncodeRequest(id, "gem_mine", w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("accountId", accountId);
    });
    public static byte[] EncodeMarketShardsRequest(long id, long accountId, string step,
        MarketShards.Target target) => EncodeRequest(id, "market_shards", w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("accountId", accountId);
        // With no target, only step and accountId are sent.
        target?.Write(w);
    });
    public static byte[] EncodeArenaWeeklyRequest(long id, string step, string mode, long accountId) =>
        EncodeRequest(id, "arena_weekly", writer =>
    {
        writer.WriteString("step", step);
        writer.WriteString("mode", mode);
        writer.WriteNumber("accountId", accountId);
    });
    public static byte[] EncodeLiveArenaRequest(long id, long accountId, LiveArenaAction action) =>
        EncodeRequest(id, "live_arena", writer =>
    {
        writer.WriteString("step", action.Step);
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("matchId", action.MatchId);
        writer.WriteNumber("revision", action.Revision);
        writer.WriteNumber("tokens", action.Tokens);
        writer.WriteStartArray("championIds");
        foreach (int championId in action.ChampionIds) writer.WriteNumberValue(championId);
        writer.WriteEndArray();
        action.Inbox?.Write(writer);
    });

    public static byte[] EncodePlaytimeRewardsRequest(long id, string step) =>
        EncodeRequest(id, "playtime_rewards", w => w.WriteString("step", step));
    public static byte[] EncodeShopRewardsRequest(long id, ShopRewards.ShopRequest request) => EncodeRequest(id, "shop_rewards", w =>
    {
        // The step is derived from Claim, so callers cannot send any other step.
        w.WriteString("step", request.Claim ? "claim" : "inspect");
        w.WriteNumber("accountId", request.AccountId);
        ShopRewards.ShopTarget target = request.Target;
        // Without a target, the family, id, promoId, uid and key members are all left out.
        if (target is not null)
        {
            w.WriteString("family", target.Family);
            w.WriteNumber("id", target.Id);
            w.WriteNumber("promoId", target.PromoId);
            w.WriteNumber("uid", target.Uid);
            w.WriteNumber("key", target.Key);
        }
    });
    public static byte[] EncodeCloseOffersRequest(long id, string step) =>
        EncodeRequest(id, "close_offers", w => w.WriteString("step", step));
    public static byte[] EncodeBastionRecoveryRequest(long id, long accountId) => EncodeRequest(id, "recover_bastion",
        w => w.WriteNumber("accountId", accountId));
    public static byte[] EncodeMultibattleRewardsRequest(long id, string step) => EncodeRequest(id, "multibattle_rewards", w => w.WriteString("step", step));
    public static byte[] EncodeIronTwinsRequest(long id, string step) => EncodeRequest(id, "iron_twins", writer => writer.WriteString("step", step));
    public static byte[] EncodeIronTwinsSquadRequest(long id, long accountId, int presetId, IReadOnlyList<int> heroIds) =>
        EncodeRequest(id, "iron_twins_squad", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("presetId", presetId);
        writer.WriteStartArray("heroIds");
        foreach (int heroId in heroIds) writer.WriteNumberValue(heroId);
        writer.WriteEndArray();
    });
    public static byte[] EncodeIronTwinsGearRequest(long id, long accountId, int heroId, IReadOnlyList<int> artifactIds,
        bool submit) => EncodeRequest(id, "iron_twins_gear", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("heroId", heroId);
        writer.WriteString("step", submit ? "submit" : "inspect");
        writer.WriteStartArray("artifactIds");
        foreach (int artifactId in artifactIds) writer.WriteNumberValue(artifactId);
        writer.WriteEndArray();
    });
    public static byte[] EncodeSquadGearReadTeamRequest(long id, long accountId, string area,
        int stageId = 0, int presetId = 0, IReadOnlyList<int> tagPresetIds = null) =>
        EncodeRequest(id, "squad_gear", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("area", area);
        writer.WriteString("step", "read-team");
        // A stage or preset id of zero or less is left out rather than sent.
        if (stageId > 0) writer.WriteNumber("stageId", stageId);
        if (presetId > 0) writer.WriteNumber("presetId", presetId);
        if (tagPresetIds is not null)
        {
            writer.WriteStartArray("tagPresetIds");
            foreach (int tagPresetId in tagPresetIds) writer.WriteNumberValue(tagPresetId);
            writer.WriteEndArray();
        }
        // A read-team request still sends heroId 0 and an empty artifactIds array. This gives it
        // the same members as an apply request.
        writer.WriteNumber("heroId", 0);
        writer.WriteStartArray("artifactIds");
        writer.WriteEndArray();
    });
    public static byte[] EncodeSquadGearApplyRequest(long id, long accountId, string area, int heroId,
        IReadOnlyList<int> artifactIds, bool submit, int stageId = 0) => EncodeRequest(id, "squad_gear",
        writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("area", area);
        writer.WriteString("step", submit ? "submit" : "inspect");
        if (stageId > 0) writer.WriteNumber("stageId", stageId);
        writer.WriteNumber("heroId", heroId);
        writer.WriteStartArray("artifactIds");
        foreach (int artifactId in artifactIds) writer.WriteNumberValue(artifactId);
        writer.WriteEndArray();
    });

    private static string ValidateClassicArenaReply(JsonElement p)
    {
        var remaining = new HashSet<string>(new[] { "step", "state", "opponentId", "battleId", "result", "tokens" });
        try
        {
            // GetProperty throws KeyNotFoundException when a member is missing. GetString throws
            // InvalidOperationException when the value is not a string. The catch below turns both
            // into one rejection message.
            JsonElement value = p.GetProperty("step");
            string step = value.GetString();
            // A quest-team reply needs two extra members, and its state must be "selected".
            if (step == "quest-team")
            {
                remaining.Add("questQualified");
                remaining.Add("ownTeamPower");
                value = p.GetProperty("questQualified");
                if ((value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False) ||
                    !(value = p.GetProperty("ownTeamPower")).TryGetInt32(out int ownPower) || ownPower < 0 ||
                    (value = p.GetProperty("state")).GetString() != "selected") return "Invalid Classic Arena quest-team reply";
            }
            // Magisteel may appear only after an inspect or start step that ended in a won result.
            // It must be a non-negative int.
            if (p.TryGetProperty("magisteel", out JsonElement magisteelReplay))
            {
                remaining.Add("magisteel");
                if (step is not ("inspect" or "start") || (value = p.GetProperty("state")).GetString() != "result" ||
                    (value = p.GetProperty("result")).GetString() != "win" || !magisteelReplay.TryGetInt32(out int magisteel) || magisteel < 0)
                    return "Invalid Classic Arena Magisteel reward";
            }
            // Remove returns false both for a name that is not allowed and for a second copy of a
            // name already seen. So unknown members and duplicate members are both rejected here.
            foreach (JsonProperty property in p.EnumerateObject()) if (!remaining.Remove(property.Name)) return "Unexpected Classic Arena member";
            // Anything still left in the set is a required member, or a conditional one added
            // above, that never appeared.
            if (remaining.Count != 0) return "Missing Classic Arena member";
            if (step is not ("open" or "inspect" or "refresh" or "bastion" or "select" or "finish" or "quest-team" or "start") ||
                (value = p.GetProperty("state")).GetString() is not ("list" or "selected" or "recover" or "running" or "bastion" or
                "result" or "navigating") || (value = p.GetProperty("result")).GetString() is not ("none" or "running" or "win" or
                "loss" or "draw" or "unknown") || !(value = p.GetProperty("opponentId")).TryGetInt64(out long opponentId) ||
                opponentId < 0 || opponentId > MaxRequestId || !(value = p.GetProperty("tokens")).TryGetInt32(out int tokens) ||
                tokens < 0 || (value = p.GetProperty("battleId")).GetString() is not { Length: <= 128 }) return "Invalid Classic Arena fields";
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException) { return "Invalid Classic Arena reply"; }
        // Null means the reply passed every check. Any other return value is the rejection
        // message.
        return null;
    }
    public static byte[] EncodeArenaInboxRequest(long id, long accountId, string step,
        ArenaInboxRefills.Item item = null, string resetId = "0", long? tagOpponentId = null) =>
        EncodeRequest(id, "arena_inbox", w =>
        {
            w.WriteNumber("accountId", accountId);
            w.WriteString("step", step);
            // Without an item, itemId, expectedTokens and expiry are all sent as zero.
            w.WriteNumber("itemId", item?.Id ?? 0);
            w.WriteNumber("expectedTokens", item?.Tokens ?? 0);
            // Expiry ticks are sent as invariant-culture text, so the digits never depend on the
            // current locale.
            w.WriteString("expectedExpiryTicks",
                (item?.ExpiresTicks ?? 0).ToString(CultureInfo.InvariantCulture));
            w.WriteString("resetId", resetId);
            if (tagOpponentId.HasValue) w.WriteNumber("tagOpponentId", tagOpponentId.Value);
        });
    internal static byte[] EncodeArenaShopRequest(long id, string command, long accountId,
        long? opponentId, TagArenaShop.Quote quote) => EncodeRequest(id, command, w =>
        {
            w.WriteNumber("accountId", accountId);
            if (opponentId.HasValue) w.WriteNumber("opponentId", opponentId.Value);
            // The step follows from the quote. With no quote this is an inspect step, its numbers
            // are zero and its resetId is "0".
            w.WriteString("step", quote is null ? "inspect" : "purchase");
            w.WriteNumber("offerId", quote?.OfferId ?? 0);
            w.WriteNumber("price", quote?.Price ?? 0);
            w.WriteNumber("purchased", quote?.Purchased ?? 0);
            w.WriteNumber("gems", quote?.Gems ?? 0);
            w.WriteString("resetId", quote?.ResetId ?? "0");
        });
    public static byte[] EncodeClassicArenaRequest(long id, string step, long opponentId,
        int maxTeamPower = int.MaxValue, int[] avoidChampionIds = null,
        ClassicArenaObjectives.Target quest = null) => EncodeRequest(id, "classic_arena", w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("opponentId", opponentId);
        w.WriteNumber("maxTeamPower", maxTeamPower);
        w.WriteStartArray("avoidChampionIds");
        // A null avoid list still sends an empty avoidChampionIds array. Tag Arena instead leaves
        // the member out when the list is null or empty.
        foreach (int championId in avoidChampionIds ?? Array.Empty<int>()) w.WriteNumberValue(championId);
        w.WriteEndArray();
        if (quest is not null) WriteArenaQuest(w, quest);
    });
    private static void WriteArenaQuest(Utf8JsonWriter writer, ClassicArenaObjectives.Target quest)
    {
        writer.WriteStartObject("quest");
        writer.WriteNumber("accountId", quest.AccountId);
        writer.WriteNumber("prototypeId", quest.PrototypeId);
        writer.WriteNumber("questId", quest.QuestId);
        // The deadline is sent as the raw Ticks of DeadlineUtc.
        writer.WriteNumber("deadlineTicks", quest.DeadlineUtc.Ticks);
        writer.WriteStartArray("presetIds");
        foreach (int id in quest.PresetIds) writer.WriteNumberValue(id);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
    public static byte[] EncodeTagArenaRequest(long id, string step, long opponentId,
        int maxTeamPower, long tokenReserve, int[] avoidChampionIds = null,
        ClassicArenaObjectives.Target quest = null) => EncodeRequest(id, "tag_arena",
        w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("opponentId", opponentId);
        w.WriteNumber("maxTeamPower", maxTeamPower);
        w.WriteNumber("tokenReserve", tokenReserve);
        // The array is written only when there is at least one champion to avoid.
        if (avoidChampionIds is not null && avoidChampionIds.Length > 0)
        {
            w.WriteStartArray("avoidChampionIds");
            foreach (int championId in avoidChampionIds) w.WriteNumberValue(championId);
            w.WriteEndArray();
        }
        if (quest is not null) WriteArenaQuest(w, quest);
    });
}
