/*
 * Read checks the game assembly digest, keeps only the visible Live Arena views, and walks from
 * root to the user record and its Live Arena wrapper. From the wrapper and each matching view
 * context it gathers matchmaking, draft, combat, finish and win-streak data through one
 * SampleGuard. After all reads it reads the views again and requires the same filtered list, then
 * calls Verify on the guard, so a sample taken while the screen changed ends in an IOException.
 * Opponent players are read through their own guards, so a failure there leaves that player null
 * and keeps the rest of the sample. Values outside the accepted sets throw IOException.
 */
namespace ZentaTia.GameRead;

internal static class LiveArenaMatchReader
{
    private const string SearchContext = "LiveArenaMatchMakingDialogContext";
    private const string DraftContext = "LiveArenaDraftDialogContext";
    private const string HudContext = "BattleHUDContext";
    private const string BattleViewContext = "ClientBattleViewContext";
    private const string FinishContext = "BattleFinishLiveArenaDialogContext";
    private const string FinishOverlayContext = "LiveArenaBattleFinishOverlayContext";
    private const string WinStreakContext = "LiveArenaWinStreakRegisterOverlayContext";

    public static LiveArenaMatchObservation? Read(
        IReadMemory memory, IClassLocator locator, long root,
        LayoutManifest layout, string gameAssemblyDigest, long accountId, IReadOnlyList<ArenaReader.OpenView> views)
    {
        // The digest is checked before any layout offset is looked up.
        layout.ValidateGameAssembly(gameAssemblyDigest);
        var relevant = RelevantViews(views);
        // With no visible Live Arena view the method returns null before any memory is read.
        if (relevant.Length == 0) return null;
        var guard = new SampleGuard(memory);
        long live = Walk.ResolveApp(guard, root).Item2;
        long user = Walk.UserWrapper(guard, live, gameAssemblyDigest);
        // The user record's id must equal accountId; a sample of any other account is refused.
        if (Walk.Int64(guard, Walk.Typed(guard, user + 0x10, "User") + 0x10) != accountId)
            throw new IOException("Live Arena match observation changed account.");
        long wrapper = Walk.Typed(guard, user + layout.O("livearena.user.wrapper"), "LiveArenaWrapper");
        bool searchClosed = ReadBool(guard, wrapper + layout.O("livearena.wrapper.matchmaking"));
        int? matchmakingVersion = ReadNullableInt(guard, wrapper + layout.O("livearena.wrapper.matchmakingRevision"));
        var search = Context(guard, relevant, SearchContext);
        bool? cancelling = search is { } s ? SemanticWalk.BoolProperty(guard, s + 0x70) : null;
        int? searchWaitSeconds = search is { } s2 ? SemanticWalk.IntProperty(guard, s2 + 0x88) : null;
        long? refresh = OptionalTyped(guard, wrapper + 0xC0, "MatchMakingRefreshData");
        int? refreshStatus = refresh is { } r ? Walk.Int32(guard, r + 0x40) : null;
        // The match id in the refresh data is read only when the refresh status is 1; any other
        // status leaves it null.
        string? refreshMatchId = refreshStatus == 1 && refresh is { } r2 ? ReadMatchId(guard, r2 + 0x18) : null;
        var draftView = Context(guard, relevant, DraftContext);
        // The last argument is true only for this one exact assembly digest, and it selects
        // between two field layouts in ReadFinishOverlay.
        var finish = ReadFinishOverlay(guard, relevant, draftView,
            gameAssemblyDigest == "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db");
        // When a finish overlay was read, draft and combat are skipped, but ReadFinish below still
        // runs.
        var draft = finish is null && draftView is { } v ? ReadDraft(guard, memory, layout, wrapper, v, accountId) : null;
        var combat = finish is null ? ReadCombat(guard, relevant, wrapper) : null;
        var finished = ReadFinish(guard, relevant);
        var betting = Context(guard, relevant, WinStreakContext);
        bool? winStreak = betting is { } b ? SemanticWalk.BoolProperty(guard, b + 0x68) : null;
        // The views are read a second time after every other read and filtered the same way; any
        // difference from the first list means the UI changed during the sample.
        var currentViews = RelevantViews(ArenaReader.ReadViews(memory, locator));
        if (!relevant.SequenceEqual(currentViews))
            throw new IOException("Game state changed during the sample; discarded. Take a fresh sample.");
        // Verify is called only after every read through guard has been made.
        guard.Verify();
        // A finish overlay view would make the All test false, so it needs no separate check; null
        // is returned instead of an observation with every part empty.
        if (search is null && draft is null && combat is null && finished is null && betting is null &&
            relevant.All(view => view.ContextClass is HudContext or BattleViewContext))
            return null;
        return new(searchClosed, matchmakingVersion, cancelling, searchWaitSeconds, refreshStatus,
            refreshMatchId, draft, combat, finished, winStreak, finish);
    }

