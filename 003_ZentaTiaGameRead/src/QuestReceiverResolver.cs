/*
 * Finds the one visible view whose context has the layout's dialog class, follows it to the tabs
 * context, locates that context's Items array by scanning its fields, and walks every tab of the
 * tab class down to its quest item contexts, checking group ids, quest ids and button states along
 * the way. Read builds the whole snapshot first, then calls Guard to re-read the key pointers,
 * counts and classes straight from memory, and only after guard.Verify returns the result. Resolve
 * narrows that snapshot to the single item with a given quest id. Every failure is raised as an
 * IOException whose message starts with an error code.
 */
namespace ZentaTia.GameRead;

// Reads the open periodic quest dialog from the client's memory: the dialog's tabs context, its Items array of
// tab contexts, and each tab's UserContextList<T> of quest items. Every read runs through a SampleGuard and is
// re-checked before it is returned, so a dialog that changed during the sample is discarded.
public static class QuestReceiverResolver
{
    /// <summary>
    /// Passed to Walk.ListOf as its limit, and a count equal to it is also rejected, so a tab can
    /// hold at most 127 items.
    /// </summary>
    public const int ItemCap = 128;

    /// <summary>
    /// Upper bound on the Items array length that FindItemsArray accepts; lengths 1 to 8 qualify.
    /// </summary>
    public const int TabCap = 8;

    // UserContextList<T>'s inner List<T> field, at 0x78.
    private const long ContextListInnerList = 120;

    // The visible dialog context, or null when none is open; more than one visible dialog throws
    // QUEST_RECEIVER_DIALOG_AMBIGUOUS.
    public static QuestReceiverDialog? Read(IReadMemory memory, LayoutManifest layout, IClassLocator locator)
    {
        // Class names come from the layout and are later compared to names read from memory with
        // plain string equality.
        var dialogClass = layout.C("quests.receiver.dialog.class");
        var tabClass = layout.C("quests.receiver.tab.class");
        var itemClass = layout.C("quests.receiver.item.class");
        // One guard is shared by every walk below, so that guard.Verify at the end covers the
        // whole sample.
        var guard = new SampleGuard(memory);

        var dialogs = ArenaReader.ReadViews(guard, locator)
            .Where(v => v.Visibility == 1 && v.ContextClass == dialogClass)
            .ToArray();
        if (dialogs.Length == 0) return null;
        if (dialogs.Length > 1)
            throw new IOException(
                $"QUEST_RECEIVER_DIALOG_AMBIGUOUS: {dialogs.Length} visible {dialogClass} views (0x{string.Join(", 0x", dialogs.Select(v => v.Context.ToString("X")))}).");

        var view = dialogs[0];
        // The dialog pointer sits 32 bytes into the view's context; Guard re-reads this same slot.
        var dialog = Walk.Typed(guard, view.Context + 32, dialogClass);
        var tabs = Walk.Typed(guard, dialog + layout.O("quests.receiver.tabsContext"), "TabsContext`1");
        // The guard is passed where an IReadMemory is expected, so the array search also reads
        // through the sample.
        var (itemsArray, arrayCount) = FindItemsArray(guard, tabs);

        // Every non-null entry of the tabs context's Items array.
        var tabRecords = new List<long>(arrayCount);
        for (var t = 0; t < arrayCount; t++)
        {
            // Array elements start 32 bytes into the array object, 8 bytes each; for example, t =
            // 2 reads itemsArray + 48. Zero entries are skipped rather than rejected.
            var record = Walk.Int64(guard, itemsArray + 32 + (t * 8));
            if (record != 0)
            {
                Walk.Validate(record);
                tabRecords.Add(record);
            }
        }

        // Reached only when every slot was zero, because the array length was already checked to
        // be at least 1.
        if (tabRecords.Count == 0)
            throw new IOException(
                $"QUEST_RECEIVER_TAB_MISSING: the dialog's {dialogClass} Items array holds {arrayCount} null contexts.");

        // Only contexts of the tab class are walked; the other classes are named if no tab is found.
        var tabRecordList = new List<long>(tabRecords.Count);
        var otherClasses = new List<string>();
        foreach (var t in tabRecords)
        {
            var cls = Walk.ClassOf(guard, t);
            // A non-matching class is recorded so the error below can name what was found instead.
            if (cls == tabClass) tabRecordList.Add(t);
            else otherClasses.Add(cls);
        }

        if (tabRecordList.Count == 0)
            throw new IOException(
                $"QUEST_RECEIVER_TAB_MISSING: no {tabClass} among the dialog's {tabRecords.Count} tab contexts " +
                $"({string.Join(", ", otherClasses.Distinct().Select(c => ClassCount(otherClasses, c)))}).");

        var questItems = layout.O("quests.receiver.questItems");
        var itemQuestId = layout.O("quests.receiver.itemQuestId");

        var tabsOut = new List<QuestReceiverTab>(tabRecordList.Count);
        foreach (var tab in tabRecordList)
        {
            var groupId = Walk.Int32(guard, tab + layout.O("quests.receiver.tabGroup"));
            // Only the three group values are accepted; anything else aborts the whole read.
            if (groupId != 1 && groupId != 2 && groupId != 3)
                throw new IOException($"QUEST_RECEIVER_GROUP_INVALID: {groupId} is not a PeriodicQuestGroupId (daily 1, weekly 2, monthly 3).");
            var list = Walk.Typed(guard, tab + questItems, "UserContextList`1");
            var inner = Walk.Typed(guard, list + ContextListInnerList, "List`1");
            // The inner List yields its backing array and count; the count is then checked against
            // the same cap.
            var (itemsArr, itemCount) = Walk.ListOf(guard, inner, ItemCap);
            if (itemCount >= ItemCap)
                throw new IOException(
                    $"QUEST_RECEIVER_ITEM_BOUNDS: item list count {itemCount} is at or above the {ItemCap} reader cap.");
            var items = new List<QuestReceiverItem>(itemCount);
            for (var i = 0; i < itemCount; i++)
            {
                // Same element layout as the Items array: base + 32 + i * 8.
                var itemCtx = Walk.Pointer(guard, itemsArr + 32 + (i * 8));
                var itemClsName = Walk.ClassOf(guard, itemCtx);
                if (itemClsName != itemClass)
                    throw new IOException($"Expected {itemClass}, found {itemClsName} (tab group {groupId}, item {i}).");

                var itemQuestIdValue = Walk.Int32(guard, itemCtx + itemQuestId);
                // Zero and negative ids are rejected, so Resolve never matches such an id.
                if (itemQuestIdValue <= 0)
                    throw new IOException(
                        $"QUEST_RECEIVER_QUESTID_INVALID: item {i} of tab group {groupId} carries quest id {itemQuestIdValue}.");
                // Button state is read through SemanticWalk instead of a raw Int32, and only
                // values 0 to 3 pass.
                var buttonState = SemanticWalk.IntProperty(guard, itemCtx + layout.O("quests.receiver.itemButtonState"));
                if (buttonState is < 0 or > 3)
                    throw new IOException(
                        $"QUEST_RECEIVER_BUTTON_INVALID: item {i} of tab group {groupId} reports button state {buttonState}.");
                items.Add(new QuestReceiverItem(itemCtx, itemQuestIdValue, buttonState));
            }

            tabsOut.Add(new QuestReceiverTab(tab, groupId, list, inner, itemCount, items));
        }

        // Guard reads the raw memory instead of the guard, so it sees the values as they stand
        // after the sample and throws if any link moved.
        Guard(memory, layout, view.Context, dialog, tabs, itemsArray, arrayCount, questItems, itemQuestId, tabsOut);
        // Verify runs after Guard and before anything is returned.
        guard.Verify();
        return new QuestReceiverDialog(dialog, tabs, itemsArray, arrayCount, tabsOut);
    }

