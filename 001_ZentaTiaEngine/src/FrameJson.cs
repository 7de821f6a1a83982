/*
 * Builds the JSON request frames for many game commands and turns the member dictionaries of their
 * replies back into typed receipts. Each encoder gives EncodeRequest a command name and a callback
 * that writes that command's members onto a Utf8JsonWriter. Most readers expect the reply to echo
 * the members their encoder wrote, so member names, member counts and text formats must be changed
 * in an encoder and its reader together. Readers reject a reply by returning null: a wrong member
 * count, a wrong JSON kind, a number out of range, or text that does not round-trip to exactly the
 * same spelling. Once those raw checks pass, a reader rebuilds the domain object and also requires
 * its Valid property and a per-step table of allowed states. ValidateClassicArenaReply works
 * differently and returns an error message, or null when the reply is acceptable.
 */
namespace ZentaTia.Engine;

using System.Globalization;
using System.Text.Json;
using ZentaTia.GameRead;

public static partial class FrameJson
{
    /// <summary>
    /// Rebuilds the ForgeCraftRequest that the reply echoes, adds the result members, and accepts
    /// the receipt only if the step, the state and the result fields agree with one another. It
    /// returns null on the first mismatch rather than throwing.
    /// </summary>
    internal static ForgeCraftReceipt ReadForgeCraftReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        // Only prototype 5367006 may carry the two relic members, so its reply has 19 members
        // where every other reply has 17.
        bool captainRelicRequest = Int(members, "prototypeId") == 5367006;
        // A reply for any other prototype that carries either relic member is refused here, before
        // the member count is checked.
        if (!captainRelicRequest && (members.ContainsKey("relicSlots") || members.ContainsKey("relicResultId"))) return null;
        // NumberStyles.None allows digits only, so "+7" or " 7" fails to parse. The round-trip
        // comparison also rejects leading zeros: "007" parses to 7, but 7 prints as "7". The same
        // applies to attemptId: the "D" output is lowercase, so an uppercase GUID parses but fails
        // the comparison. inbox must be a JSON true or false, not a string or a number.
        if (members.Count != (captainRelicRequest ? 19 : 17) || !long.TryParse(String0(members, "deadline"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long deadline) ||
            deadline.ToString(System.Globalization.CultureInfo.InvariantCulture) != String0(members, "deadline") ||
            !Guid.TryParseExact(String0(members, "attemptId"), "D", out Guid attempt) || attempt.ToString("D") != String0(members, "attemptId") ||
            String0(members, "step") is not { } step || String0(members, "state") is not { } state || String0(members, "stocks") is not { } stocks ||
            !members.TryGetValue("inbox", out JsonElement inbox) || inbox.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        // relicSlots reaches the request only for the relic prototype, because any other reply
        // containing it was already refused.
        var request = new ForgeCraftRequest(step, LongRequired(members, "accountId"), Int(members, "questId"), Int(members, "prototypeId"), deadline,
            Int(members, "recipeId"), Int(members, "charmId"), Int(members, "charmBefore"), stocks, attempt, String0(members, "relicSlots"));
        // relicResultId is read only for the relic prototype and is 0 otherwise, so the checks
        // below can compare it against zero either way.
        var receipt = new ForgeCraftReceipt(request, state, Int(members, "charmStock"), Int(members, "artifactId"),
            Int(members, "setId"), Int(members, "rarityId"), Int(members, "rank"), inbox.GetBoolean(), captainRelicRequest ? Int(members, "relicResultId") : 0);
        // Each step allows its own set of states, and an unknown step allows none. For example, a
        // "quote" step that reports "submitted" is refused. CharmStock must never be negative, and
        // when no charm is involved (CharmId 0) it must be exactly 0.
        if ((step switch { "quote" => state is "quoted" or "conflict", "submit" => state is "submitted" or "conflict",
                "inspect" => state is "pending" or "unknown" or "failed" or "absent" or "succeeded" or "conflict" or "busy", _ => false }) == false ||
            !request.Valid || receipt.CharmStock < 0 || (request.CharmId == 0 && receipt.CharmStock != 0))
            return null;
        // Every state other than succeeded must leave all result fields empty: zero ids, zero
        // rank, no inbox flag and no relic result.
        if (state != "succeeded")
            return receipt is { ArtifactId: 0, SetId: 0, RarityId: 0, Rank: 0, Inbox: false, RelicResultId: 0 } ? receipt : null;
        // A successful relic craft reports only a positive relic result id and no artifact fields.
        // Inbox is not checked in this branch.
        if (captainRelicRequest)
            return receipt is { ArtifactId: 0, SetId: 0, RarityId: 0, Rank: 0, RelicResultId: > 0 } ? receipt : null;
        // The rank is derived from the last three digits of the recipe. For recipe 4037: 37 / 10 =
        // 3, and 2 + 3 = 5.
        int expectedRank = 2 + ((request.RecipeId % 1000) / 10);
        // Continuing that example, recipe 4037 needs set 4 (4037 / 1000), a rarity from 3 to 6, a
        // positive artifact id, and a rank of 5 or 6.
        return receipt.ArtifactId > 0 && receipt.SetId == request.RecipeId / 1000 && receipt.RarityId is >= 3 and <= 6 &&
            receipt.Rank >= expectedRank && receipt.Rank <= expectedRank + 1 ? receipt : null;
    }

    /// <summary>
    /// Writes nine members. The reply echoes them and adds state, which makes the ten that
    /// ReadPotionMixReceipt counts. Deadline and attempt id are sent in the request's own text
    /// forms, and the reader later compares against those forms.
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

    /// <summary>
    /// Each numeric member is checked with IntegerMember against the bounds passed here. For
    /// example, outputId must lie from 102 to 143 and silver must be at least 20000. Only after
    /// those checks are the values read and the PotionMixStep rebuilt.
    /// </summary>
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
        // The parsed deadline and GUID go into the step, so the text comparison further down tests
        // their canonical spelling.
        var request = new PotionMixStep(rawStep.GetString(), members["accountId"].GetInt64(), members["questId"].GetInt32(),
            deadline, members["outputId"].GetInt32(), members["ingredients"].GetInt64(), members["potionStock"].GetInt64(),
            members["silver"].GetInt64(), attempt);
        // A submit step accepts only submitted or conflict. Every other step is checked against
        // the inspection states, and this test does not itself restrict which step names are
        // allowed.
        string state = rawState.GetString();
        bool acceptable = request.Step == "submit" ? state == "submitted" || state == "conflict"
            : state is "absent" or "busy" or "pending" or "succeeded" or "failed" or "conflict";
        // The raw deadline and attempt id must equal the request's own rendering of the parsed
        // values, so any other spelling of the same number or GUID is refused.
        if (!request.Valid || !acceptable ||
            rawAttempt.GetString() != request.AttemptText || rawDeadline.GetString() != request.DeadlineText) return null;
        return new PotionMixReceipt(request, state);
    }