    /// <summary>
    /// The live parameter receives the Live Arena wrapper from Read. The method returns null when
    /// the draft state has no match id. All reads go through sample except the two player reads,
    /// which take raw memory and build their own guards.
    /// </summary>
    private static LiveArenaDraftMatch? ReadDraft(
        IReadMemory sample, IReadMemory memory, LayoutManifest layout, long live, long context, long accountId)
    {
        long state = Walk.Typed(sample, context + 0x60, "State");
        string? matchId = ReadMatchId(sample, state + 0x18);
        if (matchId is null) return null;
        long wrapper = Walk.Typed(sample, live + layout.O("livearena.wrapper.draft"), "LiveArenaDraftWrapper");
        int? phase = ReadNullableInt(sample, wrapper + layout.O("livearena.draft.phase"));
        // The phase must be absent or one of 1 to 5 or 10; any other value throws.
        if (phase is not (null or 1 or 2 or 3 or 4 or 5 or 10)) throw new IOException("Unknown Live Arena draft phase.");
        long iteration = Walk.Typed(sample, context + 0x98, "IterativeHeroSelectionStateContext");
        long? userTurn = ReadNullableLong(sample, wrapper + layout.O("livearena.draft.userTurn"));
        long? firstTurn = ReadNullableLong(sample, wrapper + layout.O("livearena.draft.firstTurn"));
        long? turnEnd = ReadNullableLong(sample, wrapper + 0x50);
        int[]? powerOrder = null;
        // powerOrder holds hero ids in the order of the list at 0x108; it stays null when that
        // pointer is zero, and ReadCandidates uses it to rank candidates.
        if (OptionalTyped(sample, iteration + 0x108, "List`1") is { } obtained)
        {
            var (powerItems, obtainedCount) = Walk.ListOf(sample, obtained);
            powerOrder = Enumerable.Range(0, obtainedCount).Select(index =>
                Walk.Int32(sample, Walk.Typed(sample, powerItems + 0x20 + index * 8, "Hero") + 0x18)).ToArray();
        }
        IReadOnlyList<LiveArenaCandidate>? candidates = null;
        // Candidates are read only in phase 2 on this account's turn; an IOException leaves them
        // null so a bad candidate list does not discard the draft.
        if (phase == 2 && userTurn == accountId)
            try { candidates = ReadCandidates(sample, iteration, powerOrder); }
            catch (IOException) { }
        return new(matchId, ReadBool(sample, state + 0x28), ReadNullableInt(sample, wrapper + 0x20), phase,
            turnEnd is { } end ? LiveArenaLobbyReader.DecodeUtc(end) : null,
            userTurn is { } turn ? turn == accountId : null,
            firstTurn is { } first ? first == accountId : null,
            SemanticWalk.BoolProperty(sample, iteration + 0x60),
            ReadHeroes(sample, wrapper + layout.O("livearena.draft.ourHeroes"), false),
            ReadHeroes(sample, wrapper + layout.O("livearena.draft.enemyHeroes"), true),
            ReadNullableInt(sample, wrapper + layout.O("livearena.draft.ourBanned")),
            ReadNullableInt(sample, wrapper + layout.O("livearena.draft.ourLeader")),
            ReadNullableInt(sample, wrapper + layout.O("livearena.draft.enemyBanned")),
            ReadNullableInt(sample, wrapper + layout.O("livearena.draft.enemyLeader")),
            Walk.Int32(sample, context + 0xD0),
            candidates,
            OptionalTyped(sample, wrapper + 0x98, "BattleSetup") is { } setup ? ReadSetupId(sample, setup) : null,
            powerOrder,
            ReadPlayer(memory, context + 0x90),
            ReadPlayer(memory, context + 0x88));
    }

