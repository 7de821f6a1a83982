/*
 * Reads the Live Arena lobby state through IReadMemory and turns it into a LiveArenaLobby record,
 * throwing IOException with a coded message whenever a field is out of range. Read picks the
 * single open, visible lobby dialog from the supplied views and walks from its context to the
 * battle tab, tier and schedule. It then walks to the user's wrapper, whose matchmaking,
 * daily-progress and reward fields it reads as well. Reads go through one SampleGuard, and Read
 * checks the account id before using the wrapper. At the end it reads the views again to confirm
 * the same lobby is still found, then calls Verify before returning.
 */
using System.Collections.Concurrent;
using System.IO;

namespace ZentaTia.GameRead;

/// <summary>
/// Rewards defaults to null, but Read always passes the list built by ReadRewards, which may be
/// empty.
/// </summary>
public sealed record LiveArenaLobby(int LeagueId, bool HasSchedule, bool WindowOpen,
    DateTime? ScheduleChangesAtUtc, int BattleButtonState, bool BattleButtonEnabled, int TokenPrice,
    bool TestRunActive, bool MatchmakingInProgress, int? MatchmakingRevision,
    LiveArenaDailyProgress? DailyProgress, IReadOnlyList<LiveArenaReward>? Rewards = null);

/// <summary>
/// Id depends on Kind: 0 for daily, a taken count for regular, required wins for daily-win, a step
/// for both milestone kinds, and the taken-chest list length for repeatable.
/// </summary>
public sealed record LiveArenaReward(string Kind, int Id);

/// <summary>
/// ReadDailyProgress guarantees Victories never exceeds Battles and neither is negative.
/// </summary>
public sealed record LiveArenaDailyProgress(int Battles, int Victories, bool RefillTaken);

internal static class LiveArenaLobbyReader
{
    /// <summary>
    /// Used both to match the dialog in FindLobby and as the expected type when Read walks the
    /// dialog context.
    /// </summary>
    public const string ContextClass = "LiveArenaDialogContext";

    public static LiveArenaLobby? Read(IReadMemory memory, IClassLocator locator, long root,
        LayoutManifest layout, string gameAssemblyDigest, long accountId,
        IReadOnlyList<ArenaReader.OpenView> views)
    {
        layout.ValidateGameAssembly(gameAssemblyDigest);
        // Null means no matching dialog is open; more than one match throws instead.
        var view = FindLobby(views);
        if (view is null) return null;
        var guard = new SampleGuard(memory);
        var context = Walk.Typed(guard, view.Context + 32, ContextClass);
        var tab = SemanticWalk.IntProperty(guard, context + layout.O("livearena.lobby.tabIndex"));
        // Tabs 0 to 4 are accepted, but only tab 0 carries the fields below, so any other accepted
        // tab yields null rather than a lobby.
        if (tab is < 0 or > 4) throw new IOException("LIVE_ARENA_TAB_INVALID: Unknown Live Arena tab.");
        if (tab != 0) return null;
        var battle = Walk.Typed(guard, context + layout.O("livearena.lobby.battleTab"), "LiveArenaBattleTabContext");
        var tier = Walk.Typed(guard, battle + layout.O("livearena.lobby.tier"), "LiveArenaTierContext");
        var schedule = Walk.Typed(guard, battle + layout.O("livearena.lobby.schedule"), "LiveArenaCurrentScheduleContext");
        var hasSchedule = SemanticWalk.BoolProperty(guard, schedule + layout.O("livearena.schedule.hasSchedule"));
        var active = SemanticWalk.BoolProperty(guard, schedule + layout.O("livearena.schedule.active"));
        var timer = Walk.Typed(guard, schedule + layout.O("livearena.schedule.timer"), "TimerContext");
        var changed = ReadScheduleChange(guard, timer + layout.O("livearena.timer.timeTo"));
        var league = Walk.Int32(guard, tier + layout.O("livearena.tier.leagueId"));
        var button = SemanticWalk.IntProperty(guard, battle + layout.O("livearena.lobby.buttonState"));
        var enabled = SemanticWalk.BoolProperty(guard, battle + layout.O("livearena.lobby.buttonEnabled"));
        var price = SemanticWalk.IntProperty(guard, battle + layout.O("livearena.lobby.price"));
        var testRun = SemanticWalk.BoolProperty(guard, battle + layout.O("livearena.lobby.testRun"));
        var app = Walk.ResolveApp(guard, root).Item2;
        var wrapperSlot = Walk.UserWrapper(guard, app, gameAssemblyDigest);
        // The wrapper read below belongs to whoever is logged in now, so a different id aborts the
        // sample instead of mixing accounts.
        if (Walk.Int64(guard, Walk.Typed(guard, wrapperSlot + 16, "User") + 16) != accountId)
            throw new IOException("LIVE_ARENA_ACCOUNT_CHANGED: Account identity changed during the observation.");
        var wrapper = Walk.Typed(guard, wrapperSlot + layout.O("livearena.user.wrapper"), "LiveArenaWrapper");
        var queued = guard.Read(wrapper + layout.O("livearena.wrapper.matchmaking"), 1)[0];
        var revisionBytes = guard.Read(wrapper + layout.O("livearena.wrapper.matchmakingRevision"), 8);
        // The first byte flags whether a revision is present and bytes 4 to 7 hold it; for bytes
        // 01 00 00 00 2A 00 00 00 the revision is 42, and a flag byte of 0 gives null.
        int? revision = revisionBytes[0] == 1 ? BitConverter.ToInt32(revisionBytes, 4) : null;
        var validEnum = league is 0 or 1 or 2 or 3 or 4 or 11 or 12 or 13 or 14
            or 21 or 22 or 23 or 24 or 30;
        // Every accepted value is listed explicitly, so any other league number, button state,
        // price, flag byte or a negative revision rejects the whole sample.
        if (!validEnum || button is < 0 or > 2 || price is < 0 or > 100 || queued > 1 ||
            revisionBytes[0] > 1 || revision is < 0) throw new IOException("LIVE_ARENA_LOBBY_INVALID: Invalid league, button, price or matchmaking fields.");
        LiveArenaDailyProgress? progress = ReadDailyProgress(guard, layout, wrapper);
        var rewards = ReadRewards(guard, layout, battle, wrapper);
        // Views are re-read from memory rather than the guard, so a dialog closed or replaced
        // during the walk discards the result.
        if (FindLobby(ArenaReader.ReadViews(memory, locator)) != view)
            throw new IOException("Game state changed during the sample; discarded. Take a fresh sample.");
        guard.Verify();
        return new LiveArenaLobby(league, hasSchedule, active, changed, button, enabled, price,
            testRun, queued == 1, revision, progress, rewards);
    }

