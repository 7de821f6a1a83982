/*
 * Reads one memory sample for the dungeon dialogs that are open and visible, the stage shown by
 * the hero-selection dialog, and the result shown on a dungeon battle-finish screen. Read first
 * rejects digests that DungeonBattleReader does not support, then lists the open views and keeps
 * only those with Visibility and State both 1. It locates each of the two dialogs by key and
 * follows typed pointers to their Stage objects. A finish screen's result is checked against its
 * battle setup, and for difficulty 1 GearCount counts the prize artifacts.
 */
namespace ZentaTia.GameRead;

public sealed class DungeonBattleViewsReader
{
    public const string TeamClass = "HeroesSelectionPveDialogContext";
    public const string FinishClass = "BattleFinishDungeonDialogContext";
    public DungeonBattleViewsReader(IReadMemory memory, IClassLocator locator)
    {
        _memory = memory;
        _locator = locator;
    }

    public DungeonBattleViews Read(string digest)
    {
        if (!DungeonBattleReader.Supports(digest))
            throw new System.IO.IOException("The dungeon views are not admitted.");
        // This exact digest switches the stage offset on the finish screen and the prize offset in
        // GearCount to alternate values.
        bool raid1200 = digest == "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
        SampleGuard sample = new SampleGuard(_memory);
        var views = ArenaReader.ReadViews(sample, _locator)
            .Where(view => view is { Visibility: 1, State: 1 }).ToArray();
        // Returns null when no view has the key. It throws when several views share the key or the
        // single match has a different context class; otherwise it follows the typed pointer at
        // context + 32. For example, two views with key 1008 throw "ambiguous".
        static long? Find(string name, int key, ArenaReader.OpenView[] views, IReadMemory sample)
        {
            var matches = views.Where(view => view.Key == key).ToArray();
            if (matches.Length == 0)
                return null;
            if (matches is not [{ ContextClass: var contextName, Context: var context }] ||
                contextName != name)
                throw new System.IO.IOException($"Dungeon view {key} is ambiguous.");
            return Walk.Typed(sample, context + 32, name);
        }
        // Follows the typed Stage pointer stored at field and returns the Int32 16 bytes into that
        // object.
        static int Stage(long field, IReadMemory sample) =>
            Walk.Int32(sample, Walk.Typed(sample, field, "Stage") + 16);
        long? dialog = Find(TeamClass, 1008, views, sample);
        long? finish = Find(FinishClass, 1063, views, sample);
        // Stays null when the team dialog is not open, so no Stage walk happens.
        int? modelStage = dialog is { } selected ? Stage(selected + 432, sample) : null;
        DungeonBattleFinish? result = null;
        if (finish is { } screen)
        {
            int stage = Stage(screen + (raid1200 ? 344 : 336), sample);
            // A stage id that fails validation leaves result null instead of throwing.
            if (DungeonBattleReader.ValidStageId(stage))
            {
                long state = Walk.Typed(sample, screen + 96, "BattleFinishDialogState");
                long outcome = Walk.Typed(sample, state + 16, "BattleResult");
                long setup = Walk.Typed(sample, outcome + 24, "BattleSetup");
                var battle = new Guid(sample.Read(setup + 16, 16));
                int difficulty = SemanticWalk.IntProperty(sample, screen + 168);
                // The result is accepted only if all of these hold: a non-empty battle Guid, the
                // Int32 at setup + 36 equal to 1, a setup stage equal to the screen stage, a
                // difficulty from 1 to 3, and the outcome's difficulty equal to the screen's. Any
                // mismatch throws rather than returning a partial result.
                if (battle == Guid.Empty || Walk.Int32(sample, setup + 36) != 1 ||
                    Walk.Int32(sample, setup + 56) != stage || difficulty is < 1 or > 3 ||
                    Walk.Int32(sample, outcome + 16) != difficulty)
                    throw new System.IO.IOException("DUNGEON_FINISH_UNCORRELATED: the visible result disagrees with its battle setup.");
                // Gear is counted only at difficulty 1; every other difficulty reports null.
                int? gear = difficulty == 1 ? GearCount(sample, state, raid1200) : null;
                result = new DungeonBattleFinish(battle, stage, difficulty, gear);
            }
        }
        // Runs after every read from the sample and before the result is built.
        sample.Verify();
        return new DungeonBattleViews(
            views.Select(row => row.ContextClass).ToArray(), modelStage, result);
    }

    /// <summary>
    /// Returns 0 when the prize pointer is zero. It returns null on any IOException during the
    /// walk, a non-positive or repeated artifact id, or a slot outside 1..9; otherwise it returns
    /// the list count. Ids 5, 7, 5 fail on the third Add, so the result is null.
    /// </summary>
    static int? GearCount(IReadMemory sample, long state, bool raid1200)
    {
        try
        {
            long user = Walk.Typed(sample, state + 24, "UserPrize");
            long prize = Walk.Int64(sample, user + (raid1200 ? 184 : 176));
            if (prize == 0)
                return 0;
            long items = Walk.TypedObject(sample, prize, "List`1");
            var (entries, count) = Walk.ListOf(sample, items, 64);
            var identifiers = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                // Element pointers start 32 bytes into the entries array and are 8 bytes apart;
                // the 8L keeps the offset arithmetic in long.
                long artifact = Walk.Typed(sample, entries + 32 + i * 8L, "Artifact");
                int id = Walk.Int32(sample, artifact + 16);
                if (id <= 0 || !identifiers.Add(id))
                    return null;
                int slot = Walk.Int32(sample, artifact + 64);
                if (slot < 1 || slot > 9)
                    return null;
            }
            return count;
        }
        catch (System.IO.IOException)
        {
            return null;
        }
    }

    private IReadMemory _memory;

    private IClassLocator _locator;
}