    /// <summary>
    /// A separate guard is used so that a failed read or Verify only turns this player into null.
    /// </summary>
    private static LiveArenaPlayer? ReadPlayer(IReadMemory memory, long field)
    {
        try
        {
            var sample = new SampleGuard(memory);
            long info = Walk.Typed(sample, field, "LiveArenaOpponentInfo");
            // A false flag at 0x50 means there is no player to report.
            if (!SemanticWalk.BoolProperty(sample, info + 0x50)) return null;
            string name = ReadDisplayText(sample, info + 0x88)!;
            // The clan text is read only when the note object exists and its 64-bit value at 0x50
            // is positive.
            string? clan = OptionalTyped(sample, info + 0x90, "AllianceNoteContext") is { } note &&
                Walk.Int64(sample, note + 0x50) > 0 ? ReadDisplayText(sample, note + 0x68) : null;
            sample.Verify();
            return new(name, clan);
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The text is trimmed, and an empty or whitespace-only result is returned as null.
    /// </summary>
    private static string? ReadDisplayText(IReadMemory sample, long field)
    {
        long property = Walk.Typed(sample, field, "StringProperty");
        string? text = OptionalTyped(sample, property + 0x28, "String") is { } value
            ? Walk.ManagedText(sample, value, 0, 100).Trim() : null;
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Entries whose int property at 0x58 is nonzero, or whose avatar has either flag at 0x58 or
    /// 0x78 set, are skipped. A nonpositive id or level, or a negative order id, throws.
    /// </summary>
    private static IReadOnlyList<LiveArenaCandidate> ReadCandidates(
        IReadMemory sample, long iteration, int[]? powerOrder)
    {
        long collection = Walk.Typed(sample, iteration + 0xA8, "LiveArenaPickingCollectionContext");
        long available = Walk.Typed(sample, collection + 0x60, "UserContextList`1");
        var (items, count) = Walk.ListOf(sample, Walk.Typed(sample, available + 0x78, "List`1"));
        var result = new List<LiveArenaCandidate>(count);
        for (int index = 0; index < count; index++)
        {
            long selectable = Walk.Typed(sample, items + 0x20 + index * 8, "SelectableHeroAvatarContext");
            if (SemanticWalk.IntProperty(sample, selectable + 0x58) != 0) continue;
            long avatar = Walk.Typed(sample, selectable + 0x50, "HeroAvatarContext");
            if (SemanticWalk.BoolProperty(sample, avatar + 0x58) || SemanticWalk.BoolProperty(sample, avatar + 0x78)) continue;
            int heroId = Walk.Int32(sample, avatar + 0x118), level = SemanticWalk.IntProperty(sample, avatar + 0xC0);
            int orderHeroId = Walk.Int32(sample, avatar + 0x168);
            if (heroId <= 0 || level <= 0 || orderHeroId < 0) throw new IOException("Invalid Live Arena candidate.");
            // The power rank is the hero's index in powerOrder: with [7, 3, 9], hero 9 gets 2 and
            // hero 4 gets -1, which is stored as null.
            int power = powerOrder is null ? -1 : Array.IndexOf(powerOrder, heroId);
            result.Add(new(heroId, level, orderHeroId, power < 0 ? null : power));
        }
        return result;
    }

    /// <summary>
    /// This needs the HUD view and a started battle wrapper; otherwise it returns null.
    /// </summary>
    private static LiveArenaCombatMatch? ReadCombat(IReadMemory sample, ArenaReader.OpenView[] views, long live)
    {
        var hud = Context(sample, views, HudContext);
        if (hud is null) return null;
        long wrapper = Walk.Typed(sample, live + 0x60, "LiveArenaBattleWrapper");
        bool started = ReadBool(sample, wrapper + 0x80);
        if (!started) return null;
        string? matchId = ReadMatchId(sample, wrapper + 0x30);
        if (matchId is null) return null;
        var result = OptionalTyped(sample, wrapper + 0x70, "BattleResult") is { } r ? Walk.Int32(sample, r + 0x10) : (int?)null;
        // The result is either absent or 1, 2 or 3.
        if (result is not (null or 1 or 2 or 3)) throw new IOException("Unknown Live Arena battle result.");
        var view = Context(sample, views, BattleViewContext);
        // The setup id comes from the battle result when one exists, otherwise from the battle
        // view, and is null when neither gives it.
        Guid? setupId = OptionalTyped(sample, wrapper + 0x70, "BattleResult") is { } concluded
            ? ReadSetupId(sample, Walk.Typed(sample, concluded + 0x18, "BattleSetup"))
            : view is { } v ? ReadViewSetupId(sample, v) : null;
        return new(matchId, ReadBool(sample, wrapper + 0x40), ReadNullableInt(sample, wrapper + 0x18), started,
            ReadBool(sample, Walk.Typed(sample, hud.Value + 0x60, "State") + 0x10), result, setupId);
    }

    /// <summary>
    /// The result kind must be 1, 2 or 3 and must equal the int property shown at 0x90, or the
    /// sample is rejected.
    /// </summary>
    private static LiveArenaFinishMatch? ReadFinish(IReadMemory sample, ArenaReader.OpenView[] views)
    {
        if (Context(sample, views, FinishContext) is not { } context) return null;
        long state = Walk.Typed(sample, context + 0x60, "State");
        long result = Walk.Typed(sample, state + 0x10, "BattleResult");
        long setup = Walk.Typed(sample, result + 0x18, "BattleSetup");
        int kind = Walk.Int32(sample, result + 0x10);
        if (kind is not (1 or 2 or 3) || kind != SemanticWalk.IntProperty(sample, context + 0x90))
            throw new IOException("Live Arena result display disagrees with the battle result.");
        return new(ReadSetupId(sample, setup), ReadBool(sample, state + 0x28), kind);
    }

    /// <summary>
    /// The overlay's state flags must match the overlay's own properties. With a battle view and no
    /// draft view, the combat branch returns a setup id and no match id. With a draft view and no
    /// battle view, the draft branch returns a match id and no setup id. Any other case returns
    /// null.
    /// </summary>
    private static LiveArenaFinishOverlay? ReadFinishOverlay(
        IReadMemory sample, ArenaReader.OpenView[] views, long? draftView, bool raid1200)
    {
        if (Context(sample, views, FinishOverlayContext) is not { } overlay) return null;
        long state = Walk.Typed(sample, overlay + 0x68, "State");
        bool won = ReadBool(sample, state + 0x10), retreated = ReadBool(sample, state + 0x28);
        if (won != SemanticWalk.BoolProperty(sample, overlay + 0x70) ||
            retreated != SemanticWalk.BoolProperty(sample, overlay + 0x80))
            throw new IOException("Live Arena finish overlay disagrees with its state.");
        long opponentId = ReadOpponentId(sample, state + 0x20);
        if (Context(sample, views, BattleViewContext) is { } combat && draftView is null)
        {
            // raid1200 selects the field offsets for the combat context, its result, and its
            // retreat flag.
            long info = raid1200 ? Walk.Typed(sample, combat + 0x198, "LiveArenaBattleContext")
                                 : Walk.Typed(sample, combat + 0x190, "LiveBattleContext");
            long result = Walk.Typed(sample, info + (raid1200 ? 0x68 : 0x90), "BattleResult");
            if (retreated != ReadBool(sample, info + (raid1200 ? 0x78 : 0x60)) ||
                opponentId != ReadOpponentId(sample, info + 0xA0))
                throw new IOException("Live Arena finish overlay disagrees with its combat opponent.");
            if (raid1200)
            {
                int outcome = Walk.Int32(sample, result + 0x10);
                // The outcome is checked only under raid1200, where outcome 1 must coincide with
                // won.
                if (outcome is not (1 or 2 or 3) || won != (outcome == 1))
                    throw new IOException("Live Arena finish overlay disagrees with its combat result.");
            }
            // The kind is 1 when won and 2 otherwise, so 3 is never produced here.
            return new(null, ReadSetupId(sample, Walk.Typed(sample, result + 0x18, "BattleSetup")),
                retreated, won ? 1 : 2);
        }
        if (draftView is { } draft && Context(sample, views, BattleViewContext) is null)
        {
            long draftState = Walk.Typed(sample, draft + 0x60, "State");
            if (retreated != ReadBool(sample, draftState + 0x28) ||
                opponentId != ReadOpponentId(sample, draftState + 0x20))
                throw new IOException("Live Arena finish overlay disagrees with its draft opponent.");
            // The draft branch returns null when the draft state has no match id.
            if (ReadMatchId(sample, draftState + 0x18) is { } matchId)
                return new(matchId, null, retreated, won ? 1 : 2);
        }
        return null;
    }

    private static long ReadOpponentId(IReadMemory sample, long field)
    {
        long id = Walk.Int64(sample, Walk.Typed(sample, field, "ShortUserNote") + 0x10);
        // A zero or negative id throws instead of being compared.
        if (id <= 0) throw new IOException("Live Arena finish overlay has no opponent identity.");
        return id;
    }

    private static Guid? ReadViewSetupId(IReadMemory sample, long view)
    {
        long state = Walk.Typed(sample, view + 0x60, "BattleViewContextState");
        long setups = Walk.Typed(sample, state + 0x20, "BattleSetup[]");
        // Null unless the 64-bit value at setups+0x18 is exactly 1; in that case the setup at 0x20
        // is used.
        return Walk.Int64(sample, setups + 0x18) != 1 ? null :
            ReadSetupId(sample, Walk.Typed(sample, setups + 0x20, "BattleSetup"));
    }

    private static Guid ReadSetupId(IReadMemory sample, long setup)
    {
        // The int at 0x24 must be 6. The Guid is taken from the 16 bytes at 0x10, and an empty
        // Guid throws.
        if (Walk.Int32(sample, setup + 0x24) != 6) throw new IOException("Battle setup is outside Live Arena.");
        var identity = new Guid(sample.Read(setup + 0x10, 16));
        if (identity == Guid.Empty) throw new IOException("Live Arena battle setup ID is empty.");
        return identity;
    }

    private static IReadOnlyList<LiveArenaHero> ReadHeroes(IReadMemory sample, long field, bool enemy)
    {
        var (heroes, count) = Walk.ListOf(sample, Walk.Typed(sample, field, "List`1"), 5);
        var result = new LiveArenaHero[count];
        for (int index = 0; index < count; index++)
        {
            long arena = heroes + 0x20 + index * 8;
            // Enemy entries point to a wrapper, so the Hero pointer is read 0x10 inside it; our
            // entries point to Hero directly.
            if (enemy) arena = Walk.Typed(sample, arena, "LiveArenaHeroWithRelic") + 0x10;
            long hero = Walk.Typed(sample, arena, "Hero");
            int id = Walk.Int32(sample, hero + 0x18), level = Walk.Int32(sample, hero + 0x1C);
            // Each hero must have a positive id and level.
            if (id <= 0 || level <= 0) throw new IOException("Invalid Live Arena hero identity.");
            result[index] = new(id, level);
        }
        return result;
    }

    /// <summary>
    /// Views are kept only when State and Visibility are both 1 and the class is one of the Live
    /// Arena contexts. Input order is kept, which the second comparison in Read relies on.
    /// </summary>
    private static ArenaReader.OpenView[] RelevantViews(IReadOnlyList<ArenaReader.OpenView> views) => views.Where(view => view is
        { State: 1, Visibility: 1, ContextClass:
            "LiveArenaDialogContext" or SearchContext or DraftContext or HudContext or BattleViewContext or
            FinishContext or FinishOverlayContext or WinStreakContext }).ToArray();

    /// <summary>
    /// Exactly one matching view yields the typed object at its Context+0x20; two or more throw
    /// rather than a guess at which one to use.
    /// </summary>
    private static long? Context(IReadMemory sample, ArenaReader.OpenView[] views, string name)
    {
        var matches = views.Where(view => view.ContextClass == name).ToArray();
        return matches.Length switch
        {
            0 => null,
            1 => Walk.Typed(sample, matches[0].Context + 0x20, name),
            _ => throw new IOException("Multiple visible " + name + " contexts.")
        };
    }

    /// <summary>
    /// A zero pointer gives null without a type check; a nonzero one must have the named type.
    /// </summary>
    private static long? OptionalTyped(IReadMemory sample, long address, string name) =>
        Walk.Int64(sample, address) == 0 ? null : Walk.Typed(sample, address, name);

    private static string? ReadMatchId(IReadMemory sample, long address)
    {
        if (OptionalTyped(sample, address, "String") is not { } text) return null;
        return Walk.ManagedText(sample, text, 1, 128);
    }

    /// <summary>
    /// Only the bytes 0 and 1 are accepted, so a byte read through a wrong offset usually throws
    /// instead of passing as a flag.
    /// </summary>
    private static bool ReadBool(IReadMemory sample, long address) => sample.Read(address, 1)[0] switch
    {
        0 => false,
        1 => true,
        _ => throw new IOException("Invalid Live Arena flag.")
    };

    /// <summary>
    /// The layout is a flag byte followed by the value 4 bytes later; ReadNullableLong reads its
    /// value 8 bytes after the flag.
    /// </summary>
    private static int? ReadNullableInt(IReadMemory sample, long address) =>
        ReadBool(sample, address) ? Walk.Int32(sample, address + 4) : null;

    private static long? ReadNullableLong(IReadMemory sample, long address) =>
        ReadBool(sample, address) ? Walk.Int64(sample, address + 8) : null;
}