    internal static IReadOnlyList<LiveArenaReward> ReadRewards(IReadMemory memory, LayoutManifest layout, long tab, long model)
    {
        var result = new List<LiveArenaReward>();
        long Child(long parent, string field, string type) => Walk.Typed(memory, parent + layout.O(field), type);
        int State(long parent, string field) => SemanticWalk.IntProperty(memory, parent + layout.O(field));
        // The id delegate runs only for state 2, so target fields of entries in any other state
        // are never read.
        void Add(long context, string stateField, string kind, Func<int> id)
        {
            var state = State(context, stateField);
            if (state is < 0 or > 3) throw new IOException("LIVE_ARENA_REWARD_INVALID: Unknown reward state.");
            if (state != 2) return;
            var value = id();
            if (value < 0) throw new IOException("LIVE_ARENA_REWARD_INVALID: Invalid reward target.");
            result.Add(new(kind, value));
        }
        int Regular()
        {
            var data = Child(model, "livearena.wrapper.data", "UpdatableUserLiveArenaData");
            var rewards = Child(data, "livearena.data.rewardData", "UserLiveArenaRewardData");
            // A taken count outside the int range throws OverflowException from the checked cast
            // rather than wrapping.
            return checked((int)Walk.Int64(memory, rewards + layout.O("livearena.rewards.regularTaken")));
        }
        IEnumerable<long> Rows(long parent, string field, string listType, string rowType)
        {
            var wrapper = Child(parent, field, listType);
            var list = Walk.Typed(memory, wrapper + layout.O(listType == "ContextList`1" ? "livearena.reward.contextList" : "livearena.reward.userList"), "List`1");
            var (items, count) = Walk.ListOf(memory, list, 256);
            // Select is lazy, so each row is walked only as the caller's loop reaches it, with at
            // most 256 rows per list.
            return Enumerable.Range(0, count).Select(index => Walk.Typed(memory, items + 32 + index * 8, rowType));
        }
        var daily = Child(tab, "livearena.lobby.dailyQuest", "LiveArenaDailyQuestContext");
        // Daily quest rewards carry no target, so their id is fixed at 0.
        Add(daily, "livearena.reward.dailyState", "daily", () => 0);
        var regular = Child(tab, "livearena.lobby.regularQuest", "LiveArenaRegularQuestContext");
        Add(regular, "livearena.reward.regularState", "regular", Regular);
        foreach (var row in Rows(tab, "livearena.lobby.dailyWins", "ContextList`1", "LiveArenaDailyWinsStageContext"))
            Add(row, "livearena.reward.winsState", "daily-win", () => State(row, "livearena.reward.requiredWins"));
        var milestone = Child(tab, "livearena.lobby.milestone", "LiveArenaMilestoneContext");
        // The general and seasonal milestone lists are read the same way; only the row type and
        // Kind differ.
        foreach (var (field, kind) in new[] { ("livearena.reward.general", "milestone"), ("livearena.reward.seasonal", "seasonal-milestone") })
            foreach (var row in Rows(milestone, field, "UserContextList`1", kind == "milestone" ? "LiveArenaMilestoneGeneralRewardContext" : "LiveArenaMilestoneSeasonalRewardContext"))
                Add(row, "livearena.reward.milestoneState", kind, () => Walk.Int32(memory, row + layout.O("livearena.reward.step")));
        var repeatable = Child(milestone, "livearena.reward.repeatable", "LiveArenaRepeatableChestContext");
        // When the chest is available, the reported id is the number of entries in the
        // taken-chests list, read with a limit of 4096.
        if (SemanticWalk.BoolProperty(memory, repeatable + layout.O("livearena.reward.chestAvailable")))
        {
            var data = Child(model, "livearena.wrapper.data", "UpdatableUserLiveArenaData");
            var seasons = Child(data, "livearena.data.seasons", "UserLiveArenaSeasonsData");
            var rewards = Child(seasons, "livearena.seasons.rewards", "UserLiveArenaSeasonsRewardData");
            var taken = Child(rewards, "livearena.seasons.takenChests", "List`1");
            var count = Walk.ListOf(memory, taken, 4096).Item2;
            result.Add(new("repeatable", count));
        }
        return result;
    }