    // The item carrying a quest id, searched across every tab of the open dialog. Exactly one match is required:
    // none and more than one each throw. Null only when no dialog is open.
    public static QuestReceiverItem? Resolve(IReadMemory memory, LayoutManifest layout, IClassLocator locator, int questId)
    {
        var dialog = Read(memory, layout, locator);
        if (dialog is null) return null;
        // Items from all tabs are flattened, so the same quest id in two tabs counts as two
        // matches.
        var matches = dialog.Tabs.SelectMany(t => t.Items).Where(i => i.QuestId == questId).ToArray();
        return matches.Length switch
        {
            0 => throw new IOException(
                $"QUEST_RECEIVER_ITEM_MISSING: no PeriodicQuestItemContext carries quest id {questId} " +
                $"(visible dialog 0x{dialog.Dialog:X}, {dialog.TabCount} tab contexts, " +
                $"{string.Join("+", dialog.Tabs.Select(t => t.ItemCount))} items)."),
            > 1 => throw new IOException(
                $"QUEST_RECEIVER_ITEM_AMBIGUOUS: {matches.Length} PeriodicQuestItemContext items carry quest id {questId} " +
                $"(0x{string.Join(", 0x", matches.Select(i => i.Receiver.ToString("X")))})."),
            _ => matches[0]
        };
    }

