/*
 * Parses a command line for a team dispatch against a running game process, then drives
 * GrimForestTeamLoop with memory observations and a helper channel that sends the team. Run first
 * admits a snapshot and binds the process start time, anchor root, game module base and build
 * digest into captured locals. Every later observation is checked against that binding, and
 * several independent dialog reads are folded into one Observation. The submit callback records
 * whether the helper was ever called, so a later failure exits 1 as uncertain and an earlier one
 * exits 3 as refused. With --inspect, one observation is printed and no channel is opened.
 */
namespace ZentaTia.Engine.Cli;

using System.ComponentModel;
using System.IO;

/// <summary>
/// Grim Forest team submission.  It observes the selection screen, asks the helper to dispatch the
/// team for the requested difficulty and slot, then polls for the game's own screen transition.
/// </summary>
internal static class GrimForestTeamCli
{
	/// <summary>Observation polls, 250ms apart.</summary>
	private const int MaxPolls = 12;

	/// <summary>
	/// Accepts exactly "--grim-forest-team pid account difficulty slot" plus an optional trailing
	/// "--inspect". Five arguments give Inspect false and six give Inspect true; any other shape or
	/// value returns false with parsed left null.
	/// </summary>
	internal static bool TryParseArguments(string[] args, out Arguments? parsed)
	{
		parsed = null;
		// The count is tested before args[0] is indexed, so an empty array is rejected without an
		// index error.
		if (args.Length is < 5 or > 6 || args[0] != "--grim-forest-team")
		{
			return false;
		}

		// Short-circuit order stops at the first bad field: the account must be positive, the
		// difficulty 1 or 2, and the slot 1 through 403 inclusive. For example, slot 404 or
		// difficulty 3 fails here.
		if (!PidGrammar.TryParse(args[1], out var pid)
			|| !long.TryParse(args[2], out var accountId) || accountId <= 0
			|| !int.TryParse(args[3], out var difficultyId) || difficultyId is not (1 or 2)
			|| !int.TryParse(args[4], out var slotId) || slotId is < 1 or > 403)
		{
			return false;
		}

		if (args.Length == 6 && args[5] != "--inspect")
		{
			return false;
		}

		// Inspect can be taken from the length alone because the check above already rejected any
		// other sixth argument.
		parsed = new Arguments(pid, accountId, difficultyId, slotId, Inspect: args.Length == 6);
		return true;
	}

	/// <summary>Snapshot must be validated, from the bound process lifetime, bound to the requested account, and on the pinned build.</summary>
	internal static string? Admit(
		ZentaTia.GameRead.ClientObservation snapshot,
		long accountId,
		DateTime startedUtc)
	{
		// Returns null when admitted, otherwise a refusal message. Checks run in the order status,
		// start time, account, build, so only the first failing one is reported.
		if (snapshot.Status != "candidate-state-validated")
		{
			return $"GRIM_FOREST_TEAM_SNAPSHOT_UNAVAILABLE: the fresh read is '{snapshot.Status}' ({snapshot.Detail ?? "no detail"}).";
		}

		if (snapshot.StartedUtc != startedUtc)
		{
			return "GRIM_FOREST_PROCESS_CHANGED: the process start time differs from the bound lifetime.";
		}

		// A snapshot with no Account compares null against the id and is refused.
		if (snapshot.Account?.AccountId != accountId)
		{
			return $"GRIM_FOREST_ACCOUNT_CHANGED: the fresh read does not publish account {accountId}.";
		}

		if (snapshot.GameAssemblySha256 != ZentaTia.GameRead.ResourceCatalog.BuildSha256)
		{
			return "GRIM_FOREST_TEAM_BUILD_UNSUPPORTED: the game build is not admitted for this team layout.";
		}

		return null;
	}

	/// <summary>
	/// A helper refusal for unmet navigation preconditions means no click was sent: safe to re-plan
	/// against a re-read.  Anything else is ambiguous about the click.
	/// </summary>
	internal static GrimForestTeamLoop.Submit Decision(ChannelException? failure) => failure is null
		? GrimForestTeamLoop.Submit.Success
		: failure.Code == "NAV_PRECONDITION_UNMET"
			? GrimForestTeamLoop.Submit.RetryPlanning
			: GrimForestTeamLoop.Submit.Uncertain;