    /// <summary>
    /// Writes the nine members that ReadDungeonReplayReceipt expects echoed back unchanged. Day,
    /// battle id and activation id travel as text.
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

    /// <summary>
    /// The receipt has the same type as the request, a DungeonReplayStep, so a caller can compare
    /// the echoed step with the one it sent.
    /// </summary>
    internal static DungeonReplayStep ReadDungeonReplayReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        // There must be exactly nine members. Counts such as stock, energy and reserve may be zero
        // but never negative, and the account id must be from 1 to MaxRequestId.
        if (members.Count != 9 || !IntegerMember(members, "accountId", 1, MaxRequestId) || !IntegerMember(members, "stageId", 1, int.MaxValue) ||
            !IntegerMember(members, "stock", 0, int.MaxValue) || !IntegerMember(members, "energy", 0, int.MaxValue) || !IntegerMember(members, "reserve", 0, int.MaxValue) ||
            !members.TryGetValue("step", out JsonElement step) || step.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("day", out JsonElement day) || day.ValueKind != JsonValueKind.String ||
            !long.TryParse(day.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long dayValue) ||
            !members.TryGetValue("battleId", out JsonElement rawBattle) || rawBattle.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("activationId", out JsonElement rawActivation) || rawActivation.ValueKind != JsonValueKind.String) return null;
        // A battle or activation id that is not a "D" GUID becomes null instead of failing at
        // once.
        Guid? battle = Guid.TryParseExact(rawBattle.GetString(), "D", out Guid battleValue) ? battleValue : null;
        Guid? activation = Guid.TryParseExact(rawActivation.GetString(), "D", out Guid activationValue) ? activationValue : null;
        var receipt = new DungeonReplayStep(members["accountId"].GetInt64(), step.GetString(), dayValue, members["stageId"].GetInt32(), members["stock"].GetInt32(),
            members["energy"].GetInt32(), members["reserve"].GetInt32(), battle, activation);
        // The final text comparisons decide the case left open above. A non-GUID id survives only
        // if it equals what BattleText or ActivationText gives for a missing id. A GUID in
        // uppercase fails, because its canonical text differs.
        return !receipt.Valid || day.GetString() != receipt.DayText || rawBattle.GetString() != receipt.BattleText || rawActivation.GetString() != receipt.ActivationText ? null : receipt;
    }

    /// <summary>
    /// Writes eleven members, including the requireRare flag and the multiplier.
    /// ReadFactionWarsReceipt expects all eleven echoed back.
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

    /// <summary>
    /// Works the same way as the dungeon replay reader, with two more members. The multiplier must
    /// be 1, 2 or 3, and requireRare must be a JSON boolean.
    /// </summary>
    internal static FactionWarsStep ReadFactionWarsReceipt(IReadOnlyDictionary<string, JsonElement> members)
    {
        // Eleven members exactly. Any missing, mistyped or out-of-range member refuses the whole
        // reply.
        if (members.Count != 11 || !IntegerMember(members, "multiplier", 1, 3) || !IntegerMember(members, "accountId", 1, MaxRequestId) || !IntegerMember(members, "stageId", 1, int.MaxValue) ||
            !IntegerMember(members, "stock", 0, int.MaxValue) || !IntegerMember(members, "startKeys", 0, int.MaxValue) || !IntegerMember(members, "victoryKeys", 0, int.MaxValue) ||
            !members.TryGetValue("step", out JsonElement step) || step.ValueKind != JsonValueKind.String || !members.TryGetValue("day", out JsonElement day) ||
            day.ValueKind != JsonValueKind.String || !long.TryParse(day.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long dayValue) ||
            !members.TryGetValue("battleId", out JsonElement rawBattle) || rawBattle.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("activationId", out JsonElement rawActivation) || rawActivation.ValueKind != JsonValueKind.String ||
            !members.TryGetValue("requireRare", out JsonElement rare) || rare.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        // The raw strings are kept so they can be compared later with the receipt's own text
        // forms, which rejects any non-canonical spelling.
        string rawBattleText = rawBattle.GetString();
        Guid? battle = Guid.TryParseExact(rawBattleText, "D", out Guid battleValue) ? battleValue : null;
        string rawActivationText = rawActivation.GetString();
        Guid? activation = Guid.TryParseExact(rawActivationText, "D", out Guid activationValue) ? activationValue : null;
        var receipt = new FactionWarsStep(members["accountId"].GetInt64(), step.GetString(), dayValue, members["stageId"].GetInt32(), members["stock"].GetInt32(),
            members["startKeys"].GetInt32(), members["victoryKeys"].GetInt32(), battle, activation, rare.GetBoolean(), members["multiplier"].GetInt32());
        // Valid runs first, then all three text forms must match the echoed strings exactly.
        return !receipt.Valid || day.GetString() != receipt.DayText || rawBattleText != receipt.BattleText || rawActivationText != receipt.ActivationText ? null : receipt;
    }

    /// <summary>
    /// When cardId is null, the card is written as JSON null and the offers array stays empty.
    /// Offers are written only when a card is chosen.
    /// </summary>
    internal static byte[] EncodeGrimForestTraitCardRequest(long id, GrimForestTraitCards.Observation sample, int? cardId) => EncodeRequest(id, "grim_forest_trait_card", writer =>
    {
        writer.WriteNumber("accountId", sample.AccountId);
        writer.WriteNumber("difficultyId", sample.DifficultyId);
        writer.WriteNumber("level", sample.Level);
        writer.WriteNumber("rotation", sample.Rotation);
        if (cardId.HasValue) writer.WriteNumber("cardId", cardId.Value);
        else writer.WriteNull("cardId");
        writer.WriteStartArray("offers");
        // Each offer becomes an object with id, rank, rarity and statIds, in the order of
        // sample.Offers.
        if (cardId.HasValue) foreach (GrimForestTraitCards.Offer offer in sample.Offers)
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", offer.Id);
            writer.WriteNumber("rank", offer.Rank);
            writer.WriteNumber("rarity", offer.Rarity);
            writer.WriteStartArray("statIds");
            // Stat ids are sorted ascending, so two offers with the same stats encode identically
            // whatever order they were collected in.
            foreach (int statId in offer.StatIds.Order()) writer.WriteNumberValue(statId);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// <summary>
    /// The loyalty frame carries only the step, without an account id.
    /// </summary>
    public static byte[] EncodeLoyaltyRequest(long id, string step) => EncodeRequest(id, "loyalty",
        w => w.WriteString("step", step));
    public static byte[] EncodeGemMineRequest(long id, string step, long accountId) => EncodeRequest(id, "gem_mine", w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("accountId", accountId);
    });
    /// <summary>
    /// The target is optional and, when present, writes its own members after step and accountId.
    /// </summary>
    public static byte[] EncodeMarketShardsRequest(long id, long accountId, string step,
        MarketShards.Target target) => EncodeRequest(id, "market_shards", w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("accountId", accountId);
        target?.Write(w);
    });
    public static byte[] EncodeArenaWeeklyRequest(long id, string step, string mode, long accountId) =>
        EncodeRequest(id, "arena_weekly", writer =>
    {
        writer.WriteString("step", step);
        writer.WriteString("mode", mode);
        writer.WriteNumber("accountId", accountId);
    });
    /// <summary>
    /// Champion ids are written in the order the action holds them. The inbox part is added only
    /// when the action has one.
    /// </summary>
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
    /// <summary>
    /// The step text comes from the Claim flag. The five target members are written only when a
    /// target is set, so an inspect request may carry only step and accountId.
    /// </summary>
    public static byte[] EncodeShopRewardsRequest(long id, ShopRewards.ShopRequest request) => EncodeRequest(id, "shop_rewards", w =>
    {
        w.WriteString("step", request.Claim ? "claim" : "inspect");
        w.WriteNumber("accountId", request.AccountId);
        ShopRewards.ShopTarget target = request.Target;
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
    /// <summary>
    /// Recovery is identified by the account id alone and has no step member.
    /// </summary>
    public static byte[] EncodeBastionRecoveryRequest(long id, long accountId) => EncodeRequest(id, "recover_bastion",
        w => w.WriteNumber("accountId", accountId));
    public static byte[] EncodeMultibattleRewardsRequest(long id, string step) => EncodeRequest(id, "multibattle_rewards", w => w.WriteString("step", step));
    public static byte[] EncodeIronTwinsRequest(long id, string step) => EncodeRequest(id, "iron_twins", writer => writer.WriteString("step", step));
    /// <summary>
    /// Hero ids are written in the caller's order.
    /// </summary>
    public static byte[] EncodeIronTwinsSquadRequest(long id, long accountId, int presetId, IReadOnlyList<int> heroIds) =>
        EncodeRequest(id, "iron_twins_squad", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("presetId", presetId);
        writer.WriteStartArray("heroIds");
        foreach (int heroId in heroIds) writer.WriteNumberValue(heroId);
        writer.WriteEndArray();
    });
    /// <summary>
    /// The submit flag selects between "submit" and "inspect". The artifact list is written in the
    /// caller's order, even when empty.
    /// </summary>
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
    /// <summary>
    /// Optional stage and preset ids are left out when they are zero or negative. A null
    /// tagPresetIds leaves that array out entirely, while an empty list writes an empty array.
    /// heroId 0 and an empty artifactIds array are always written, so a read-team frame has the
    /// same shape as an apply frame.
    /// </summary>
    public static byte[] EncodeSquadGearReadTeamRequest(long id, long accountId, string area,
        int stageId = 0, int presetId = 0, IReadOnlyList<int> tagPresetIds = null) =>
        EncodeRequest(id, "squad_gear", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("area", area);
        writer.WriteString("step", "read-team");
        if (stageId > 0) writer.WriteNumber("stageId", stageId);
        if (presetId > 0) writer.WriteNumber("presetId", presetId);
        if (tagPresetIds is not null)
        {
            writer.WriteStartArray("tagPresetIds");
            foreach (int tagPresetId in tagPresetIds) writer.WriteNumberValue(tagPresetId);
            writer.WriteEndArray();
        }
        writer.WriteNumber("heroId", 0);
        writer.WriteStartArray("artifactIds");
        writer.WriteEndArray();
    });
    /// <summary>
    /// Shares the squad_gear command with the read-team request and differs in its step, its real
    /// hero id and its artifact list. The stage id is again left out when it is not positive.
    /// </summary>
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

    /// <summary>
    /// Returns null for an acceptable reply and a short message otherwise. It starts from the six
    /// members every reply needs and adds any conditional ones, so the member set must match
    /// exactly.
    /// </summary>
    private static string ValidateClassicArenaReply(JsonElement p)
    {
        // Each member found in the reply must remove one name from this set. Names left over
        // afterwards are missing members.
        var remaining = new HashSet<string>(new[] { "step", "state", "opponentId", "battleId", "result", "tokens" });
        // GetProperty throws KeyNotFoundException for an absent member and
        // InvalidOperationException on a non-object. GetString and TryGetInt32 throw
        // InvalidOperationException on the wrong JSON kind. The catch below turns all of these
        // into one generic message.
        try
        {
            JsonElement value = p.GetProperty("step");
            string step = value.GetString();
            // A quest-team reply needs two more members. It must also report the selected state, a
            // boolean questQualified and a non-negative int32 team power.
            if (step == "quest-team")
            {
                remaining.Add("questQualified");
                remaining.Add("ownTeamPower");
                value = p.GetProperty("questQualified");
                if ((value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False) ||
                    !(value = p.GetProperty("ownTeamPower")).TryGetInt32(out int ownPower) || ownPower < 0 ||
                    (value = p.GetProperty("state")).GetString() != "selected") return "Invalid Classic Arena quest-team reply";
            }
            // Magisteel is optional, but when present it is allowed only on inspect or start steps
            // that ended in a win, with a non-negative int32 amount.
            if (p.TryGetProperty("magisteel", out JsonElement magisteelReplay))
            {
                remaining.Add("magisteel");
                if (step is not ("inspect" or "start") || (value = p.GetProperty("state")).GetString() != "result" ||
                    (value = p.GetProperty("result")).GetString() != "win" || !magisteelReplay.TryGetInt32(out int magisteel) || magisteel < 0)
                    return "Invalid Classic Arena Magisteel reward";
            }
            // A member name that is not expected, or that appears twice, fails to remove and is
            // reported as unexpected.
            foreach (JsonProperty property in p.EnumerateObject()) if (!remaining.Remove(property.Name)) return "Unexpected Classic Arena member";
            if (remaining.Count != 0) return "Missing Classic Arena member";
            // The last checks test every value, including steps not handled above. opponentId must
            // be from 0 to MaxRequestId and tokens must not be negative. battleId must be a string
            // of at most 128 characters, so an empty string passes but JSON null fails.
            if (step is not ("open" or "inspect" or "refresh" or "bastion" or "select" or "finish" or "quest-team" or "start") ||
                (value = p.GetProperty("state")).GetString() is not ("list" or "selected" or "recover" or "running" or "bastion" or
                "result" or "navigating") || (value = p.GetProperty("result")).GetString() is not ("none" or "running" or "win" or
                "loss" or "draw" or "unknown") || !(value = p.GetProperty("opponentId")).TryGetInt64(out long opponentId) ||
                opponentId < 0 || opponentId > MaxRequestId || !(value = p.GetProperty("tokens")).TryGetInt32(out int tokens) ||
                tokens < 0 || (value = p.GetProperty("battleId")).GetString() is not { Length: <= 128 }) return "Invalid Classic Arena fields";
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException) { return "Invalid Classic Arena reply"; }
        return null;
    }
    /// <summary>
    /// Without an item, the item fields are written as 0 and the expiry as the text "0". Expiry
    /// ticks travel as invariant decimal text, and tagOpponentId is written only when given.
    /// </summary>
    public static byte[] EncodeArenaInboxRequest(long id, long accountId, string step,
        ArenaInboxRefills.Item item = null, string resetId = "0", long? tagOpponentId = null) =>
        EncodeRequest(id, "arena_inbox", w =>
        {
            w.WriteNumber("accountId", accountId);
            w.WriteString("step", step);
            w.WriteNumber("itemId", item?.Id ?? 0);
            w.WriteNumber("expectedTokens", item?.Tokens ?? 0);
            w.WriteString("expectedExpiryTicks",
                (item?.ExpiresTicks ?? 0).ToString(CultureInfo.InvariantCulture));
            w.WriteString("resetId", resetId);
            if (tagOpponentId.HasValue) w.WriteNumber("tagOpponentId", tagOpponentId.Value);
        });
    /// <summary>
    /// The caller supplies the command name. A null quote makes this an inspect request, with zero
    /// offer fields and the reset id "0".
    /// </summary>
    internal static byte[] EncodeArenaShopRequest(long id, string command, long accountId,
        long? opponentId, TagArenaShop.Quote quote) => EncodeRequest(id, command, w =>
        {
            w.WriteNumber("accountId", accountId);
            if (opponentId.HasValue) w.WriteNumber("opponentId", opponentId.Value);
            w.WriteString("step", quote is null ? "inspect" : "purchase");
            w.WriteNumber("offerId", quote?.OfferId ?? 0);
            w.WriteNumber("price", quote?.Price ?? 0);
            w.WriteNumber("purchased", quote?.Purchased ?? 0);
            w.WriteNumber("gems", quote?.Gems ?? 0);
            w.WriteString("resetId", quote?.ResetId ?? "0");
        });
    /// <summary>
    /// avoidChampionIds is always written and becomes an empty array when null. The quest object is
    /// added only when a quest target is given.
    /// </summary>
    public static byte[] EncodeClassicArenaRequest(long id, string step, long opponentId,
        int maxTeamPower = int.MaxValue, int[] avoidChampionIds = null,
        ClassicArenaObjectives.Target quest = null) => EncodeRequest(id, "classic_arena", w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("opponentId", opponentId);
        w.WriteNumber("maxTeamPower", maxTeamPower);
        w.WriteStartArray("avoidChampionIds");
        foreach (int championId in avoidChampionIds ?? Array.Empty<int>()) w.WriteNumberValue(championId);
        w.WriteEndArray();
        if (quest is not null) WriteArenaQuest(w, quest);
    });
    /// <summary>
    /// Writes the quest as a nested object. Unlike most ticks in this class, deadlineTicks is sent
    /// here as a JSON number, not as text.
    /// </summary>
    private static void WriteArenaQuest(Utf8JsonWriter writer, ClassicArenaObjectives.Target quest)
    {
        writer.WriteStartObject("quest");
        writer.WriteNumber("accountId", quest.AccountId);
        writer.WriteNumber("prototypeId", quest.PrototypeId);
        writer.WriteNumber("questId", quest.QuestId);
        writer.WriteNumber("deadlineTicks", quest.DeadlineUtc.Ticks);
        writer.WriteStartArray("presetIds");
        foreach (int id in quest.PresetIds) writer.WriteNumberValue(id);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
    /// <summary>
    /// Unlike the classic request, avoidChampionIds is left out entirely when it is null or empty,
    /// and a token reserve is added.
    /// </summary>
    public static byte[] EncodeTagArenaRequest(long id, string step, long opponentId,
        int maxTeamPower, long tokenReserve, int[] avoidChampionIds = null,
        ClassicArenaObjectives.Target quest = null) => EncodeRequest(id, "tag_arena",
        w =>
    {
        w.WriteString("step", step);
        w.WriteNumber("opponentId", opponentId);
        w.WriteNumber("maxTeamPower", maxTeamPower);
        w.WriteNumber("tokenReserve", tokenReserve);
        if (avoidChampionIds is not null && avoidChampionIds.Length > 0)
        {
            w.WriteStartArray("avoidChampionIds");
            foreach (int championId in avoidChampionIds) w.WriteNumberValue(championId);
            w.WriteEndArray();
        }
        if (quest is not null) WriteArenaQuest(w, quest);
    });

    /// <summary>
    /// Hero ids are written in request order. A missing required Rare hero is sent as JSON null
    /// rather than left out.
    /// </summary>
    internal static byte[] EncodeDemonLordStartRequest(long id, DemonLordFight.StartRequest request) => EncodeRequest(id, "demon_lord_start", writer =>
    {
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteNumber("difficulty", request.Difficulty);
        writer.WriteNumber("stageId", request.StageId);
        writer.WriteNumber("revision", request.Revision);
        writer.WriteNumber("keys", request.Keys);
        writer.WriteStartArray("heroes");
        foreach (int hero in request.Heroes) writer.WriteNumberValue(hero);
        writer.WriteEndArray();
        writer.WriteNumber("presetId", request.PresetId);
        if (request.RequiredRareHeroId is { } rareHeroId) writer.WriteNumber("requiredRareHeroId", rareHeroId);
        else writer.WriteNull("requiredRareHeroId");
        // The Rare preset is sent only when one is committed; the reply then may report its preset id.
        if (request.Alternate is { } rare)
        {
            writer.WriteStartObject("rarePreset");
            writer.WriteNumber("presetId", rare.PresetId);
            writer.WriteNumber("questId", rare.QuestId);
            // Here the quest deadline ticks travel as invariant decimal text.
            writer.WriteString("deadlineTicks", rare.QuestDeadlineUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
    });

    /// <summary>
    /// Identifies the chest claim by difficulty, revision and key count.
    /// </summary>
    internal static byte[] EncodeDemonLordChestRequest(long id, long accountId, int difficulty, long revision, long keys) =>
        EncodeRequest(id, "demon_lord_chest", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("revision", revision);
        writer.WriteNumber("keys", keys);
    });

    /// <summary>
    /// The step text selects the navigation, and the key count travels with it.
    /// </summary>
    internal static byte[] EncodeDemonLordNavigateRequest(long id, long accountId, string step, int difficulty, long keys) =>
        EncodeRequest(id, "demon_lord_navigate", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("step", step);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("keys", keys);
    });

    /// <summary>
    /// Names a footprint slot by difficulty and slot, together with the current energy and
    /// rotation.
    /// </summary>
    internal static byte[] EncodeFoggyForestFootprintRequest(long id, long accountId, int difficulty, int slot, long energy, long rotation) =>
        EncodeRequest(id, "foggy_forest_footprint", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("slot", slot);
        writer.WriteNumber("energy", energy);
        writer.WriteNumber("rotation", rotation);
    });

    /// <summary>
    /// Unlike most frames, step here is a number, not text. The price is sent as a currency id, an
    /// amount and a purchase count.
    /// </summary>
    internal static byte[] EncodeGrimForestVendorRequest(long id, long accountId, long rotation, int difficultyId, int step,
        int itemId, int currencyId, long amount, int purchaseCount) => EncodeRequest(id, "grim_forest_vendor", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("rotation", rotation);
        writer.WriteNumber("difficultyId", difficultyId);
        writer.WriteNumber("step", step);
        writer.WriteNumber("itemId", itemId);
        writer.WriteNumber("currencyId", currencyId);
        writer.WriteNumber("amount", amount);
        writer.WriteNumber("purchaseCount", purchaseCount);
    });

    /// <summary>
    /// Reward type and prize count come first, followed by the energy value or null.
    /// </summary>
    internal static byte[] EncodeFoggyForestChestRequest(long id, long accountId, int rewardType, int prizes, long? energy) =>
        EncodeRequest(id, "foggy_forest_chest", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("rewardType", rewardType);
        writer.WriteNumber("prizes", prizes);
        // An unknown energy is sent as JSON null, and the receipt echoes it the same way.
        if (energy is { } known) writer.WriteNumber("energy", known);
        else writer.WriteNull("energy");
    });

    /// <summary>
    /// Same shape as the footprint request, without energy.
    /// </summary>
    internal static byte[] EncodeFoggyForestDrawRequest(long id, long accountId, int difficulty, int slot, long rotation) =>
        EncodeRequest(id, "foggy_forest_draw", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("slot", slot);
        writer.WriteNumber("rotation", rotation);
    });

    internal static byte[] EncodeFoggyForestTeamRequest(long id, long accountId, int difficulty, int slot, long rotation,
        GrimForestChampionPickPriority priority) => EncodeRequest(id, "foggy_forest_team", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("slot", slot);
        writer.WriteNumber("rotation", rotation);
        // The priority uses the policy file's names; the receipt does not echo it.
        writer.WriteString("priority", priority switch
        {
            GrimForestChampionPickPriority.HighestPower => "highest-power",
            GrimForestChampionPickPriority.HighestCritRate => "highest-crit-rate",
            _ => "first-five",
        });
    });

    /// <summary>
    /// Like the draw request, with the map element type of the slot.
    /// </summary>
    internal static byte[] EncodeFoggyForestOpenTeamRequest(long id, long accountId, int difficulty, int slot, int mapElementType,
        long rotation) => EncodeRequest(id, "foggy_forest_open_team", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("slot", slot);
        writer.WriteNumber("mapElementType", mapElementType);
        writer.WriteNumber("rotation", rotation);
    });

    /// <summary>
    /// Like the open-team request, with the current energy added.
    /// </summary>
    internal static byte[] EncodeFoggyForestCollectRequest(long id, long accountId, int difficulty, int slot, int mapElementType,
        long energy, long rotation) => EncodeRequest(id, "foggy_forest_collect", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("slot", slot);
        writer.WriteNumber("mapElementType", mapElementType);
        writer.WriteNumber("energy", energy);
        writer.WriteNumber("rotation", rotation);
    });

    /// <summary>
    /// Reports a finished battle by its setup id and result type.
    /// </summary>
    internal static byte[] EncodeFoggyForestFinishRequest(long id, long accountId, string battleSetupId, int resultType, long rotation) =>
        EncodeRequest(id, "foggy_forest_finish", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("battleSetupId", battleSetupId);
        writer.WriteNumber("resultType", resultType);
        writer.WriteNumber("rotation", rotation);
    });

    /// <summary>
    /// Only the operation text and the account are sent.
    /// </summary>
    internal static byte[] EncodeFoggyForestNavigationRequest(long id, long accountId, string operation) =>
        EncodeRequest(id, "foggy_forest_navigation", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteString("operation", operation);
    });

    /// <summary>
    /// The quest is named by kind, difficulty and target id, and step selects what to do with it.
    /// </summary>
    internal static byte[] EncodeAreaQuestRequest(long id, long accountId, long rotation, string kind, int difficulty, int targetId,
        string step) => EncodeRequest(id, "area_quest", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("rotation", rotation);
        writer.WriteString("kind", kind);
        writer.WriteNumber("difficulty", difficulty);
        writer.WriteNumber("targetId", targetId);
        writer.WriteString("step", step);
    });

    /// <summary>
    /// Rotation, difficulty and stage come from the target. The battle id travels as text.
    /// </summary>
    internal static byte[] EncodeCursedCityRequest(long id, long accountId, string operation, CursedCityTarget target,
        IReadOnlyList<int> championIds, string battleId) => EncodeRequest(id, "cursed_city", writer =>
    {
        writer.WriteNumber("accountId", accountId);
        writer.WriteNumber("rotation", target.Rotation);
        writer.WriteNumber("difficulty", target.Difficulty);
        writer.WriteNumber("stageId", target.StageId);
        writer.WriteString("operation", operation);
        writer.WriteString("battleId", battleId);
        // The squad order is kept; the receipt must echo it in the same order.
        writer.WriteStartArray("championIds");
        foreach (int championId in championIds) writer.WriteNumberValue(championId);
        writer.WriteEndArray();
    });

    /// <summary>
    /// Ten members, or eleven with the relic slots of the relic commission. The reply echoes them
    /// and adds the seven or eight result members ReadForgeCraftReceipt counts.
    /// </summary>
    internal static byte[] EncodeForgeCraftRequest(long id, ForgeCraftRequest request) => EncodeRequest(id, "forge_craft", writer =>
    {
        // Deadline is sent as invariant decimal text and the attempt id in lowercase "D" form.
        // Both are exactly the spellings ReadForgeCraftReceipt requires back.
        writer.WriteString("step", request.Step);
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteNumber("questId", request.QuestId);
        writer.WriteNumber("prototypeId", request.PrototypeId);
        writer.WriteString("deadline", request.Deadline.ToString(CultureInfo.InvariantCulture));
        writer.WriteNumber("recipeId", request.RecipeId);
        writer.WriteNumber("charmId", request.CharmId);
        writer.WriteNumber("charmBefore", request.CharmBefore);
        writer.WriteString("stocks", request.Stocks);
        writer.WriteString("attemptId", request.AttemptId.ToString("D"));
        // relicSlots is left out when null, which keeps the echoed reply at 17 members for
        // prototypes without relics.
        if (request.RelicSlots is not null) writer.WriteString("relicSlots", request.RelicSlots);
    });

    /// <summary>
    /// The reply echoes step, account, pair and reservation, and adds state, the current quote and
    /// the result revision.
    /// </summary>
    internal static byte[] EncodeGlyphApplyRequest(long id, GlyphStep request) => EncodeRequest(id, "glyph_apply", writer =>
    {
        writer.WriteString("step", request.Step);
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteNumber("gearId", request.Pair.GearId);
        writer.WriteNumber("materialId", request.Pair.MaterialId);
        // A quote step has no reservation, sent as JSON null.
        if (request.Reservation is not { } reservation)
        {
            writer.WriteNull("reservation");
            return;
        }
        // The reservation object has five members: quest, deadline, before, attempt and quote.
        // That is the count ReadGlyphReservation demands.
        writer.WriteStartObject("reservation");
        writer.WriteNumber("questId", reservation.QuestId);
        writer.WriteString("deadline", reservation.Deadline.ToString(CultureInfo.InvariantCulture));
        writer.WriteNumber("before", reservation.Before);
        writer.WriteString("attemptId", reservation.AttemptId.ToString("D"));
        WriteGlyphQuote(writer, reservation.Quote);
        writer.WriteEndObject();
    });

    /// <summary>
    /// Writes the five quote members that ReadGlyphQuote counts.
    /// </summary>
    static void WriteGlyphQuote(Utf8JsonWriter writer, GlyphQuote quote)
    {
        writer.WriteStartObject("quote");
        writer.WriteNumber("revision", quote.Revision);
        writer.WriteNumber("stock", quote.Stock);
        writer.WriteNumber("silver", quote.Silver);
        writer.WriteNumber("price", quote.Price);
        writer.WriteBoolean("unusedBonus", quote.UnusedBonus);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns null unless the value is an object with exactly five members, a boolean unusedBonus,
    /// non-negative numbers, and silver no higher than MaxRequestId.
    /// </summary>
    static GlyphQuote? ReadGlyphQuote(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var index = new FrameMembers { members = ObjectMembers(value) };
        return index.members.Count == 5 && index.members.TryGetValue("unusedBonus", out var bonus)
            && bonus.ValueKind is JsonValueKind.True or JsonValueKind.False
            && FrameInt32("revision", ref index) is >= 0 and var revision && FrameInt32("stock", ref index) is >= 0 and var stock
            && FrameInt64("silver", ref index) is >= 0 and <= MaxRequestId and var silver && FrameInt32("price", ref index) is >= 0 and var price
            ? new GlyphQuote(revision, stock, silver, price, bonus.GetBoolean()) : null;
    }

    /// <summary>
    /// The attempt id is read twice so that only the canonical lowercase "D" spelling survives.
    /// Quest, deadline and before are not range-checked here and go straight into GlyphReservation.
    /// </summary>
    static GlyphReservation? ReadGlyphReservation(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var index = new TextMembers { members = ObjectMembers(value) };
        return index.members.Count == 5 && Guid.TryParseExact(TextString("attemptId", ref index), "D", out var attempt)
            && attempt.ToString("D") == TextString("attemptId", ref index)
            && index.members.TryGetValue("quote", out var quoted) && ReadGlyphQuote(quoted) is { } quote
            ? new GlyphReservation(TextInt32("questId", ref index), TextDecimalInt64("deadline", ref index), TextInt32("before", ref index),
                attempt, quote)
            : null;
    }

    /// <summary>
    /// Expects eight members: the four echoed request members, the reservation, state, the current
    /// quote and resultRevision. Unlike the mastery reply, the quote here must be an object, never
    /// null.
    /// </summary>
    internal static GlyphReceipt? ReadGlyphApply(IReadOnlyDictionary<string, JsonElement> members)
    {
        var index = new FrameMembers { members = members };
        if (members.Count != 8 || !members.TryGetValue("reservation", out var held) || !members.TryGetValue("quote", out var quoted)
            || ReadGlyphQuote(quoted) is not { } quote || FrameInt32("resultRevision", ref index) is not (>= 0 and var resultRevision))
            return null;
        // A reservation that is present but malformed becomes null here. The check at the end then
        // refuses it, because its JSON kind is not Null.
        GlyphReservation? reservation = held.ValueKind == JsonValueKind.Null ? null : ReadGlyphReservation(held);
        // The GlyphStep is rebuilt from the echoed members, so target.Valid applies the same rules
        // as the outgoing request.
        var target = new GlyphStep(FrameString("step", ref index)!, FrameInt64("accountId", ref index),
            new GlyphPair(FrameInt32("gearId", ref index), FrameInt32("materialId", ref index)), reservation);
        string? state = FrameString("state", ref index);
        // Each step accepts only the states listed with it.
        bool acceptable = target.Step switch
        {
            "quote" => state == "quoted",
            "submit" => state == "submitted",
            "inspect" => state is "absent" or "unknown" or "pending" or "improved" or "unchanged" or "failed",
            _ => false,
        };
        // A reply is accepted only when the state fits the step, the step is valid, and the
        // reservation was either parsed or was an explicit JSON null.
        return acceptable && target.Valid && (reservation is not null || held.ValueKind == JsonValueKind.Null)
            ? new GlyphReceipt(target, state!, quote, resultRevision) : null;
    }

    /// <summary>
    /// The reply echoes step, account, approval and reservation, and adds state and the current
    /// quote (JSON null when there is none).
    /// </summary>
    internal static byte[] EncodeMasteryUnlockRequest(long id, MasteryStep request) => EncodeRequest(id, "mastery_unlock", writer =>
    {
        writer.WriteString("step", request.Step);
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteNumber("heroId", request.Approval.HeroId);
        writer.WriteNumber("nodeId", request.Approval.NodeId);
        // A step without a reservation writes JSON null and ends the frame at five members.
        if (request.Reservation is not { } reservation)
        {
            writer.WriteNull("reservation");
            return;
        }
        // The reservation object has seven members, the count ReadMasteryReservation demands. Its
        // quote has five, the count ReadMasteryQuote demands.
        writer.WriteStartObject("reservation");
        writer.WriteNumber("questId", reservation.QuestId);
        writer.WriteString("deadline", reservation.Deadline.ToString(CultureInfo.InvariantCulture));
        writer.WriteNumber("kind", reservation.Kind);
        writer.WriteNumber("before", reservation.Before);
        writer.WriteNumber("required", reservation.Required);
        writer.WriteString("attemptId", reservation.AttemptId.ToString("D"));
        // WriteScrolls writes through this holder, so both scroll lists go into the quote object
        // that is currently open.
        var scrolls = new ScrollWriter { writer = writer };
        writer.WriteStartObject("quote");
        writer.WriteNumber("heroTypeId", reservation.Quote.HeroTypeId);
        writer.WriteNumber("resetCount", reservation.Quote.ResetCount);
        writer.WriteString("opened", reservation.Quote.Opened);
        WriteScrolls("scrolls", reservation.Quote.Scrolls, ref scrolls);
        WriteScrolls("price", reservation.Quote.Price, ref scrolls);
        writer.WriteEndObject();
        writer.WriteEndObject();
    });

    /// <summary>
    /// Needs exactly five members, a string opened value, scroll and price lists whose Valid is
    /// true, and non-negative hero type and reset counts.
    /// </summary>
    static MasteryUnlockQuote? ReadMasteryQuote(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var index = new ScrollMembers { members = ObjectMembers(value) };
        return index.members.Count == 5 && ScrollString("opened", ref index) is { } opened
            && ReadScrolls("scrolls", ref index) is { Valid: true } scrolls && ReadScrolls("price", ref index) is { Valid: true } price
            && ScrollInt32("heroTypeId", ref index) is >= 0 and var heroTypeId && ScrollInt32("resetCount", ref index) is >= 0 and var resetCount
            ? new MasteryUnlockQuote(heroTypeId, resetCount, opened, scrolls, price) : null;
    }

    /// <summary>
    /// Same pattern as the glyph reservation, with seven members and the attempt id held to
    /// canonical "D" text.
    /// </summary>
    static MasteryReservation? ReadMasteryReservation(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var index = new TextMembers { members = ObjectMembers(value) };
        return index.members.Count == 7 && Guid.TryParseExact(TextString("attemptId", ref index), "D", out var attempt)
            && attempt.ToString("D") == TextString("attemptId", ref index)
            && index.members.TryGetValue("quote", out var quoted) && ReadMasteryQuote(quoted) is { } quote
            ? new MasteryReservation(TextInt32("questId", ref index), TextDecimalInt64("deadline", ref index), TextInt32("kind", ref index),
                TextInt32("before", ref index), TextInt32("required", ref index), attempt, quote)
            : null;
    }

    /// <summary>
    /// Expects seven members: step, account, hero, node, reservation, state and quote. Unlike the
    /// glyph reply, the quote may be JSON null.
    /// </summary>
    internal static MasteryReply? ReadMasteryUnlock(IReadOnlyDictionary<string, JsonElement> members)
    {
        var index = new ScrollMembers { members = members };
        if (members.Count != 7 || !members.TryGetValue("reservation", out var held) || !members.TryGetValue("quote", out var quoted))
            return null;
        // Present but malformed values become null here and are refused at the end, because their
        // JSON kind is not Null.
        MasteryReservation? reservation = held.ValueKind == JsonValueKind.Null ? null : ReadMasteryReservation(held);
        MasteryUnlockQuote? quote = quoted.ValueKind == JsonValueKind.Null ? null : ReadMasteryQuote(quoted);
        var target = new MasteryStep(ScrollString("step", ref index)!, ScrollInt64("accountId", ref index),
            new MasteryApproval(ScrollInt32("heroId", ref index), ScrollInt32("nodeId", ref index)), reservation);
        string? state = ScrollString("state", ref index);
        // A quote step must carry the quote it reports.
        bool acceptable = target.Step switch
        {
            "quote" => state == "quoted" && quote is not null,
            "submit" => state == "submitted",
            "inspect" => state is "absent" or "unknown" or "pending" or "succeeded" or "failed",
            _ => false,
        };
        // Both nested values must either parse or be explicit JSON null, so a malformed
        // reservation or quote never passes as absent.
        return acceptable && target.Valid && (reservation is not null || held.ValueKind == JsonValueKind.Null)
            && (quote is not null || quoted.ValueKind == JsonValueKind.Null)
            ? new MasteryReply(target, state!, quote) : null;
    }

    /// <summary>
    /// The reply echoes exactly these seventeen members. Ticks travel as decimal text, and a step
    /// without a battle sends the empty string rather than the all-zero GUID.
    /// </summary>
    internal static byte[] EncodeWeeklyClanBossRequest(long id, WeeklyClanBossStep request) => EncodeRequest(id, "weekly_clan_boss", writer =>
    {
        WeeklyClanBossTarget target = request.Target;
        writer.WriteString("step", request.Step);
        // Any kind other than Hydra is written as "chimera".
        writer.WriteString("kind", target.Kind == WeeklyClanBossKind.Hydra ? "hydra" : "chimera");
        writer.WriteNumber("accountId", target.AccountId);
        writer.WriteNumber("clanId", target.ClanId);
        writer.WriteNumber("difficulty", target.Difficulty);
        writer.WriteNumber("presetId", target.PresetId);
        writer.WriteNumber("revision", target.Revision);
        writer.WriteString("resetTicks", target.ResetTicks.ToString(CultureInfo.InvariantCulture));
        writer.WriteNumber("keys", target.Keys);
        writer.WriteNumber("prototypeId", target.PrototypeId);
        writer.WriteNumber("questId", target.QuestId);
        writer.WriteString("deadlineTicks", target.DeadlineTicks.ToString(CultureInfo.InvariantCulture));
        writer.WriteString("attemptId", target.AttemptId.ToString("D"));
        // Unknown own spent keys are sent as JSON null, and the reader turns a null echo back into
        // null.
        if (target.OwnSpentKeys is { } spent) writer.WriteNumber("ownSpentKeys", spent);
        else writer.WriteNull("ownSpentKeys");
        writer.WriteNumber("stageId", request.StageId);
        writer.WriteString("heroes", request.Heroes);
        writer.WriteString("battleId", request.BattleId == Guid.Empty ? "" : request.BattleId.ToString("D"));
    });

    /// <summary>
    /// Seventeen members exactly. An empty battleId string maps back to Guid.Empty, and any other
    /// text must be a non-empty GUID in canonical lowercase "D" form. This mirrors how the encoder
    /// writes it.
    /// </summary>
    internal static WeeklyClanBossStep? ReadWeeklyClanBoss(IReadOnlyDictionary<string, JsonElement> members)
    {
        var index = new TextMembers { members = members };
        string? battle = TextString("battleId", ref index);
        Guid battleId = Guid.Empty;
        // ownSpentKeys must be present even when it is null. Only its JSON kind decides whether it
        // is read as a number.
        if (members.Count != 17 || !members.TryGetValue("ownSpentKeys", out var spent) || battle is null
            || battle != "" && (!Guid.TryParseExact(battle, "D", out battleId) || battleId == Guid.Empty || battleId.ToString("D") != battle)
            || !Guid.TryParseExact(TextString("attemptId", ref index), "D", out var attempt) || attempt.ToString("D") != TextString("attemptId", ref index)
            || TextString("step", ref index) is not { } step || TextString("heroes", ref index) is not { } heroes)
            return null;
        // An unknown kind stays 0, which no difficulty accepts, so Valid rejects it.
        WeeklyClanBossKind kind = TextString("kind", ref index) switch
        {
            "hydra" => WeeklyClanBossKind.Hydra,
            "chimera" => WeeklyClanBossKind.Chimera,
            _ => default,
        };
        // Ticks are read back from decimal text, which matches how the encoder writes resetTicks
        // and deadlineTicks.
        var receipt = new WeeklyClanBossStep(step, new WeeklyClanBossTarget(kind, TextInt64("accountId", ref index),
                TextInt64("clanId", ref index), TextInt32("difficulty", ref index), TextInt32("presetId", ref index),
                TextInt64("revision", ref index), TextDecimalInt64("resetTicks", ref index), TextInt64("keys", ref index),
                TextInt32("prototypeId", ref index), TextInt32("questId", ref index), TextDecimalInt64("deadlineTicks", ref index), attempt,
                spent.ValueKind == JsonValueKind.Null ? null : TextInt32("ownSpentKeys", ref index)),
            TextInt32("stageId", ref index), heroes, battleId);
        // Everything beyond the raw format, including the kind and the numeric ranges, is left to
        // the step's Valid property.
        return receipt.Valid ? receipt : null;
    }

    /// <summary>
    /// Without a quote this is a read, and quest, deadline and quote are sent as JSON null. The
    /// reply is the item: accountId, gearId, revision, level, kind, rank and its quote or null.
    /// </summary>
    internal static byte[] EncodeGearAscensionRequest(long id, GearAscensionStep request) => EncodeRequest(id, "gear_ascension", writer =>
    {
        writer.WriteNumber("accountId", request.AccountId);
        writer.WriteNumber("gearId", request.GearId);
        // An absent quest id or deadline is written as JSON null, never left out. The deadline
        // travels as invariant decimal text.
        if (request.QuestId is { } questId) writer.WriteNumber("questId", questId);
        else writer.WriteNull("questId");
        if (request.Deadline is { } deadline) writer.WriteString("deadline", deadline.ToString(CultureInfo.InvariantCulture));
        else writer.WriteNull("deadline");
        if (request.Quote is not { } quote)
        {
            writer.WriteNull("quote");
            return;
        }
        // Writes the five quote members that ReadAscensionQuote counts.
        writer.WriteStartObject("quote");
        writer.WriteNumber("revision", quote.Revision);
        writer.WriteNumber("level", quote.Level);
        writer.WriteNumber("resourceId", quote.ResourceId);
        writer.WriteNumber("units", quote.Units);
        writer.WriteNumber("balance", quote.Balance);
        writer.WriteEndObject();
    });

    /// <summary>
    /// The quote is built before the checks, so the exact member count and quote.Valid decide
    /// together whether it is returned.
    /// </summary>
    static GearAscensionQuote? ReadAscensionQuote(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var index = new ResultMembers { members = ObjectMembers(value) };
        var quote = new GearAscensionQuote(ResultInt32("revision", ref index), ResultInt32("level", ref index),
            ResultInt32("resourceId", ref index), ResultInt32("units", ref index), ResultInt64("balance", ref index));
        return index.members.Count == 5 && quote.Valid ? quote : null;
    }

    /// <summary>
    /// Expects seven members, and the account id must be from 1 to MaxRequestId. The account id is
    /// only checked and is not kept in the readback.
    /// </summary>
    internal static GearAscensionReadback? ReadGearAscension(IReadOnlyDictionary<string, JsonElement> members)
    {
        var index = new ResultMembers { members = members };
        if (members.Count != 7 || ResultInt64("accountId", ref index) is < 1 or > MaxRequestId
            || !members.TryGetValue("quote", out var quoted)) return null;
        // A quote that is present but malformed becomes null, and the final check refuses it
        // because its JSON kind is not Null.
        GearAscensionQuote? quote = quoted.ValueKind == JsonValueKind.Null ? null : ReadAscensionQuote(quoted);
        var readback = new GearAscensionReadback(ResultInt32("gearId", ref index), ResultInt32("revision", ref index),
            ResultInt32("level", ref index), ResultInt32("kind", ref index), ResultInt32("rank", ref index), quote);
        // -1 marks a missing or out-of-range number, so each field is checked against its range.
        return readback is { GearId: > 0, Revision: >= 0, Level: >= 0 and <= 6, Kind: >= 0 and <= 11, Rank: >= 0 and <= 6 }
            && (quote is not null || quoted.ValueKind == JsonValueKind.Null) ? readback : null;
    }
}