    // The tabs context's Items array: the single pointer field in 0x10..0x78 that points at an array of
    // length 1..8. No candidate or more than one throws, naming the classes or offsets seen.
    private static (long Array, int Count) FindItemsArray(IReadMemory m, long tabs)
    {
        var candidates = new List<(long Offset, long Array, int Count)>();
        var seen = new List<string>();
        // One 104-byte read covers offsets 0x10 to 0x77 of the tabs context, giving 13 eight-byte
        // slots.
        var head = m.Read(tabs + 16, 104);
        for (var off = 0; off + 8 <= head.Length; off += 8)
        {
            var p = BitConverter.ToInt64(head, off);
            // A slot is treated as a pointer only if it is above 65536, below 2^47 and 8-byte
            // aligned.
            if (p <= 65536 || p >= 140737488355328 || (p & 7) != 0) continue;
            // A pointer whose class or length cannot be read is dropped quietly and does not
            // appear in the error's class list.
            try
            {
                var cls = Walk.ClassOf(m, p);
                if (!cls.EndsWith("[]", StringComparison.Ordinal)) { seen.Add(cls); continue; }
                // The array length is the Int64 at +24; Guard rechecks the chosen array's length
                // at the same offset.
                var len = Walk.Int64(m, p + 24);
                if (len is < 1 or > TabCap) { seen.Add(cls); continue; }
                // The length is already between 1 and 8, so the checked cast cannot overflow. The
                // offset is kept only for the ambiguity message.
                candidates.Add((16 + off, p, checked((int)len)));
            }
            catch (IOException) { }
        }

        // Exactly one candidate is required; zero or several fall through to the throw.
        if (candidates.Count == 1) return (candidates[0].Array, candidates[0].Count);
        var classes = string.Join(", ", seen.Distinct().Select(c => ClassCount(seen, c)));
        throw new IOException(candidates.Count == 0
            ? $"QUEST_RECEIVER_TABS_ITEMS_UNRESOLVED: no plausibly-sized TContext[] field on the TabsContext in 0x10..0x78 (classes: {classes})."
            : $"QUEST_RECEIVER_TABS_ITEMS_AMBIGUOUS: {candidates.Count} array fields on the TabsContext (0x{string.Join(", 0x", candidates.Select(c => c.Offset.ToString("X")))}).");
    }

    /// <summary>
    /// Formats a class name with how often it appears in the list; for seen = [A, B, A] and cls =
    /// A, it returns "Ax2".
    /// </summary>
    private static string ClassCount(List<string> classes, string cls) => $"{cls}x{classes.Count(c => c == cls)}";

    /// <summary>
    /// Compares the snapshot against fresh reads: the view-to-dialog and dialog-to-tabs links, the
    /// Items array length, and for each tab its list pointers, item count and class.
    /// </summary>
    private static void Guard(IReadMemory m, LayoutManifest layout, long viewContext, long dialog, long tabs, long itemsArray, int arrayCount, long questItemsOffset, long questIdOffset, IReadOnlyList<QuestReceiverTab> groupTabs)
    {
        var tabClass = layout.C("quests.receiver.tab.class");
        // The Int64 length is compared to the int arrayCount, so any change in length counts as a
        // change.
        if (Walk.Int64(m, viewContext + 32) != dialog ||
            Walk.Int64(m, dialog + layout.O("quests.receiver.tabsContext")) != tabs ||
            Walk.Int64(m, itemsArray + 24) != arrayCount)
            throw new IOException("QUEST_RECEIVER_CHANGED_DURING_READ: the quest dialog chain changed during the sample; discarded.");
        foreach (var t in groupTabs)
        {
            var list = Walk.Int64(m, t.Tab + questItemsOffset);
            // The inner List's count is read as an Int32 at +24 and must equal the item count
            // captured during the walk.
            if (list != t.QuestItems || Walk.Int64(m, list + ContextListInnerList) != t.ItemsList ||
                Walk.Int32(m, t.ItemsList + 24) != t.ItemCount || Walk.ClassOf(m, t.Tab) != tabClass)
                throw new IOException($"QUEST_RECEIVER_CHANGED_DURING_READ: tab group {t.GroupId}'s item list changed during the sample; discarded.");
            foreach (var i in t.Items)
                if (Walk.Int32(m, i.Receiver + questIdOffset) != i.QuestId || Walk.ClassOf(m, i.Receiver) != layout.C("quests.receiver.item.class"))
                    throw new IOException($"QUEST_RECEIVER_CHANGED_DURING_READ: item 0x{i.Receiver:X} changed during the sample; discarded.");
        }
    }
}

// The visible quest receiver dialog: its context, tabs context, Items array and the tabs read from it.
public sealed record QuestReceiverDialog(
    long Dialog,
    long TabsContext,
    long ItemsArray,
    int TabCount,
    IReadOnlyList<QuestReceiverTab> Tabs);
