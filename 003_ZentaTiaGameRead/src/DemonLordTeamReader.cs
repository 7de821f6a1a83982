/*
 * Reads a Demon Lord team target from game memory, with every read going through one shared
 * SampleGuard. It finds the single matching view and walks from its context to the stage and
 * difficulty, then to the squad's hero slots and the preset array. guard.Verify is called after
 * all reads and before the result is built.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Reads the Demon Lord team target from an open
/// HeroesSelectionAllianceBossDialogContext.  Only that dialog is inspected;
/// no other game view is read and no user UI is opened, closed or driven.
/// </summary>
public static class DemonLordTeamReader
{
    public const string ContextClass = "HeroesSelectionAllianceBossDialogContext";
    public const int ViewKey = 1072;

    public static DemonLordTeam Read(IScanMemory memory, string digest, bool readRarity = false)
    {
        // Only the ResourceCatalog build digest or the one other listed digest is accepted,
        // because the offsets below are fixed for those builds.
        if (digest != ResourceCatalog.BuildSha256 && digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("Demon Lord team layout is unavailable for this build.");
        SampleGuard guard = new SampleGuard(memory);
        var views = ArenaReader.ReadViews(guard, new ClassLocator(memory)).Where(view =>
            view.Key == ViewKey && view.State == 1 &&
            view.Visibility == 1 && view.ContextClass == ContextClass).ToArray();
        // The lookup fails when no view matches and also when several views match.
        if (views.Length != 1)
            throw new IOException("A single visible Demon Lord team dialog is required.");
        long context = Walk.Typed(guard, views[0].Context + 32, ContextClass);
        long state = Walk.Typed(guard, context + 96, "State");
        int stage = Walk.Int32(guard, state + 16), difficulty = Walk.Int32(guard, state + 20);
        // Difficulty must lie in 0..5 and stage must be positive.
        if (stage <= 0 || difficulty < 0 || difficulty > 5)
            throw new IOException("Demon Lord team dialog target is invalid.");
        long squad = Walk.Typed(guard, context + 312, "HeroesSquadContext`1");
        long slots = Walk.Typed(guard, squad + 168, "ContextList`1");
        (long array, int count) = Walk.ListOf(guard, Walk.Typed(guard, slots + 120, "List`1"), 5);
        int[] ids = new int[count];
        int rareHero = 0;
        for (int i = 0; i < count; i++)
        {
            // Element i sits at array + 32 + i * 8, so slot 2 is read at array + 48.
            long slot = Walk.Typed(guard, array + 32 + i * 8, "HeroSlotContext");
            ids[i] = Walk.Int32(guard, slot + 208);
            // A zero id passes this check, but the rarity test below skips it.
            if (ids[i] < 0) throw new IOException("Demon Lord team slot has an invalid hero identifier.");
            // Once a rare hero is found, later slots are not tested for rarity.
            if (readRarity && rareHero == 0 && ids[i] > 0)
            {
                long hero = Walk.Int64(guard, slot + 80);
                // A slot counts as rare only when the object at slot + 80 is a HeroAvatarContext
                // with the same hero id and the value 3 at offset 304.
                if (hero != 0 && Walk.ClassOf(guard, hero) == "HeroAvatarContext" &&
                    Walk.Int32(guard, hero + 280) == ids[i] && Walk.Int32(guard, hero + 304) == 3)
                    rareHero = ids[i];
            }
        }
        long presets = Walk.Typed(guard, context + 304, "Int32[]");
        long presetCount = Walk.Int64(guard, presets + 24);
        if (presetCount is < 0 or > 1) throw new IOException("Demon Lord team dialog has an invalid preset count.");
        // With one entry, the preset is read from presets + 32; with no entries, it stays null.
        int? preset = presetCount == 1 ? Walk.Int32(guard, presets + 32) : null;
        // A null preset does not match this pattern, so only a present value of zero or less
        // throws.
        if (preset is <= 0) throw new IOException("Demon Lord team dialog has an invalid preset identifier.");
        guard.Verify();
        // A rare hero of 0 becomes null.
        return new DemonLordTeam(difficulty, stage, ids, preset, rareHero > 0 ? rareHero : null);
    }
}
