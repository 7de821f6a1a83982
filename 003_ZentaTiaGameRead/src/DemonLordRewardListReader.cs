/*
 * Reads the rows of the single visible difficulty-list dialog at view key 1071, returning each
 * row's difficulty id and prize flag. It requires the build digest, exactly one matching view and
 * an enemy-type field equal to 1 before walking the list. The sample is verified only after every
 * row is read.
 */
namespace ZentaTia.GameRead;

public sealed record DemonLordRewardListRow(int DifficultyId, bool HasPrize);
public static class DemonLordRewardListReader
{
    public const int ViewKey = 1071;
    public const string ContextClass = "AllianceEnemiesDialogContext";
    public static IReadOnlyList<DemonLordRewardListRow> Read(IScanMemory memory, string digest)
    {
        if (digest != ResourceCatalog.BuildSha256)
            throw new IOException("Demon Lord reward-list layout is unavailable for this build.");
        var sample = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(sample, new ClassLocator(memory)).Where(view => view is
        { Key: ViewKey, State: 1, Visibility: 1, ContextClass: ContextClass }).ToArray();
        if (views.Length != 1) throw new IOException("A single visible Demon Lord difficulty list is required.");
        var dialog = Walk.Typed(sample, views[0].Context + 0x20, ContextClass);
        var battle = Walk.Typed(sample, dialog + 0xc8, "AllianceEnemiesBattlesContext");
        if (Walk.Int32(sample, battle + 0xc0) != 1)
            throw new IOException("The clan boss list is open on a different enemy type.");
        var sourceList = Walk.Typed(sample, battle + 0xa8, "UserContextList`1");
        var list = Walk.Typed(sample, sourceList + 0x78, "List`1");
        // The list is capped at 6 entries, and an empty list throws.
        var (items, rowCount) = Walk.ListOf(sample, list, 6);
        if (rowCount == 0) throw new IOException("The Demon Lord difficulty list has no rows yet.");
        var rows = new List<DemonLordRewardListRow>(rowCount);
        var identifiers = new HashSet<int>();
        for (var index = 0; index < rowCount; index++)
        {
            var row = Walk.Typed(sample, items + 0x20 + index * 8, "AllianceEnemyItemContext");
            // The id is read as 64 bits and must be 0 to 5. Checking the range before the int cast
            // keeps the cast lossless. HashSet.Add returns false on a repeat, so a duplicate id
            // throws.
            var id = Walk.Int64(sample, row + 0xd8);
            if (id is < 0 or > 5 || !identifiers.Add((int)id))
                throw new IOException("The Demon Lord difficulty list has an invalid or duplicate row.");
            // HasPrize is the bool property at row + 0xb0.
            rows.Add(new DemonLordRewardListRow((int)id,
                SemanticWalk.BoolProperty(sample, row + 0xb0)));
        }
        sample.Verify();
        return rows;
    }
}