	/// <param name="result">The loop's outcome.</param>
	/// <returns>
	/// <c>0</c> success, <c>4</c> already at rest, <c>3</c> refused before a click, <c>1</c> a click
	/// was sent but completion is unknown.
	/// </returns>
	internal static int ExitCode(GrimForestTeamLoop.Result result) => result.State switch
	{
		"complete" => 0,
		"noop" => 4,
		"refused" => 3,
		_ => 1,
	};

	/// <summary>
	/// The locals below are captured by the nested functions and lambdas. started, root, gameBase
	/// and digest stay empty until the first admitted snapshot fills them.
	/// </summary>
	public static int Run(Arguments args)
	{
		var source = ActionSources.For(args.Pid);
		DateTime? started = null;
		var root = 0L;
		var gameBase = 0L;
		string? digest = null;

		// Ctrl+C: a pending cancel makes the submit step re-plan without the next helper call, which
		// is where a click would be issued.
		var cancelled = false;
		// Setting e.Cancel keeps Ctrl+C from ending the process. The flag is only observed by the
		// loop through the submit and cancel callbacks.
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			cancelled = true;
		};

		// Once the helper ran, the only honest answer left is "unknown" — never "refused, safe to retry."
		var submitted = false;

		try
		{
			// Diagnostic only: the latest dialog, overlay and squad observations.
			// Neither feeds the admission or click path.
			ZentaTia.GameRead.GrimForestTeamDialogObservation? dialogInspection = null;
			ZentaTia.GameRead.GrimForestRollOverlayObservation? overlayInspection = null;
			ZentaTia.GameRead.GrimForestSquadSelectionObservation? squadInspection = null;

			// Throws IOException when the source serves no snapshot state or the snapshot is
			// refused. On success it returns the snapshot that was checked.
			ZentaTia.GameRead.ClientObservation Snapshot()
			{
				var snapshot = SnapshotPoll.Read(
					() => source.Serve().Snapshot?.State
						?? throw new IOException("GRIM_FOREST_TEAM_SNAPSHOT_UNAVAILABLE: the client has no fresh snapshot."),
					null,
					4,
					500,
					null);
				// On the first call the start time comes from the snapshot itself, so Admit's
				// lifetime check passes trivially. Later calls compare against the bound value and
				// catch a restarted process.
				var startedUtc = started ?? snapshot.StartedUtc
					?? throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the snapshot has no process start time.");
				if (Admit(snapshot, args.AccountId, startedUtc) is { } refusal)
				{
					throw new IOException(refusal);
				}

				// Binding happens once. root, gameBase and digest are assigned only here, so
				// ReadObservation depends on Snapshot having succeeded at least once before it
				// runs.
				if (started is null)
				{
					started = snapshot.StartedUtc;
					var resolution = source.Resolution(started.Value)
						?? throw new IOException("GRIM_FOREST_TEAM_ANCHOR_UNAVAILABLE: the read session has no validated AppModel root.");
					// The resolution must name the same pid and start time, so an anchor slot from
					// another process generation is never used as root.
					if (resolution.Pid != args.Pid || resolution.ProcessStartedUtc != started.Value)
					{
						// A stale state file from another generation must not name this process root.
						throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the resolution state belongs to another process generation.");
					}

					root = resolution.AnchorSlot;
					// The module name match ignores case, and its base address is passed to the
					// model reader.
					var module = snapshot.Modules.FirstOrDefault(
						m => m.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
						?? throw new IOException("GRIM_FOREST_TEAM_GAME_MODULE_MISSING: GameAssembly.dll is not in the snapshot.");
					gameBase = module.Base;
					digest = snapshot.GameAssemblySha256;
				}

				return snapshot;
			}

			GrimForestTeamLoop.Observation ReadObservation(ZentaTia.GameRead.ProcessMemory memory)
			{
				// The process creation time is compared before and after each reader. A process
				// that restarts mid-read raises PROCESS_CHANGED instead of mixing data from two
				// lifetimes.
				if (memory.CreationTimeFileTime() != started!.Value.ToFileTimeUtc())
				{
					throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");
				}

				var model = new ZentaTia.GameRead.GrimForestReader(memory).Read(root, gameBase, digest!);
				var account = new ZentaTia.GameRead.AccountReader(memory).Read(root, false, digest);
				// The account reader and the model must agree with each other and with the
				// requested account. Otherwise the observation is abandoned.
				if (account.AccountId != model.AccountId || model.AccountId != args.AccountId)
				{
					throw new IOException("GRIM_FOREST_ACCOUNT_CHANGED: the account changed between the model and dialog reads.");
				}

				// A failed dialog read does not abort the observation: its message becomes the dialog cause.
				ZentaTia.GameRead.GrimForestTeamDialogObservation? dialog = null;
				string? readFailure = null;
				// Only the four listed exception types are turned into a cause string here;
				// anything else propagates out of the observation.
				try
				{
					dialog = new ZentaTia.GameRead.GrimForestTeamDialogReader(
						memory,
						new ZentaTia.GameRead.ClassLocator(memory)).Read(digest!);
				}
				catch (Exception failure) when (failure is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
				{
					readFailure = failure.Message;
				}

				if (memory.CreationTimeFileTime() != started!.Value.ToFileTimeUtc())
				{
					throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the dialog read.");
				}

				// The roll overlay is read independently; a failure becomes the overlay cause.
				ZentaTia.GameRead.GrimForestRollOverlayObservation? overlay = null;
				string? overlayFailure = null;
				try
				{
					overlay = new ZentaTia.GameRead.GrimForestRollOverlayReader(
						memory,
						new ZentaTia.GameRead.ClassLocator(memory)).Read(digest!);
				}
				catch (Exception failure) when (failure is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
				{
					overlayFailure = failure.Message;
				}

				if (memory.CreationTimeFileTime() != started!.Value.ToFileTimeUtc())
				{
					throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the overlay read.");
				}

				// The squad selection is read independently; a failure becomes the squad cause.
				ZentaTia.GameRead.GrimForestSquadSelectionObservation? squad = null;
				string? squadFailure = null;
				try
				{
					squad = new ZentaTia.GameRead.GrimForestSquadSelectionReader(
						memory,
						new ZentaTia.GameRead.ClassLocator(memory)).Read(digest!);
				}
				catch (Exception failure) when (failure is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
				{
					squadFailure = failure.Message;
				}

				if (memory.CreationTimeFileTime() != started!.Value.ToFileTimeUtc())
				{
					throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the squad read.");
				}

				// The finish dialog is read independently; a failure becomes the result cause.
				ZentaTia.GameRead.GrimForestResultDialogObservation? result = null;
				string? resultFailure = null;
				try
				{
					result = new ZentaTia.GameRead.GrimForestResultDialogReader(
						memory,
						new ZentaTia.GameRead.ClassLocator(memory)).Read(digest!);
				}
				catch (Exception failure) when (failure is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
				{
					resultFailure = failure.Message;
				}

				if (memory.CreationTimeFileTime() != started!.Value.ToFileTimeUtc())
				{
					throw new IOException("GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the result read.");
				}

				dialogInspection = dialog;
				overlayInspection = overlay;
				squadInspection = squad;

				// The binding is null only when the reader returned null without throwing. A
				// thrown failure still yields a binding with Available false and the exception
				// message as its cause.
				GrimForestTeamLoop.OverlayBinding? overlayBinding = overlay is null && overlayFailure is null
					? null
					: new GrimForestTeamLoop.OverlayBinding(
						overlay?.Available ?? false,
						overlay?.Cause ?? overlayFailure,
						overlay?.ViewKey,
						overlay?.DifficultyId,
						overlay?.ForestSlotId);
				// Mirrors the overlay binding for the finish dialog's identity fields.
				// GoldenGoblinDamage is set through an initializer rather than the constructor.
				GrimForestTeamLoop.ResultIdentityBinding? resultBinding = result is null && resultFailure is null
					? null
					: new GrimForestTeamLoop.ResultIdentityBinding(
						result?.Identity.Available ?? false,
						result?.Identity.Cause ?? resultFailure,
						result?.Identity.BattleSetupId,
						result?.Identity.StageId,
						result?.Identity.ForestSlotId,
						result?.Identity.ForestRevision,
						result?.Identity.SourceId,
						result?.Identity.SourceName,
						result?.Identity.TypedResultType,
						result?.Identity.ResultTypeMatches)
					{
						GoldenGoblinDamage = result?.Identity.GoldenGoblinDamage,
					};

				// The "== true" comparisons make a missing dialog, squad or result count as
				// unavailable. The "?? failure" fallbacks put the caught read error in the cause
				// when no observation exists.
				return new GrimForestTeamLoop.Observation(
					AccountId: model.AccountId,
					ProcessStartTicks: started!.Value.ToFileTimeUtc(),
					RotationRevision: model.RotationRevision,
					DifficultyId: dialog?.DifficultyId,
					SlotId: dialog?.ForestSlotId,
					StageId: dialog?.StageId,
					DialogAvailable: dialog?.Available == true,
					DialogCause: dialog?.Cause ?? readFailure,
					DialogRolledCount: dialog?.RolledHeroCount,
					Overlay: overlayBinding,
					SquadAvailable: squad?.Available == true,
					SquadCause: squad?.Cause ?? squadFailure,
					SquadSelectedCount: squad?.SelectedCount,
					SquadStatus: squad?.Status,
					ResultAvailable: result?.Available == true,
					ResultCause: result?.Cause ?? resultFailure,
					ResultViewKey: result?.ViewKey,
					ResultType: result?.ResultType,
					DistortedEnergy: model.DistortedEnergy,
					ResultIdentity: resultBinding);
			}

			// Each observation re-admits a fresh snapshot before opening memory, so account, build
			// and lifetime are checked again on every poll. The ProcessMemory handle is disposed
			// after one read.
			GrimForestTeamLoop.Observation Observe()
			{
				Snapshot();
				using var memory = new ZentaTia.GameRead.ProcessMemory(args.Pid);
				return ReadObservation(memory);
			}

			// This first call performs the binding. A failure here happens before submitted is
			// set, so it is reported as refused with exit 3.
			Snapshot();

			if (args.Inspect)
			{
				PrintInspection(Observe());
				return 0;
			}

			// The helper channel is opened only on the dispatch path, after the inspect branch has
			// returned.
			using var channel = EngineChannel.Open(args.Pid);

			// The request carries the start time as UTC file-time ticks, the same units
			// ReadObservation writes to ProcessStartTicks.
			var outcome = GrimForestTeamLoop.Run(
				new GrimForestTeamLoop.Request(args.AccountId, started!.Value.ToFileTimeUtc(), args.DifficultyId, args.SlotId),
				Observe,
				sample =>
				{
					// Cancellation is tested before submitted is set, so a cancelled attempt never
					// turns later failures into uncertain ones.
					if (cancelled)
					{
						return GrimForestTeamLoop.Submit.RetryPlanning;
					}

					// The flag is set before the dispatch call. Any non-channel exception the call
					// raises reaches the outer catch already marked as uncertain.
					submitted = true;
					try
					{
						channel.DispatchFoggyForestTeam(args.AccountId, args.DifficultyId, args.SlotId, sample.RotationRevision);
						return Decision(null);
					}
					catch (ChannelException failure)
					{
						// The helper's code and message are logged. Decision then maps
						// NAV_PRECONDITION_UNMET to re-planning and every other code to uncertain.
						Console.Error.WriteLine($"  helper: {failure.Code}: {failure.Message}");
						return Decision(failure);
					}
				},
				() => cancelled,
				() => Thread.Sleep(250),
				MaxPolls,
				null);

			Report(outcome);
			return ExitCode(outcome);
		}
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or ChannelException or Win32Exception)
		{
			// The label and exit code depend only on whether the helper was reached. For example,
			// an account change seen after dispatch yields UNCERTAIN and exit 1.
			var label = submitted ? "GRIM_FOREST_TEAM_UNCERTAIN" : "GRIM_FOREST_TEAM_REFUSED";
			Console.Error.WriteLine($"{label}: {failure.Message} (account {args.AccountId}, difficulty {args.DifficultyId}, slot {args.SlotId})");
			return submitted ? 1 : 3;
		}
	}

	/// <summary>
	/// Prints every field of one observation, using "none", "unreadable" or "not-read" in place of
	/// null values. A null Overlay prints "not-read".
	/// </summary>
	private static void PrintInspection(GrimForestTeamLoop.Observation sample)
	{
		Console.WriteLine(
			$"GRIM_FOREST_TEAM_INSPECT rotation={sample.RotationRevision} dialogAvailable={sample.DialogAvailable} "
			+ $"dialogTarget={sample.DifficultyId?.ToString() ?? "none"}/{sample.SlotId?.ToString() ?? "none"} stage={sample.StageId?.ToString() ?? "none"} "
			+ $"drawn={sample.DialogRolledCount?.ToString() ?? "unreadable"} rollOverlay={sample.Overlay?.Available.ToString() ?? "not-read"} "
			+ $"rollOverlayTarget={sample.Overlay?.DifficultyId?.ToString() ?? "none"}/{sample.Overlay?.SlotId?.ToString() ?? "none"} "
			+ $"squadAvailable={sample.SquadAvailable} squadSelected={sample.SquadSelectedCount?.ToString() ?? "unreadable"} "
			+ $"squadStatus={sample.SquadStatus ?? "none"} result={sample.ResultAvailable} resultKey={sample.ResultViewKey?.ToString() ?? "none"} "
			+ $"resultType={sample.ResultType?.ToString() ?? "none"} energy={sample.DistortedEnergy?.ToString() ?? "unavailable"}");
		Console.WriteLine("  dialogCause: " + (sample.DialogCause ?? "none"));
		Console.WriteLine("  rollOverlayCause: " + (sample.Overlay?.Cause ?? "none"));
		Console.WriteLine("  squadCause: " + (sample.SquadCause ?? "none"));
		Console.WriteLine("  resultCause: " + (sample.ResultCause ?? "none"));
		Console.WriteLine("  limitation: CONFIRM_IS_ACCEPT: the roll overlay's Confirm button invokes the inherited OverlayContext.Close; no Accept or Confirm method exists on the pinned class.");
		Console.WriteLine("  limitation: FIRST_FIVE: the helper picks the first five ids from the dialog's _rolledHeroes in game display order; ids stay internal to the helper.");
		Console.WriteLine("  limitation: NO_ENERGY_GATE: the 2026-11-24 live run proved StartBattleClick does not debit Distorted Energy; completion uses the selection screen going away or a visible finish dialog, not an energy delta.");
		Console.WriteLine("  limitation: NO_RECEIPT_COMPLETION: a dispatch receipt is not a battle result; completion needs the newer coherent readback.");
	}

	/// <summary>
	/// The state is upper-cased into the message label, so "complete" becomes
	/// GRIM_FOREST_TEAM_COMPLETE. Only complete and noop go to standard output; every other state
	/// goes to standard error.
	/// </summary>
	private static void Report(GrimForestTeamLoop.Result result)
	{
		var message = $"GRIM_FOREST_TEAM_{result.State.ToUpperInvariant()}: {result.Cause} "
			+ $"(account={result.Request.AccountId} difficulty={result.Request.DifficultyId} slot={result.Request.SlotId} "
			+ $"rotation={result.RotationRevision} squad={result.SquadSelectedBefore?.ToString() ?? "unknown"}->{result.SquadSelectedAfter?.ToString() ?? "none"} "
			+ $"energy={result.EnergyBefore?.ToString() ?? "unknown"}->{result.EnergyAfter?.ToString() ?? "unknown"} "
			+ $"overlay={result.OverlayBefore}->{result.OverlayAfter} polls={result.Polls})";
		switch (result.State)
		{
			case "complete" or "noop":
				Console.WriteLine(message);
				break;
			default:
				Console.Error.WriteLine(message);
				break;
		}
	}

	/// <summary>
	/// Holds values already checked by TryParseArguments, and Run relies on those ranges without
	/// checking them again.
	/// </summary>
	internal sealed record Arguments(int Pid, long AccountId, int DifficultyId, int SlotId, bool Inspect);
}
