/*
 * Checks the arguments of a Tag Arena or tavern upgrade step locally, sends the step through
 * EchoedStep, and builds a typed result from the reply payload. A bad argument throws a local
 * PAYLOAD_INVALID error before anything is sent, so the channel is not faulted. EchoedStep sends
 * the command without retry, rechecks the reply against its shape, and faults the channel if the
 * reply names a different step. Payload members are then read with JsonElement getters, which
 * throw if a member is missing or has the wrong type.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed partial class EngineChannel
{
    /// <summary>
    /// Runs one Tag Arena step. A quest-team step also reports whether the matchup's team
    /// qualifies and, when it does not, the opponents a qualifying round may face.
    /// </summary>
    public TagArenaChannelState TagArenaStep(
        string step,
        long opponentId,
        int maxTeamPower,
        long tokenReserve,
        int[]? avoidChampionIds = null,
        ClassicArenaObjectives.Target? quest = null)
    {
        // A quest target is accepted only with the quest-team step and only if
        // TagArenaObjectives.ValidTarget accepts it. The opponent id must be in
        // 0..FrameJson.MaxWireInteger.
        if (!TagArenaWire.IsStep(step) || opponentId is < 0 or > FrameJson.MaxWireInteger || maxTeamPower < 1
            || tokenReserve is < 0 or > TagArenaWire.MaxTokenReserve
            || quest is not null && (step != "quest-team" || !TagArenaObjectives.ValidTarget(quest)))
        {
            throw LocalPayloadInvalid("tag_arena", "Invalid Tag Arena step, opponent or quest.");
        }
        var payload = EchoedStep("tag_arena", "Tag Arena", step,
            id => FrameJson.EncodeTagArenaRequest(id, step, opponentId, maxTeamPower, tokenReserve, avoidChampionIds, quest));
        // questOpponentIds is optional in the reply. When it is absent, the opponent array is
        // null.
        return new TagArenaChannelState(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("opponentId").GetInt64(),
            payload.GetProperty("battleId").GetString()!,
            payload.GetProperty("result").GetString()!,
            payload.GetProperty("roundsWon").GetInt32(),
            payload.GetProperty("tokens").GetInt32(),
            FrameJson.ReadPayloadBoolean(payload, "questQualified"),
            payload.TryGetProperty("questOpponentIds", out var opponents)
                ? opponents.EnumerateArray().Select(id => id.GetInt64()).ToArray()
                : null);
    }

    /// <summary>Runs one tavern upgrade step: inspect, or feed one champion for the quest.</summary>
    public TavernUpgrade.Result TavernUpgradeStep(string step, int questId, int heroId)
    {
        // A questId or heroId of 0 passes this check. Only negative values are rejected.
        if (step is not ("inspect" or "feed") || questId < 0 || heroId < 0)
        {
            throw LocalPayloadInvalid("tavern_upgrade", "Invalid tavern upgrade step or target.");
        }
        var payload = EchoedStep("tavern_upgrade", "Tavern upgrade", step,
            id => FrameJson.EncodeTavernUpgradeRequest(id, step, questId, heroId));
        return new TavernUpgrade.Result(
            payload.GetProperty("state").GetString()!,
            payload.GetProperty("questId").GetInt32(),
            payload.GetProperty("heroId").GetInt32(),
            payload.GetProperty("heroTypeId").GetInt32(),
            payload.GetProperty("level").GetInt32(),
            payload.GetProperty("affinity").GetInt32(),
            payload.GetProperty("brewCount").GetInt32(),
            payload.GetProperty("countCollected").GetInt32(),
            payload.GetProperty("countRequired").GetInt32());
    }

    /// <summary>
    /// Sends a step whose reply must echo it, and returns the reply payload; a reply for another
    /// step faults the channel.
    /// </summary>
    private JsonElement EchoedStep(string cmd, string name, string step, Func<long, byte[]> encodeFrame)
    {
        // With retryable false, an engine error reply is thrown as a non-retryable
        // ChannelException.
        var reply = SendCommand(cmd, encodeFrame, retryable: false);
        AssertShape(cmd, reply);
        var payload = reply.Payload!.Value;
        // The echo check runs after AssertShape, so the step member is read from a payload that
        // has passed the shape check.
        if (payload.GetProperty("step").GetString() != step)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                $"{name} reply step differs from the request.",
                detachRetained: true));
        }
        return payload;
    }
}
