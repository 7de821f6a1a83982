namespace ZentaTia.Engine;

public sealed partial class EngineChannel
{
    /// <summary>
    /// Runs one dungeon replay step. The receipt echoes all nine members, so it must equal the
    /// request.
    /// </summary>
    public DungeonReplayStep DungeonReplayStep(DungeonReplayStep request)
    {
        if (!request.Valid)
        {
            throw LocalPayloadInvalid("dungeon_replay", "Invalid dungeon replay step or target.");
        }
        var reply = SendCommand(
            "dungeon_replay",
            id => FrameJson.EncodeDungeonReplayRequest(id, request),
            retryable: false);
        AssertShape("dungeon_replay", reply);
        var receipt = FrameJson.ReadDungeonReplayReceipt(FrameJson.ObjectMembers(reply.Payload!.Value));
        if (receipt != request)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Dungeon replay receipt differs from the request.",
                detachRetained: true));
        }
        return receipt;
    }

    /// <summary>Runs one potion mix step; the receipt carries the echoed step and its state.</summary>
    public PotionMixReceipt PotionMixStep(PotionMixStep target)
    {
        if (!target.Valid)
        {
            throw LocalPayloadInvalid("potion_mix", "Invalid potion mix step or target.");
        }
        var reply = SendCommand(
            "potion_mix",
            id => FrameJson.EncodePotionMixRequest(id, target),
            retryable: false);
        AssertShape("potion_mix", reply);
        var receipt = FrameJson.ReadPotionMixReceipt(FrameJson.ObjectMembers(reply.Payload!.Value));
        if (receipt.Target != target)
        {
            throw FailChannel(new ChannelException(
                "CHANNEL_FAULT",
                "Potion mix receipt differs from the request.",
                detachRetained: true));
        }
        return receipt;
    }
}
