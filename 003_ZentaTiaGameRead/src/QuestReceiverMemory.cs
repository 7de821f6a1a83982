namespace ZentaTia.GameRead;

/// <summary>
/// Plain records for a quest receiver tab and the items read from it.
/// </summary>
public sealed record QuestReceiverItem(long Receiver, int QuestId, int ButtonState);
public sealed record QuestReceiverTab(long Tab, int GroupId, long QuestItems, long ItemsList, int ItemCount, IReadOnlyList<QuestReceiverItem> Items);
