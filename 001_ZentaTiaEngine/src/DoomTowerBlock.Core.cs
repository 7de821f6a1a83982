/*
 * Stores each account's Doom Tower block reservations as one JSON file and checks the whole file
 * whenever it is read. Read gives a fresh state if no file exists. Otherwise it deserializes the
 * file and checks the day range, the gold value, each entry, duplicate entries and the loss latch,
 * throwing IOException on the first problem it finds. LatchLoss and ClearLossLatch each read the
 * full validated state and write it back through Put with only the latch fields changed, so a
 * corrupt file makes them fail as well.
 */
namespace ZentaTia.Engine;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

public static partial class DoomTowerBlock
{
	/// <summary>
	/// Read rejects a stored loss-latch session longer than this many characters.
	/// </summary>
	private const int MaxLossLatchSessionLength = 64;

	public sealed partial record Entry(
		int StageId,
		int Difficulty,
		int ExpectedKeys,
		string DayId,
		long? GoldBefore,
		string Rotation,
		string Status,
		string RunId,
		int? ObservedSpend,
		string CompletedDayId,
		BoundBlock Background = null,
		bool FinishAckRequested = false,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		DateTime? BossStartRequestedUtc = null,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		DateTime? ReservationCreatedUtc = null,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		string KeyGrantPeriodUtc = null,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
		bool ObservedCompletion = false,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		ResourceSpendQuest.Progress AdvancedSilverQuestBefore = null);

	public sealed record State(
		long? LastGold,
		int Day,
		Entry[] Entries,
		string LossLatchedDay,
		string LossLatchedSession,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		string KeyGrantPeriodUtc = null);

	public sealed partial class Ledger : ILedgerWriter
	{
		private readonly string file;

		/// <summary>
		/// The account id must be 1 or more. The root directory is created if needed, and each
		/// account gets its own file under it.
		/// </summary>
		public Ledger(string root, long accountId)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException(nameof(accountId));
			Directory.CreateDirectory(root);
			file = Path.Combine(root, accountId + ".doom-tower-blocks.json");
		}

		/// <summary>
		/// DayName(3) gives "tower-day-3", the form Read requires for LossLatchedDay.
		/// </summary>
		public static string DayName(int day) => $"tower-day-{day}";

		public State Read()
		{
			if (!File.Exists(file))
				return new State(null, 1, Array.Empty<Entry>(), null, null);
			var archive = JsonSerializer.Deserialize<Archive>(File.ReadAllText(file), ActivityJson.StrictCamelCase)
				?? throw new IOException("Invalid Doom Tower block ledger.");
			// Day must lie between 1 and 366000. LastGold may be null but never negative.
			if (archive.Day is < 1 or > 366000
				|| archive.LastGold is < 0
				|| !ValidKeyGrantPeriod(archive.KeyGrantPeriodUtc))
				throw new IOException("Doom Tower block ledger has an invalid day or stock observation.");
			var entries = archive.Entries;
			// Status drives the consistency checks. A "complete" entry needs both ObservedSpend
			// and CompletedDayId. Any other status must leave RunId, ObservedSpend and
			// CompletedDayId all null. A Background, when present, needs a "D"-format GUID run id
			// and 1 to 9 stages, and its first stage must equal the entry's StageId.
			if (entries.Any(e => e.StageId <= 0
				|| e.ExpectedKeys < 0 || e.ExpectedKeys > MaxSilverBackgroundBattles
				|| e.Difficulty is not (1 or 2)
				|| string.IsNullOrWhiteSpace(e.DayId)
				|| e.DayId.Length > 32
				|| e.Status is not ("pending" or "complete" or "unknown" or "refused" or "lost" or "retired")
				|| (e.BossStartRequestedUtc is { } request && request.Kind != DateTimeKind.Utc)
				|| (e.ReservationCreatedUtc is { } created && created.Kind != DateTimeKind.Utc)
				|| !ValidKeyGrantPeriod(e.KeyGrantPeriodUtc)
				|| (e.ObservedSpend is { } spend && (spend < 0 || spend > e.ExpectedKeys))
				|| e.Background is { } background
				&& (!Guid.TryParseExact(background.RunId, "D", out _)
					|| background.Stages is not { Length: > 0 and <= 9 } stages
					|| stages[0] != e.StageId
					|| (background.BotSession is { Length: > 64 })
					|| (background.ProcessStartedUtc is { } started
						&& started.Kind != DateTimeKind.Utc))
				|| (e.Status != "complete"
					&& (e.RunId != null
						|| e.ObservedSpend is not null
						|| e.CompletedDayId != null))
				|| (e.Status == "complete"
					&& (!e.ObservedSpend.HasValue || e.CompletedDayId is null))
				|| (e.Status == "complete"
					&& e.RunId is null
					&& !e.ObservedCompletion
					&& e.StageId % 1000 % MaxSilverBackgroundBattles != 0)
				|| e.Rotation is not { Length: > 0 and <= 64 }))
				throw new IOException("Doom Tower block ledger has invalid reservations.");
			// Entries are unique by the pair of StageId and DayId. Stage 5 may appear on two
			// different days, but not twice on the same day.
			if (entries.Select(e => (e.StageId, e.DayId)).Distinct().Count() != entries.Length)
				throw new IOException("Doom Tower block ledger has duplicate block reservations.");
			var day = archive.LossLatchedDay;
			// A null day requires a null session. Otherwise the day must look like "tower-day-12",
			// while "tower-day-x" or a bare "tower-day-" fails the integer parse.
			if (day == null
				? archive.LossLatchedSession != null
				: day.Length is 0 or > 32
					|| !day.StartsWith("tower-day-", StringComparison.Ordinal)
					|| !int.TryParse(day["tower-day-".Length..], out _)
					|| archive.LossLatchedSession is { Length: > MaxLossLatchSessionLength })
				throw new IOException("Doom Tower block ledger has an invalid loss latch.");
			return new State(archive.LastGold, archive.Day, entries,
				archive.LossLatchedDay, archive.LossLatchedSession, archive.KeyGrantPeriodUtc);
		}

		public void LatchLoss(int day, string session)
		{
			var state = Read();
			// Every field except the two latch fields carries over unchanged from the state just
			// read.
			Put(state with
			{
				LossLatchedDay = DayName(day),
				LossLatchedSession = session,
			});
		}

		public void ClearLossLatch()
		{
			var state = Read();
			Put(state with
			{
				LossLatchedDay = null,
				LossLatchedSession = null,
			});
		}
	}
}
