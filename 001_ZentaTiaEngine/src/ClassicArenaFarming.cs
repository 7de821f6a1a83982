/*
 * Automates Classic Arena fights one at a time against opponents read from the game's list,
 * driving the game through a caller-supplied step function and persisting each fight as a battle
 * record. Eligible and its family grouping filter opponents by policy, power, status and recent
 * losses, and the local Candidates orders the survivors weakest first. Run opens the arena, then
 * repeats inspect, pick, select, prepare, start, poll and finish, refilling tokens or spending a
 * free page refresh when it has to. Every outcome it cannot confirm is persisted as unknown rather
 * than retried, because a start the game may have accepted must not be sent twice.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

public static class ClassicArenaFarming
{
    /// <summary>Same opponent account offering the same assembly of team leaders. Their order means nothing to Classic Arena.</summary>
    public static bool SameTeam(ClassicArenaBattle battle, ZentaTia.GameRead.ArenaOpponent opponent) =>
        battle.OpponentId == opponent.Id && battle.ChampionIds.OrderBy(id => id).SequenceEqual(opponent.HeroTypeIds.OrderBy(id => id));

    /// <summary>Ids of ten or more are grouped into families by their tens, so an avoid entry names a whole line.</summary>
    public static int ChampionFamilyBase(int id) => id >= 10 ? id - id % 10 : id;

    /// <summary>Checks the game's Classic Arena opponent list before a fight.</summary>
    public static bool Eligible(ZentaTia.GameRead.ArenaOpponent opponent, ClassicArenaPolicy policy, IEnumerable<ClassicArenaBattle> history, long accountId, DateTimeOffset now)
    {
        // Validation runs on every call, including each per-candidate call from Run.
        policy.Validate();
        var avoidBases = policy.AvoidChampionIds.Select(ChampionFamilyBase).ToHashSet();
        // Rejects a non-positive id or power, power above the policy cap, an empty team or one of
        // more than four, any non-positive hero id, any hero in an avoided family, or a nonzero
        // status. With SkipAfterLoss it also rejects an opponent this account lost to less than
        // OpponentSkipHours before now; a loss row without FinishedAt never counts.
        if (opponent.Id < 1 || opponent.TeamPower is < 1 || opponent.TeamPower > policy.MaxOpponentTeamPower || opponent.HeroTypeIds.Count is < 1 or > 4 ||
            opponent.HeroTypeIds.Any(id => id < 1) || opponent.HeroTypeIds.Any(id => avoidBases.Contains(ChampionFamilyBase(id))) || opponent.Status != 0 ||
            policy.SkipAfterLoss && history.Any(b => b.AccountId == accountId && b.OpponentId == opponent.Id && b.Result == "loss" &&
                                                     b.FinishedAt is { } at && now - at < TimeSpan.FromHours(policy.OpponentSkipHours)))
            return false;
        return true;
    }

    /// <summary>Runs one fight at a time; unknown worker state cannot retry the mutating step.</summary>
    public static bool Run(long accountId, ClassicArenaPolicy policy, Func<ZentaTia.GameRead.ArenaListSnapshot> readList, Func<string, long, State> step,
        Action validateIdentity, Func<ClassicArenaBattle[]> history, Action<ClassicArenaBattle> persist, Action wait, Action<string> log,
        Func<DateTimeOffset>? clock = null, Func<bool>? tryRefill = null, Action? clearPopups = null,
        IEnumerable<long>? excludedOpponentIds = null, Func<bool>? shouldPause = null,
        Action? prepareGear = null,
        Func<IReadOnlyList<ClassicArenaObjectives.Progress>>? readAdvanced = null,
        Func<ClassicArenaObjectives.Progress, long, State>? prepareAdvanced = null, Func<ClassicArenaObjectives.MaterialProgress?>? readMaterials = null,
        Action? preparePreset = null)
    {
        policy.Validate();
        clock ??= () => DateTimeOffset.UtcNow;
        // A BattleLimit of zero means no fight cap.
        int limit = policy.BattleLimit == 0 ? int.MaxValue : policy.BattleLimit;
        validateIdentity();
        var current = Open();
        // Seeded with the caller's exclusions, then grown with every opponent fought, so no id is
        // picked twice in one run.
        var attempted = new HashSet<long>(excludedOpponentIds ?? []);
        // The free refresh is spent at most once until the next fight; an unchanged page after it is
        // not treated as success.
        bool freeRefreshSpent = false;
        for (int sequence = 0; sequence < limit; sequence++)
        {
            if (shouldPause?.Invoke() == true)
                return false;
            validateIdentity();
            // Each pass re-inspects first, so a fight or refill that left the game elsewhere is
            // caught here instead of being acted on.
            current = step("inspect", 0L);
            if (current.StateName != "list")
                throw new IOException("Classic Arena is not at an idle opponent list.");
            var snapshot = readList();
            if (snapshot is null || snapshot.Tag)
            {
                // On the first pass nothing has happened yet, so the failure is raised as not
                // executed; after a fight it only ends the run.
                if (sequence == 0)
                    throw new StepNotExecutedException("read-list", "Classic Arena opponent list is unavailable.");
                log("Classic Arena: opponent list is unavailable after the last settled fight; stopping.");
                return false;
            }
            // Lowest team power first, ties broken by lowest id.
            var opponent = Candidates(snapshot).FirstOrDefault();
            // Refill only when there is an opponent to fight or a free refresh to use.
            if (current.Tokens <= 0 && (opponent is not null || snapshot.FreeRefresh is true))
            {
                validateIdentity();
                if (shouldPause?.Invoke() == true)
                    return false;
                if (tryRefill is null || !tryRefill())
                {
                    log("Classic Arena: no tokens or eligible inbox refills.");
                    return false;
                }
                current = step("inspect", 0L);
                if (current.StateName != "list" || current.Tokens < 1)
                    throw new IOException("Inbox refill was not reconciled to usable arena tokens.");
                log(ActionSummary.Format(new { kind = "arena-yield", reason = "refill" }));
                // Returning true after a refill hands control back to the caller instead of
                // fighting on in this run.
                return true;
            }
            if (opponent is null)
            {
                if (!freeRefreshSpent && snapshot.FreeRefresh is true && current.Tokens > 0)
                {
                    log("Classic Arena: no eligible opponents; using the game's free page refresh.");
                    // Kept so the poll below can tell a new page from the old one by comparing id
                    // sets.
                    var previousIds = snapshot.Opponents.Select(o => o.Id).ToHashSet();
                    freeRefreshSpent = true;
                    clearPopups?.Invoke();
                    validateIdentity();
                    if (shouldPause?.Invoke() == true)
                        return false;
                    current = step("refresh", 0L);
                    log(ActionSummary.Format(new { kind = "arena-refresh" }));
                    wait();
                    var deadline = clock().AddSeconds(15);
                    ZentaTia.GameRead.ArenaListSnapshot? refreshed = null;
                    bool stablePage = true;
                    // Polls at most 60 times within 15 seconds until the id set differs.
                    for (int poll = 0; poll < 60 && clock() < deadline; poll++)
                    {
                        validateIdentity();
                        current = Expect(step("inspect", 0L), "list");
                        var page = readList();
                        // stablePage reflects only the latest read, so a timeout after a good but
                        // unchanged read is a plain stop, while a timeout after a failed read is
                        // an error.
                        if (page is { Tag: false } changedPage)
                        {
                            stablePage = true;
                            if (!changedPage.Opponents.Select(o => o.Id).ToHashSet().SetEquals(previousIds)) { refreshed = changedPage; break; }
                        }
                        else stablePage = false;
                        wait();
                    }
                    if (refreshed is null)
                    {
                        if (!stablePage)
                            throw new IOException("Classic Arena opponent list is unavailable.");
                        log("Classic Arena: the free refresh left the page unchanged; stopping.");
                        return false;
                    }
                    log(ActionSummary.Format(new { kind = "arena-yield", reason = "refresh" }));
                    // A changed page also ends this run with false; the next run sees the new
                    // opponents.
                    return false;
                }
                // Picks the message by case: refresh already spent, refresh known unavailable,
                // availability unknown, or no tokens left to fight after refreshing.
                log("Classic Arena: no eligible opponents; " + (freeRefreshSpent ? "the refreshed page still offers none."
                    : snapshot.FreeRefresh is false ? "the free refresh is not available and none is purchased." : snapshot.FreeRefresh is null ? "free-refresh availability is unknown, so no refresh is attempted." : "no tokens remain, so the free refresh is not used."));
                return false;
            }
            // Only incomplete quests are kept, so completed ones are never prepared for or
            // credited.
            var advancedBefore = (readAdvanced?.Invoke() ?? []).Where(quest => !quest.Complete).ToArray();
            if (!SelectOpponent(opponent))
                return false;
            if (preparePreset is not null)
                preparePreset();
            // Any stops at the first non-daily quest whose preparation reports qualified, so later
            // quests are not prepared.
            bool prepareAdvancedQuestTeam = prepareAdvanced is not null && advancedBefore.Where(quest => quest.PrototypeId != 5365002).Any(quest => prepareAdvanced(quest, opponent.Id).QuestQualified == true);
            if (prepareGear is not null)
                prepareGear();
            if (shouldPause?.Invoke() == true)
                return false;
            var dailyBefore = advancedBefore.SingleOrDefault(quest => quest.PrototypeId == 5365002);
            bool advancedQualified = false;
            // Applies only when no other quest team was prepared, the daily quest did not qualify,
            // own power is known and positive, and some candidate is stronger than that power.
            if (!prepareAdvancedQuestTeam && dailyBefore is not null && prepareAdvanced is not null && prepareAdvanced(dailyBefore, opponent.Id) is { QuestQualified: false, OwnTeamPower: { } ownPower and > 0 } &&
                Candidates(snapshot).Any(candidate => candidate.TeamPower > ownPower))
            {
                if (shouldPause?.Invoke() != true)
                {
                    // Leaving to the hub and reopening resets the selection so a different
                    // opponent can be picked.
                    Expect(step("bastion", 0L), "bastion");
                    Open();
                    var retryList = readList();
                    if (retryList is null || retryList.Tag)
                        throw new StepNotExecutedException("read-list", "Classic Arena opponent list is unavailable after the power check.");
                    var qualifying = Candidates(retryList).FirstOrDefault(candidate => candidate.TeamPower > ownPower);
                    // Falls back to the weakest candidate when none beats own power; in that case
                    // the fight is not marked quest-qualified.
                    var retryOpponent = qualifying ?? Candidates(retryList).FirstOrDefault();
                    if (retryOpponent is null) return false;
                    opponent = retryOpponent;
                    if (!SelectOpponent(opponent))
                        return false;
                    if (preparePreset is not null)
                        preparePreset();
                    if (prepareGear is not null)
                        prepareGear();
                    if (shouldPause?.Invoke() == true)
                        return false;
                    // A stronger opponent was chosen, so the final squad must confirm the quest;
                    // otherwise the fight is refused before any start.
                    if (qualifying is not null && prepareAdvanced(dailyBefore, opponent.Id).QuestQualified != true)
                        throw new StepNotExecutedException("quest-team", "Classic Arena could not confirm a higher-power opponent against the final squad.");
                    advancedQualified = qualifying is not null;
                }
            }
            var materialsBefore = ReadMaterials();
            if (shouldPause?.Invoke() == true)
                return false;
            // Marked attempted before the start, so even a failed fight is not picked again in
            // this run.
            attempted.Add(opponent.Id);
            freeRefreshSpent = false;
            var battle = new ClassicArenaBattle(Guid.NewGuid().ToString("N"), accountId, opponent.Id, opponent.Name, opponent.Clan,
                opponent.TeamPower, [.. opponent.HeroTypeIds], clock(), null, "pending", advancedQualified);
            // The pending row is persisted before the start is sent, so an interrupted run still
            // leaves a record of the attempt.
            persist(battle);
            log(JsonSerializer.Serialize(battle, ActivityJson.StrictCamelCase));
            bool started = false;
            try
            {
                validateIdentity();
                // started flips only after step returns, which is what lets the first catch tell
                // an untaken start from a later failure.
                current = step("start", opponent.Id);
                started = true;
            // The battle id captured here must stay the same on every later inspection, tying the
            // result to this start.
            if (string.IsNullOrWhiteSpace(current.BattleId) || current.OpponentId != opponent.Id)
                throw new IOException("Classic Arena start has no correlated battle identity.");
            string battleId = current.BattleId;
            var deadline = clock().AddMinutes(10);
            int inspectCancels = 0;
            const int maxInspectCancels = 4;
            // Polls until the result screen, bounded by 1200 commands and ten minutes.
            for (int command = 0; current.StateName != "result"; command++)
            {
                if (command >= 1200 || clock() >= deadline) throw new IOException("Classic Arena outcome is unknown; no retry.");
                wait();
                validateIdentity();
                try { current = step("inspect", opponent.Id); }
                catch (StepNotExecutedException exception) when (exception.Step == "inspect")
                {
                    // The worker cancelled this inspection, so nothing mutated and the battle may still be
                    // settling; carry on under the deadline, bounded by consecutive cancellations.
                    if (++inspectCancels >= maxInspectCancels)
                        throw new IOException($"Classic Arena battle result could not be read after {inspectCancels} consecutive inspection cancellations.", exception);
                    if (inspectCancels == 1) log("Classic Arena: battle inspection was cancelled; taking a fresh read of the submitted fight.");
                    continue;
                }
                // Only consecutive cancellations count; any successful read resets the counter.
                inspectCancels = 0;
                if (current.BattleId != battleId || current.OpponentId != opponent.Id) throw new IOException("Classic Arena result identity changed.");
            }
            if (current.StateName != "result" || current.Result is not ("win" or "loss" or "draw"))
                throw new IOException("Classic Arena outcome is unknown; no retry.");
            // From here Result is no longer pending, so a failure in the finish step or quest
            // checks does not overwrite the settled outcome with unknown.
            battle = battle with { Result = current.Result, FinishedAt = clock() };
            var magisteel = current.Magisteel;
            // Settled before the finish step, so the real result is stored even if leaving the
            // result screen fails.
            Settle(battle);
            validateIdentity();
            Expect(step("finish", opponent.Id), "list");
            // Materials only for a win with a reported Magisteel payout.
            if (materialsBefore is { Complete: false } material && magisteel is > 0 && battle.Result == "win")
                Credit(material, magisteel.Value);
            if (advancedBefore.Length > 0 && readAdvanced is not null)
            {
                var afterBattle = readAdvanced();
                foreach (var before in advancedBefore)
                    if (afterBattle.Any(quest => ClassicArenaObjectives.Credits(before, quest, battle.Result)))
                        log($"Classic Arena Advanced quest {before.PrototypeId} credited by Raid (1/1).");
            }
            // A fight fought for the daily quest ends the run after it is recorded.
            if (advancedQualified) return false;
            }
            catch (StepNotExecutedException exception) when (exception.Step == "start" && !started)
            {
                // The worker never took the start command, so no fight was submitted: record it inert
                // instead of leaving a pending row, fail the activity, and let a later run retry.
                Settle(battle with { Result = "not-executed", FinishedAt = clock() });
                // Rethrown after recording, so the caller still sees the activity fail.
                log("Classic Arena: the game thread did not take the start before the dispatch bound; no fight was submitted, nothing is retried, and the team stays eligible.");
                throw;
            }
            catch
            {
                // Whatever cut the fight off stays an unknown outcome: a start the game may have processed
                // must never be retried.
                if (battle.Result == "pending") Settle(battle with { Result = "unknown", FinishedAt = clock() });
                throw;
            }
        }
        // Reached only when the fight limit is used up.
        return false;
        // Material reads are optional: read failures of these three kinds become null and a log
        // line instead of stopping the run.
        ClassicArenaObjectives.MaterialProgress? ReadMaterials()
        {
            try { return readMaterials?.Invoke(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ChannelException)
            {
                log("Classic Arena material quest read unavailable (" + exception.Message + ").");
                return null;
            }
        }
        // Re-reads the material quest up to four times, waiting between reads, to see whether the
        // Magisteel win was counted.
        void Credit(ClassicArenaObjectives.MaterialProgress before, int magisteel)
        {
            const int maxConfirmations = 4;
            for (int attempt = 0; attempt < maxConfirmations; attempt++)
            {
                var after = ReadMaterials();
                // A failed read or a progress record that no longer matches the earlier one stops
                // confirmation as unverified.
                if (after is null || !before.Matches(after)) break;
                if (ClassicArenaObjectives.CreditsMaterials(before, after, magisteel, "win"))
                {
                    // The reported progress is capped at 30 even if the collected count is higher.
                    log($"Classic Arena earned {magisteel} Magisteel. Advanced quest {5367003} reached {Math.Min(after.Collected, 30L)}/30.");
                    return;
                }
                // Stops early once the quest completes or the count moved without matching the
                // credit, since waiting longer would not change the verdict.
                if (after.Complete || after.Collected != before.Collected || attempt + 1 == maxConfirmations)
                    break;
                wait();
            }
            log($"Classic Arena earned {magisteel} Magisteel. Advanced quest {5367003} credit is unverified.");
        }
        // Every final outcome goes through here, so the persisted row and the log always agree.
        void Settle(ClassicArenaBattle settled)
        {
            persist(settled);
            log(ActionSummary.Format(new { kind = "arena-fight", fight = settled }));
        }
        State Expect(State current, string expected, long target = 0)
        {
            // Polls at most 60 times within 30 seconds; the step already passed in counts as the
            // first look.
            var deadline = clock().AddSeconds(30);
            for (int poll = 0; current.StateName != expected && poll < 60 && clock() < deadline; poll++)
            {
                wait();
                validateIdentity();
                current = step("inspect", target);
            }
            // Only inspections are repeated here, never the command that led to this state.
            if (current.StateName != expected) throw new IOException($"Classic Arena did not reach {expected}; no mutation retried.");
            return current;
        }
        State Open()
        {
            // A leftover confirm dialog would block the navigation buttons, so clear popups before
            // reading the arena's phase.
            clearPopups?.Invoke();
            var opened = step("open", 0L);
            // A recover state means the arena could not open directly, so the hub is reached first
            // and the open is tried once more.
            if (opened.StateName == "recover")
            {
                Expect(step("bastion", 0L), "bastion");
                // The recovery returns to the hub; clear popups again before reopening the arena.
                clearPopups?.Invoke();
                opened = step("open", 0L);
            }
            return Expect(opened, "list");
        }
        // History and the clock are read again on every enumeration, so each call reflects fights
        // persisted earlier in this run.
        IEnumerable<ZentaTia.GameRead.ArenaOpponent> Candidates(ZentaTia.GameRead.ArenaListSnapshot snapshot) => snapshot.Opponents
            .Where(o => !attempted.Contains(o.Id) && Eligible(o, policy, history(), accountId, clock()))
            .OrderBy(o => o.TeamPower).ThenBy(o => o.Id);
        bool SelectOpponent(ZentaTia.GameRead.ArenaOpponent opponent)
        {
            validateIdentity();
            // Re-reading just before selecting catches a team whose heroes, in the same order, or
            // power changed since it was chosen, or that stopped being eligible.
            var snapshot = readList()?.Opponents.SingleOrDefault(o => o.Id == opponent.Id);
            if (snapshot is null || !snapshot.HeroTypeIds.SequenceEqual(opponent.HeroTypeIds) || snapshot.TeamPower != opponent.TeamPower ||
                !Eligible(snapshot, policy, history(), accountId, clock()))
                throw new IOException("Selected Classic Arena team changed or cannot be revalidated.");
            if (shouldPause?.Invoke() == true)
                return false;
            Expect(step("select", opponent.Id), "selected", opponent.Id);
            wait();
            // A pause requested during the select wait also makes the caller stop before preparing
            // or starting.
            return shouldPause?.Invoke() != true;
        }
    }
    /// <summary>
    /// Result and Tokens come from the latest step; QuestQualified, OwnTeamPower and Magisteel are
    /// optional and stay null when a step does not report them.
    /// </summary>
    public sealed record State(string StateName, string BattleId, long OpponentId, string Result, int Tokens, bool? QuestQualified = null, int? OwnTeamPower = null, int? Magisteel = null);
}
