/*
 * Each public method here wraps one worker command in the same request-and-verify pattern.
 * Arguments are checked first, and a bad one throws LocalPayloadInvalid before anything is sent.
 * SendCommand then encodes the request through a FrameJson encoder that receives the issued id,
 * and AssertShape checks the reply. Fields the worker echoes back are compared with what was
 * asked, and any mismatch becomes a CHANNEL_FAULT ChannelException marked replySent, usually
 * routed through FailChannel. Typed observations are read with JsonElement.GetProperty, which
 * throws KeyNotFoundException for a missing field instead of supplying a default. The multibattle
 * and playtime collectors pass step functions to loop drivers that close offer popups before every
 * step except "inspect".
 */
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed partial class EngineChannel : IDisposable
{
    /// <summary>
    /// Requests the squad for a preset and reads back the stage, preset and ordered hero ids into
    /// an IronTwinsSquad.
    /// </summary>
    public IronTwinsSquad PrepareIronTwinsSquad(long accountId, int presetId, IReadOnlyList<int> heroIds)
    {
        var reply = SendCommand("iron_twins_squad", id => FrameJson.EncodeIronTwinsSquadRequest(id, accountId, presetId, heroIds), false);
        AssertShape("iron_twins_squad", reply);
        // Payload is dereferenced only after AssertShape; if it were still null, Nullable.Value
        // would throw InvalidOperationException.
        var payload = reply.Payload!.Value;
        var squad = new IronTwinsSquad(
            payload.GetProperty("stageId").GetInt32(),
            payload.GetProperty("presetId").GetInt32(),
            payload.GetProperty("heroIds").EnumerateArray().Select(hero => hero.GetInt32()).ToArray());
        // A presetId of 0 skips the echo check entirely. Otherwise both preset and hero order must
        // match, and SequenceEqual is order sensitive, so a request for heroes [1,2,3] answered
        // with [2,1,3] is a fault.
        if (presetId != 0 &&
            (squad.PresetId != presetId || !squad.HeroIds.SequenceEqual(heroIds)))
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "iron_twins_squad reply differs from the requested preset or slots"),
                replySent: true));
        return squad;
    }

    /// <summary>Preview or submit loadout.</summary>
    public string IronTwinsGear(long accountId, int heroId, IReadOnlyList<int> artifactIds, bool submit)
    {
        // The submit flag is forwarded unchanged to the encoder, so preview and submit share one
        // command name and the same reply validation.
        var reply = SendCommand(
            "iron_twins_gear",
            id => FrameJson.EncodeIronTwinsGearRequest(id, accountId, heroId, artifactIds, submit),
            false);
        AssertShape("iron_twins_gear", reply);
        var payload = reply.Payload!.Value;
        // Only the hero id is echo-checked; the artifact ids are not compared against the reply.
        if (payload.GetProperty("heroId").GetInt32() != heroId)
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "iron_twins_gear reply differs from the requested hero"),
                replySent: true));
        // GetString returns null for a JSON null, so the null-forgiving operator only silences the
        // warning and a null status can still reach callers.
        return payload.GetProperty("gearStatus").GetString()!;
    }

    /// <summary>
    /// Reads the hero ids currently placed in an area's team. stageId and presetId default to 0 and
    /// tagPresetIds to null, and all three are passed to the encoder as given.
    /// </summary>
    public int[] SquadGearReadTeam(
        long accountId,
        string area,
        int stageId = 0,
        int presetId = 0,
        IReadOnlyList<int>? tagPresetIds = null)
    {
        // The area must come from this fixed list. Unlike SquadGearApply, "live-arena" is not
        // accepted here.
        if (area is not (ClassicArenaTarget or "tag-team-arena" or "dungeons-keeps" or "campaign-quest"
            or "faction-wars" or "doom-tower" or "demon-lord" or "cursed-city" or "grim-forest" or "hydra" or "chimera"))
            throw LocalPayloadInvalid("squad_gear", "unsupported squad team area");
        var reply = SendCommand(
            "squad_gear",
            id => FrameJson.EncodeSquadGearReadTeamRequest(id, accountId, area, stageId, presetId, tagPresetIds),
            false);
        AssertShape("squad_gear", reply);
        var payload = reply.Payload!.Value;
        // TryGetProperty is used so that a missing heroIds field becomes a CHANNEL_FAULT rather
        // than a KeyNotFoundException.
        if (!payload.TryGetProperty("heroIds", out var heroes))
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "squad_gear read-team reply did not contain heroIds"),
                replySent: true));
        // If heroIds is present but is not an array, EnumerateArray throws
        // InvalidOperationException.
        return heroes.EnumerateArray().Select(hero => hero.GetInt32()).ToArray();
    }

    /// <summary>
    /// Applies or previews an artifact loadout for one hero within an area, and returns the
    /// worker's gear status string.
    /// </summary>
    public string SquadGearApply(
        long accountId,
        string area,
        int heroId,
        IReadOnlyList<int> artifactIds,
        bool submit,
        int stageId = 0)
    {
        // This allowlist adds "live-arena" to the areas SquadGearReadTeam accepts.
        if (area is not (ClassicArenaTarget or "tag-team-arena" or "dungeons-keeps" or "campaign-quest" or "live-arena"
            or "doom-tower" or "demon-lord" or "faction-wars" or "cursed-city" or "grim-forest" or "hydra" or "chimera"))
            throw LocalPayloadInvalid("squad_gear", "unsupported squad gear area");
        var reply = SendCommand(
            "squad_gear",
            id => FrameJson.EncodeSquadGearApplyRequest(id, accountId, area, heroId, artifactIds, submit, stageId),
            false);
        AssertShape("squad_gear", reply);
        var payload = reply.Payload!.Value;
        // The conditions short-circuit left to right: a missing heroId, a different heroId, or a
        // missing gearStatus each raise the fault. The status variable is therefore assigned
        // whenever the throw is skipped.
        if (!payload.TryGetProperty("heroId", out var readbackHero) ||
            readbackHero.GetInt32() != heroId ||
            !payload.TryGetProperty("gearStatus", out var status))
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "squad_gear reply differs from the requested hero"),
                replySent: true));
        return status.GetString()!;
    }

    /// <summary>
    /// Sends one multibattle reward step and returns the state, run id, optional stage and whether
    /// the game is at the bastion.
    /// </summary>
    public MultibattleRewards.Observation MultibattleRewardsStep(string step)
    {
        // The step name is checked with MultibattleRewards.IsStep before anything is sent.
        if (!MultibattleRewards.IsStep(step))
            throw LocalPayloadInvalid("multibattle_rewards", "unsupported step");
        var reply = SendCommand(
            "multibattle_rewards",
            id => FrameJson.EncodeMultibattleRewardsRequest(id, step),
            false);
        AssertShape("multibattle_rewards", reply);
        var payload = reply.Payload!.Value;
        // This fault uses a plain message string rather than ErrorMessages.ChannelFault.
        if (payload.GetProperty("step").GetString() != step)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", "Multibattle reward step echo differs from request.", replySent: true));
        // stageId is optional. A present value is narrowed with a checked cast, so a wire value
        // such as 3000000000 throws OverflowException instead of wrapping to a negative int.
        return new MultibattleRewards.Observation(
            payload.GetProperty("state").GetString()!,
            FrameJson.ReadPayloadString(payload, "runId"),
            FrameJson.ReadPayloadInteger(payload, "stageId") is { } stage ? checked((int)stage) : null,
            payload.GetProperty("atBastion").GetBoolean());
    }

    /// <summary>
    /// Drives multibattle reward pickup to completion through MultibattleRewards.Collect. The
    /// optional callbacks are forwarded unchanged, and a null log becomes a no-op delegate.
    /// </summary>
    public MultibattleRewards.Result CollectCompletedMultibattles(
        Action validateIdentity,
        Action<string>? log = null,
        Action<MultibattleRewards.Observation>? beforePickup = null,
        Func<MultibattleRewards.Observation, bool>? tryHandle = null,
        Action<MultibattleRewards.Observation>? afterPickup = null)
    {
        // The local step function closes offer popups before every step except "inspect", so
        // read-only inspections never trigger popup handling.
        MultibattleRewards.Observation LocalStep(string step)
        {
            if (step != "inspect")
                CloseOfferPopups(validateIdentity, log);
            return MultibattleRewardsStep(step);
        }
        // The pause between iterations is a fixed 250 ms Thread.Sleep, which blocks the calling
        // thread.
        return MultibattleRewards.Collect(
            LocalStep,
            validateIdentity,
            () => Thread.Sleep(250),
            log ?? (_ => { }),
            40,
            beforePickup: beforePickup,
            tryHandle: tryHandle,
            afterPickup: afterPickup);
    }

    /// <summary>
    /// Inspects or claims the weekly arena reward for one account and mode, returning the state and
    /// amount.
    /// </summary>
    public ArenaWeeklyRewards.Observation ArenaWeeklyStep(string step, string mode, long accountId)
    {
        // accountId must lie in 1..FrameJson.MaxWireInteger, so 0 and negative ids are rejected
        // locally. The step must be "inspect" or "claim", and the mode must pass
        // ArenaWeeklyRewards.IsMode.
        if ((step is not ("inspect" or "claim")) || !ArenaWeeklyRewards.IsMode(mode) ||
            accountId is < 1 or > FrameJson.MaxWireInteger)
            throw LocalPayloadInvalid("arena_weekly", "unsupported step, mode or accountId");
        var reply = SendCommand(
            "arena_weekly",
            id => FrameJson.EncodeArenaWeeklyRequest(id, step, mode, accountId),
            false);
        AssertShape("arena_weekly", reply);
        var payload = reply.Payload!.Value;
        // All three request fields must come back unchanged; any one differing raises the fault.
        if (payload.GetProperty("step").GetString() != step ||
            payload.GetProperty("mode").GetString() != mode ||
            payload.GetProperty("accountId").GetInt64() != accountId)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "arena_weekly reply does not match the request"), replySent: true));
        return new ArenaWeeklyRewards.Observation(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("amount").GetInt32());
    }

    /// <summary>
    /// Inspects or claims the gem mine. It echo-checks the step and account, then returns the
    /// state, produced and gems counts, and a 64-bit collectedAtTicks value.
    /// </summary>
    public GemMine.Observation GemMineStep(string step, long accountId)
    {
        if ((step is not ("inspect" or "claim")) || accountId is < 1 or > FrameJson.MaxWireInteger)
            throw LocalPayloadInvalid("gem_mine", "unsupported step or accountId");
        var reply = SendCommand(
            "gem_mine",
            id => FrameJson.EncodeGemMineRequest(id, step, accountId),
            false);
        AssertShape("gem_mine", reply);
        var payload = reply.Payload!.Value;
        if (payload.GetProperty("step").GetString() != step ||
            payload.GetProperty("accountId").GetInt64() != accountId)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "gem_mine reply step or account differs from the request"), replySent: true));
        return new GemMine.Observation(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("produced").GetInt32(),
            payload.GetProperty("gems").GetInt32(),
            payload.GetProperty("collectedAtTicks").GetInt64());
    }

    /// <summary>
    /// The step name is chosen from the target: a null target sends "inspect" and a non-null target
    /// sends "submit".
    /// </summary>
    public MarketShards.Observation MarketShardsStep(
        long accountId,
        MarketShards.Target? target = null) =>
        SendMarketStep(accountId, target is null ? "inspect" : "submit", target);

    /// <summary>
    /// Sends a navigation step, "visit" or "leave" only, through the same path as the shard steps.
    /// </summary>
    public MarketShards.Observation MarketShardsNavigate(long accountId, string step)
    {
        if (step is not ("visit" or "leave"))
            throw LocalPayloadInvalid("market_shards", "invalid Market navigation step");
        // A target must never be applicable to visit or leave.
        return SendMarketStep(accountId, step, null);
    }

    /// <summary>
    /// Shared sender for every Market step. It validates the account and, when a target is given,
    /// its IsValid flag.
    /// </summary>
    private MarketShards.Observation SendMarketStep(
        long accountId,
        string step,
        MarketShards.Target? target)
    {
        // The property pattern target is { IsValid: false } matches only a non-null target, so a
        // null target passes this check.
        if (accountId is < 1 or > FrameJson.MaxWireInteger || target is { IsValid: false })
            throw LocalPayloadInvalid("market_shards", "invalid account or Market target");
        var reply = SendCommand(
            "market_shards",
            id => FrameJson.EncodeMarketShardsRequest(id, accountId, step, target),
            false);
        AssertShape("market_shards", reply);
        var payload = reply.Payload!.Value;
        // The receipt target is parsed from every reply and returned with the state, including
        // inspect and navigation replies where no target was sent.
        var receiptTarget = MarketShards.Target.Parse(payload);
        // The target comparison runs only when a target was sent. Step and account are always
        // compared.
        if (payload.GetProperty("step").GetString() != step ||
            payload.GetProperty("accountId").GetInt64() != accountId ||
            (target is not null && target != receiptTarget))
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "market_shards reply does not match the request"),
                replySent: true));
        return new MarketShards.Observation(payload.GetProperty("state").GetString()!, receiptTarget);
    }

    /// <summary>
    /// Sends one Live Arena action and returns nothing. Completing without an exception means the
    /// worker's receipt matched the request.
    /// </summary>
    public void LiveArenaStep(long accountId, LiveArenaAction action)
    {
        // Any MaxGemRefills value, even 0, is rejected here; only a null value passes.
        if (!action.IsValid || action.MaxGemRefills.HasValue || accountId is < 1 or > FrameJson.MaxWireInteger)
            throw LocalPayloadInvalid("live_arena", "invalid Live Arena step or target");
        var reply = SendCommand(
            "live_arena",
            id => FrameJson.EncodeLiveArenaRequest(id, accountId, action),
            false);
        AssertShape("live_arena", reply);
        var payload = reply.Payload!.Value;
        // && binds tighter than ||, so the last clause compares the parsed inbox only when
        // action.Inbox is set. Step, account, match id and revision are always compared.
        if (payload.GetProperty("step").GetString() != action.Step ||
            payload.GetProperty("accountId").GetInt64() != accountId ||
            payload.GetProperty("matchId").GetString() != action.MatchId ||
            payload.GetProperty("revision").GetInt32() != action.Revision ||
            action.Inbox is not null &&
                LiveArenaInboxTarget.Parse(payload.GetProperty("inbox")) != action.Inbox)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "Live Arena receipt target differs from the request"), replySent: true));
    }

    /// <summary>
    /// Sends one playtime reward step and maps every field of the reply into an Observation. All
    /// fields are required.
    /// </summary>
    public PlaytimeRewards.Observation PlaytimeRewardsStep(string step)
    {
        if (!PlaytimeRewards.IsStep(step))
            throw LocalPayloadInvalid("playtime_rewards", "unsupported step");
        var reply = SendCommand(
            "playtime_rewards",
            id => FrameJson.EncodePlaytimeRewardsRequest(id, step),
            false);
        AssertShape("playtime_rewards", reply);
        var payload = reply.Payload!.Value;
        if (payload.GetProperty("step").GetString() != step)
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "playtime_rewards reply step differs from the request"), replySent: true));
        // Each field is read with GetProperty and a strict getter, so a missing field or a wrong
        // JSON kind throws rather than defaulting.
        return new PlaytimeRewards.Observation(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("hasAnyRegular").GetBoolean(),
            payload.GetProperty("hasAnyPlarium").GetBoolean(),
            payload.GetProperty("allCollected").GetBoolean(),
            payload.GetProperty("allPlariumCollected").GetBoolean(),
            payload.GetProperty("ended").GetBoolean(),
            payload.GetProperty("plariumEnded").GetBoolean(),
            payload.GetProperty("stale").GetBoolean(),
            payload.GetProperty("playtimeRegular").GetInt32(),
            payload.GetProperty("playtimePlarium").GetInt32(),
            payload.GetProperty("receivedRegular").EnumerateArray().Select(id => id.GetInt32()).ToArray(),
            payload.GetProperty("receivedPlarium").EnumerateArray().Select(id => id.GetInt32()).ToArray(),
            payload.GetProperty("menuOpen").GetBoolean(),
            payload.GetProperty("rewardsOpen").GetBoolean());
    }

    /// <summary>
    /// Runs the playtime reward loop through PlaytimeRewards.Run, using the same popup-closing step
    /// wrapper and 250 ms pause as the multibattle collector.
    /// </summary>
    public PlaytimeRewards.Outcome CollectPlaytimeRewards(
        Action validateIdentity,
        Action<string>? log = null)
    {
        // As in the multibattle collector, popups are closed before every step except "inspect".
        PlaytimeRewards.Observation LocalStep(string step)
        {
            if (step != "inspect")
                CloseOfferPopups(validateIdentity, log);
            return PlaytimeRewardsStep(step);
        }

        return PlaytimeRewards.Run(
            LocalStep, validateIdentity, () => Thread.Sleep(250), log ?? (_ => { }), 80);
    }

    /// <summary>
    /// Public to read, but only this class can assign it.
    /// </summary>
    public IronTwinsObservation? LastIronTwinsObservation { get; private set; }

    /// <summary>Closes offer popups through the game worker.</summary>
    public void CloseOfferPopups(Action validateIdentity, Action<string>? log = null)
    {
        // Popup closing is delegated to OfferPopups.CloseAll, which receives CloseOffersStep as
        // its step function, the identity check, a 250 ms blocking pause and a no-op log when none
        // is given.
        OfferPopups.CloseAll(
            CloseOffersStep,
            validateIdentity,
            () => Thread.Sleep(250),
            log ?? (_ => { }),
            20,
            16);
    }

    /// <summary>
    /// Sends one loyalty step and returns the program, day, claim count, claimable and overlay
    /// flags, and server day from the reply.
    /// </summary>
    public LoyaltyReward.Observation LoyaltyStep(string step)
    {
        // Step names are validated by LoyaltyWire.IsStep, not by LoyaltyReward.
        if (!LoyaltyWire.IsStep(step))
            throw LocalPayloadInvalid("loyalty", "Unsupported step");

        var reply = SendCommand(
            "loyalty",
            id => FrameJson.EncodeLoyaltyRequest(id, step),
            false);
        AssertShape("loyalty", reply);
        var payload = reply.Payload!.Value;
        if (payload.GetProperty("step").GetString() != step)
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "loyalty reply step differs from request"),
                replySent: true));

        return new LoyaltyReward.Observation(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("programTypeId").GetInt32(),
            payload.GetProperty("dayId").GetInt32(),
            payload.GetProperty("dayNumber").GetInt32(),
            payload.GetProperty("claimCount").GetInt32(),
            payload.GetProperty("claimable").GetBoolean(),
            payload.GetProperty("overlayOpen").GetBoolean(),
            payload.GetProperty("serverDay").GetInt32());
    }

    /// <summary>
    /// Sends a shop inspect or claim and returns the gives, statics and definitions, plus the
    /// target if the reply holds one.
    /// </summary>
    public ShopRewards.Observation ShopStep(ShopRewards.ShopRequest request)
    {
        // A claim must carry a target and an inspect must not. For example, Claim=false with a
        // target set is rejected locally.
        if (request.AccountId is < 1 or > FrameJson.MaxWireInteger ||
            (request.Claim && request.Target is null) ||
            (!request.Claim && request.Target is not null))
            throw LocalPayloadInvalid("shop_rewards", "Invalid shop request");
        var reply = SendCommand("shop_rewards", id => FrameJson.EncodeShopRewardsRequest(id, request), false);
        AssertShape("shop_rewards", reply);
        var payload = reply.Payload!.Value;
        // The expected step is derived from request.Claim: true expects "claim" and false expects
        // "inspect".
        if (payload.GetProperty("accountId").GetInt64() != request.AccountId ||
            payload.GetProperty("step").GetString() != (request.Claim ? "claim" : "inspect"))
            throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "shop_rewards reply account or step differs from the request"), replySent: true));
        var expected = request.Target;
        if (expected is not null)
        {
            // When a target was requested, the reply's target must be a JSON object and all five
            // of its fields must match. Because the ValueKind check comes first, a JSON null
            // target raises the fault instead of throwing from GetProperty.
            if (!payload.TryGetProperty("target", out var target) ||
                target.ValueKind != JsonValueKind.Object ||
                target.GetProperty("family").GetString() != expected.Family ||
                target.GetProperty("id").GetInt32() != expected.Id ||
                target.GetProperty("promoId").GetInt32() != expected.PromoId ||
                target.GetProperty("uid").GetInt32() != expected.Uid ||
                target.GetProperty("key").GetInt32() != expected.Key)
                throw FailChannel(new ChannelException("CHANNEL_FAULT", ErrorMessages.ChannelFault(_pid, "shop_rewards reply target differs from the request"), replySent: true));
        }
        // The returned target is built whenever the reply contains an object, even on an inspect
        // where none was requested. The state is read through FrameJson.ReadPayloadString.
        return new ShopRewards.Observation(
            FrameJson.ReadPayloadString(payload, "state"),
            payload.GetProperty("accountId").GetInt64(),
            payload.GetProperty("serverDay").GetInt32(),
            ReadGives(payload.GetProperty("gives")),
            ReadStatics(payload.GetProperty("statics")),
            ReadDefs(payload.GetProperty("defs")),
            payload.TryGetProperty("target", out var result) && result.ValueKind == JsonValueKind.Object
                ? new ShopRewards.ShopTarget(
                    result.GetProperty("family").GetString()!,
                    result.GetProperty("id").GetInt32(),
                    result.GetProperty("promoId").GetInt32(),
                    result.GetProperty("uid").GetInt32(),
                    result.GetProperty("key").GetInt32())
                : null);
    }

    /// <summary>
    /// Maps each give entry. Its retention and progress rows are both read through ReadRows.
    /// </summary>
    private static ShopRewards.GiveEntry[] ReadGives(JsonElement array) => array.EnumerateArray().Select(g => new ShopRewards.GiveEntry(
            g.GetProperty("id").GetInt32(),
            g.GetProperty("promoId").GetInt32(),
            g.GetProperty("stateId").GetInt32(),
            g.GetProperty("free").GetBoolean(),
            g.GetProperty("avail").GetBoolean(),
            g.GetProperty("instant").GetBoolean(),
            g.GetProperty("gap").GetString()!,
            ReadRows(g.GetProperty("retention")),
            ReadRows(g.GetProperty("progress")))).ToArray();

    /// <summary>
    /// Maps static entries, which have no free, avail or gap fields but add a purchase count.
    /// </summary>
    private static ShopRewards.StaticEntry[] ReadStatics(JsonElement array) => array.EnumerateArray().Select(s => new ShopRewards.StaticEntry(
            s.GetProperty("id").GetInt32(),
            s.GetProperty("promoId").GetInt32(),
            s.GetProperty("stateId").GetInt32(),
            ReadRows(s.GetProperty("retention")),
            ReadRows(s.GetProperty("progress")),
            s.GetProperty("purchases").GetInt32())).ToArray();

    /// <summary>
    /// avail is read as an integer here, whereas ReadGives reads it as a boolean; GetInt32 on a
    /// JSON true throws InvalidOperationException.
    /// </summary>
    private static ShopRewards.DefEntry[] ReadDefs(JsonElement array) => array.EnumerateArray().Select(d => new ShopRewards.DefEntry(
            d.GetProperty("promoId").GetInt32(),
            d.GetProperty("free").GetBoolean(),
            d.GetProperty("avail").GetInt32(),
            d.GetProperty("instant").GetBoolean(),
            d.GetProperty("owned").GetBoolean(),
            d.GetProperty("gap").GetString()!)).ToArray();

    /// <summary>
    /// A row set holds the ready and taken id arrays plus the takenCount and other integers. It is
    /// shared by gives and statics.
    /// </summary>
    private static ShopRewards.KeyRows ReadRows(JsonElement rows) => new(
        rows.GetProperty("ready").EnumerateArray().Select(v => v.GetInt32()).ToArray(),
        rows.GetProperty("taken").EnumerateArray().Select(v => v.GetInt32()).ToArray(),
        rows.GetProperty("takenCount").GetInt32(),
        rows.GetProperty("other").GetInt32());

    /// <summary>
    /// Requests bastion recovery for a valid account and returns the reported state. No echo fields
    /// are compared for this command.
    /// </summary>
    public string RecoverBastion(long accountId)
    {
        if (accountId is < 1 or > FrameJson.MaxWireInteger)
            throw LocalPayloadInvalid("recover_bastion", "invalid accountId");
        var reply = SendCommand("recover_bastion", id => FrameJson.EncodeBastionRecoveryRequest(id, accountId), false);
        AssertShape("recover_bastion", reply);
        return FrameJson.ReadPayloadString(reply.Payload!.Value, "state");
    }

    /// <summary>Inspect or close offer popups.</summary>
    public string CloseOffersStep(string step)
    {
        // Only "inspect" and "close" are accepted. This is the step function that CloseOfferPopups
        // feeds to OfferPopups.CloseAll.
        if (step is not ("inspect" or "close"))
            throw LocalPayloadInvalid("close_offers", "unsupported step");
        var reply = SendCommand("close_offers", id => FrameJson.EncodeCloseOffersRequest(id, step), false);
        AssertShape("close_offers", reply);
        // The echoed step is read through ReadPayloadString and must equal the requested step
        // before the state is returned.
        if (FrameJson.ReadPayloadString(reply.Payload!.Value, "step") != step)
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                ErrorMessages.ChannelFault(_pid, "close_offers reply step differs from request"),
                replySent: true));
        return FrameJson.ReadPayloadString(reply.Payload.Value, "state");
    }

    /// <summary>Send one exact Campaign step and validate an unmistakable application echo.</summary>
    public CampaignQuest.Observation CampaignStep(CampaignQuest.Request request)
    {
        // ExpectedHeroIds must be present exactly when the step is "select-explicit-team", as the
        // validation below enforces.
        var explicitTeam = request.Step == "select-explicit-team";
        var acceptedTeam = request.ExpectedHeroIds;
        // Null id lists are treated as empty so that the length and distinctness checks below
        // never see null.
        var heroIds = request.HeroIds ?? Array.Empty<int>();
        var queueIds = request.QueueIds ?? Array.Empty<int>();
        // Local checks: progress and battle limit must be in 0..7. The queue holds either 0 or
        // exactly 3 positive ids, and the heroes either 0 or exactly 4. Every non-inspect step
        // needs a positive quest and stage. "start-background" and "set-team" require 4 heroes. No
        // id may repeat across heroes and queue combined: heroes [1,2,3,4] with queue [4,5,6] give
        // 6 distinct ids against 7 and are rejected. An explicit team also needs an ordered team,
        // no queue, a battle limit of 0, and 1 to 4 distinct positive accepted ids whose first
        // equals the first requested hero.
        if (!CampaignQuest.IsStep(request.Step) ||
            request.QuestId < 0 ||
            request.StageId < 0 ||
            request.ExpectedProgress is < 0 or > 7 ||
            request.BattleLimit is < 0 or > 7 ||
            queueIds.Length is not (0 or 3) ||
            queueIds.Any(id => id <= 0) ||
            heroIds.Concat(queueIds).Distinct().Count() != heroIds.Length + queueIds.Length ||
            heroIds.Any(id => id <= 0) ||
            heroIds.Length is not (0 or 4) ||
            (request.Step != "inspect" && request.QuestId <= 0) ||
            (request.Step != "inspect" && request.StageId <= 0) ||
            ((request.Step is "start-background" or "set-team") &&
                heroIds.Length != 4) ||
            explicitTeam != (acceptedTeam is not null) ||
            (explicitTeam && (!CampaignQuest.IsOrderedTeam(request.HeroIds) ||
                queueIds.Length != 0 ||
                request.BattleLimit != 0 ||
                acceptedTeam is null ||
                acceptedTeam.Length is < 1 or > 4 ||
                acceptedTeam.Any(id => id <= 0) ||
                acceptedTeam.Distinct().Count() != acceptedTeam.Length ||
                acceptedTeam[0] != request.HeroIds![0])))
            throw LocalPayloadInvalid(
                "campaign",
                "Invalid campaign step, identity, progress or team.");

        var reply = SendCommand(
            "campaign",
            id => FrameJson.EncodeCampaignRequest(id, request),
            false);
        AssertShape("campaign", reply);
        var payload = reply.Payload!.Value;
        // questId and stageId are compared only when the request gave a non-zero value, so an
        // inspect with zeros checks only the step echo.
        if (payload.GetProperty("step").GetString() != request.Step ||
            (request.QuestId != 0 &&
                payload.GetProperty("questId").GetInt32() != request.QuestId) ||
            (request.StageId != 0 &&
                payload.GetProperty("stageId").GetInt32() != request.StageId))
            throw FailChannel(new ChannelException("CHANNEL_FAULT",
                "Campaign reply does not match the requested step, quest or stage.",
                replySent: true));

        // The observation is built by CampaignWire.Read after the echo checks have passed.
        var result = CampaignWire.Read(payload);
        // For an explicit team the reply must report "team-selection" and echo the requested
        // heroes in the same order. A mismatch throws STEP_OUTCOME_AMBIGUOUS directly, with
        // replySent false and without FailChannel, unlike the echo faults above.
        if (explicitTeam &&
            (result.State != "team-selection" ||
                !result.HeroIds.AsSpan().SequenceEqual(request.HeroIds)))
            throw new ChannelException(
                "STEP_OUTCOME_AMBIGUOUS",
                "The explicit Campaign team readback differs from the requested ordered slots.",
                replySent: false);
        return result;
    }
}
