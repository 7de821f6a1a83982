namespace ZentaTia.GameRead;

/// <summary>
/// Last-known gameplay tags for a quest, keyed by quest id and prototype address.
///
/// Bound to a templates-wrapper generation: the entries point into one generation's
/// prototype cells, and a game reload rebuilds every prototype wholesale (manies and
/// cross-references included). Any generation change drops the lot rather than trusting
/// freed addresses — one read per quest per game session is not a cost worth a stale tag.
/// </summary>
internal sealed class QuestPrototypeCache
{
    private const int MaxEntries = 2048; // MobQuests ~1042, plus headroom.

    private readonly Dictionary<(int QuestId, long PrototypePtr), (int CategoryId, int? AdvancedDailyTypeId)> entries = new();
    private long boundWrapper;

    internal bool TryGet(long questWrapper, int questId, long prototypePtr,
        out int categoryId, out int? advancedDailyTypeId)
    {
        // A hit needs the bound wrapper plus the exact prototype address, so a rebuilt prototype
        // at a new address misses.
        if (boundWrapper == questWrapper
            && entries.TryGetValue((questId, prototypePtr), out var tags))
        {
            (categoryId, advancedDailyTypeId) = tags;
            return true;
        }
        categoryId = 0;
        advancedDailyTypeId = null;
        return false;
    }

    internal void Remember(long questWrapper, int questId, long prototypePtr,
        int categoryId, int? advancedDailyTypeId)
    {
        // A new wrapper or reaching MaxEntries empties the whole cache rather than evicting single
        // entries, then binds to this wrapper.
        if (boundWrapper != questWrapper || entries.Count >= MaxEntries)
        {
            entries.Clear();
            boundWrapper = questWrapper;
        }
        entries[(questId, prototypePtr)] = (categoryId, advancedDailyTypeId);
    }

    internal void Clear()
    {
        entries.Clear();
        boundWrapper = 0;
    }
}
