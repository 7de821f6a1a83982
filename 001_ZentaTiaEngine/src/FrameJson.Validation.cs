/*
 * Checks the payload of a success reply against the exact shape expected for the command that was
 * sent. It returns null when the payload fits and a short error text when it does not.
 * ValidateSuccessPayload copies the payload's members into a name-keyed dictionary and branches on
 * the command. Many cases pin the member count and test each named member's JSON kind, integer
 * range or closed set of strings inline; others pass the payload to a wire validator or a receipt
 * reader. The reflective replies (class members, static values, method invocation, draft snapshot,
 * action gates) go to the private validators below, which share IsWireValue for typed values.
 */
using System.Text;
using System.Text.Json;

namespace ZentaTia.Engine;

public static partial class FrameJson
{
    // ---------------------------------------------------------------------
    // Incoming frames
    // ---------------------------------------------------------------------

    /// <summary>
    /// Reads and validates the payload of a <c>success</c> result whose request command
    /// was <paramref name="cmd"/>.
    /// </summary>
    public static string? ValidateSuccessPayload(string cmd, JsonElement payload)
    {
        // Members are copied into a dictionary keyed by name so that each case can look them up
        // and compare counts. A repeated name overwrites the earlier entry, so this count can be
        // smaller than the number of members in the JSON text. The cases that also compare against
        // payload.EnumerateObject().Count() use that difference to refuse repeated names.
        // EnumerateObject throws InvalidOperationException when the payload is not a JSON object,
        // so the payload must be an object before any case runs.
        var payloadMembers = new Dictionary<string, JsonElement>();
        foreach (var member in payload.EnumerateObject()) payloadMembers[member.Name] = member.Value;

        // Each case returns null when the payload has exactly the expected shape and otherwise a
        // short text naming the problem. A command with no case falls to the default and yields
        // "unknown command".
        switch (cmd)
        {
            // ping and release_session carry no data, so only the empty object {} passes.
            case "ping":
            case "release_session":
                if (payloadMembers.Count != 0) return "payload must be the empty object";
                return null;
            // Delegating cases pass the raw payload to the command's own wire validator and return
            // its answer unchanged; the member dictionary built above is not consulted for them.
            case "loyalty":
                return LoyaltyWire.Validate(payload);
            case "playtime_rewards":
                return PlaytimeRewardsWire.Validate(payload);
            // A Live Arena receipt holds accountId, revision, step and matchId, plus inbox when
            // the step is claim-inbox-refill. Both 4 and 5 pass the first count test, and the step
            // later decides which count is required.
            case "live_arena":
                // The revision must be a JSON number whose raw text is exactly -1, or an integer
                // in 0..int.MaxValue; -1 is matched as text because IntegerMember is given a lower
                // bound of 0. GetInt32 on the revision runs only after one of those tests has
                // passed. LiveArenaAction.ValidTarget then judges step, match id and revision
                // together. Example: claim-inbox-refill with five members and an inbox that
                // LiveArenaInboxTarget.Parse accepts passes; the same step with four members, or
                // any other step with five, is refused.
                if (
                    payloadMembers.Count != 4 && payloadMembers.Count != 5
                    || payload.EnumerateObject().Count() != payloadMembers.Count
                    || !IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    || !payloadMembers.TryGetValue("revision", out var liveRevision)
                    || liveRevision.ValueKind != JsonValueKind.Number
                    || (liveRevision.GetRawText() != "-1"
                        && !IntegerMember(payloadMembers, "revision", 0, int.MaxValue))
                    || !payloadMembers.TryGetValue("step", out var liveStep)
                    || liveStep.ValueKind != JsonValueKind.String
                    || !payloadMembers.TryGetValue("matchId", out var liveMatch)
                    || liveMatch.ValueKind != JsonValueKind.String
                    || !LiveArenaAction.ValidTarget(
                        liveStep.GetString(), liveMatch.GetString(), liveRevision.GetInt32())
                    || (
                        liveStep.GetString() == "claim-inbox-refill"
                            ? payloadMembers.Count != 5
                                || !payloadMembers.TryGetValue("inbox", out var inboxValue)
                                || LiveArenaInboxTarget.Parse(inboxValue) is null
                            : payloadMembers.Count != 4
                    )
                ) return "invalid Live Arena receipt";
                return null;
            // A weekly reward observation has exactly five distinct members: step (inspect or
            // claim), mode, accountId, state and amount.
            case "arena_weekly":
                // The amount's upper bound depends on the mode: classic allows only 0 or 1, and
                // other modes allow up to int.MaxValue. Comparing the raw member count with the
                // dictionary count rejects a payload that repeats a name.
                if (
                    payloadMembers.Count != 5
                    || payload.EnumerateObject().Count() != 5
                    || !payloadMembers.TryGetValue("step", out var weeklyStep)
                    || weeklyStep.ValueKind != JsonValueKind.String
                    || weeklyStep.GetString() is not ("inspect" or "claim")
                    || !payloadMembers.TryGetValue("mode", out var weeklyMode)
                    || weeklyMode.ValueKind != JsonValueKind.String
                    || !ArenaWeeklyRewards.IsMode(weeklyMode.GetString())
                    || !IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    || !payloadMembers.TryGetValue("state", out var weeklyState)
                    || weeklyState.ValueKind != JsonValueKind.String
                    || !IntegerMember(
                        payloadMembers,
                        "amount",
                        0,
                        weeklyMode.GetString() == "classic" ? 1 : int.MaxValue
                    )
                ) return "invalid weekly Arena reward observation";
                // Step, state and amount must agree. deferred, idle and pending need amount 0 at
                // either step, and collected needs a positive amount. ready belongs only to
                // inspect and submitted only to claim, both with 0. Example: (claim, collected, 3)
                // passes and (inspect, submitted, 0) falls to the error arm. In classic mode
                // collected can carry only 1, because the range check above capped the amount at
                // 1.
                return (weeklyStep.GetString(), weeklyState.GetString(), payloadMembers["amount"].GetInt32()) switch
                {
                    (_, "deferred" or "idle" or "pending", 0) => null,
                    (_, "collected", > 0) => null,
                    ("inspect", "ready", 0) => null,
                    ("claim", "submitted", 0) => null,
                    _ => "invalid weekly Arena reward step, state or amount",
                };
            // A Market shard observation has seven distinct members. Besides accountId, step and
            // state, MarketShards.Target.Parse reads a target from the whole payload, and a null
            // result refuses it.
            case "market_shards":
                // The whole test sits inside one negation so that marketStep, marketState and
                // marketTarget are definitely assigned after the early return and can be used by
                // the table below.
                if (!(payloadMembers.Count == 7
                    && payload.EnumerateObject().Count() == 7
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && payloadMembers.TryGetValue("step", out var marketStep)
                    && marketStep.ValueKind == JsonValueKind.String
                    && payloadMembers.TryGetValue("state", out var marketState)
                    && marketState.ValueKind == JsonValueKind.String
                    && MarketShards.Target.Parse(payload) is { } marketTarget))
                    return "invalid Market shard observation";
                // Each step accepts a closed set of states, and each pair asks the parsed target
                // for one property. expired, idle, opened and closed, and deferred under inspect,
                // visit or leave, need IsBoard. ready, bought, pending, unconfirmed and every
                // submit state need IsValid. Example: (visit, opened) passes only when IsBoard is
                // true, and (submit, bought) matches no arm and is refused.
                return (marketStep.GetString(), marketState.GetString()) switch
                    {
                        ("inspect", "expired" or "idle" or "deferred") => marketTarget.IsBoard,
                        ("inspect", "ready" or "bought" or "pending" or "unconfirmed") => marketTarget.IsValid,
                        ("submit", "deferred" or "unavailable" or "submitted") => marketTarget.IsValid,
                        ("visit", "opened" or "deferred") => marketTarget.IsBoard,
                        ("leave", "closed" or "deferred") => marketTarget.IsBoard,
                        _ => false,
                    }
                    ? null
                    : "invalid Market shard step or state";
            // A gem mine observation has six distinct members: step, accountId, state, produced,
            // gems and collectedAtTicks. collectedAtTicks is bounded by DateTime.MaxValue.Ticks,
            // so it stays within the range of DateTime ticks.
            case "gem_mine":
                if (
                    payloadMembers.Count != 6
                    || payload.EnumerateObject().Count() != 6
                    || !payloadMembers.TryGetValue("step", out var gemStep)
                    || gemStep.ValueKind != JsonValueKind.String
                    || gemStep.GetString() is not ("inspect" or "claim")
                    || !IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    || !payloadMembers.TryGetValue("state", out var gemState)
                    || gemState.ValueKind != JsonValueKind.String
                    || !IntegerMember(payloadMembers, "produced", 0, int.MaxValue)
                    || !IntegerMember(payloadMembers, "gems", 0, int.MaxValue)
                    || !IntegerMember(payloadMembers, "collectedAtTicks", 0, DateTime.MaxValue.Ticks)
                ) return "invalid gem mine observation";
                // Only produced takes part in this table; gems is range-checked above and not
                // compared. deferred and pending accept any amount, and settled requires 0. ready
                // (inspect) and submitted (claim) require a positive amount. Example: (claim,
                // submitted, 0) is refused and (inspect, settled, 0) passes.
                return (gemStep.GetString(), gemState.GetString(), payloadMembers["produced"].GetInt32()) switch
                {
                    (_, "deferred" or "pending", _) => null,
                    (_, "settled", 0) => null,
                    ("inspect", "ready", > 0) => null,
                    ("claim", "submitted", > 0) => null,
                    _ => "invalid gem mine step, state or amount",
                };
            case "shop_rewards":
                return ShopRewardsWire.Validate(payload);
            // The whole answer is a single state member drawn from bastion, waiting or dispatched;
            // any extra member fails the count test.
            case "recover_bastion":
                return payloadMembers.Count == 1
                    && payloadMembers.TryGetValue("state", out var bastionState)
                    && bastionState.ValueKind == JsonValueKind.String
                    && bastionState.GetString() is "bastion" or "waiting" or "dispatched"
                    ? null
                    : "recover_bastion requires one supported state";
            // Exactly two members: a step (inspect or close) and a state (clear, offer or
            // pending). Any pairing of the two is accepted.
            case "close_offers":
                return payloadMembers.Count == 2
                    && payloadMembers.TryGetValue("step", out var closeStep)
                    && closeStep.ValueKind == JsonValueKind.String
                    && closeStep.GetString() is "inspect" or "close"
                    && payloadMembers.TryGetValue("state", out var closeState)
                    && closeState.ValueKind == JsonValueKind.String
                    && closeState.GetString() is "clear" or "offer" or "pending"
                    ? null
                    : "close_offers requires exactly a supported step and state";
            case "arena_inbox":
                return ArenaInboxWire.Validate(payload);
            // The Tag Arena and Live Arena shop quotes share one shape except for opponentId. The
            // tag quote has nine members, including a positive opponentId. The live quote has
            // eight and must not name opponentId.
            case "tag_arena_shop":
            case "live_arena_shop":
                bool tagShop = cmd == "tag_arena_shop";
                // Every other member is looked up by name, so the count fixes the member set
                // exactly. purchased is capped at 4096, and price and offerId must be positive.
                // For both commands, resetId must be a string that TagArenaShop.IsReset accepts.
                return payloadMembers.Count == (tagShop ? 9 : 8)
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && (tagShop
                        ? IntegerMember(payloadMembers, "opponentId", 1, MaxRequestId)
                        : !payloadMembers.ContainsKey("opponentId"))
                    && IntegerMember(payloadMembers, "offerId", 1, int.MaxValue)
                    && IntegerMember(payloadMembers, "price", 1, int.MaxValue)
                    && IntegerMember(payloadMembers, "purchased", 0, 4096)
                    && IntegerMember(payloadMembers, "gems", 0, int.MaxValue)
                    && IntegerMember(payloadMembers, "tokens", 0, int.MaxValue)
                    && payloadMembers.TryGetValue("resetId", out var shopResetId)
                    && shopResetId.ValueKind == JsonValueKind.String
                    && TagArenaShop.IsReset(shopResetId.GetString())
                    && payloadMembers.TryGetValue("step", out var shopStep)
                    && shopStep.ValueKind == JsonValueKind.String
                    && shopStep.GetString() is "inspect" or "purchase"
                    ? null
                    : "invalid Arena shop quote";
            case "classic_arena":
                return ValidateClassicArenaReply(payload);
            case "tag_arena":
                return TagArenaWire.Validate(payload);
            case "campaign":
                return CampaignWire.Validate(payload);
            // Either two members (difficulty 0..5 and a positive stageId) or three when a
            // rarePresetId in 1..15 is also present. && binds tighter than ||, so the preset check
            // applies only to the three-member form.
            case "demon_lord_start":
                return IntegerMember(payloadMembers, "difficulty", 0, 5)
                    && IntegerMember(payloadMembers, "stageId", 1, int.MaxValue)
                    && (payloadMembers.Count == 2
                        || payloadMembers.Count == 3
                        && IntegerMember(payloadMembers, "rarePresetId", 1, 15))
                    ? null
                    : "demon_lord_start requires the difficulty and stage receipt";
            // Exactly a difficulty in 0..5 and a revision in 0..2^50.
            case "demon_lord_chest":
                return payloadMembers.Count == 2
                    && IntegerMember(payloadMembers, "difficulty", 0, 5)
                    && IntegerMember(payloadMembers, "revision", 0, 1L << 50)
                    ? null
                    : "demon_lord_chest requires the difficulty and revision receipt";
            // A single step member drawn from the four navigation steps.
            case "demon_lord_navigate":
                return payloadMembers.Count == 1
                    && payloadMembers.TryGetValue("step", out var demonLordStep)
                    && demonLordStep.ValueKind == JsonValueKind.String
                    && demonLordStep.GetString() is
                        "open-list" or "open-team" or "dismiss-chest" or "finish-return"
                    ? null
                    : "demon_lord_navigate requires the step receipt";
            // Five members: accountId, difficulty 1 or 2, slot 1..403, a positive energy and a
            // rotation of 0 or more.
            case "foggy_forest_footprint":
                return payloadMembers.Count == 5
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 1, 2)
                    && IntegerMember(payloadMembers, "slot", 1, 403)
                    && IntegerMember(payloadMembers, "energy", 1, int.MaxValue)
                    && IntegerMember(payloadMembers, "rotation", 0, int.MaxValue)
                    ? null
                    : "foggy_forest_footprint requires the account, difficulty, slot, energy and rotation receipt";
            // Four members. energy may be an integer of 0 or more or JSON null, and the reward
            // members are judged by FoggyChestRewardMember.
            case "foggy_forest_chest":
                return payloadMembers.Count == 4
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && FoggyChestRewardMember(payloadMembers)
                    && (IntegerMember(payloadMembers, "energy", 0, int.MaxValue)
                        || payloadMembers.TryGetValue("energy", out var collectedEnergy)
                            && collectedEnergy.ValueKind == JsonValueKind.Null)
                    ? null
                    : "foggy_forest_chest requires the account, reward type, prize count and energy receipt";
            // The draw receipt and the team receipt below share the same four members: accountId,
            // difficulty 1 or 2, slot 1..403 and rotation.
            case "foggy_forest_draw":
                return payloadMembers.Count == 4
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 1, 2)
                    && IntegerMember(payloadMembers, "slot", 1, 403)
                    && IntegerMember(payloadMembers, "rotation", 0, int.MaxValue)
                    ? null
                    : "foggy_forest_draw requires the account, difficulty, slot and rotation receipt";
            case "foggy_forest_team":
                return payloadMembers.Count == 4
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 1, 2)
                    && IntegerMember(payloadMembers, "slot", 1, 403)
                    && IntegerMember(payloadMembers, "rotation", 0, int.MaxValue)
                    ? null
                    : "foggy_forest_team requires the account, difficulty, slot and rotation receipt";
            // mapElementType is first bounded to 1..17, which keeps the cast from GetInt64 to int
            // lossless. Only then does GrimForestGateEvaluator decide whether that kind is a
            // mapped fight. With the fifth member, rotation, the receipt has five members.
            case "foggy_forest_open_team":
                return payloadMembers.Count == 5
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 1, 2)
                    && IntegerMember(payloadMembers, "slot", 1, 403)
                    && IntegerMember(payloadMembers, "mapElementType", 1, 17)
                    && GrimForestGateEvaluator.IsMappedFightKind(
                        (int)payloadMembers["mapElementType"].GetInt64()
                    )
                    && IntegerMember(payloadMembers, "rotation", 0, int.MaxValue)
                    ? null
                    : "foggy_forest_open_team requires the account, difficulty, slot, mapped fight kind "
                        + "and rotation receipt";
            // The collect receipt has six members. It adds a positive energy to the open-team
            // fields and asks IsCollectibleMapKind instead of IsMappedFightKind, after the same
            // 1..17 bound that makes the int cast lossless.
            case "foggy_forest_collect":
                return payloadMembers.Count == 6
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 1, 2)
                    && IntegerMember(payloadMembers, "slot", 1, 403)
                    && IntegerMember(payloadMembers, "mapElementType", 1, 17)
                    && GrimForestGateEvaluator.IsCollectibleMapKind(
                        (int)payloadMembers["mapElementType"].GetInt64()
                    )
                    && IntegerMember(payloadMembers, "energy", 1, int.MaxValue)
                    && IntegerMember(payloadMembers, "rotation", 0, int.MaxValue)
                    ? null
                    : "foggy_forest_collect requires the account, difficulty, slot, collectible kind, "
                        + "energy and rotation receipt";
            // Eight members, all integers. step is bounded to 0..3 and currencyId to 0..10202, and
            // purchaseCount stops one below int.MaxValue. rotation may reach MaxRequestId, unlike
            // the int.MaxValue bound the foggy_forest receipts use.
            case "grim_forest_vendor":
                return payloadMembers.Count == 8
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "rotation", 0, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficultyId", 1, 2)
                    && IntegerMember(payloadMembers, "step", 0, 3)
                    && IntegerMember(payloadMembers, "itemId", 0, int.MaxValue)
                    && IntegerMember(payloadMembers, "currencyId", 0, 10_202)
                    && IntegerMember(payloadMembers, "amount", 0, int.MaxValue)
                    && IntegerMember(payloadMembers, "purchaseCount", 0, int.MaxValue - 1)
                    ? null
                    : "grim_forest_vendor requires the account, rotation, difficulty, step and offer receipt";
            // cardId is either a positive integer or JSON null. The other four members are bounded
            // integers, and level is limited to 1..1000.
            case "grim_forest_trait_card":
                return payloadMembers.Count == 5
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficultyId", 1, 2)
                    && IntegerMember(payloadMembers, "level", 1, 1_000)
                    && IntegerMember(payloadMembers, "rotation", 0, MaxRequestId)
                    && (IntegerMember(payloadMembers, "cardId", 1, int.MaxValue)
                        || payloadMembers.TryGetValue("cardId", out var traitCardId)
                            && traitCardId.ValueKind == JsonValueKind.Null)
                    ? null
                    : "grim_forest_trait_card requires account, difficulty, level, rotation and card id";
            // The finish receipt is checked in three stages that all return the same text: the
            // member count, then the three integer members, then battleSetupId.
            case "foggy_forest_finish":
                if (payloadMembers.Count != 4)
                    return "foggy_forest_finish requires the account, battle setup id, result type "
                        + "and rotation receipt";
                if (
                    !IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    || !IntegerMember(payloadMembers, "resultType", 1, 3)
                    || !IntegerMember(payloadMembers, "rotation", 0, int.MaxValue)
                )
                    return "foggy_forest_finish requires the account, battle setup id, result type "
                        + "and rotation receipt";
                // battleSetupId must be a non-empty GUID in canonical D form. TryParseExact with
                // "D" accepts hex digits in either case, but ToString("D") writes lowercase, so
                // the round-trip comparison refuses uppercase text. For example,
                // "ABCDEF00-0000-0000-0000-000000000001" parses but does not equal its lowercase
                // rendering, so it is rejected. Braces and other GUID formats fail TryParseExact
                // itself.
                if (
                    !payloadMembers.TryGetValue("battleSetupId", out var battleSetupId)
                    || battleSetupId.ValueKind != JsonValueKind.String
                    || !Guid.TryParseExact(battleSetupId.GetString(), "D", out var setupId)
                    || setupId == Guid.Empty
                    || battleSetupId.GetString() != setupId.ToString("D")
                )
                    return "foggy_forest_finish requires the account, battle setup id, result type "
                        + "and rotation receipt";
                return null;
            // Exactly accountId and an operation drawn from enter, hard, normal or leave.
            case "foggy_forest_navigation":
                return payloadMembers.Count == 2
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && payloadMembers.TryGetValue("operation", out var navigationOperation)
                    && navigationOperation.ValueKind == JsonValueKind.String
                    && navigationOperation.GetString() is
                        "enter" or "hard" or "normal" or "leave"
                    ? null
                    : "foggy_forest_navigation requires the account and the closed operation receipt";
            // Seven members. IsAreaQuestTarget receives kind, difficulty and targetId, and the &&
            // chain reaches it only after IntegerMember has passed difficulty (0..2) and targetId
            // (1..int.MaxValue). The GetInt32 reads therefore see members that have already passed
            // their range checks.
            case "area_quest":
                // After the target, the step/state pair must match the table. claim is accepted
                // only as pending, while inspect may report unknown, pending, succeeded or failed.
                // Example: (claim, succeeded) matches no arm, so the receipt is refused.
                bool areaQuestReceipt = payloadMembers.Count == 7
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "rotation", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 0, 2)
                    && IntegerMember(payloadMembers, "targetId", 1, int.MaxValue)
                    && payloadMembers.TryGetValue("kind", out var areaKind)
                    && areaKind.ValueKind == JsonValueKind.String
                    && IsAreaQuestTarget(
                        areaKind.GetString()!,
                        payloadMembers["difficulty"].GetInt32(),
                        payloadMembers["targetId"].GetInt32())
                    && payloadMembers.TryGetValue("step", out var areaStep)
                    && areaStep.ValueKind == JsonValueKind.String
                    && payloadMembers.TryGetValue("state", out var areaState)
                    && areaState.ValueKind == JsonValueKind.String
                    && (areaStep.GetString(), areaState.GetString()) switch
                    {
                        ("claim", "pending") => true,
                        ("inspect", "unknown" or "pending" or "succeeded" or "failed") => true,
                        _ => false,
                    };
                return areaQuestReceipt ? null
                    : "area_quest requires a correlated quest target and command state";
            // Seven members: accountId, a rotation of at least 1, difficulty 0..2, stageId,
            // operation, battleId and championIds.
            case "cursed_city":
                // championIds holds zero to five entries, and each must be a JSON integer that
                // fits in int. Only after every entry has passed is the array converted with
                // GetInt32. It is then passed with operation, difficulty, stageId and battleId to
                // IsCursedCityTarget, which makes the final decision. Any failure reaches the
                // single message below.
                if (
                    payloadMembers.Count == 7
                    && IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "rotation", 1, MaxRequestId)
                    && IntegerMember(payloadMembers, "difficulty", 0, 2)
                    && IntegerMember(payloadMembers, "stageId", 0, int.MaxValue)
                    && payloadMembers.TryGetValue("operation", out var cursedOperation)
                    && cursedOperation.ValueKind == JsonValueKind.String
                    && payloadMembers.TryGetValue("battleId", out var cursedBattle)
                    && cursedBattle.ValueKind == JsonValueKind.String
                    && payloadMembers.TryGetValue("championIds", out var cursedIds)
                    && cursedIds.ValueKind == JsonValueKind.Array
                    && cursedIds.GetArrayLength() <= 5
                    && cursedIds.EnumerateArray().All(
                        value => value.ValueKind == JsonValueKind.Number
                            && IsSignedJsonInteger(value.GetRawText())
                            && value.TryGetInt32(out _)
                    )
                    && IsCursedCityTarget(
                        cursedOperation.GetString()!,
                        payloadMembers["difficulty"].GetInt32(),
                        payloadMembers["stageId"].GetInt32(),
                        cursedIds.EnumerateArray().Select(value => value.GetInt32()).ToArray(),
                        cursedBattle.GetString()
                    )
                )
                    return null;
                return "cursed_city requires the correlated account, rotation, operation, stage, "
                    + "squad and battle receipt";
            // These cases run the command's reader over the member dictionary and accept the
            // payload when the reader returns a non-null value. The parsed value itself is
            // discarded here.
            case "faction_wars":
                return ReadFactionWarsReceipt(payloadMembers) is not null
                    ? null
                    : "faction_wars requires a correlated Crypt receipt";
            case "dungeon_replay":
                return ReadDungeonReplayReceipt(payloadMembers) is not null
                    ? null
                    : "dungeon_replay requires a correlated dungeon receipt";
            case "glyph_apply":
                return ReadGlyphApply(payloadMembers) is not null
                    ? null
                    : "glyph_apply requires a correlated quote or result";
            case "mastery_unlock":
                return ReadMasteryUnlock(payloadMembers) is not null
                    ? null
                    : "mastery_unlock requires a correlated quote or result";
            case "weekly_clan_boss":
                return ReadWeeklyClanBoss(payloadMembers) is not null
                    ? null
                    : "weekly_clan_boss requires a correlated dispatch receipt";
            case "gear_ascension":
                // The ascension result is kept in a local only to be tested against null.
                var ascension = ReadGearAscension(payloadMembers);
                return ascension is not null ? null : "gear_ascension requires a correlated item and quote";
            case "forge_craft":
                return ReadForgeCraftReceipt(payloadMembers) is not null
                    ? null
                    : "forge_craft requires a correlated command receipt";
            case "potion_mix":
                return ReadPotionMixReceipt(payloadMembers) is not null
                    ? null
                    : "potion_mix requires a correlated command receipt";
            // The braces give this case its own scope for receipt, identity and runShape.
            case "doom_tower":
            {
                // receipt holds the state text when step and state are strings that
                // DoomTowerBlock.IsStep and IsState recognise, and null otherwise. A null receipt
                // makes the final check fail whatever the other members hold.
                var receipt = payloadMembers.TryGetValue("step", out var doomStep)
                        && doomStep.ValueKind == JsonValueKind.String
                        && DoomTowerBlock.IsStep(doomStep.GetString())
                    && payloadMembers.TryGetValue("state", out var doomState)
                        && doomState.ValueKind == JsonValueKind.String
                        && DoomTowerBlock.IsState(doomState.GetString())
                    ? doomState.GetString()
                    : null;
                // identity.Item1 is true only for a runId that is a non-empty lowercase D-form
                // GUID, checked by the same round trip as battleSetupId. Item2 records only that
                // runId is a string.
                var identity = (
                    payloadMembers.TryGetValue("runId", out var runValue)
                        && runValue.ValueKind == JsonValueKind.String
                        && Guid.TryParseExact(runValue.GetString(), "D", out var runId)
                        && runId != Guid.Empty
                        && runValue.GetString() == runId.ToString("D"),
                    payloadMembers.TryGetValue("runId", out var runKind)
                        && runKind.ValueKind == JsonValueKind.String
                );
                // Some states require a run. started and background-running need a canonical runId
                // and a stateId of exactly 1, and background-complete needs only the runId. Every
                // other accepted state leaves the run unchecked at this point.
                bool runShape = receipt switch
                {
                    "started" or "background-running" =>
                        identity.Item1 && IntegerMember(payloadMembers, "stateId", 1, 1),
                    "background-complete" => identity.Item1,
                    _ => true,
                };
                // Ten members: step, state, runId, stageId, difficulty, stateId, firstStageId,
                // lastStageId, autoClimb and checkboxSelected. Each nullable member is either JSON
                // null or within its range. When autoClimb or checkboxSelected is missing, the out
                // variable stays default(JsonElement), whose kind is Undefined, so absence fails
                // both branches. Example: started with stateId 1 passes the run check and also the
                // later 0..5 range.
                return payloadMembers.Count == 10
                        && receipt is not null
                        && runShape
                        && IntegerMember(payloadMembers, "stageId", 0, int.MaxValue)
                        && (payloadMembers.TryGetValue("difficulty", out var doomDifficulty)
                                && doomDifficulty.ValueKind == JsonValueKind.Null
                            || IntegerMember(payloadMembers, "difficulty", 1, 2))
                        && (payloadMembers.TryGetValue("stateId", out var doomStateId)
                                && doomStateId.ValueKind == JsonValueKind.Null
                            || IntegerMember(payloadMembers, "stateId", 0, 5))
                        && (payloadMembers.TryGetValue("firstStageId", out var doomFirst)
                                && doomFirst.ValueKind == JsonValueKind.Null
                            || IntegerMember(payloadMembers, "firstStageId", 1, int.MaxValue))
                        && (payloadMembers.TryGetValue("lastStageId", out var doomLast)
                                && doomLast.ValueKind == JsonValueKind.Null
                            || IntegerMember(payloadMembers, "lastStageId", 1, int.MaxValue))
                        && (payloadMembers.TryGetValue("autoClimb", out var doomAuto)
                                && doomAuto.ValueKind == JsonValueKind.Null
                            || doomAuto.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        && (payloadMembers.TryGetValue("checkboxSelected", out var doomSelected)
                                && doomSelected.ValueKind == JsonValueKind.Null
                            || doomSelected.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? null
                    : "doom_tower requires its closed step/state with nullable stage, run and background facts";
            }
            // Ten members: step (inspect or feed), a state that TavernUpgrade.IsState accepts, and
            // eight integers, each of 0 or more.
            case "tavern_upgrade":
                return payloadMembers.Count == 10
                        && payloadMembers.TryGetValue("step", out var tavernStep)
                        && tavernStep.ValueKind == JsonValueKind.String
                        && tavernStep.GetString() is "inspect" or "feed"
                        && payloadMembers.TryGetValue("state", out var tavernState)
                        && tavernState.ValueKind == JsonValueKind.String
                        && TavernUpgrade.IsState(tavernState.GetString())
                        && IntegerMember(payloadMembers, "questId", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "heroId", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "heroTypeId", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "level", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "affinity", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "brewCount", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "countCollected", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "countRequired", 0, int.MaxValue)
                    ? null
                    : "tavern_upgrade requires the closed command, step and state fields "
                        + "with non-negative integer values";
            // Fourteen members. command must repeat artifact_upgrade, step is inspect or upgrade,
            // and the state must pass ArtifactUpgrade.IsState. isAccessory is a boolean, the two
            // silver amounts are bounded by MaxRequestId, and the remaining integers by
            // int.MaxValue.
            case "artifact_upgrade":
                return payloadMembers.Count == 14
                        && payloadMembers.TryGetValue("command", out var artifactCommand)
                        && artifactCommand.ValueKind == JsonValueKind.String
                        && artifactCommand.GetString() == "artifact_upgrade"
                        && payloadMembers.TryGetValue("step", out var artifactStep)
                        && artifactStep.ValueKind == JsonValueKind.String
                        && artifactStep.GetString() is "inspect" or "upgrade"
                        && payloadMembers.TryGetValue("state", out var artifactState)
                        && artifactState.ValueKind == JsonValueKind.String
                        && ArtifactUpgrade.IsState(artifactState.GetString())
                        && IntegerMember(payloadMembers, "questId", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "artifactId", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "artifactRevision", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "level", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "rankId", 0, int.MaxValue)
                        && payloadMembers.TryGetValue("isAccessory", out var artifactAccessory)
                        && artifactAccessory.ValueKind is JsonValueKind.True or JsonValueKind.False
                        && IntegerMember(payloadMembers, "silverCost", 0, MaxRequestId)
                        && IntegerMember(payloadMembers, "silverBalance", 0, MaxRequestId)
                        && IntegerMember(payloadMembers, "failedUpgrades", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "countCollected", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "countRequired", 0, int.MaxValue)
                    ? null
                    : "artifact_upgrade requires its closed command, step, state and bounded "
                        + "artifact, silver and progress fields";
            // Eight members. The negated group checks command, which must repeat gear_sell, and a
            // step drawn from five values. The two id arrays are judged by ValidGearIdArray and
            // the items array by ValidGearItemsArray.
            case "gear_sell":
                if (
                    !(
                        payloadMembers.Count == 8
                        && payloadMembers.TryGetValue("command", out var saleCommand)
                        && saleCommand.ValueKind == JsonValueKind.String
                        && saleCommand.GetString() == "gear_sell"
                        && payloadMembers.TryGetValue("step", out var saleStep)
                        && saleStep.ValueKind == JsonValueKind.String
                        && saleStep.GetString()
                            is "inspect" or "inspect-rewards" or "sell"
                                or "acknowledge" or "confirm-reward"
                    )
                    || !IntegerMember(payloadMembers, "accountId", 1, MaxRequestId)
                    || !IntegerMember(payloadMembers, "silverBalance", 0, MaxRequestId)
                    || !IntegerMember(payloadMembers, "expectedSilverGain", 0, MaxRequestId)
                    || !ValidGearIdArray(payloadMembers, "submittedStorageIds")
                    || !ValidGearIdArray(payloadMembers, "submittedInboxItemIds")
                    || !ValidGearItemsArray(payloadMembers, "items")
                )
                    return "gear_sell requires its closed command, step, accountId, silver, "
                        + "submitted ids and items fields";
                return null;
            // Eleven members: step, a state that SummonChampions.IsState accepts, eight integers
            // of 0 or more, and the summonToReserve boolean. Counts and capacities are
            // range-checked separately and are not compared with each other.
            case "summon_champions":
                if (
                    !(
                        payloadMembers.Count == 11
                        && payloadMembers.TryGetValue("step", out var summonStep)
                        && summonStep.ValueKind == JsonValueKind.String
                        && summonStep.GetString()
                            is "inspect" or "switch-location" or "summon"
                        && payloadMembers.TryGetValue("state", out var summonState)
                        && summonState.ValueKind == JsonValueKind.String
                        && SummonChampions.IsState(summonState.GetString())
                        && IntegerMember(payloadMembers, "questId", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "countCollected", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "countRequired", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "shardCount", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "collectionCount", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "collectionCapacity", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "reserveCount", 0, int.MaxValue)
                        && IntegerMember(payloadMembers, "reserveCapacity", 0, int.MaxValue)
                        && payloadMembers.TryGetValue("summonToReserve", out var summonToReserve)
                        && summonToReserve.ValueKind is JsonValueKind.True or JsonValueKind.False
                    )
                )
                    return "summon_champions requires its closed step, state and bounded "
                        + "inventory/progress fields";
                return null;
            // Two accepted forms share four members: command, step, section and remaining. The
            // opening steps open, inspect-menu and close are allowed only with section daily and
            // remaining 0 or 1. inspect and claim accept any of daily, weekly, monthly or advanced
            // with remaining 0..256.
            case "quest_claim_all":
                bool questInitial = payloadMembers.TryGetValue("step", out var questStep)
                    && questStep.ValueKind == JsonValueKind.String
                    && questStep.GetString() switch
                    {
                        "open" or "inspect-menu" or "close" => true,
                        _ => false,
                    };
                // section becomes null when missing or not a string, and a null section fails both
                // forms.
                var questSection = payloadMembers.TryGetValue("section", out var questSectionValue)
                    && questSectionValue.ValueKind == JsonValueKind.String
                        ? questSectionValue.GetString()
                        : null;
                // The 0..1 budget applies only to the opening-step form; the inspect and claim
                // form checks its own 0..256 range.
                bool questBudget = IntegerMember(payloadMembers, "remaining", 0, 1);
                // Example: (open, daily, 1) passes by the first form. (open, weekly, 0) fails
                // because only the second form allows weekly, and that form needs inspect or
                // claim. (claim, monthly, 200) passes by the second form.
                bool questReceipt = payloadMembers.Count == 4
                    && payloadMembers.TryGetValue("command", out var questCommand)
                    && questCommand.ValueKind == JsonValueKind.String
                    && questCommand.GetString() == "quest_claim_all"
                    && payloadMembers.TryGetValue("step", out var questClaimStep)
                    && questClaimStep.ValueKind == JsonValueKind.String
                    && (questInitial && questSection == "daily" && questBudget
                        || questClaimStep.GetString() is "inspect" or "claim"
                            && questSection is "daily" or "weekly" or "monthly" or "advanced"
                            && IntegerMember(payloadMembers, "remaining", 0, 256));
                return questReceipt
                    ? null
                    : "quest_claim_all requires command, supported step/section "
                    + "and remaining in 0..256";
            // Exactly a positive heroId and a gearStatus of pending, confirmed or failed.
            case "iron_twins_gear":
                return payloadMembers.Count == 2
                    && IntegerMember(payloadMembers, "heroId", 1, int.MaxValue)
                    && payloadMembers.TryGetValue("gearStatus", out var gearStatus)
                    && gearStatus.ValueKind == JsonValueKind.String
                    && gearStatus.GetString() is "pending" or "confirmed" or "failed"
                    ? null
                    : "iron_twins_gear requires a heroId and a recognized gearStatus";
            // Two shapes are accepted: a lone heroIds array of 1..12 distinct positive int values,
            // or the heroId/gearStatus pair used by iron_twins_gear. Distinctness compares the
            // Distinct count with the array length. For [5, 7, 5] that gives 2 against 3, so the
            // code falls through to the pair form, which then fails its member count.
            case "squad_gear":
                if (
                    payloadMembers.Count == 1
                    && payloadMembers.TryGetValue("heroIds", out var bulkHeroes)
                    && bulkHeroes.ValueKind == JsonValueKind.Array
                    && bulkHeroes.GetArrayLength() is >= 1 and <= 12
                    && bulkHeroes.EnumerateArray().All(value =>
                        value.ValueKind == JsonValueKind.Number
                        && IsSignedJsonInteger(value.GetRawText())
                        && value.TryGetInt32(out var heroId)
                        && heroId > 0
                    )
                    && bulkHeroes.EnumerateArray()
                        .Select(value => value.GetInt32())
                        .Distinct()
                        .Count() == bulkHeroes.GetArrayLength()
                )
                    return null;
                return payloadMembers.Count == 2
                    && IntegerMember(payloadMembers, "heroId", 1, int.MaxValue)
                    && payloadMembers.TryGetValue("gearStatus", out var singleGearStatus)
                    && singleGearStatus.ValueKind == JsonValueKind.String
                    && singleGearStatus.GetString() is "pending" or "confirmed" or "failed"
                    ? null
                    : "squad_gear requires heroIds or heroId with a recognized gearStatus";
            // Three members: a positive stageId, a presetId that is 0 or in 1101..1115, and up to
            // five distinct positive hero ids. A non-zero preset needs at least one hero, while
            // preset 0 allows an empty list.
            case "iron_twins_squad":
                return payloadMembers.Count == 3
                    && IntegerMember(payloadMembers, "stageId", 1, int.MaxValue)
                    && payloadMembers.TryGetValue("presetId", out var ironPreset)
                    && ironPreset.ValueKind == JsonValueKind.Number
                    && ironPreset.TryGetInt32(out var selectedPreset)
                    && (selectedPreset is (>= 1101 and <= 1115) or 0)
                    && payloadMembers.TryGetValue("heroIds", out var ironHeroes)
                    && ironHeroes.ValueKind == JsonValueKind.Array
                    && ironHeroes.GetArrayLength() <= 5
                    && (selectedPreset == 0 || ironHeroes.GetArrayLength() > 0)
                    && ironHeroes.EnumerateArray().All(value =>
                        value.ValueKind == JsonValueKind.Number
                        && IsSignedJsonInteger(value.GetRawText())
                        && value.TryGetInt32(out var heroId)
                        && heroId > 0
                    )
                    && ironHeroes.EnumerateArray()
                        .Select(value => value.GetInt32())
                        .Distinct()
                        .Count() == ironHeroes.GetArrayLength()
                    ? null
                    : "iron_twins_squad requires a stage, selected preset and bounded ordered hero IDs";
            // The two commands share one five-member shape and differ only in whose IsStep and
            // IsState judge step and state. atBastion must be a boolean.
            case "iron_twins":
            case "multibattle_rewards":
                // runId and stageId travel as a pair. Both may be null only when the state is not
                // one of the background or rewards states; otherwise runId must be a non-empty
                // lowercase D-form GUID and stageId a positive int. Example: rewards-ready with
                // both null is refused, and a GUID runId beside a null stageId fails both
                // branches.
                return payloadMembers.Count == 5
                        && payloadMembers.TryGetValue("step", out var ironStep)
                        && ironStep.ValueKind == JsonValueKind.String
                        && (cmd == "multibattle_rewards"
                            ? MultibattleRewards.IsStep(ironStep.GetString())
                            : IronTwins.IsStep(ironStep.GetString()))
                        && payloadMembers.TryGetValue("state", out var ironState)
                        && ironState.ValueKind == JsonValueKind.String
                        && (cmd == "multibattle_rewards"
                            ? MultibattleRewards.IsState(ironState.GetString())
                            : IronTwins.IsState(ironState.GetString()))
                        && payloadMembers.TryGetValue("runId", out var ironRunId)
                        && payloadMembers.TryGetValue("stageId", out var ironStageValue)
                        && payloadMembers.TryGetValue("atBastion", out var ironAtBastion)
                        && ironAtBastion.ValueKind is JsonValueKind.True or JsonValueKind.False
                        && (ironRunId.ValueKind == JsonValueKind.Null
                        && ironStageValue.ValueKind == JsonValueKind.Null
                        && ironState.GetString() is not (
                            "background-running" or "background-complete"
                            or "rewards-pending" or "rewards-ready" or "rewards-collected")
                        || ironRunId.ValueKind == JsonValueKind.String
                        && Guid.TryParseExact(ironRunId.GetString(), "D", out var ironRun)
                        && ironRun != Guid.Empty
                        && ironRunId.GetString() == ironRun.ToString("D")
                        && ironStageValue.ValueKind == JsonValueKind.Number
                        && ironStageValue.TryGetInt32(out var ironStageId)
                        && ironStageId > 0)
                    ? null
                    : "iron_twins requires a closed step/state, paired runId/stageId and an "
                        + "atBastion boolean";
            // The handshake reply has exactly contract_version and impl. IsContractVersion decides
            // the version, and impl must be a string of 1..128 code points as counted by
            // CountCodePoints.
            case "hello":
                if (payloadMembers.Count != 2
                    || !payloadMembers.TryGetValue("contract_version", out var cv)
                    || !payloadMembers.TryGetValue("impl", out var impl))
                    return "payload does not match the hello shape "
                        + "(contract_version and impl required, no other members)";
                if (!IsContractVersion(cv))
                    return "member 'contract_version' is not the integer 63";
                if (impl.ValueKind != JsonValueKind.String)
                    return "member 'impl' has the wrong type (expected string)";
                int implLength = CountCodePoints(impl.GetString()!);
                if (implLength is < 1 or > 128)
                    return "string 'impl' is not within 1..128 code points";
                return null;

            // The only member is text. It may be empty; only its upper bound of 4096 code points
            // is enforced.
            case "echo":
                if (payloadMembers.Count != 1 || !payloadMembers.TryGetValue("text", out var text)
                    || text.ValueKind != JsonValueKind.String)
                    return "payload does not match the echo shape (exactly 'text')";
                if (CountCodePoints(text.GetString()!) > 4096)
                    return "string 'text' exceeds the maximum of 4096 code points";
                return null;

            // Each resolve reply carries one integer. Its raw text must pass IsJsonInteger, is
            // converted by ToLong and is bounded by MaxRequestId. address and handle start at 1;
            // the offset case below starts at 0.
            case "resolve_class":
                if (payloadMembers.Count != 1 || !payloadMembers.TryGetValue("address", out var address))
                    return "payload does not match the address shape (exactly 'address')";
                if (address.ValueKind != JsonValueKind.Number || !IsJsonInteger(address.GetRawText()))
                    return "member 'address' is not an integer";
                // ToLong runs only after IsJsonInteger has accepted the raw text.
                long addressValue = ToLong(address.GetRawText());
                if (addressValue is < 1 or > MaxRequestId)
                    return "member 'address' is not within 1..9007199254740991";
                return null;

            case "resolve_method":
                if (payloadMembers.Count != 1 || !payloadMembers.TryGetValue("handle", out var hmethod))
                    return "payload does not match the handle shape (exactly 'handle')";
                if (hmethod.ValueKind != JsonValueKind.Number || !IsJsonInteger(hmethod.GetRawText()))
                    return "member 'handle' is not an integer";
                long handleValue = ToLong(hmethod.GetRawText());
                if (handleValue is < 1 or > MaxRequestId)
                    return "member 'handle' is not within 1..9007199254740991";
                return null;

            case "resolve_field":
                if (payloadMembers.Count != 1 || !payloadMembers.TryGetValue("offset", out var offset))
                    return "payload does not match the offset shape (exactly 'offset')";
                if (offset.ValueKind != JsonValueKind.Number || !IsJsonInteger(offset.GetRawText()))
                    return "member 'offset' is not an integer";
                long offsetValue = ToLong(offset.GetRawText());
                if (offsetValue is < 0 or > MaxRequestId)
                    return "member 'offset' is not within 0..9007199254740991";
                return null;

            // namespace has only an upper bound, so the empty string passes.
            case "resolve_class_namespace":
                if (payloadMembers.Count != 1 || !payloadMembers.TryGetValue("namespace", out var nsp))
                    return "payload does not match the namespace shape (exactly 'namespace')";
                if (nsp.ValueKind != JsonValueKind.String)
                    return "member 'namespace' has the wrong type (expected string)";
                if (CountCodePoints(nsp.GetString()!) > 128)
                    return "string 'namespace' exceeds the maximum of 128 code points";
                return null;

            // These replies carry reflective data and are checked by the private validators below.
            case "list_class_members":
                return ValidateClassMembersReply(payload);

            case "read_static_field":
                return ValidateStaticValueReply(payload);

            case "invoke_method":
                return ValidateInvokeMethodReply(payload);

            case "read_draft_snapshot":
                return ValidateDraftSnapshotReply(payload);

            // enabled must be the literal true. False or any other kind is refused, unlike
            // gate_state entries, which accept either boolean.
            case "gate_evaluate":
                if (payloadMembers.Count != 2
                    || !payloadMembers.TryGetValue("capability", out var capability)
                    || !payloadMembers.TryGetValue("enabled", out var enabled))
                    return "payload does not match the gate_evaluate shape "
                        + "(capability and enabled=true required, no other members)";
                if (capability.ValueKind != JsonValueKind.String)
                    return "member 'capability' has the wrong type (expected string)";
                int capabilityLength = CountCodePoints(capability.GetString()!);
                if (capabilityLength is < 1 or > 128)
                    return "string 'capability' is not within 1..128 code points";
                if (enabled.ValueKind != JsonValueKind.True)
                    return "member 'enabled' is not the true literal";
                return null;

            // capabilities is an array of at most MaxGateElements objects. The loop returns the
            // first failing entry's error, so an empty array passes.
            case "gate_state":
                if (payloadMembers.Count != 1
                    || !payloadMembers.TryGetValue("capabilities", out var capabilities))
                    return "payload does not match the gate_state shape (exactly 'capabilities')";
                if (capabilities.ValueKind != JsonValueKind.Array)
                    return "member 'capabilities' has the wrong type (expected array)";
                if (capabilities.GetArrayLength() > MaxGateElements)
                    return $"array 'capabilities' exceeds the maximum of {MaxGateElements} entries";
                foreach (var item in capabilities.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        return "every entry of 'capabilities' must be an object";
                    // Each entry gets its own name-keyed dictionary, so a name repeated inside an
                    // entry counts once.
                    var members = new Dictionary<string, JsonElement>();
                    foreach (var member in item.EnumerateObject()) members[member.Name] = member.Value;
                    if (members.Count != 2
                        || !members.TryGetValue("capability", out var nestedCapability)
                        || !members.TryGetValue("enabled", out var nestedEnabled))
                        return "every entry of 'capabilities' must carry exactly 'capability' "
                            + "and 'enabled'";
                    // CountCodePoints is reached only for strings, because || stops at the kind
                    // test.
                    if (nestedCapability.ValueKind != JsonValueKind.String
                        || CountCodePoints(nestedCapability.GetString()!) is <1 or > 128)
                        return "entry 'capability' is not a string within 1..128 code points";
                    if (nestedEnabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        return "entry 'enabled' is not a boolean";
                }
                return null;

            // These three commands report the same observed state. screen is a string of 1..128
            // code points, and popup is JSON null or a string in the same range.
            case "observe_screen":
            case "travel_home":
            case "activate_element":
                if (payloadMembers.Count != 2
                    || !payloadMembers.TryGetValue("screen", out var screen)
                    || !payloadMembers.TryGetValue("popup", out var popup))
                    return "payload does not match the observed-state shape "
                        + "(exactly 'screen' and 'popup')";
                if (screen.ValueKind != JsonValueKind.String
                    || CountCodePoints(screen.GetString()!) is < 1 or > 128)
                    return "member 'screen' is not a string within 1..128 code points";
                // A null popup ends the checks early.
                if (popup.ValueKind == JsonValueKind.Null) return null;
                if (popup.ValueKind != JsonValueKind.String
                    || CountCodePoints(popup.GetString()!) is < 1 or > 128)
                    return "member 'popup' is not null and not a string within 1..128 code points";
                return null;

            // Uses the same array bound as gate_state, but each entry also carries a cause and is
            // checked by ValidateActionGateEntry. The first error returned wins.
            case "action_gate_state":
                if (payloadMembers.Count != 1
                    || !payloadMembers.TryGetValue("capabilities", out var actions))
                    return "payload does not match the action_gate_state shape "
                        + "(exactly 'capabilities')";
                if (actions.ValueKind != JsonValueKind.Array)
                    return "member 'capabilities' has the wrong type (expected array)";
                if (actions.GetArrayLength() > MaxGateElements)
                    return $"array 'capabilities' exceeds the maximum of {MaxGateElements} entries";
                foreach (var item in actions.EnumerateArray())
                {
                    string? gateError = ValidateActionGateEntry(item);
                    if (gateError is not null) return gateError;
                }
                return null;

            case "open_view":
                if (payloadMembers.Count != 2
                    || !payloadMembers.TryGetValue("target", out var targetValue)
                    || !payloadMembers.TryGetValue("token", out var tokenValue))
                    return "payload does not match the open_view shape "
                        + "(exactly 'target' and 'token')";
                if (targetValue.ValueKind != JsonValueKind.String
                    || CountCodePoints(targetValue.GetString()!) is < 1 or > 128)
                    return "member 'target' is not a string within 1..128 code points";
                // token may be any signed 32-bit integer, including zero and negatives.
                // IsSignedJsonInteger checks the raw text and TryGetInt32 the range.
                if (tokenValue.ValueKind != JsonValueKind.Number
                    || !IsSignedJsonInteger(tokenValue.GetRawText())
                    || !tokenValue.TryGetInt32(out _))
                    return "member 'token' is not a signed 32-bit JSON integer";
                return null;

            // quest_claim and quest_preflight share the same shape: one questId from 1 to
            // int.MaxValue.
            case "quest_claim":
                if (payloadMembers.Count != 1
                    || !payloadMembers.TryGetValue("questId", out var questValue))
                    return "payload does not match the quest_claim shape (exactly 'questId')";
                if (questValue.ValueKind != JsonValueKind.Number
                    || !IsSignedJsonInteger(questValue.GetRawText())
                    || !questValue.TryGetInt32(out var questId)
                    || questId < 1)
                    return "member 'questId' is not an integer in 1..2147483647";
                return null;

            case "quest_preflight":
                if (payloadMembers.Count != 1
                    || !payloadMembers.TryGetValue("questId", out var preflightValue))
                    return "payload does not match the quest_preflight shape (exactly 'questId')";
                if (preflightValue.ValueKind != JsonValueKind.Number
                    || !IsSignedJsonInteger(preflightValue.GetRawText())
                    || !preflightValue.TryGetInt32(out var preflightQuestId)
                    || preflightQuestId < 1)
                    return "member 'questId' is not an integer in 1..2147483647";
                return null;
            default:
                return "unknown command";
        }
    }

    /// <summary>
    /// Checks a class member listing: count (0..MaxRequestId), a truncated boolean, and a members
    /// array whose entries each hold exactly kind, name and number.
    /// </summary>
    static string? ValidateClassMembersReply(JsonElement payload)
    {
        var members = ObjectMembers(payload);
        if (members.Count != 3 || !IntegerMember(members, "count", 0, MaxRequestId)
            || !members.TryGetValue("truncated", out var truncated)
            || truncated.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !members.TryGetValue("members", out var list) || list.ValueKind != JsonValueKind.Array)
            return "payload does not match the class members shape (exactly 'count', 'truncated' and 'members')";
        // Each entry names a field (number is its offset) or a method (number is its handle).
        foreach (var entry in list.EnumerateArray())
            if (entry.ValueKind != JsonValueKind.Object || ObjectMembers(entry) is not { Count: 3 } fields
                || String0(fields, "kind") is not ("field" or "method")
                || CountCodePoints(String0(fields, "name")) is < 1 or > 128
                || !IntegerMember(fields, "number", 0, MaxRequestId))
                return "every entry of 'members' must carry exactly 'kind', 'name' and 'number'";
        return null;
    }

    /// <summary>
    /// Checks a typed wire value: i64 may travel as a decimal string, and floats must be finite.
    /// </summary>
    static bool IsWireValue(string? type, JsonElement value) => type switch
    {
        "bool" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "i32" => value.ValueKind == JsonValueKind.Number && IsSignedJsonInteger(value.GetRawText()) && value.TryGetInt32(out _),
        "i64" => value.ValueKind == JsonValueKind.String
            ? IsJsonInteger(value.GetString()!)
            : value.ValueKind == JsonValueKind.Number && IsJsonInteger(value.GetRawText()),
        "f32" => value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out var single) && float.IsFinite(single),
        "f64" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var real) && double.IsFinite(real),
        "string" => value.ValueKind == JsonValueKind.String,
        _ => false,
    };

    /// <summary>
    /// The type must be a string other than "string", and value must satisfy IsWireValue for that
    /// type. When String0 yields null, the { } pattern refuses it.
    /// </summary>
    static string? ValidateStaticValueReply(JsonElement payload)
    {
        var members = ObjectMembers(payload);
        // A static field holds a bool, i32, i64, f32 or f64 value; strings are not read.
        return members.Count == 2 && String0(members, "type") is { } type and not "string"
            && members.TryGetValue("value", out var value) && IsWireValue(type, value)
            ? null
            : "payload does not match the static value shape (exactly 'type' and its 'value')";
    }

    /// <summary>
    /// Checks an invocation reply: exactly one result object, whose type selects the shape of the
    /// rest.
    /// </summary>
    static string? ValidateInvokeMethodReply(JsonElement payload)
    {
        var members = ObjectMembers(payload);
        if (members.Count != 1 || !members.TryGetValue("result", out var result) || result.ValueKind != JsonValueKind.Object)
            return "payload does not match the invoke_method shape (exactly 'result')";
        var fields = ObjectMembers(result);
        // A type of void or null must stand alone. Any other type needs exactly type plus a value
        // that IsWireValue accepts. An unknown type, or none, fails there because IsWireValue
        // returns false for it.
        string? type = String0(fields, "type");
        // void and null results carry only their type; every other result carries its value.
        return type is "void" or "null"
            ? fields.Count == 1 ? null : "a void or null result carries no 'value'"
            : fields.Count == 2 && fields.TryGetValue("value", out var value) && IsWireValue(type, value)
                ? null
                : "member 'result' must carry exactly a supported 'type' and its 'value'";
    }

    /// <summary>
    /// The seven draft members that each hold either JSON null or an integer within int range.
    /// </summary>
    static readonly string[] DraftSlots =
    {
        "phase", "lastRevision", "playerBlockedSlotIndex", "enemyBlockedSlotIndex",
        "bestEnemyBlockedSlotIndex", "playerLeaderSlotIndex", "enemyLeaderSlotIndex",
    };

    /// <summary>
    /// Checks a draft snapshot of eleven members: the seven DraftSlots, turnOwnerUserId,
    /// finishTurnTime and the two selected-hero arrays.
    /// </summary>
    static string? ValidateDraftSnapshotReply(JsonElement payload)
    {
        var members = ObjectMembers(payload);
        // IsNull is false for a missing member, so an absent slot must instead pass IntegerMember,
        // which it cannot do without a value.
        bool IsNull(string name) => members.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.Null;
        // Hero arrays may be empty and have no length cap. Each element must be a JSON integer
        // that fits in int.
        bool HeroIds(string name) => members.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.Array
            && value.EnumerateArray().All(hero => hero.ValueKind == JsonValueKind.Number
                && IsSignedJsonInteger(hero.GetRawText()) && hero.TryGetInt32(out _));
        // Every member is present; an unknown slot, owner or deadline is JSON null. The deadline's
        // ticks may travel as a number or as a decimal string.
        var finish = ReadPayloadObject(payload, "finishTurnTime") is { } deadline ? ObjectMembers(deadline) : null;
        // finishTurnTime is either null or an object of exactly kind (a non-empty string) and
        // ticks. ticks is an integer of 0 or more or a string that IsJsonInteger accepts.
        // turnOwnerUserId, when not null, only has to be a string.
        return members.Count == 11
            && DraftSlots.All(name => IsNull(name) || IntegerMember(members, name, int.MinValue, int.MaxValue))
            && (IsNull("turnOwnerUserId") || String0(members, "turnOwnerUserId") is not null)
            && (IsNull("finishTurnTime") || finish is { Count: 2 } && String0(finish, "kind") is { Length: > 0 }
                && (IntegerMember(finish, "ticks", 0, long.MaxValue) || String0(finish, "ticks") is { } ticks && IsJsonInteger(ticks)))
            && HeroIds("playerSelectedHeroIds") && HeroIds("enemySelectedHeroIds")
            ? null
            : "payload does not match the draft snapshot shape";
    }

    /// <summary>
    /// One action gate entry, as EncodeActionGateStateReply writes it.
    /// </summary>
    static string? ValidateActionGateEntry(JsonElement entry)
    {
        // The kind is tested first, so ObjectMembers is called only for objects.
        if (entry.ValueKind != JsonValueKind.Object) return "every entry of 'capabilities' must be an object";
        var members = ObjectMembers(entry);
        if (members.Count != 3 || !members.TryGetValue("capability", out var capability)
            || !members.TryGetValue("enabled", out var enabled) || !members.TryGetValue("cause", out var cause))
            return "every entry of 'capabilities' must carry exactly 'capability', 'enabled' and 'cause'";
        // ValidateBoundedText returns the capability's error text, or null when it passes; a
        // non-null result is returned as is.
        if (ValidateBoundedText("capability", capability, 1) is { } problem) return problem;
        if (enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return "entry 'enabled' is not a boolean";
        // A null cause ends the checks. Otherwise cause must be an object of exactly a non-empty
        // code and a message of 1..MaxErrMessageCodePoints code points.
        if (cause.ValueKind == JsonValueKind.Null) return null;
        return cause.ValueKind == JsonValueKind.Object && ObjectMembers(cause) is { Count: 2 } fields
            && String0(fields, "code") is { Length: > 0 }
            && CountCodePoints(String0(fields, "message")) is >= 1 and <= MaxErrMessageCodePoints
            ? null
            : "entry 'cause' is neither null nor exactly a 'code' and a 'message'";
    }
}
