namespace ZentaTia.Engine;

public sealed partial class EngineChannel
{
    /// <summary>
    /// Runs one dungeon replay step. The receipt echoes all nine members, so it must equal the
    /// request.
    /// </summary>
    public DungeonReplayStep DungeonReplayStep(DungeonReplayStep request) =>
        ReceiptStep("dungeon_replay", "dungeon replay", request.Valid, id => FrameJson.EncodeDungeonReplayRequest(id, request),
            FrameJson.ReadDungeonReplayReceipt, receipt => receipt != request);

    /// <summary>Runs one potion mix step; the receipt carries the echoed step and its state.</summary>
    public PotionMixReceipt PotionMixStep(PotionMixStep target) =>
        ReceiptStep("potion_mix", "potion mix", target.Valid, id => FrameJson.EncodePotionMixRequest(id, target),
            FrameJson.ReadPotionMixReceipt, receipt => receipt.Target != target);
}
