namespace ZentaTia.GameRead;

/// <summary>
/// One chest-overlay sample. The reward fields are read only when exactly one mapped overlay is
/// visible; UnreadableCause holds the failure of that overlay walk.
/// </summary>
public sealed record GrimForestChestPopupObservation(
    int MapViewCount,
    int PopupCount,
    IReadOnlyList<string> VisibleContexts,
    int? RewardType,
    string? RewardTypeName,
    int? PrizeCount,
    bool? Closing,
    string? UnreadableCause)
{
    public bool PopupPresent => PopupCount > 0;
}
