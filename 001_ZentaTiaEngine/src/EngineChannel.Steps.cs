/*
 * Carries the game-changing step commands of the engine channel. Each public step checks its
 * arguments locally and throws LocalPayloadInvalid before anything is sent. A valid step is sent,
 * its reply shape is checked, and the members the reply echoes are compared with the request. A
 * mismatch fails the channel with a CHANNEL_FAULT marked detachRetained. Steps that echo only
 * their step name go through EchoedStep, and steps whose receipt record mirrors the request go
 * through ReceiptStep. IronTwinsStep also keeps its whole observation in LastIronTwinsObservation
 * for later reads.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed partial class EngineChannel
{
    /// <summary>The open_view target and squad area of Classic Arena.</summary>
    public const string ClassicArenaTarget = "classic-arena";

    /// <summary>
    /// Runs one Iron Twins step and returns its state. The whole observation, with run identity and
    /// Bastion flag, is kept in LastIronTwinsObservation.
    /// </summary>
    public string IronTwinsStep(string step)
    {
        // The step name is checked by IronTwins.IsStep before any frame is built.
        if (!IronTwins.IsStep(step))
        {
            throw LocalPayloadInvalid("iron_twins", "Unsupported Iron Twins step.");
        }
        // EchoedStep is given the command, a display name and the step, and returns the reply
        // payload.
        var payload = EchoedStep("iron_twins", "Iron Twins", step, id => FrameJson.EncodeIronTwinsRequest(id, step));
        // The observation is stored before the state is returned; runId may be absent, and stageId
        // is narrowed with checked, so a value beyond int throws.
        LastIronTwinsObservation = new IronTwinsObservation(
            payload.GetProperty("state").GetString()!,
            FrameJson.ReadPayloadString(payload, "runId"),
            FrameJson.ReadPayloadInteger(payload, "stageId") is { } stageId ? checked((int)stageId) : null,
            payload.GetProperty("atBastion").GetBoolean());
        return LastIronTwinsObservation.State;
    }

    public ClassicArenaFarming.State ClassicArenaStep(
        string step,
        long opponentId,
        int maxTeamPower = int.MaxValue,
        int[]? avoidChampionIds = null,
        ClassicArenaObjectives.Target? quest = null)
    {
        // Eight step names are accepted; opponentId may be 0 here but not negative or above
        // MaxWireInteger, and maxTeamPower must be at least 1 (its default is int.MaxValue).
        if (step is not ("open" or "inspect" or "refresh" or "bastion" or "select" or "finish" or "quest-team" or "start")
            || opponentId is < 0 or > FrameJson.MaxWireInteger || maxTeamPower < 1)
        {
            throw LocalPayloadInvalid("classic_arena", "Invalid Classic Arena step or opponent.");
        }
        ReplyFrame reply;
        try
        {
            // Passed retryable: false, as is every state-changing step that calls SendCommand in
            // this file.
            reply = SendCommand(
                "classic_arena",
                id => FrameJson.EncodeClassicArenaRequest(id, step, opponentId, maxTeamPower, avoidChampionIds, quest),
                retryable: false);
        }
        catch (ChannelException exception) when (exception.Code == "CLASSIC_ARENA_DISPATCH_CANCELLED")
        {
            // The worker cancelled the step before running it, so the game is unchanged.
            throw new StepNotExecutedException(step, exception.Message);
        }
        AssertShape("classic_arena", reply);
        var payload = reply.Payload!.Value;
        // The reply must name the requested step; any other step faults the channel and detaches
        // what it retained.
        if (payload.GetProperty("step").GetString() != step)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Classic Arena reply step differs from the request.",
                detachRetained: true));
        }
        // The quest-team members and Magisteel are present only where the shape allows them.
        return new ClassicArenaFarming.State(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("battleId").GetString()!,
            payload.GetProperty("opponentId").GetInt64(),
            payload.GetProperty("result").GetString()!,
            payload.GetProperty("tokens").GetInt32(),
            FrameJson.ReadPayloadBoolean(payload, "questQualified"),
            FrameJson.ReadPayloadInteger(payload, "ownTeamPower") is { } power ? checked((int)power) : null,
            FrameJson.ReadPayloadInteger(payload, "magisteel") is { } magisteel ? checked((int)magisteel) : null);
    }

    /// <summary>
    /// No quote inspects the Live Arena token refill offer; a quote purchases it.
    /// </summary>
    public TagArenaShop.Quote LiveArenaShopStep(long accountId, TagArenaShop.Quote? quote = null) =>
        ArenaShopStep("live_arena_shop", accountId, null, quote);

    /// <summary>
    /// The Tag Arena token refill offer, named for the opponent it is to fund; no quote inspects it.
    /// </summary>
    public TagArenaShop.Quote TagArenaShopStep(long accountId, long opponentId, TagArenaShop.Quote? quote = null) =>
        ArenaShopStep("tag_arena_shop", accountId, opponentId, quote);

    /// <summary>
    /// opponentId is null for the live shop; a null long? matches neither range pattern, so only
    /// the account is checked there, while a tag opponent of 0 is refused.
    /// </summary>
    private TagArenaShop.Quote ArenaShopStep(string command, long accountId, long? opponentId, TagArenaShop.Quote? quote)
    {
        if (accountId is < 1 or > FrameJson.MaxWireInteger || opponentId is < 1 or > FrameJson.MaxWireInteger)
        {
            throw LocalPayloadInvalid(command, "Invalid arena shop account or opponent.");
        }
        var reply = SendCommand(
            command,
            id => FrameJson.EncodeArenaShopRequest(id, command, accountId, opponentId, quote),
            retryable: false);
        AssertShape(command, reply);
        var payload = reply.Payload!.Value;
        // Without a quote the reply must say inspect, and with one it must say purchase; the
        // account must match, but the opponent is not compared.
        if (payload.GetProperty("accountId").GetInt64() != accountId
            || payload.GetProperty("step").GetString() != (quote is null ? "inspect" : "purchase"))
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Arena shop reply differs from the request.",
                detachRetained: true));
        }
        // The same Quote shape is returned for both steps, so a purchase reply carries the offer's
        // updated purchased count, gems and tokens.
        return new TagArenaShop.Quote(
            payload.GetProperty("offerId").GetInt32(),
            payload.GetProperty("price").GetInt32(),
            payload.GetProperty("purchased").GetInt32(),
            payload.GetProperty("resetId").GetString()!,
            payload.GetProperty("gems").GetInt32(),
            payload.GetProperty("tokens").GetInt32());
    }

    /// <summary>
    /// Only the step is compared; ArtifactUpgrade itself checks that quest and piece stay the same.
    /// </summary>
    public ArtifactUpgrade.Result ArtifactUpgradeStep(
        string step,
        int questId,
        int artifactId,
        ArtifactUpgrade.AccessoryApproval? accessory = null)
    {
        // A null accessory approval passes; only a supplied approval whose IsValid is false is
        // refused, as are negative quest and artifact ids.
        if (step is not ("inspect" or "upgrade") || questId < 0 || artifactId < 0 || accessory is { IsValid: false })
        {
            throw LocalPayloadInvalid("artifact_upgrade", "Invalid artifact upgrade step or target.");
        }
        var payload = EchoedStep("artifact_upgrade", "Artifact upgrade", step,
            id => FrameJson.EncodeArtifactUpgradeRequest(id, step, questId, artifactId, accessory));
        // The echoed questId and artifactId are returned unchecked here, for ArtifactUpgrade to
        // compare.
        return new ArtifactUpgrade.Result(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("questId").GetInt32(),
            payload.GetProperty("artifactId").GetInt32(),
            payload.GetProperty("artifactRevision").GetInt32(),
            payload.GetProperty("level").GetInt32(),
            payload.GetProperty("rankId").GetInt32(),
            payload.GetProperty("isAccessory").GetBoolean(),
            payload.GetProperty("silverCost").GetInt64(),
            payload.GetProperty("silverBalance").GetInt64(),
            payload.GetProperty("failedUpgrades").GetInt32(),
            payload.GetProperty("countCollected").GetInt32(),
            payload.GetProperty("countRequired").GetInt32());
    }

    /// <summary>
    /// Absent id lists are sent empty. PostFightGearSell compares the submitted ids itself.
    /// </summary>
    public PostFightGearSell.Observation GearSellStep(
        string step,
        long accountId,
        IReadOnlyList<int>? storageIds = null,
        IReadOnlyList<int>? inboxIds = null)
    {
        // Five step names are accepted, and the account must be between 1 and MaxWireInteger.
        if (step is not ("inspect" or "inspect-rewards" or "sell" or "acknowledge" or "confirm-reward")
            || accountId is < 1 or > FrameJson.MaxWireInteger)
        {
            throw LocalPayloadInvalid("gear_sell", "Invalid gear sale step or account.");
        }
        // Absent id lists are encoded as empty arrays.
        var reply = SendCommand(
            "gear_sell",
            id => FrameJson.EncodeGearSellRequest(
                id, step, accountId, storageIds ?? Array.Empty<int>(), inboxIds ?? Array.Empty<int>()),
            retryable: false);
        AssertShape("gear_sell", reply);
        var payload = reply.Payload!.Value;
        // Both the step and the account must match before the payload is trusted.
        if (payload.GetProperty("step").GetString() != step
            || payload.GetProperty("accountId").GetInt64() != accountId)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Gear sale reply differs from the requested step or account.",
                detachRetained: true));
        }
        // Step and account come from the request, since they equal the reply after the check; the
        // submitted id lists come from the reply for PostFightGearSell to compare.
        return new PostFightGearSell.Observation(
            step,
            accountId,
            payload.GetProperty("silverBalance").GetInt64(),
            payload.GetProperty("expectedSilverGain").GetInt64(),
            payload.GetProperty("submittedStorageIds").EnumerateArray().Select(id => id.GetInt32()).ToArray(),
            payload.GetProperty("submittedInboxItemIds").EnumerateArray().Select(id => id.GetInt32()).ToArray(),
            payload.GetProperty("items").EnumerateArray().Select(ReadGearItem).ToArray());
    }

    /// <summary>
    /// Every member of a gear item is required, so a missing one throws KeyNotFoundException.
    /// </summary>
    private static PostFightGearSell.GearItem ReadGearItem(JsonElement item) => new(
        item.GetProperty("id").GetInt32(),
        item.GetProperty("revision").GetInt32(),
        item.GetProperty("inboxItemId").GetInt32(),
        item.GetProperty("location").GetString()!,
        item.GetProperty("kindId").GetInt32(),
        item.GetProperty("rankId").GetInt32(),
        item.GetProperty("rarityId").GetInt32(),
        item.GetProperty("setKindId").GetInt32(),
        item.GetProperty("requiredFraction").GetInt32(),
        item.GetProperty("level").GetInt32(),
        item.GetProperty("ascendLevel").GetInt32(),
        item.GetProperty("isActivated").GetBoolean(),
        item.GetProperty("isEquipped").GetBoolean(),
        item.GetProperty("sellPrice").GetInt32(),
        ReadGearStat(item.GetProperty("primary")),
        item.GetProperty("secondaries").EnumerateArray().Select(ReadGearStat).ToArray());

    /// <summary>
    /// One primary or secondary stat: its kind id and whether it is absolute.
    /// </summary>
    private static PostFightGearSell.GearStat ReadGearStat(JsonElement stat) =>
        new(stat.GetProperty("kind").GetInt32(), stat.GetProperty("absolute").GetBoolean());

    /// <summary>
    /// The receipt echoes all eleven members, so it must equal the request.
    /// </summary>
    public FactionWarsStep FactionWarsStep(FactionWarsStep request) =>
        ReceiptStep("faction_wars", "Faction Wars", request.Valid, id => FrameJson.EncodeFactionWarsRequest(id, request),
            FrameJson.ReadFactionWarsReceipt, receipt => receipt != request);

    /// <summary>
    /// Only the receipt's Target is compared with the request; the rest of the receipt is the
    /// result.
    /// </summary>
    public ForgeCraftReceipt ForgeCraftStep(ForgeCraftRequest target) =>
        ReceiptStep("forge_craft", "Forge craft", target.Valid, id => FrameJson.EncodeForgeCraftRequest(id, target),
            FrameJson.ReadForgeCraftReceipt, receipt => receipt.Target != target);

    /// <summary>
    /// The null-forgiving operator accepts whatever ReadGlyphApply returns, including null, as the
    /// receipt.
    /// </summary>
    public GlyphReceipt GlyphApplyStep(GlyphStep target) =>
        ReceiptStep("glyph_apply", "Glyph", target.Valid, id => FrameJson.EncodeGlyphApplyRequest(id, target),
            members => FrameJson.ReadGlyphApply(members)!, receipt => receipt.Target != target);

    /// <summary>
    /// As for glyphs, the receipt's Target must equal the request.
    /// </summary>
    public MasteryReply MasteryUnlockStep(MasteryStep target) =>
        ReceiptStep("mastery_unlock", "Mastery", target.Valid, id => FrameJson.EncodeMasteryUnlockRequest(id, target),
            members => FrameJson.ReadMasteryUnlock(members)!, receipt => receipt.Target != target);

    /// <summary>
    /// The receipt record must equal the request; it is only compared and then discarded.
    /// </summary>
    public void WeeklyClanBossStep(WeeklyClanBossStep request) =>
        ReceiptStep("weekly_clan_boss", "weekly clan boss", request.Valid, id => FrameJson.EncodeWeeklyClanBossRequest(id, request),
            FrameJson.ReadWeeklyClanBoss, receipt => receipt != request);

    /// <summary>
    /// Sends a step whose receipt echoes the request: an invalid request is refused before sending,
    /// and a receipt that differs from the request faults the channel.
    /// </summary>
    private TReceipt ReceiptStep<TReceipt>(string cmd, string name, bool valid, Func<long, byte[]> encodeFrame,
        Func<IReadOnlyDictionary<string, JsonElement>, TReceipt> read, Func<TReceipt, bool> differs)
    {
        // Validity is decided by the caller's Valid property, so an invalid request never reaches
        // SendCommand.
        if (!valid)
        {
            throw LocalPayloadInvalid(cmd, $"Invalid {name} step or target.");
        }
        var reply = SendCommand(cmd, encodeFrame, retryable: false);
        AssertShape(cmd, reply);
        // The payload is handed to the reader as a member dictionary from FrameJson.ObjectMembers.
        var receipt = read(FrameJson.ObjectMembers(reply.Payload!.Value));
        if (differs(receipt))
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                $"{char.ToUpperInvariant(name[0])}{name[1..]} receipt differs from the request.",
                detachRetained: true));
        }
        return receipt;
    }

    public GearAscensionReadback GearAscensionStep(GearAscensionStep request)
    {
        if (!request.Valid)
        {
            throw LocalPayloadInvalid("gear_ascension", "Invalid gear ascension target.");
        }
        var reply = SendCommand(
            "gear_ascension",
            id => FrameJson.EncodeGearAscensionRequest(id, request),
            retryable: false);
        AssertShape("gear_ascension", reply);
        var payload = reply.Payload!.Value;
        // Only the account and the gear id are compared; the other members are read as they are.
        if (payload.GetProperty("accountId").GetInt64() != request.AccountId
            || payload.GetProperty("gearId").GetInt32() != request.GearId)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Gear ascension reply differs from the requested account or item.",
                detachRetained: true));
        }
        // The payload has already been checked against the request, and ReadGearAscension builds
        // the readback from all its members.
        return FrameJson.ReadGearAscension(FrameJson.ObjectMembers(payload))!;
    }

    /// <summary>
    /// The helper reports generated reward gear on a reply (rewardGear), and AwaitReply counts it
    /// for the attach attempt of this process and account. A ping gives it that reply; without such
    /// an attempt nothing would be counted, so nothing is sent.
    /// </summary>
    public void ConfirmRewardGear(long accountId)
    {
        // A ping is sent only when an attach attempt is pinned to this same process id and reward
        // account; in every other case nothing is sent.
        if (_attachAttempt is { } pinned && pinned.Pid == _pid && pinned.RewardAccountId == accountId)
        {
            Ping();
        }
    }
}