    private static ArenaReader.OpenView? FindLobby(IReadOnlyList<ArenaReader.OpenView> views)
    {
        ArenaReader.OpenView? found = null;
        foreach (var view in views)
            if (view?.State == 1 && view.Visibility == 1 && view.ContextClass == ContextClass)
            {
                if (found is not null) throw new IOException("LIVE_ARENA_LOBBY_AMBIGUOUS: Multiple Live Arena dialogs.");
                found = view;
            }
        return found;
    }

    private static LiveArenaDailyProgress? ReadDailyProgress(IReadMemory memory, LayoutManifest layout, long model)
    {
        var field = Walk.Typed(memory, model + layout.O("livearena.wrapper.data"), "UpdatableUserLiveArenaData")
            + layout.O("livearena.data.rewardData");
        // A zero pointer in the reward-data slot means no daily progress yet, giving null instead
        // of an error.
        if (Walk.Int64(memory, field) == 0) return null;
        var rewards = Walk.Typed(memory, field, "UserLiveArenaRewardData");
        var battles = Walk.Int32(memory, rewards + layout.O("livearena.rewards.battlesToday"));
        var victories = Walk.Int32(memory, rewards + layout.O("livearena.rewards.victoriesToday"));
        var refill = memory.Read(rewards + layout.O("livearena.rewards.dailyRewardTaken"), 1)[0];
        // For example 5 battles with 6 victories throws, while 5 battles with 3 victories and a
        // refill byte of 1 is accepted as taken.
        if (battles < 0 || victories < 0 || victories > battles || refill > 1)
            throw new IOException("LIVE_ARENA_DAILY_PROGRESS_INVALID: Invalid daily progress fields.");
        return new LiveArenaDailyProgress(battles, victories, refill == 1);
    }

    private static DateTime? ReadScheduleChange(IReadMemory memory, long field) =>
        DecodeUtc(Walk.Int64(memory, field));

    internal static DateTime? DecodeUtc(long raw)
    {
        // The top two bits are cleared before the tick check; raw 0x4000000000000000 plus t gives
        // t ticks and is accepted.
        var ticks = raw & 0x3FFFFFFFFFFFFFFFL;
        // This test comes before the sign check, so a raw value whose only set bit is the top one
        // still returns null rather than throwing.
        if (ticks == 0) return null;
        // Any raw value with the top bit set and nonzero ticks is rejected, as are ticks beyond
        // DateTime.MaxValue.
        if (raw < 0 || ticks > DateTime.MaxValue.Ticks) throw new IOException("LIVE_ARENA_TIMER_INVALID: Timer has no unambiguous UTC instant.");
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
