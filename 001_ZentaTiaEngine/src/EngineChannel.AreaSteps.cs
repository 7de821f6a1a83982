/*
 * Each public method sends one area command through the channel and checks that the reply echoes
 * that command. Every method runs the same steps in order. It checks its arguments locally and
 * throws a LocalPayloadInvalid error before anything is sent. It then sends once through
 * SendCommand, with retryable set to false, using a fixed command name and a FrameJson encoder,
 * and runs AssertShape on the reply. Finally it compares the payload's echoed fields with the
 * request and throws the result of FailChannel, a CHANNEL_FAULT ChannelException with
 * detachRetained, on any difference. DoomTowerStep, StartDemonLord, AreaQuestStep and
 * ArenaInboxStep also return data read from that same payload, and none of the methods touches a
 * field directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO.Pipes;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed partial class EngineChannel : IDisposable
{
    /// <summary>
    /// Sends one Doom Tower step and returns an Observation built from the reply, but only after
    /// the reply's step, stage and difficulty have been matched against the request.
    /// </summary>
    public DoomTowerBlock.Observation DoomTowerStep(DoomTowerBlock.Request request)
    {
        // Any step must be known to IsStep, StageId must be at least 0 and Difficulty must be 0 to
        // 2. Targeted steps (start-block, navigate, boss-start, room-navigate, room-start and
        // every silver-background step) also need StageId above 0 and Difficulty 1 or 2.
        // Silver-background steps need BattleCount 1 to 10 and all other steps need 0. Return,
        // bastion and finish-ack must carry StageId 0 and Difficulty 0. For example,
        // tower-navigate with StageId 5 and Difficulty 0 is rejected here.
        if (!DoomTowerBlock.IsStep(request.Step) || request.StageId < 0 || request.Difficulty is < 0 or > 2
            || (request.Step is "tower-start-block" or "tower-navigate" or "tower-boss-start"
                or "tower-room-navigate" or "tower-room-start" ||
                DoomTowerBlock.IsSilverBackgroundStep(request.Step))
                && (request.StageId <= 0 || request.Difficulty is not (1 or 2))
            || DoomTowerBlock.IsSilverBackgroundStep(request.Step)
                && request.BattleCount is < 1 or > 10
            || !DoomTowerBlock.IsSilverBackgroundStep(request.Step) && request.BattleCount != 0
            || request.Step is "tower-return" or "tower-bastion" or "tower-finish-ack"
                && (request.StageId != 0 || request.Difficulty != 0))
        {
            throw LocalPayloadInvalid("doom_tower", "Invalid Doom Tower step, stage, battle count or difficulty.");
        }
        var reply = SendCommand(
            "doom_tower",
            id => FrameJson.EncodeDoomTowerRequest(id, request),
            retryable: false);
        AssertShape("doom_tower", reply); var payload = reply.Payload!.Value;
        // This is null when the reply has no difficulty field.
        var replyDifficulty = FrameJson.ReadPayloadInteger(payload, "difficulty");
        // Targeted steps need the reply to echo the exact difficulty. Other steps accept a missing
        // difficulty, but a present one must still match. For example, tower-return sends 0: a
        // reply without difficulty passes, and a reply with difficulty 1 fails.
        var echoOk = request.Step is "tower-start-block" or "tower-navigate"
            or "tower-boss-start" or "tower-room-navigate" or "tower-room-start"
            || DoomTowerBlock.IsSilverBackgroundStep(request.Step)
                ? replyDifficulty == request.Difficulty
                : replyDifficulty is null || replyDifficulty == request.Difficulty;
        // An inspect with stage 0 and difficulty 0 is a blind probe, so only the step name must
        // match and the reply may report any stage and difficulty.
        var blindInspect = request?.Step == "tower-inspect" && request.StageId == 0 && request.Difficulty == 0;
        // A missing stageId reads as -1. That can never equal a request StageId, because the
        // checks above keep it at 0 or more, so a missing stage always fails a non-blind request.
        var stepOk = FrameJson.ReadPayloadString(payload, "step") == request!.Step
            && (blindInspect || (FrameJson.ReadPayloadInteger(payload, "stageId").GetValueOrDefault(-1) == request.StageId && echoOk));
        if (!stepOk)
        {
            // The message shows each echoed value, or "null" when it is absent, beside the
            // expected value so a mismatch can be diagnosed.
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                $"Doom Tower reply differs from the request: step '{FrameJson.ReadPayloadString(payload, "step") ?? "null"}' (expected '{request.Step}'), " +
                $"stageId {FrameJson.ReadPayloadInteger(payload, "stageId")?.ToString() ?? "null"} (expected {request.StageId}), " +
                $"difficulty {FrameJson.ReadPayloadInteger(payload, "difficulty")?.ToString() ?? "null"} (expected {request.Difficulty}).",
                detachRetained: true));
        }
        // Optional integers stay null when absent. StateId, firstStageId and lastStageId are
        // narrowed with checked, so a value outside int range throws OverflowException instead of
        // wrapping. A missing stageId becomes 0 here, unlike the -1 used for the echo check.
        return new DoomTowerBlock.Observation(
            FrameJson.ReadPayloadString(payload, "state"),
            FrameJson.ReadPayloadInteger(payload, "stateId") is { } stateId ? checked((int)stateId) : null,
            FrameJson.ReadPayloadString(payload, "runId"),
            FrameJson.ReadPayloadInteger(payload, "firstStageId") is { } firstStageId
                ? checked((int)firstStageId) : null,
            FrameJson.ReadPayloadInteger(payload, "lastStageId") is { } lastStageId
                ? checked((int)lastStageId) : null,
            FrameJson.ReadPayloadBoolean(payload, "autoClimb"),
            (int)FrameJson.ReadPayloadInteger(payload, "stageId").GetValueOrDefault(),
            FrameJson.ReadPayloadInteger(payload, "difficulty") is { } difficulty
                ? (int)difficulty : null,
            FrameJson.ReadPayloadBoolean(payload, "checkboxSelected"));
    }

    /// <summary>
    /// Starts a Demon Lord fight and returns the rare preset id that the reply reports, or null
    /// when the reply has none.
    /// </summary>
    public int? StartDemonLord(DemonLordFight.StartRequest request)
    {
        // Target and team checks are left entirely to request.IsValid.
        if (!request.IsValid)
        {
            throw LocalPayloadInvalid("demon_lord_start", "Invalid Demon Lord target or team.");
        }
        var reply = SendCommand(
            "demon_lord_start",
            id => FrameJson.EncodeDemonLordStartRequest(id, request),
            retryable: false);
        AssertShape("demon_lord_start", reply);
        var payload = reply.Payload!.Value;
        // The rarePresetId field is optional in the reply. GetInt32 throws if the field is present
        // but is not a number that fits in an int.
        int? replyRareId = payload.TryGetProperty("rarePresetId", out var rare)
            ? rare.GetInt32()
            : null;
        // Difficulty and stageId must be present and equal to the request, or GetProperty or
        // GetInt32 throws. A reported rare id must equal Alternate's PresetId. With no Alternate
        // the right side is null, so any reported id fails: a reply rarePresetId of 7 against a
        // null Alternate gives 7 != null, which is a fault.
        if (payload.GetProperty("difficulty").GetInt32() != request.Difficulty
            || payload.GetProperty("stageId").GetInt32() != request.StageId
            || (replyRareId is not null && replyRareId != request.Alternate?.PresetId))
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Demon Lord reply target differs from the request.",
                detachRetained: true));
        }
        // The caller gets the reply's rare id, not the request's, though the check above has
        // already made them agree whenever the reply has one.
        return replyRareId;
    }

    /// <summary>
    /// Claims a Demon Lord chest for one difficulty and revision.
    /// </summary>
    public void ClaimDemonLordChest(
        long accountId,
        int difficulty,
        long revision,
        long keys)
    {
        // AccountId must be 1 to MaxWireInteger, difficulty 0 to 5, revision 0 to 1125899906842624
        // and keys 0 to int.MaxValue. Anything else throws before a command is built.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger
            || difficulty is < 0 or > 5
            || revision is < 0 or > 1125899906842624L
            || keys is < 0 or > int.MaxValue)
        {
            throw LocalPayloadInvalid("demon_lord_chest", "Invalid Demon Lord chest target.");
        }
        var reply = SendCommand(
            "demon_lord_chest",
            id => FrameJson.EncodeDemonLordChestRequest(
                id,
                accountId,
                difficulty,
                revision,
                keys),
            retryable: false);
        AssertShape("demon_lord_chest", reply);
        var payload = reply.Payload!.Value;
        // Only difficulty and revision are compared. The reply's account and keys are not checked
        // here.
        if (payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("revision").GetInt64() != revision)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Demon Lord chest receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Moves the Demon Lord screens by one named step.
    /// </summary>
    public void NavigateDemonLord(
        long accountId,
        string step,
        int difficulty,
        long keys)
    {
        // The step must be one of four names, and account, keys and difficulty use the same ranges
        // as the chest claim.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger
            || step is not ("open-list" or "open-team" or "dismiss-chest" or "finish-return")
            || keys is < 0 or > int.MaxValue
            || difficulty is < 0 or > 5)
        {
            throw LocalPayloadInvalid(
                "demon_lord_navigate",
                "Invalid Demon Lord navigation target.");
        }
        var reply = SendCommand(
            "demon_lord_navigate",
            id => FrameJson.EncodeDemonLordNavigateRequest(
                id,
                accountId,
                step,
                difficulty,
                keys),
            retryable: false);
        AssertShape("demon_lord_navigate", reply);
        var payload = reply.Payload!.Value;
        // Only the step name is matched, so a reply for another difficulty or account would still
        // pass.
        if (payload.GetProperty("step").GetString() != step)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Demon Lord navigation receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Sends a Grim Forest footprint move to one map slot.
    /// </summary>
    public void DispatchFoggyForestFootprint(
        long accountId,
        int difficulty,
        int slot,
        long energy,
        long rotation)
    {
        // Difficulty must be 1 or 2 and slot 1 to 403. Energy must be positive, not merely
        // non-negative, and rotation must fit in an int.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || difficulty is not (1 or 2)
            || slot is < 1 or > 403 || energy is <= 0 or > int.MaxValue
            || rotation is < 0 or > int.MaxValue)
        {
            throw LocalPayloadInvalid("foggy_forest_footprint", "Invalid Grim Forest footprint target.");
        }
        var reply = SendCommand(
            "foggy_forest_footprint",
            id => FrameJson.EncodeFoggyForestFootprintRequest(
                id,
                accountId,
                difficulty,
                slot,
                energy,
                rotation),
            retryable: false);
        AssertShape("foggy_forest_footprint", reply);
        var payload = reply.Payload!.Value;
        // All five request values must come back exactly, and a missing field makes GetProperty
        // throw.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("slot").GetInt32() != slot
            || payload.GetProperty("energy").GetInt64() != energy
            || payload.GetProperty("rotation").GetInt64() != rotation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest footprint receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Sends one vendor step. Steps 0 and 3 carry no purchase, while steps 1 and 2 name an item, a
    /// currency and an amount.
    /// </summary>
    public void DispatchGrimForestVendor(
        long accountId, long rotation, int difficultyId, int step,
        int itemId = 0, int currencyId = 0, long amount = 0,
        int purchaseCount = 0)
    {
        // The allowed currency pair depends on the difficulty. With difficultyId 2 the base is
        // 10_001 + 200 = 10_201, so currencyId must be 10_201 or 10_202. With difficultyId 1 it
        // must be 10_101 or 10_102.
        var currencyBase = 10_001 + 100 * difficultyId;
        // Rotation here may reach MaxWireInteger rather than int.MaxValue. For steps 0 and 3 all
        // four optional arguments must stay 0. For steps 1 and 2, itemId must be positive,
        // currencyId must be in the pair above, amount must be 1 to int.MaxValue, and
        // purchaseCount must be non-negative and not exactly int.MaxValue.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger
            || rotation is < 0 or > FrameJson.MaxWireInteger
            || difficultyId is not (1 or 2)
            || step is < 0 or > 3
            || (step is 0 or 3
                ? itemId != 0 || currencyId != 0 || amount != 0 || purchaseCount != 0
                : itemId <= 0 || currencyId < currencyBase || currencyId > currencyBase + 1
                  || amount is <= 0 or > int.MaxValue || purchaseCount is < 0 or int.MaxValue))
        {
            throw LocalPayloadInvalid("grim_forest_vendor", "Invalid Grim Forest Vendor target.");
        }
        var reply = SendCommand(
            "grim_forest_vendor",
            id => FrameJson.EncodeGrimForestVendorRequest(
                id,
                accountId,
                rotation,
                difficultyId,
                step,
                itemId,
                currencyId,
                amount,
                purchaseCount),
            retryable: false);
        AssertShape("grim_forest_vendor", reply);
        var payload = reply.Payload!.Value;
        // All eight fields are echoed, including the zeros sent for steps 0 and 3, so a reply that
        // invents a purchase for a non-purchase step fails.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("rotation").GetInt64() != rotation
            || payload.GetProperty("difficultyId").GetInt32() != difficultyId
            || payload.GetProperty("step").GetInt32() != step
            || payload.GetProperty("itemId").GetInt32() != itemId
            || payload.GetProperty("currencyId").GetInt32() != currencyId
            || payload.GetProperty("amount").GetInt64() != amount
            || payload.GetProperty("purchaseCount").GetInt32() != purchaseCount)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest Vendor receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Sends either the level-up dismissal or a trait card pick, chosen by which screen the sample
    /// shows.
    /// </summary>
    public void DispatchGrimForestTraitCard(
        GrimForestTraitCards.Observation sample,
        int? cardId)
    {
        // Exactly one of LevelUpVisible and SelectionVisible must be true. The level-up screen
        // needs cardId null, and the selection screen needs a cardId. That cardId must equal the
        // Id that Choose picks from the sample's Offers, so only Choose's pick can be sent. For
        // example, with the selection screen visible, cardId 12 and Choose returning card 9, the
        // request is rejected.
        if (sample.AccountId is <= 0 or > FrameJson.MaxWireInteger
            || sample.DifficultyId is not (1 or 2)
            || sample.Level is < 1 or > 1000
            || sample.Rotation is < 0 or > FrameJson.MaxWireInteger
            || sample.LevelUpVisible == sample.SelectionVisible
            || cardId.HasValue == sample.LevelUpVisible
            || (cardId.HasValue
                && (sample.Offers is null
                    || GrimForestTraitCards.Choose(sample.Offers) is not { } chosen
                    || chosen.Id != cardId.Value)))
        {
            throw LocalPayloadInvalid(
                "grim_forest_trait_card",
                "Invalid Grim Forest trait card target.");
        }
        var reply = SendCommand(
            "grim_forest_trait_card",
            id => FrameJson.EncodeGrimForestTraitCardRequest(id, sample, cardId),
            retryable: false);
        AssertShape("grim_forest_trait_card", reply);
        var payload = reply.Payload!.Value;
        // The cardId property must exist even on the level-up path, where it is expected as JSON
        // null.
        var replyCardId = payload.GetProperty("cardId");
        // A JSON null cardId maps to null and otherwise to an int. That value must equal the
        // request, so null matches only null and a number matches only the same number.
        if (payload.GetProperty("accountId").GetInt64() != sample.AccountId
            || payload.GetProperty("difficultyId").GetInt32() != sample.DifficultyId
            || payload.GetProperty("level").GetInt32() != sample.Level
            || payload.GetProperty("rotation").GetInt64() != sample.Rotation
            || (replyCardId.ValueKind == JsonValueKind.Null ? (int?)null : replyCardId.GetInt32()) != cardId)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest trait card receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Closes a Grim Forest reward, either a chest with prizes or a curio with none.
    /// </summary>
    public void CloseFoggyForestChest(
        long accountId,
        int rewardType,
        int prizes,
        long? energy)
    {
        // Reward types 61 to 63 are chests and 65 to 70 are curios. Type 64 and any value outside
        // both ranges fall through and are rejected.
        var chest = rewardType is >= 61 and <= 63;
        var curios = rewardType is >= 65 and <= 70;
        // A chest needs 1 to 256 prizes and a curio needs exactly 0. For example, rewardType 62
        // with 0 prizes is rejected, and so is rewardType 66 with 3 prizes.
        var prizeOk = chest ? prizes is >= 1 and <= 256 : prizes == 0;
        // A null energy passes, because null matches no relational pattern. A negative energy, or
        // one above int.MaxValue, is rejected.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || !(chest || curios)
            || !prizeOk || energy is < 0 or > int.MaxValue)
        {
            throw LocalPayloadInvalid("foggy_forest_chest", "Invalid Grim Forest reward target.");
        }
        var reply = SendCommand(
            "foggy_forest_chest",
            id => FrameJson.EncodeFoggyForestChestRequest(
                id,
                accountId,
                rewardType,
                prizes,
                energy),
            retryable: false);
        AssertShape("foggy_forest_chest", reply);
        var payload = reply.Payload!.Value;
        // The energy field must exist. JSON null compares as null, so a request without energy
        // needs a null reply and a request with energy needs the same number back.
        var replyEnergy = payload.GetProperty("energy");
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("rewardType").GetInt32() != rewardType
            || payload.GetProperty("prizes").GetInt32() != prizes
            || (replyEnergy.ValueKind == JsonValueKind.Null
                ? (long?)null
                : replyEnergy.GetInt64()) != energy)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest chest receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Sends a draw at one map slot, with the same difficulty, slot and rotation ranges as the
    /// footprint move.
    /// </summary>
    public void DispatchFoggyForestDraw(long accountId, int difficulty, int slot, long rotation)
    {
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || difficulty is not (1 or 2)
            || slot is < 1 or > 403 || rotation is < 0 or > int.MaxValue)
        {
            throw LocalPayloadInvalid("foggy_forest_draw", "Invalid Grim Forest draw target.");
        }
        var reply = SendCommand(
            "foggy_forest_draw",
            id => FrameJson.EncodeFoggyForestDrawRequest(id, accountId, difficulty, slot, rotation),
            retryable: false);
        AssertShape("foggy_forest_draw", reply);
        var payload = reply.Payload!.Value;
        // Four fields are echoed. Draw has no energy to compare.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("slot").GetInt32() != slot
            || payload.GetProperty("rotation").GetInt64() != rotation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest draw receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Sends a team choice for one slot, with the champion pick priority defaulting to FirstFive.
    /// </summary>
    public void DispatchFoggyForestTeam(
        long accountId,
        int difficulty,
        int slot,
        long rotation,
        GrimForestChampionPickPriority priority = GrimForestChampionPickPriority.FirstFive)
    {
        // An integer cast to the enum that is not a defined member fails Enum.IsDefined and is
        // rejected.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || difficulty is not (1 or 2)
            || slot is < 1 or > 403 || rotation is < 0 or > int.MaxValue
            || !Enum.IsDefined(priority))
        {
            throw LocalPayloadInvalid("foggy_forest_team", "Invalid Grim Forest team target.");
        }
        var reply = SendCommand(
            "foggy_forest_team",
            id => FrameJson.EncodeFoggyForestTeamRequest(
                id,
                accountId,
                difficulty,
                slot,
                rotation,
                priority),
            retryable: false);
        AssertShape("foggy_forest_team", reply);
        var payload = reply.Payload!.Value;
        // The priority is encoded but is not echoed or compared in the reply.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("slot").GetInt32() != slot
            || payload.GetProperty("rotation").GetInt64() != rotation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest team receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Opens the team screen for a fight element on one slot.
    /// </summary>
    public void DispatchFoggyForestOpenTeam(
        long accountId, int difficulty, int slot, int mapElementType, long rotation)
    {
        // The element type must pass IsMappedFightKind, while slot, difficulty and rotation use
        // the usual Grim Forest ranges.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || difficulty is not (1 or 2)
            || slot is < 1 or > 403
            || !GrimForestGateEvaluator.IsMappedFightKind(mapElementType)
            || rotation is < 0 or > int.MaxValue)
        {
            throw LocalPayloadInvalid("foggy_forest_open_team", "Invalid Grim Forest open-team target.");
        }
        var reply = SendCommand(
            "foggy_forest_open_team",
            id => FrameJson.EncodeFoggyForestOpenTeamRequest(
                id, accountId, difficulty, slot, mapElementType, rotation),
            retryable: false);
        AssertShape("foggy_forest_open_team", reply);
        var payload = reply.Payload!.Value;
        // The element type is echoed along with the target, so a reply for another element on the
        // same slot still fails.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("slot").GetInt32() != slot
            || payload.GetProperty("mapElementType").GetInt32() != mapElementType
            || payload.GetProperty("rotation").GetInt64() != rotation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest open-team receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Collects a non-fight map element, which costs a positive energy amount.
    /// </summary>
    public void DispatchFoggyForestCollect(
        long accountId, int difficulty, int slot, int mapElementType, long energy, long rotation)
    {
        // The element type must pass IsCollectibleMapKind, and energy must be 1 to int.MaxValue.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || difficulty is not (1 or 2)
            || slot is < 1 or > 403
            || !GrimForestGateEvaluator.IsCollectibleMapKind(mapElementType)
            || energy is <= 0 or > int.MaxValue
            || rotation is < 0 or > int.MaxValue)
        {
            throw LocalPayloadInvalid("foggy_forest_collect", "Invalid Grim Forest collectible target.");
        }
        var reply = SendCommand(
            "foggy_forest_collect",
            id => FrameJson.EncodeFoggyForestCollectRequest(
                id, accountId, difficulty, slot, mapElementType, energy, rotation),
            retryable: false);
        AssertShape("foggy_forest_collect", reply);
        var payload = reply.Payload!.Value;
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("slot").GetInt32() != slot
            || payload.GetProperty("mapElementType").GetInt32() != mapElementType
            || payload.GetProperty("energy").GetInt64() != energy
            || payload.GetProperty("rotation").GetInt64() != rotation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest collect receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Dismisses a finished battle's result screen, naming the battle by its setup id.
    /// </summary>
    public void DismissFoggyForestFinish(
        long accountId, string battleSetupId, int resultType, long rotation)
    {
        // Result type must be 1 to 3. The battle id must parse in the hyphenated "D" form, must
        // not be the empty Guid, and must equal its own lowercase reformatting. A Guid written in
        // uppercase hex parses but fails that last comparison and is rejected.
        if (accountId is <= 0 or > FrameJson.MaxWireInteger || resultType is < 1 or > 3
            || rotation is < 0 or > int.MaxValue
            || !Guid.TryParseExact(battleSetupId, "D", out var parsedBattle)
            || parsedBattle == Guid.Empty || battleSetupId != parsedBattle.ToString("D"))
        {
            throw LocalPayloadInvalid("foggy_forest_finish", "Invalid Grim Forest finish dismissal target.");
        }
        var reply = SendCommand(
            "foggy_forest_finish",
            id => FrameJson.EncodeFoggyForestFinishRequest(
                id, accountId, battleSetupId, resultType, rotation),
            retryable: false);
        AssertShape("foggy_forest_finish", reply);
        var payload = reply.Payload!.Value;
        // The battle id is compared as a string, so the reply must return the exact canonical text
        // that was sent.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("battleSetupId").GetString() != battleSetupId
            || payload.GetProperty("resultType").GetInt32() != resultType
            || payload.GetProperty("rotation").GetInt64() != rotation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest finish dismissal receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Moves in or out of Grim Forest, or switches its mode, using one of four operation names.
    /// </summary>
    public void NavigateFoggyForest(long accountId, string operation)
    {
        if (accountId is <= 0 or > FrameJson.MaxWireInteger
            || operation is not ("enter" or "hard" or "normal" or "leave"))
        {
            throw LocalPayloadInvalid("foggy_forest_navigation", "Invalid Grim Forest navigation target.");
        }
        var reply = SendCommand(
            "foggy_forest_navigation",
            id => FrameJson.EncodeFoggyForestNavigationRequest(id, accountId, operation),
            retryable: false);
        AssertShape("foggy_forest_navigation", reply);
        var payload = reply.Payload!.Value;
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("operation").GetString() != operation)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Grim Forest navigation receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Inspects or claims one area quest target and returns the state string from the reply.
    /// </summary>
    public string AreaQuestStep(
        long accountId, long rotation, string kind, int difficulty,
        int targetId, string step)
    {
        // Rotation must be at least 1 here, unlike the Grim Forest methods, which accept 0. The
        // combination of kind, difficulty and targetId is checked as a whole by IsAreaQuestTarget.
        if (accountId is < 1 or > FrameJson.MaxWireInteger || rotation is < 1
            || rotation > FrameJson.MaxWireInteger
            || !FrameJson.IsAreaQuestTarget(kind, difficulty, targetId)
            || step is not ("claim" or "inspect"))
        {
            throw LocalPayloadInvalid("area_quest", "Invalid area quest target.");
        }
        var reply = SendCommand(
            "area_quest",
            id => FrameJson.EncodeAreaQuestRequest(
                id, accountId, rotation, kind, difficulty, targetId, step),
            retryable: false);
        AssertShape("area_quest", reply);
        var payload = reply.Payload!.Value;
        // All six request values must be echoed before the state is trusted.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("rotation").GetInt64() != rotation
            || payload.GetProperty("kind").GetString() != kind
            || payload.GetProperty("difficulty").GetInt32() != difficulty
            || payload.GetProperty("targetId").GetInt32() != targetId
            || payload.GetProperty("step").GetString() != step)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Area quest receipt differs from the request.",
                detachRetained: true));
        }
        // The state is read only after the echo check, and a missing state field throws
        // KeyNotFoundException.
        return payload.GetProperty("state").GetString()!;
    }

    /// <summary>
    /// Sends one Cursed City operation for a target, with an optional squad and battle id.
    /// </summary>
    public void CursedCityStep(
        long accountId,
        string operation,
        CursedCityTarget target,
        IReadOnlyList<int>? championIds = null,
        string battleId = "")
    {
        // This check has to run before the defaulting below. Once null is replaced by an empty
        // list, a start with no observed squad could no longer be told apart from an empty one.
        if (operation == "start" && championIds is null)
        {
            throw LocalPayloadInvalid("cursed_city", "Cursed City start requires an observed squad.");
        }
        // Non-start operations without a squad send and expect an empty championIds array.
        championIds ??= [];
        // Rotation must be at least 1. IsCursedCityTarget receives the defaulted list, so its
        // rules see an empty list rather than null.
        if (accountId is < 1 or > FrameJson.MaxWireInteger
            || target.Rotation is < 1 or > FrameJson.MaxWireInteger
            || !FrameJson.IsCursedCityTarget(operation, target.Difficulty, target.StageId, championIds, battleId))
        {
            throw LocalPayloadInvalid("cursed_city", "Invalid Cursed City operation target.");
        }
        var reply = SendCommand(
            "cursed_city",
            id => FrameJson.EncodeCursedCityRequest(id, accountId, operation, target, championIds, battleId),
            retryable: false);
        AssertShape("cursed_city", reply);
        var payload = reply.Payload!.Value;
        // The championIds array is compared in order with SequenceEqual, so a reply that reorders,
        // drops or adds a champion fails. A non-array value makes EnumerateArray throw.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("rotation").GetInt64() != target.Rotation
            || payload.GetProperty("difficulty").GetInt32() != target.Difficulty
            || payload.GetProperty("stageId").GetInt32() != target.StageId
            || payload.GetProperty("battleId").GetString() != battleId
            || payload.GetProperty("operation").GetString() != operation
            || !payload.GetProperty("championIds").EnumerateArray().Select(id => id.GetInt32())
                .SequenceEqual(championIds))
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Cursed City dispatch receipt differs from the request.",
                detachRetained: true));
        }
    }

    /// <summary>
    /// Inspects the arena inbox or claims one refill item, and returns the snapshot read from the
    /// reply.
    /// </summary>
    public ArenaInboxRefills.Snapshot ArenaInboxStep(
        long accountId,
        string step,
        ArenaInboxRefills.Item? item = null,
        string resetId = "0",
        long? tagOpponentId = null)
    {
        // A null tagOpponentId passes, but a present one must be 1 to MaxWireInteger. Inspect must
        // carry no item and a resetId of "0". Claim needs an item with a positive Id, Tokens of 5
        // or 10, and ExpiresTicks within DateTime's tick range. Its resetId must parse with
        // NumberStyles.None (digits only, no sign or spaces) to a value from 1 to
        // DateTime.MaxValue.Ticks. For example, a claim with resetId "+5" or "0" is rejected.
        if (accountId is < 1 or > FrameJson.MaxWireInteger
            || tagOpponentId is < 1 or > FrameJson.MaxWireInteger
            || step is not ("inspect" or "claim")
            || step == "inspect" && (item is not null || resetId != "0")
            || step == "claim"
            && (item is null || item.Id <= 0 || item.Tokens is not (5 or 10)
                || item.ExpiresTicks <= 0 || item.ExpiresTicks > DateTime.MaxValue.Ticks
                || !long.TryParse(resetId, NumberStyles.None, CultureInfo.InvariantCulture, out var reset)
                || reset <= 0 || reset > DateTime.MaxValue.Ticks))
        {
            throw LocalPayloadInvalid("arena_inbox", "Invalid individual inbox refill request.");
        }
        var reply = SendCommand(
            "arena_inbox",
            id => FrameJson.EncodeArenaInboxRequest(
                id, accountId, step, item, resetId, tagOpponentId),
            retryable: false);
        AssertShape("arena_inbox", reply);
        var payload = reply.Payload!.Value;
        // Only account, step and itemId are echoed. An inspect expects itemId 0, because there is
        // no item and the fallback is 0.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("step").GetString() != step
            || payload.GetProperty("itemId").GetInt32() != (item?.Id ?? 0))
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Inbox refill reply target mismatch.",
                detachRetained: true));
        }
        // The snapshot is read from the same payload, and only after the echo check has passed.
        return ArenaInboxWire.Read(payload);
    }
}
