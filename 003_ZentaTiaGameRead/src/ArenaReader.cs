/*
 * Reads arena state from another process's memory through IReadMemory, following pointer chains
 * and checking class names at most hops. ReadViews starts from the AppViewModel class found by the
 * locator and returns the open view list. The roster, Tag squad and battle finish readers either
 * take that list or call ReadViews themselves, then pick the visible dialog they need.
 * ReadLiveDraft starts instead from a slot resolved by Walk.ResolveApp. Field offsets come from
 * LayoutManifest keys, and failures surface as IOException; some readers catch it to fall back or
 * return empty data, while others rethrow it with a prefix naming the step.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

namespace ZentaTia.GameRead;

/// <summary>Reads the current PvP opponent rows that AppViewModel keeps open.</summary>
public static class ArenaReader
{
    /// <summary>
    /// Class name handed to the locator together with the namespace "Client.ViewModel"; it also
    /// appears in the error messages.
    /// </summary>
    private const string ViewModel = "AppViewModel";
    /// <summary>
    /// Compared with OpenView.Key in ReadArenaList; TagDialogKey also switches ReadOpponents to its
    /// three-team path.
    /// </summary>
    public const int ClassicDialogKey = 1051;
    public const int TagDialogKey = 1107;

    /// <summary>
    /// One row of the view list, decoded from a 0x2C-byte block read at data+0x10. Key comes from
    /// offset 0, State from 0x18 and Visibility from 0x28. Context is the raw object pointer at
    /// 0x20, and ContextClass is the class of the payload stored at Context+0x20, or "" when there
    /// is none.
    /// </summary>
    public sealed record OpenView(int Key, int State, int Visibility, long Context, string ContextClass);

    /// <summary>
    /// Keeps only rows whose Visibility is exactly 1 and drops the Context pointer.
    /// </summary>
    public static IReadOnlyList<ViewIdentity> ToViewIdentities(IReadOnlyList<OpenView> views) =>
        views.Where(v => v.Visibility == 1).Select(v => new ViewIdentity(v.Key, v.State, v.Visibility, v.ContextClass)).ToArray();

    /// <summary>
    /// Runs one read and rethrows any IOException with a label that names the step, for example
    /// "arena.tag: tab: ...". Only the message is carried over, and exceptions of other types pass
    /// through unchanged.
    /// </summary>
    private static long Hop(string what, Func<long> read)
    {
        try
        {
            return read();
        }
        catch (IOException exception)
        {
            throw new IOException($"{what}: {exception.Message}");
        }
    }

    public static IReadOnlyList<OpenView> ReadViews(IReadMemory m, IClassLocator locator)
    {
        // A result of 0 means the metadata scan found no class with this name and namespace.
        long viewModelClass = locator.Find(ViewModel, "Client.ViewModel");
        if (viewModelClass == 0)
            throw new IOException($"{ViewModel} class not found by metadata scan.");
        long instance = Walk.Pointer(m, viewModelClass + 0x58);
        // The object reached from the class must be a SingleInstance`1, otherwise the rest of the
        // chain is not trusted.
        if (Walk.ClassName(m, instance) != "SingleInstance`1")
            throw new IOException($"{ViewModel} singleton parent mismatch.");
        long appView = Walk.Pointer(m, Walk.Pointer(m, instance + 0xB8) + 0x8);
        long holder = Walk.Int64(m, appView + 0xD8);
        // The holder must lie in [0x10000, 0x800000000000) and be 8-aligned; for example 0xFFF8 or
        // 0x10004 both stop the read here.
        if (holder < 0x10000 || holder >= 0x800000000000 || holder % 8 != 0)
            throw new IOException($"View chain broken at instance+0xD8: 0x{holder:X}.");
        long list = Walk.Int64(m, holder + 0x48);
        if (list < 0x10000 || list >= 0x800000000000 || list % 8 != 0)
            throw new IOException($"View chain broken at holder+0x48: 0x{list:X} (holder=0x{holder:X}).");
        // The return value is discarded, so this call only verifies that the list object is a
        // RaidViewMaster and throws if it is not.
        Walk.TypedObject(m, list, "RaidViewMaster");
        long items = Walk.Pointer(m, list + 0x40);
        // Reads at most 200 entries.
        var (array, count) = Walk.ListOf(m, items, 200);
        var views = new List<OpenView>(count);
        // A single buffer is reused for every row; each row's fields are copied into an OpenView
        // before the next read overwrites the buffer.
        var entry = new byte[0x2C];
        for (int i = 0; i < count; i++)
        {
            // Element pointers start 0x20 into the array, 8 bytes apart; row 3 is read from
            // array+0x38.
            long data = Walk.Pointer(m, array + 0x20 + i * 8L);
            m.ReadInto(data + 0x10, entry);
            long contextObject = BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(0x20));
            long context = 0;
            // Context stays 0, and ContextClass "", unless both the object pointer and its payload
            // exceed 0x10000.
            if (contextObject > 0x10000)
            {
                long payload = m.ReadInt64(contextObject + 0x20);
                if (payload > 0x10000)
                {
                    // If the payload fails validation, the exception ends the whole ReadViews
                    // call, not just this row.
                    Walk.Validate(payload);
                    context = payload;
                }
            }
            string contextClass = context == 0 ? "" : Walk.ClassOf(m, context);
            views.Add(new OpenView(
                BinaryPrimitives.ReadInt32LittleEndian(entry),
                BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(0x18)),
                BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(0x28)),
                contextObject, contextClass));
        }
        return views;
    }

    public static ArenaListSnapshot? ReadArenaList(IReadMemory m, LayoutManifest layout, IClassLocator locator) =>
        ReadArenaList(m, layout, ReadViews(m, locator));

    /// <summary>Reads the open classic or Tag roster.</summary>
    public static ArenaListSnapshot? ReadArenaList(IReadMemory m, LayoutManifest layout, IReadOnlyList<OpenView> views)
    {
        // When several classic or Tag dialogs are visible, the last one in list order is read;
        // null means none is open.
        var dialog = views.LastOrDefault(v => v.Visibility == 1 && v.Key is ClassicDialogKey or TagDialogKey);
        return dialog == null ? null : ReadOpponents(m, dialog, layout);
    }

    /// <summary>Opponent rows: each carries an identity, ranking points, and a playable team of hero types.</summary>
    public static ArenaListSnapshot ReadOpponents(IReadMemory m, OpenView dialog, LayoutManifest layout)
    {
        // One scanner is shared by the opponent list, row and team field searches below.
        var scanner = new FieldScanner(m);
        bool tag = dialog.Key == TagDialogKey;
        string prefix = tag ? "arena.tag" : "arena.classic";
        // Graph search from the dialog context for the tab class: the Tag search uses depth 4 and
        // limit 30000, the classic one depth 3 and limit 4000. The first match is used.
        long tab = tag
            ? Hop($"{prefix}: tab", () => GraphScan.FindReachable(m, dialog.Context, layout.C("arena.tag.tab.class"), 4, $"{prefix} tab", 30000)[0])
            : Hop($"{prefix}: tab", () => GraphScan.FindReachable(m, dialog.Context, layout.C("arena.classic.tab.class"), 3, $"{prefix} tab", 4000)[0]);
        // freeRefresh stays null when the flag cannot be read or its byte is neither 0 nor 1; this
        // does not stop the roster read.
        bool? freeRefresh = null;
        try
        {
            long flag = Walk.Typed(m, tab + layout.O($"{prefix}.tab.freeRefresh"), "BoolProperty");
            freeRefresh = m.ReadByte(flag + 0x21) switch
            {
                0 => false,
                1 => true,
                _ => null
            };
        }
        catch (IOException)
        {
        }

        // Finds the UserContextList`1 field on the tab between offsets 16 and 0x240, using the
        // layout offset as a hint, then reads its List`1 at +0x78, capped at 50 rows.
        var (array, count) = Walk.ListOf(m, Hop($"{prefix}: opponent list", () => Walk.Typed(m, scanner.TypedField(tab, "UserContextList`1", $"{prefix} opponents", 16, 0x240, layout.O($"{prefix}.tab.opponents")) + 0x78, "List`1")), max: 50);
        var opponents = new List<ArenaOpponent>(count);
        for (int i = 0; i < count; i++)
        {
            long row = Walk.Pointer(m, array + 0x20 + i * 8);
            long opponent = Hop($"{prefix}: opponent object (row {i})", () => scanner.TypedField(row, layout.C("arena.opponent.class"), $"row {i}", 16, 0x240, layout.O($"{prefix}.row.opponent")));
            // Only 0, 1 or 2 are accepted; any other value rejects the whole snapshot.
            int gameStatus = (int)Hop($"{prefix}: opponent status (row {i})", () => Walk.Int32(m, opponent + layout.O("arena.opponent.status")));
            if (gameStatus is not (0 or 1 or 2))
                throw new IOException($"{prefix}: opponent row {i} carries game status {gameStatus}, outside the game enum {{None 0, Defeated 1, Won 2}}.");
            // The raw power text is kept on the opponent; on the Tag path it is also parsed for
            // teamPower.
            string? powertext = StringProperty(m, row, layout, $"{prefix}.row.power");

            IReadOnlyList<int> teamTypes;
            IReadOnlyList<int>[] teamMembers = [];
            int teamPower;
            int displayedSlotPower = 0;
            if (tag)
            {
                (long List, long Slots, int Count) teamList;
                // The Tag path finds a list of team objects on the opponent between 0x10 and
                // 0x240; a failure is rethrown with the row number.
                try { teamList = scanner.ScanForList(opponent, 1, 5, layout.C("arena.team.class"), "teams", 0x10, 0x240); }
                catch (IOException refusal) { throw new IOException($"{prefix}: teams list (row {i}): {refusal.Message}"); }
                long[] localTeams = new long[teamList.Count];
                for (int si = 0; si < teamList.Count; si++) localTeams[si] = Walk.Typed(m, teamList.Slots + 0x20 + si * 8L, layout.C("arena.team.class"));
                // Sums the power field of every team; teams of 100, 200 and 300 give
                // displayedSlotPower 600.
                foreach (long ot in localTeams) displayedSlotPower += Walk.Int32(m, ot + layout.O("arena.team.power"));
                var squads = ReadTagTeamTypes(m, localTeams, layout);
                teamMembers = squads;
                // Flattens the teams in team order; this is empty when ReadTagTeamTypes gave up.
                teamTypes = squads.SelectMany(team => team).ToArray();
                int headerPower = ParsePower(powertext);
                // Header text wins when it parses to a positive value: "1.2M" gives 1200000.
                // Otherwise, including for "0" or unparsable text, the summed slot power is used.
                teamPower = headerPower > 0 ? headerPower : displayedSlotPower;
            }
            else
            {
                // The classic path has one team; displayedSlotPower stays 0 and TagTeamChampionIds
                // is set to null below.
                long team = Hop($"{prefix}: team (row {i})", () => scanner.TypedField(opponent, layout.C("arena.team.class"), "team", 16, 0x240, layout.O("arena.opponent.team")));
                teamPower = Walk.Int32(m, team + layout.O("arena.team.power"));
                teamTypes = ReadTeamTypes(m, team, layout);
            }

            // The first argument is the row's position in the list. The clan text is already
            // trimmed by StringProperty, so "[ABC]" becomes "ABC".
            opponents.Add(new ArenaOpponent(i, Walk.Int64(m, opponent + layout.O("arena.opponent.id")),
                ReadOpponentName(m, opponent, row, layout, prefix), teamPower,
                Walk.Int64(m, opponent + layout.O("arena.opponent.points")), teamTypes,
                StringProperty(m, row, layout, $"{prefix}.row.clan")?.Trim('[', ']').Trim(), powertext,
                displayedSlotPower, gameStatus)
            { TagTeamChampionIds = tag ? teamMembers : null });
        }
        return new ArenaListSnapshot(tag, opponents, freeRefresh);
    }

    /// <summary>Tag entries carry three teams; any unreadable or empty team yields no teams at all.</summary>
    private static IReadOnlyList<int>[] ReadTagTeamTypes(IReadMemory memory, long[] teams, LayoutManifest layout)
    {
        // Only exactly three teams are accepted; any other count yields an empty array.
        if (teams.Length != 3) return Array.Empty<IReadOnlyList<int>>();
        // All or nothing: any empty team, nonpositive hero type or IOException discards the teams
        // already read.
        var fightingTeams = new List<int>[3];
        try
        {
            for (int teamIndex = 0; teamIndex < teams.Length; teamIndex++)
            {
                long list = Walk.Typed(memory, teams[teamIndex] + layout.O("arena.team.slots"), "List`1");
                // Reads at most 4 slots per team.
                var (ids, count) = Walk.ListOf(memory, list, 4);
                if (count == 0) return Array.Empty<IReadOnlyList<int>>();
                var championTypes = new List<int>(count);
                for (int slotIndex = 0; slotIndex < count; slotIndex++)
                {
                    long slot = Walk.Typed(memory, ids + 0x20 + slotIndex * 8L, "HeroSlotSetup");
                    int championType = Walk.Int32(memory, slot + layout.O("arena.slot.heroType"));
                    if (championType <= 0) return Array.Empty<IReadOnlyList<int>>();
                    championTypes.Add(championType);
                }
                fightingTeams[teamIndex] = championTypes;
            }
        }
        catch (IOException)
        {
            return Array.Empty<IReadOnlyList<int>>();
        }
        return fightingTeams;
    }

    /// <summary>Full name string; the row's visible name is the last resort.</summary>
    private static string ReadOpponentName(IReadMemory m, long opponent, long row, LayoutManifest layout, string prefix)
    {
        try
        {
            // Reads the name string first, trimmed, with the limit 100. If that fails, the row's
            // name property is used, and "" when that is absent too.
            long p = Walk.Pointer(m, opponent + layout.O("arena.opponent.name"));
            return Walk.ManagedText(m, p, 0, 100).Trim();
        }
        catch (IOException)
        {
        }
        return StringProperty(m, row, layout, prefix + ".row.name") ?? "";
    }

    /// <summary>"233.9M" → 233900000. -1 when unparseable.</summary>
    public static int ParsePower(string? text)
    {
        // Removes ordinary and non-breaking spaces, so "1 234" becomes "1234".
        string s = (text ?? "").Replace(" ", "").Replace("\u00A0", "");
        if (s.Length == 0) return -1;
        // A K, M or B suffix in either case sets the multiplier; any other final character leaves
        // it at 1.
        long multiplier = char.ToUpperInvariant(s[^1]) switch
        {
            'K' => 1_000L,
            'M' => 1_000_000L,
            'B' => 1_000_000_000L,
            _ => 1L
        };
        // With a suffix, the last character is dropped and a comma becomes a decimal point:
        // "233,9M" gives 233.9 × 1000000. Without one, commas and dots are treated as separators
        // and removed: "1.234.567" gives 1234567.
        s = multiplier > 1 ? string.Create(s.Length - 1, s, (span, source) => source.AsSpan(0, span.Length).CopyTo(span)).Replace(',', '.') : s.Replace(",", "").Replace(".", "");
        // Rejects unparsable or negative text and results at or above int.MaxValue; "5B" gives
        // 5000000000 and so returns -1.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value < 0 || value * multiplier >= int.MaxValue)
            return -1;
        // Rounds to the nearest integer, so "1.5K" gives 1500.
        return (int)Math.Round(value * multiplier);
    }

    /// <summary>Opponent teams: each holds a slot list; playing order is slot order.</summary>
    private static IReadOnlyList<int> ReadTeamTypes(IReadMemory m, long team, LayoutManifest layout)
    {
        // Pairs of slot number and hero type. Slot pointers at or below 0x10000 are skipped, and
        // an IOException keeps the pairs read so far.
        var slots = new List<(int slot, int type)>();
        try
        {
            long list = Walk.Typed(m, team + layout.O("arena.team.slots"), "List`1");
            var (array, count) = Walk.ListOf(m, list, max: 10);
            for (int i = 0; i < count; i++)
            {
                long slot = Walk.Pointer(m, array + 0x20 + i * 8);
                if (slot > 0x10000)
                    slots.Add((Walk.Int32(m, slot + layout.O("arena.slot.slot")), Walk.Int32(m, slot + layout.O("arena.slot.heroType"))));
            }
        }
        catch (IOException)
        {
        }
        // Sorts by slot number: pairs (2, 77) and (0, 12) give [12, 77].
        return slots.OrderBy(s => s.slot).Select(s => s.type).ToArray();
    }

    /// <summary>
    /// Returns null when the key is absent from the layout or the read fails. It returns "" when
    /// the string pointer is at or below 0x10000, and otherwise the trimmed text read with the
    /// limit 100.
    /// </summary>
    private static string? StringProperty(IReadMemory m, long row, LayoutManifest layout, string key)
    {
        if (!layout.Has(key))
            return null;
        try
        {
            long property = Walk.Int64(m, Walk.Pointer(m, row + layout.O(key)) + 0x28);
            return property > 0x10000 ? Walk.ManagedText(m, property, 0, 100).Trim() : "";
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>The squads shown on the visible Tag selection dialog.</summary>
    public static TagSquads? ReadTagSquads(IReadMemory m, LayoutManifest layout, IClassLocator locator) =>
        ReadTagSquads(m, layout, ReadViews(m, locator));

    public static TagSquads? ReadTagSquads(IReadMemory m, LayoutManifest layout, IReadOnlyList<OpenView> views)
    {
        string selectionClass = layout.C("arena.tag.selection.class");
        // The selection class comes from the layout. No matching visible dialog gives null, and
        // more than one throws SQUADS_AMBIGUOUS.
        var dialogs = views.Where(v => v.Visibility == 1 && v.ContextClass == selectionClass).ToArray();
        if (dialogs.Length == 0) return null;
        if (dialogs.Length != 1) throw new IOException($"SQUADS_AMBIGUOUS: {dialogs.Length} visible Tag selection dialogs; expected exactly one.");
        var dialog = dialogs[0];
        // The receiver at Context+0x20 is checked against the dialog's own context class.
        long receiver = Hop("arena.tag.selection: dialog receiver", () => Walk.Typed(m, dialog.Context + 0x20, dialog.ContextClass));
        long squads;
        try { squads = Walk.Typed(m, receiver + layout.O("arena.tag.selection.squads"), "HeroesSquadsContext"); }
        catch (IOException refusal) { throw new IOException($"SQUADS_LAYOUT_INVALID: _userSquads field: {refusal.Message}"); }
        // The slots offset found while reading the squads is passed to TagSquads as its second
        // value.
        var (lines, layoutOrigin) = ReadSquadLines(m, squads, layout);
        return new TagSquads(lines, layoutOrigin);
    }

    private static (IReadOnlyList<IReadOnlyList<int>> Lines, long Layout) ReadSquadLines(IReadMemory m, long squads, LayoutManifest layout)
    {
        var scanner = new FieldScanner(m);
        // Reads at most 5 squads; each must be of a class whose name starts with
        // HeroesSquadContext.
        var (array, count) = Walk.ListOf(m, Hop("arena.tag.selection: squad list", () => Walk.Typed(m, Walk.Typed(m, squads + layout.O("arena.squads.list"), "UserContextList`1") + 0x78, "List`1")), 5);
        var squadObjects = new long[count];
        for (int i = 0; i < count; i++)
        {
            squadObjects[i] = Walk.Pointer(m, array + 0x20 + i * 8);
            if (!Walk.ClassOf(m, squadObjects[i]).StartsWith("HeroesSquadContext", StringComparison.Ordinal)) throw new IOException("Expected a HeroesSquadContext squad.");
        }
        long slotsOffset = -1;
        var ownSquads = new List<IReadOnlyList<int>>(squadObjects.Length);
        foreach (long squad in squadObjects)
        {
            // The offset is resolved once from the first squad and reused for the rest. When there
            // are no squads it stays -1 and is returned as is.
            if (slotsOffset < 0) slotsOffset = ResolveSlotsOffset(m, squad, layout);
            var squadStack = new List<int>();
            var (slots, slotCount) = Walk.ListOf(m, Hop("arena.tag.selection: squad slots", () => Walk.Typed(m, Walk.Typed(m, squad + slotsOffset, "ContextList`1") + 0x78, "List`1")), 6);
            for (int slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                long slot = Walk.Pointer(m, slots + 0x20 + slotIndex * 8);
                if (Walk.ClassOf(m, slot) != "HeroSlotContext") throw new IOException("Expected a HeroSlotContext slot.");
                // A zero avatar field marks an empty slot, which is skipped. A nonzero field with
                // no HeroAvatarContext between 0x10 and 0x100 throws.
                if (Walk.Int64(m, slot + layout.O("arena.slot.avatar")) == 0) continue;
                var avatars = scanner.ScanByClass(slot, "HeroAvatarContext", start: 0x10, end: 0x100, max: 1);
                if (avatars.Count == 0) throw new IOException($"arena.tag.selection: avatar (slot {slotIndex}): no HeroAvatarContext field.");
                int heroType = Walk.Int32(m, avatars[0].Address + layout.O("arena.avatar.heroId"));
                // Nonpositive hero ids are dropped silently, so a squad line can be shorter than
                // its slot count.
                if (heroType > 0) squadStack.Add(heroType);
            }
            ownSquads.Add(squadStack);
        }
        return (ownSquads, slotsOffset);
    }

    private static long ResolveSlotsOffset(IReadMemory m, long squads, LayoutManifest layout)
    {
        // A negative result means the layout has no measured offset, so the fields are scanned
        // instead.
        long measured = layout.OrMissing("arena.squad.slots");
        if (measured >= 0) return measured;
        // One read covers 38 candidate 8-byte fields; each candidate is read at offset - 0x50
        // within the buffer.
        byte[] head = m.Read(squads + 0x50, 0x130); // candidate offsets 0x50..0x180
        for (int offset = 0x50; offset < 0x180; offset += 8)
        {
            long candidate = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(offset - 0x50));
            try
            {
                // A candidate must be a ContextList`1 whose List`1 at +0x78 is nonempty and made
                // only of HeroSlotContext objects. The first such offset wins, and read faults on
                // a candidate only skip that candidate.
                if (candidate <= 0x10000 || Walk.ClassOf(m, candidate) != "ContextList`1") continue;
                var (array, count) = Walk.ListOf(m, Walk.Typed(m, candidate + 0x78, "List`1"), 6);
                if (count == 0) continue;
                bool all = true;
                for (int i = 0; i < count && all; i++)
                    all = Walk.ClassOf(m, Walk.Pointer(m, array + 0x20 + i * 8)) == "HeroSlotContext";
                if (all) return offset;
            }
            catch (IOException) { }
        }
        throw new IOException("Squad slot list not found by scan.");
    }

    /// <summary>The local PvP draft. Every object and phase is read and verified before exposure.</summary>
    public static LiveDraft? ReadLiveDraft(IReadMemory m, long slot, LayoutManifest layout, string? gameAssemblyDigest = null)
    {
        // Digest validation runs only when a digest is passed.
        if (gameAssemblyDigest != null) layout.ValidateGameAssembly(gameAssemblyDigest);
        var (_, app) = Walk.ResolveApp(m, slot);
        long user = Walk.UserWrapper(m, app, gameAssemblyDigest);
        // The local profile id is read from the User object and later compared with the turn
        // fields.
        long localProfileId = Walk.Int64(m, Walk.Typed(m, user + 0x10, "User") + 0x10);
        long wrapper = Walk.Typed(m, user + layout.O("livearena.user.wrapper"), "LiveArenaWrapper");
        // A zero draft pointer returns null before any draft field is read.
        if (Walk.Int64(m, wrapper + layout.O("livearena.wrapper.draft")) == 0) return null; // Normal battle: no draft.
        long draft = Walk.Typed(m, wrapper + layout.O("livearena.wrapper.draft"), layout.C("livearena.draft.class"));
        // An absent phase reads as -1; only -1, 1 to 5 and 10 are accepted.
        int phase = Slot(m, draft + layout.O("livearena.draft.phase"));
        if (phase is not (-1 or 1 or 2 or 3 or 4 or 5 or 10)) throw new IOException($"DRAFT_PHASE_INVALID: {phase}.");
        // Enemy entries are LiveArenaHeroWithRelic wrappers holding a Hero at the layout offset.
        // Our entries are read as Hero objects directly, which the -1 offset selects.
        var enemy = Heroes(m, draft + layout.O("livearena.draft.enemyHeroes"), layout.O("livearena.enemyHero.hero"), layout);
        var ours = Heroes(m, draft + layout.O("livearena.draft.ourHeroes"), -1, layout);
        // An absent phase with both hero lists empty returns null rather than an empty draft.
        if (phase < 0 && enemy.Count == 0 && ours.Count == 0) return null;
        long turn = UserId(m, draft + layout.O("livearena.draft.userTurn"));
        long firstTurn = UserId(m, draft + layout.O("livearena.draft.firstTurn"));
        // Both turn flags are false when the local profile id is 0, even if a turn field also
        // reads 0.
        var result = new LiveDraft(
            phase,
            localProfileId != 0 && turn == localProfileId,
            localProfileId != 0 && firstTurn == localProfileId,
            enemy,
            ours,
            SelectionSlot(m, draft + layout.O("livearena.draft.enemyBanned")),
            SelectionSlot(m, draft + layout.O("livearena.draft.ourBanned")),
            SelectionSlot(m, draft + layout.O("livearena.draft.proposedBan")),
            SelectionSlot(m, draft + layout.O("livearena.draft.enemyLeader")),
            SelectionSlot(m, draft + layout.O("livearena.draft.ourLeader")));
        // Re-read the draft identity, phase and turn after everything else is read.
        // Any drift discards the sample rather than mixing phases.
        if (Walk.Int64(m, wrapper + layout.O("livearena.wrapper.draft")) != draft
            || Slot(m, draft + layout.O("livearena.draft.phase")) != phase
            || UserId(m, draft + layout.O("livearena.draft.userTurn")) != turn)
            throw new IOException("DRAFT_CHANGED_DURING_READ: draft or turn changed; sample discarded.");
        return result;
    }

    /// <summary>Decode a completed dialog returned by ReadViews.</summary>
    public static BattleFinish? ReadBattleFinish(IReadMemory m, LayoutManifest layout, IClassLocator locator) =>
        ReadBattleFinish(m, layout, ReadViews(m, locator));

    public static BattleFinish? ReadBattleFinish(IReadMemory m, LayoutManifest layout, IReadOnlyList<OpenView> views)
    {
        // Any positive Visibility counts here, unlike the other readers, which require exactly 1;
        // the last matching view is read.
        var view = views.LastOrDefault(v => v.Visibility > 0 && IsFinishScreen(v.ContextClass));
        return view == null ? null : ReadFinish(m, view, layout);
    }

    public static bool IsFinishScreen(string contextClass) =>
        contextClass.StartsWith("BattleFinish", StringComparison.Ordinal) && contextClass.EndsWith("DialogContext", StringComparison.Ordinal);

    public static BattleFinish? ReadFinish(IReadMemory m, OpenView view, LayoutManifest layout)
    {
        // Accepts result types 1 to 3 and throws for any other value.
        int Checked(int type) => type is >= 1 and <= 3 ? type : throw new IOException($"Invalid battle result type {type}.");
        if (!IsFinishScreen(view.ContextClass)) throw new IOException($"Not a finish screen: {view.ContextClass}");
        long context = Walk.Typed(m, view.Context + 0x20, view.ContextClass);
        // Negative when the layout has no currentState key; that selects the graph search below,
        // and on the live arena branch the displayed value alone.
        long currentState = layout.OrMissing("battle.finish.currentState");
        BattleFinish ReadStateResult(string stateClass)
        {
            long state = Walk.Typed(m, context + currentState, stateClass);
            long result = Walk.Typed(m, state + layout.O("battle.finish.state.result"), "BattleResult");
            int resultType = Checked(Walk.Int32(m, result + layout.O("battle.result.type")));
            int cause = Walk.Int32(m, result + layout.O("battle.result.cause"));
            if (cause < 0 || cause > 6) throw new IOException($"Invalid battle finish cause {cause}.");
            return new BattleFinish(view.ContextClass, resultType, cause);
        }
        if (view.ContextClass == layout.C("battle.finish.liveArena.class"))
        {
            // The displayed result is an IntProperty value at +0x24. When the state offset is
            // known, the state's result must match it, or the read throws.
            int displayed = Checked(Walk.Int32(m, Walk.Typed(m, context + layout.O("battle.finish.liveArena.result"), "IntProperty") + 0x24));
            if (currentState < 0) return new BattleFinish(view.ContextClass, displayed, -1);
            var current = ReadStateResult(layout.C("battle.finish.liveArena.state.class"));
            return current.ResultType != displayed ? throw new IOException("Live Arena finish display disagrees with the current battle result.") : current;
        }
        bool ReadFlag(string key)
        {
            long flag = Walk.Typed(m, context + layout.O(key), "BoolProperty");
            // A flag byte other than 0 or 1 throws instead of guessing.
            return m.ReadByte(flag + 0x21) switch { 0 => false, 1 => true, _ => throw new IOException($"Invalid battle finish flag {key}.") };
        }
        // These two branches use 1 for a win and 2 for a loss: a set Tag defeat flag gives 2, and
        // a set reward won flag gives 1.
        if (view.ContextClass == layout.C("battle.finish.tag.class"))
            return new BattleFinish(view.ContextClass, ReadFlag("battle.finish.tag.defeat") ? 2 : 1, -1);
        if (view.ContextClass == layout.C("battle.finish.tagReward.class"))
            return new BattleFinish(view.ContextClass, ReadFlag("battle.finish.tagReward.won") ? 1 : 2, -1);
        if (currentState >= 0) return ReadStateResult(layout.C("battle.finish.state.class"));
        // Locate a reachable finish state, then its result object; else any reachable result.
        long result;
        // Searches two levels deep, with a limit of 20000, for the finish state and its result. If
        // that fails, it takes the first BattleResult reachable from the context.
        try { result = Walk.Typed(m, GraphScan.FindReachable(m, view.Context, layout.C("battle.finish.state.class"), 2, "finish state", 20000)[0] + layout.O("battle.finish.state.result"), "BattleResult"); }
        catch (IOException) { result = GraphScan.FindReachable(m, view.Context, "BattleResult", 2, "finish result", 20000)[0]; }
        return new BattleFinish(view.ContextClass, Checked(Walk.Int32(m, result + layout.O("battle.result.type"))), Walk.Int32(m, result + layout.O("battle.result.cause")));
    }

    private static List<int> Heroes(IReadMemory m, long address, long heroOffset, LayoutManifest layout)
    {
        var result = new List<int>();
        long list = Walk.Typed(m, address, "List`1");
        // The element count is at +0x18 and must be 0 to 5; the items array pointer is at +0x10.
        int count = Walk.Int32(m, list + 0x18);
        if (count is < 0 or > 5) throw new IOException("Invalid draft champion count.");
        if (count == 0) return result;
        long values = Walk.Pointer(m, list + 0x10);
        for (int i = 0; i < count; i++)
        {
            long element = Walk.Pointer(m, values + 0x20 + i * 8);
            // The wrapper type is checked only on the enemy path, where a hero offset is given.
            if (heroOffset >= 0) Walk.TypedObject(m, element, "LiveArenaHeroWithRelic");
            long hero = heroOffset < 0 ? element : Walk.Typed(m, element + heroOffset, "Hero");
            if (Walk.ClassOf(m, hero) != "Hero") throw new IOException("Expected Hero.");
            int id = Walk.Int32(m, hero + layout.O("livearena.hero.typeId"));
            // Any nonpositive champion type rejects the whole draft read.
            if (id <= 0) throw new IOException("DRAFT_HERO_INVALID: nonpositive champion type.");
            result.Add(id);
        }
        return result;
    }

    private static int SelectionSlot(IReadMemory memory, long address)
    {
        int slot = Slot(memory, address);
        // Accepts -1, meaning absent, through 4.
        return slot is < -1 or > 4 ? throw new IOException($"DRAFT_SLOT_INVALID: {slot}.") : slot;
    }

    private static int Slot(IReadMemory memory, long address)
    {
        // Reads an 8-byte nullable value: the presence byte is at 0 and the Int32 at 4. Absent
        // gives -1, and a presence byte above 1 throws.
        Span<byte> buffer = stackalloc byte[8];
        memory.ReadInto(address, buffer);
        return buffer[0] > 1 ? throw new IOException("DRAFT_NULLABLE_INVALID: invalid presence byte.") :
            buffer[0] == 0 ? -1 : BinaryPrimitives.ReadInt32LittleEndian(buffer[4..]);
    }

    private static long UserId(IReadMemory memory, long address)
    {
        // Reads a 16-byte nullable value: the presence byte is at 0 and the Int64 at 8. Absent
        // gives 0, which never counts as the local player's turn.
        Span<byte> buffer = stackalloc byte[16];
        memory.ReadInto(address, buffer);
        return buffer[0] > 1 ? throw new IOException("DRAFT_NULLABLE_INVALID: invalid user presence byte.") :
            buffer[0] == 0 ? 0 : BinaryPrimitives.ReadInt64LittleEndian(buffer[8..]);
    }
}
