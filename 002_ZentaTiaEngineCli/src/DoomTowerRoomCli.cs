/*
 * Runs one Doom Tower secret-room attempt, or a dry inspection, for one account in a running
 * client process. Run loads the account's saved policy and polls snapshots through the process's
 * action source. It checks session start time, account id and game build digest before each
 * dispatch. The room schedule then yields either a candidate or a gate; only when there is no gate
 * does it open an engine channel and hand a step function to DoomTowerBlock.RunSecretRoom. Exit
 * codes are 0 for a finished run, dry run or gate, 3 for an unmet navigation precondition, and 1
 * for other listed failures.
 */
using System.Collections.Concurrent;
using ZentaTia.GameRead;
namespace ZentaTia.Engine.Cli;
public static class DoomTowerRoomCli
{
    /// <summary>One room command: the persisted policy's Doom Tower leg, one
    /// serialized dispatch, for the named pinned account on the process level.</summary>
    public static int Run(int pid, long accountId, bool simulate, BattleSquadAssignment single = null)
    {
        // The desktop seam names the dry run simulate and its single staged squad single.
        bool inspectOnly = simulate; BattleSquadAssignment squad = single;
        try
        {
            // The desktop owner supplies the history directory through this variable; it holds
            // both the policy file and the room and silver ledgers.
            string historyDirectory = Environment.GetEnvironmentVariable("IXLERIX_DOOM_TOWER_HISTORY");
            if (historyDirectory == null)
            {
                // A real attempt refuses without the variable. Only the dry run falls back to
                // artifacts/doom-tower under the working directory.
                if (!inspectOnly) throw new IOException("The Doom Tower history directory must be supplied by the desktop owner (IXLERIX_DOOM_TOWER_HISTORY); no room attempt runs without it.");
                historyDirectory = Path.Combine(Directory.GetCurrentDirectory(), "artifacts", "doom-tower");
            }
            // The policy is keyed by account id, so account 12345 reads 12345.policy.json from the
            // history directory.
            string policyPath = Path.Combine(historyDirectory, $"{accountId}.policy.json");
            if (!File.Exists(policyPath)) throw new IOException($"No saved Doom Tower policy for account {accountId} under {historyDirectory}; save it in Areas first.");
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(policyPath));
            DoomTowerPolicy policy = DoomTowerPolicy.Parse(document.RootElement);
            var source = ActionSources.For(pid);
            Func<ClientObservation> serveOnce = () =>
            {
                var serve = source.Serve();
                // A gone or missing snapshot becomes an IOException, which the outer catch reports
                // as DOOM_TOWER_UNAVAILABLE with exit code 1.
                SnapshotRouter.ServeSnapshot snap = (serve.Gone ? null : serve.Snapshot) ?? throw new IOException("The client is unavailable.");
                return snap.State;
            };
            Func<ClientObservation> read = () => SnapshotPoll.Read(serveOnce, Console.WriteLine);
            // The first snapshot's process start time anchors the session; every later identity
            // check compares against this exact value.
            DateTime? startedUtc = read().StartedUtc;
            if (startedUtc == null) throw new IOException("The process creation time is unavailable.");
            DateTime started = startedUtc.Value;
            // Identity check before each dispatch: a session, account or build
            // change refuses with nothing sent.
            Action verifyIdentity = () =>
            {
                ClientObservation now = read();
                if (now.StartedUtc != started) throw new IOException("The client process session changed or its creation time is unavailable.");
                if (now.Account?.AccountId != accountId) throw new IOException("The client account does not match this run or is unreadable.");
                if (now.GameAssemblySha256 != ActionBuild.PinnedDigest) throw new IOException("The game build is not admitted for Doom Tower actions.");
            };
            // Identity is confirmed before the snapshot the schedule will use, so the state below
            // belongs to the pinned account and build.
            verifyIdentity();
            var current = read();
            DoomTowerState tower = (current.Account ?? throw new IOException("The fresh snapshot carries no account state.")).DoomTower;
            var rooms = new DoomTowerRoomLedger(historyDirectory, accountId);
            var utcNow = DateTime.UtcNow;
            // The dry run returns before the tower error check, because PrintInspection prints a
            // tower read error as its own line instead of failing.
            if (inspectOnly)
            {
                PrintInspection(current, tower, policy, rooms, new DoomTowerBlock.SilverLedger(historyDirectory, accountId), utcNow);
                return 0;
            }
            // An unreadable tower state stops the run before any channel opens; this code maps to
            // exit code 3 below.
            if (tower.Error != null) throw new ChannelException("NAV_PRECONDITION_UNMET", "DOOM_TOWER_READ_UNAVAILABLE: " + tower.Error + " Nothing was dispatched.");
            // Quest data that carries an error is passed as null rather than partially, leaving
            // the schedule to treat quests as unknown.
            QuestsObservation quests = current.QuestsError == null ? current.Quests : null;
            DoomTowerRoomSchedule.DoomTowerRoomResolution resolution = DoomTowerRoomSchedule.Resolve(tower, policy, quests, DoomTowerBlock.SilverKeys(current), rooms, utcNow);
            string gate = resolution.Gate;
            // A gate means the schedule declined to pick a room; this is reported and exits 0
            // without opening the channel.
            if (gate != null)
            {
                Console.WriteLine("doom-tower-rooms: " + gate + ": " + resolution.GateDetail);
                return 0;
            }
            using EngineChannel channel = EngineChannel.Open(pid);
            // Popups are closed once, under identity checks, before the first step is sent.
            channel.CloseOfferPopups(verifyIdentity, Console.WriteLine);
            Func<DoomTowerBlock.Request, DoomTowerBlock.Observation> step = request =>
            {
                // Every step except tower-inspect clears offer popups first, re-verifying identity
                // as it does.
                if (request.Step != "tower-inspect") channel.CloseOfferPopups(verifyIdentity, Console.WriteLine);
                // Squad and gear preparation runs only when a single squad was staged, and only
                // just before the room-start step for that step's stage.
                if (squad != null && request.Step == "tower-room-start")
                    ArenaSquadGear.PreparePveTeam(pid, accountId, "doom-tower", request.StageId, squad, channel, read, verifyIdentity, Console.WriteLine).Invoke();
                return channel.DoomTowerStep(request);
            };
            try
            {
                // The already verified snapshot is passed as the starting state; the sleep
                // callback gives a fixed 500 ms pause between polls.
                var outcome = DoomTowerBlock.RunSecretRoom(
                    accountId, policy, read, verifyIdentity,
                    step,
                    new DoomTowerBlock.SilverLedger(historyDirectory, accountId),
                    rooms,
                    () => Thread.Sleep(500),
                    Console.WriteLine,
                    current);
                Console.WriteLine($"doom-tower-rooms: status={outcome.Status} stage={outcome.StageId} difficulty={outcome.Difficulty} expectedKeys={outcome.ExpectedKeys} observedSpend={(outcome.ObservedSpend?.ToString() ?? "-")}");
                // Best-effort return to the Tower home scene after a completed
                // visit; the recorded room outcome stands either way.
                if (outcome.Status is "room-won" or "room-lost")
                {
                    // Identity is re-verified before the extra return-home steps, since they are
                    // sent after the room outcome is already recorded.
                    verifyIdentity();
                    DoomTowerBlockCli.TryReturnToBastion(read, step);
                }
                return 0;
            }
            catch (ChannelException failure) when (!failure.ClosesChannel)
            {
                // On a channel failure that leaves the channel usable, a return to the Tower home
                // scene is attempted, then the failure is rethrown so the outer catch assigns the
                // exit code.
                DoomTowerBlockCli.TryReturnToBastion(read, step);
                throw;
            }
        }
        catch (ChannelException failure)
        {
            Console.Error.WriteLine(failure.Code + ": " + failure.Message);
            // Only NAV_PRECONDITION_UNMET yields 3; every other channel code yields 1.
            return failure.Code == "NAV_PRECONDITION_UNMET" ? 3 : 1;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or System.Text.Json.JsonException)
        {
            // Only the listed exception types are reported here; any other exception propagates
            // out of Run.
            Console.Error.WriteLine("DOOM_TOWER_UNAVAILABLE: " + failure.Message);
            return 1;
        }
    }

    /// <summary>Prints the Doom Tower leg and the room schedule's own
    /// decision (candidate, lockout rows, day journal, silver entries): the
    /// dry diagnostic, issuing no native request. Every unreadable input
    /// reports its own line; nothing is masked as a zero that a gate could
    /// mistake.</summary>
    private static void PrintInspection(ClientObservation observation, DoomTowerState tower, DoomTowerPolicy policy, DoomTowerRoomLedger rooms, DoomTowerBlock.SilverLedger silver, DateTime now)
    {
        // Quest data follows the same rule as in Run, so the dry run matches the real schedule's
        // decision.
        QuestsObservation quests = observation.QuestsError == null ? observation.Quests : null;
        // A null silver key count prints as unknown rather than zero, so it cannot be mistaken for
        // an empty balance.
        Console.WriteLine($"doom-tower-rooms: rotation={tower.StaticRotationId}/{tower.UserRotationId}/{tower.RegionTypeId} " +
            $"silverKeys={(DoomTowerBlock.SilverKeys(observation) is long keys ? keys.ToString() : "unknown")} " +
            $"plusFiveDay={(DoomTowerRoomSchedule.IsPlusFiveDay(quests, now) ? "yes" : "no")} " +
            $"secretRoomsEnabled={(policy.SecretRoomsEnabled ? "yes" : "no")}");
        DoomTowerBlockCli.PrintSilverQuest(observation, now);
        if (tower.Error is { } towerError)
        {
            Console.WriteLine("doom-tower-rooms: " + towerError);
        }
        else
        {
            // The schedule is resolved only when the tower read succeeded, with the same inputs
            // Run would use.
            DoomTowerRoomSchedule.DoomTowerRoomResolution resolution = DoomTowerRoomSchedule.Resolve(tower, policy, quests, DoomTowerBlock.SilverKeys(observation), rooms, now);
            string gate = resolution.Gate;
            Console.WriteLine(gate == null
                ? $"doom-tower-rooms: candidate stage {resolution.Candidate.StageId} (difficulty {resolution.Candidate.Difficulty}, " +
                  $"chamber {resolution.Candidate.ChamberNumber}, opener stage {resolution.Candidate.OpenStageId}); {resolution.Eligible.Count} eligible room(s): " +
                  string.Join("; ", resolution.Eligible.Select(c => $"{c.StageId} d{c.Difficulty} chamber {c.ChamberNumber}"))
                : "doom-tower-rooms: " + gate + ": " + resolution.GateDetail);
        }
        // Lockout rows and the day journal come from the room ledger and are printed whether or
        // not a gate applied.
        DoomTowerRoomLedger.State roomState = rooms.Read();
        Console.WriteLine($"doom-tower-rooms: lockout rows ({roomState.Rooms.Count}): " +
            string.Join("; ", roomState.Rooms.Select(row => $"stage {row.StageId} defeats={row.Defeats} latched={(row.LatchedUtc?.ToString("O") ?? "-")}")));
        Console.WriteLine($"doom-tower-rooms: day journal ({roomState.Days.Count}): " +
            string.Join("; ", roomState.Days.Select(row => $"{row.UtcDay} stage {row.StageId} d{row.Difficulty}")));
        DoomTowerBlock.SilverLedger.State silverState = silver.Read();
        string today = DoomTowerBlock.SilverLedger.DayName(silverState.Day);
        // Only stages whose id modulo 1000 falls between 801 and 812 count as chamber rows; for
        // example, stage 5807 gives 807 and is included, while 5813 is left out.
        var chamberEntries = silverState.Entries.Where(entry => { int chamber = entry.StageId % 1000; return chamber >= 801 && chamber <= 812; }).ToArray();
        // The suffix appears only when some complete entry's CompletedDayId equals the ledger's
        // current day name.
        Console.WriteLine($"doom-tower-rooms: silver ledger day {silverState.Day} chamber rows ({chamberEntries.Length}): " +
            string.Join("; ", chamberEntries.Select(entry => $"{entry.DayId} stage {entry.StageId} d{entry.Difficulty} {entry.Status} spend={(entry.ObservedSpend?.ToString() ?? "-")} completedDay={entry.CompletedDayId ?? "-"}")) +
            (chamberEntries.Any(entry => entry.Status == "complete" && entry.CompletedDayId == today) ? " (a confirmed clear is recorded for " + today + ")" : string.Empty));
    }
}
