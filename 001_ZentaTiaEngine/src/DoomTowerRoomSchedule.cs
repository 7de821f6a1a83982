/*
 * Decides whether today's Doom Tower secret-room attempt can run and which room it targets.
 * IsPlusFiveDay detects a day with a fully observed Advanced Daily quest paying five silver keys.
 * Resolve chains the policy, day, candidate and key-stock gates, returning the first failing gate
 * or the first candidate. SilverHold reuses those gates plus two ledger checks to decide whether
 * silver work should wait, and both share Candidates, so they agree on which rooms count.
 */
namespace ZentaTia.Engine;

using System.Linq;
using ZentaTia.GameRead;

public static class DoomTowerRoomSchedule
{
    public const int AdvancedDailyCategoryId = 16;

    public const int SilverKeyResourceTypeId = 701;
    public const long PlusFiveSilverPrize = 5L;

    public const string SilverHoldReason = "DOOM_TOWER_SILVER_ROOM_PENDING";

    public static bool IsPlusFiveDay(QuestsObservation? quests, DateTime now)
    {
        // A partial quest list could hide the qualifying quest, so an incomplete observation
        // counts as not a plus-five day.
        if (quests is null || quests.TotalCount != quests.Quests.Count)
        {
            return false;
        }
        // The quest must expire exactly at the midnight after now's date: at 14:30 the deadline
        // must be the following 00:00.
        var deadline = now.Date.AddDays(1);
        return quests.Quests.Any(quest =>
            quest.CategoryId == AdvancedDailyCategoryId
            && quest.QuestId > 0
            && quest.StateId is 20 or 30
            && quest.AdvancedDailyTypeId != 1
            && quest.TimeDeadlineUtc == deadline
            && quest.PrizeResources is { } prizes
            && prizes.Any(resource =>
                resource.ResourceTypeId == SilverKeyResourceTypeId
                && resource.Amount == PlusFiveSilverPrize
            )
        );
    }

    public static DoomTowerRoomResolution Resolve(
        DoomTowerState tower,
        DoomTowerPolicy policy,
        QuestsObservation? quests,
        long? silverStock,
        DoomTowerRoomLedger? rooms,
        DateTime now
    )
    {
        // An invalid policy throws FormatException here instead of returning a gate.
        policy.Validate();
        // The first failing gate wins; the first two report no eligible list, the later two report
        // what was found.
        if (!policy.SecretRoomsEnabled)
        {
            return Unavailable(null, "DOOM_TOWER_ROOMS_DISABLED", "secret rooms are disabled in the saved policy; the day's room attempt is a no-op.");
        }
        if (!IsPlusFiveDay(quests, now))
        {
            return Unavailable(null, "DOOM_TOWER_ROOM_NOT_A_PLUS_FIVE_DAY", "no current Advanced Daily quest has an observed reward of five silver keys.");
        }
        var eligible = Candidates(tower, rooms, now);
        if (eligible.Count == 0)
        {
            return Unavailable(Array.Empty<DoomTowerRoomCandidate>(), "DOOM_TOWER_ROOM_NO_CANDIDATE", "no unlocked, uncleared room in the current rotation is eligible (every candidate is completed, still under its 48-hour second-defeat lockout, or the rotation publishes none).");
        }
        const long roomKeyPrice = 1L;
        // Unknown stock fails the same as zero.
        if (silverStock is not ( { } roomStock and >= roomKeyPrice))
        {
            return Unavailable(eligible, "DOOM_TOWER_ROOM_KEYS_INSUFFICIENT", $"the observed silver-key stock ({(silverStock is { } stock ? stock.ToString() : "unknown")}) is below the room's one-key entry price; the room attempt waits for the grant and never purchases.");
        }
        // The list is already ordered, so this is difficulty 2 before 1, lowest chamber first.
        return new(eligible[0], eligible, null, null);
    }

    private static List<DoomTowerRoomCandidate> Candidates(DoomTowerState tower, DoomTowerRoomLedger? rooms, DateTime now)
    {
        var candidates = new List<DoomTowerRoomCandidate>();
        // Difficulty 2 is searched before 1 whatever order the policy holds; a difficulty absent
        // from the tower state is skipped.
        foreach (var difficulty in new[] { 2, 1 })
        {
            var difficultyState = tower.Difficulties.FirstOrDefault(d => d.DifficultyId == difficulty);
            if (difficultyState is null)
            {
                continue;
            }
            // An unknown unlock state excludes a room, while an unknown completion state keeps it.
            foreach (var room in difficultyState.Rooms
                .Where(room => room.Unlocked == true && room.Completed != true)
                .OrderBy(room => room.ChamberNumber))
            {
                // Without a room ledger, no room is treated as locked out.
                if (rooms?.IsLockedOut(room.StageId, now) == true)
                {
                    continue;
                }
                candidates.Add(new(
                    room.StageId,
                    difficulty,
                    room.ChamberNumber,
                    room.OpenStageId,
                    room.OpenStageFloor));
            }
        }
        return candidates;
    }

    /// <summary>
    /// Returns SilverHoldReason only while a room attempt is still due today; unlike Resolve it
    /// skips policy validation and also ends the hold once a clear or an attempt is recorded today.
    /// </summary>
    public static string? SilverHold(DoomTowerState tower, DoomTowerPolicy policy, QuestsObservation? quests, long? silverStock, DoomTowerBlock.SilverLedger silver, DoomTowerRoomLedger? rooms, DateTime now)
    {
        if (!policy.SecretRoomsEnabled)
        {
            return null;
        }
        if (!IsPlusFiveDay(quests, now))
        {
            return null;
        }
        if (ConfirmedClearToday(silver))
        {
            return null;
        }
        if (rooms?.AttemptedToday(now) == true)
        {
            return null;
        }
        if (Candidates(tower, rooms, now).Count == 0)
        {
            return null;
        }
        if (silverStock is not ( { } stock and >= 1))
        {
            return null;
        }
        return SilverHoldReason;
    }

    private static bool ConfirmedClearToday(DoomTowerBlock.SilverLedger silver)
    {
        var state = silver.Read();
        var today = DoomTowerBlock.SilverLedger.DayName(state.Day);
        // Counts only complete entries for the ledger's own day whose stage ends in 801 to 812:
        // stage 3805 gives 805 and counts, 3813 gives 813 and does not.
        return state.Entries.Any(entry =>
        {
            if (entry.Status == "complete" && entry.CompletedDayId == today)
            {
                var offset = entry.StageId % 1000;
                return offset is >= 801 and <= 812;
            }
            return false;
        });
    }

    /// <summary>
    /// A null eligible list becomes empty, so Eligible is never null.
    /// </summary>
    internal static DoomTowerRoomResolution Unavailable(IReadOnlyList<DoomTowerRoomCandidate>? eligible, string gate, string detail) => new(null, eligible ?? Array.Empty<DoomTowerRoomCandidate>(), gate, detail);

    public sealed record DoomTowerRoomResolution(DoomTowerRoomCandidate? Candidate, IReadOnlyList<DoomTowerRoomCandidate> Eligible, string? Gate, string? GateDetail)
    {
        public bool Actionable => Candidate is not null;
    }

    public sealed record DoomTowerRoomCandidate(int StageId, int Difficulty, int ChamberNumber, int OpenStageId, int OpenStageFloor);
}
