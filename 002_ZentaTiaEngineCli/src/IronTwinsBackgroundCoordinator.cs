using System;
using static ZentaTia.Engine.EngineChannel;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Coordinates Iron Twins' native background mode from observed truth.
///
/// The engine only observes the reported Bastion; it never issues travel or taps a teleport anchor.
/// </summary>
public sealed class IronTwinsBackgroundCoordinator
{
	private readonly Func<string, string> step;
	private readonly Func<IronTwinsObservation> observation;
	private readonly Action validateIdentity;
	private readonly Action delay;
	private readonly Action<string> log;
	private readonly AccountTaskQueue queue;
	private readonly Func<bool> atBastion;
	private readonly Func<MultibattleRewards.Result>? collectCompletedMultibattles;

	public IronTwinsBackgroundCoordinator(
		Func<string, string> step,
		Func<IronTwinsObservation> observation,
		Action validateIdentity,
		Action delay,
		Action<string> log,
		AccountTaskQueue queue,
		Func<bool> atBastion,
		Func<MultibattleRewards.Result>? collectCompletedMultibattles = null)
	{
		this.step = step;
		this.observation = observation;
		this.validateIdentity = validateIdentity;
		this.delay = delay;
		this.log = log;
		this.queue = queue;
		this.atBastion = atBastion;
		this.collectCompletedMultibattles = collectCompletedMultibattles;
	}

	/// <param name="finishOnly">True to only finish an existing run or collect its rewards.</param>
	public void Run(bool finishOnly, int attempts = 180)
	{
		if (attempts < 1) throw new ArgumentOutOfRangeException(nameof(attempts));
		// The first observation pins the run and stage; every later observation, including those
		// made inside the queued task, must match them.
		var first = Observe();
		// Finish-only refuses states that carry no active run or pending rewards.
		if (finishOnly && first.State is ("idle" or "stage-15" or "multi-battle" or "super-raids")) {
			throw new ChannelException("NAV_PRECONDITION_UNMET", "Finish-only requires an existing run or its rewards; no new fight was started.");
		}
		string? runId = first.RunId;
		int? stageId = first.StageId;
		string key = "iron-twins-rewards:" + runId;

		for (int i = 0; i < attempts; i++) {
			var current = Observe();
			EnsureSameRun(current, runId, stageId);
			switch (current.State) {
				case "background-running":
					// Only resume Bastion work after the real entry has settled with native Bastion truth.
					if (current.AtBastion) queue.RunNext(true);
					// No delay follows the last inspection.
					if (i + 1 < attempts) delay();
					continue;
				case "background-complete":
				case "rewards-pending":
				case "rewards-ready":
					break;
				case "rewards-collected":
					log($"Iron Twins rewards confirmed collected for run {runId}.");
					return;
				case "unknown":
					throw new ChannelException("NAV_PRECONDITION_UNMET", "Iron Twins state is unknown; no navigation or reward action was sent.");
				default:
					throw new ChannelException("NAV_PRECONDITION_UNMET", $"Iron Twins state '{current.State}' cannot safely finish the active run.");
			}

			queue.Enqueue(key, () => {
				// Multibattle claims are a separate native mutation family; when configured they
				// take the place of the Iron Twins reward poll for this task.
				if (collectCompletedMultibattles is not null) {
					var multibattles = collectCompletedMultibattles();
					if (multibattles.State == "pickup-collected" && multibattles.Report is {
						RunId: { } multibattleRun,
						StageId: { } multibattleStage
					}) {
						Console.WriteLine(DesktopActionOutcome.BackgroundResolution(
							"multibattle-rewards",
							multibattleRun,
							multibattleStage,
							"collected",
							"settled"));
					}
					return;
				}
				IronTwins.Run(
					action => action == "inspect" ? InspectState(runId, stageId) : step(action),
					() => InspectState(runId, stageId),
					delay,
					log,
					observationAttempts: 180,
					startBackground: true,
					finishOnly: true,
					atBastion: atBastion);
			});
			if (current.AtBastion) {
				queue.RunNext();
			} else if (current.State is "rewards-pending" or "rewards-ready") {
				// Away from the Bastion, only this run's own reward task may run, and stale state
				// is not allowed.
				queue.RunNext(allowStaleState: false, isOwnedTask: queuedKey => queuedKey == key);
			}
			if (i + 1 < attempts) delay();
		}
		// Reached only after every inspection ended without confirmed collection.
		throw new ChannelException("STEP_OUTCOME_AMBIGUOUS", $"Iron Twins run {runId} did not reach confirmed rewards-collected within {attempts} inspections; no mutation was retried.");
	}

	private static void EnsureSameRun(IronTwinsObservation current, string? runId, int? stageId)
	{
		// A null run or stage always fails here, so a first observation without run identity (for
		// example idle when not finish-only) stops on the first loop pass, before anything is
		// queued.
		if (runId is null || stageId is null || current.RunId != runId || current.StageId != stageId) {
			throw new ChannelException("NAV_PRECONDITION_UNMET", "Iron Twins run identity or original stage changed while monitoring; no action was sent.");
		}
	}

	private string InspectState(string? runId, int? stageId)
	{
		var current = Observe();
		EnsureSameRun(current, runId, stageId);
		return current.State;
	}

	/// <summary>
	/// Inspects the game and checks the reported state against the native identity metadata.
	/// </summary>
	private IronTwinsObservation Observe()
	{
		string state = InspectTask();
		if (!IronTwins.IsState(state)) {
			throw new InvalidOperationException("Invalid Iron Twins observation.");
		}
		var current = observation() ?? throw new InvalidOperationException("Native Iron Twins identity metadata is unavailable.");
		// The stepped state and the native metadata must agree, or nothing is acted on.
		if (current.State != state) {
			throw new InvalidOperationException("Iron Twins state disagrees with native identity metadata.");
		}
		if (state is "background-running" or "background-complete" or "rewards-pending" or "rewards-ready" or "rewards-collected") {
			// States tied to a run need a run id and a stage id of at least 1.
			if (current.RunId is null || current.StageId is not > 0) {
				throw new InvalidOperationException("Native Iron Twins run/stage identity is missing.");
			}
		}
		// The metadata's Bastion flag must agree with the atBastion callback.
		if (current.AtBastion != atBastion()) {
			throw new InvalidOperationException("Iron Twins Bastion state disagrees with native identity metadata.");
		}
		return current;
	}

	/// <summary>
	/// Sends an inspect step, retrying while the background report cleanup is still settling.
	/// </summary>
	private string InspectTask()
	{
		const int cleanupAttempts = 10;
		// At most 10 inspects: on the tenth failure the filter no longer matches and the exception
		// propagates, so there are at most 9 delays.
		for (int attempt = 0; ; attempt++) {
			// Identity is validated before every inspect, including each retry.
			validateIdentity();
			try {
				return step("inspect");
			} catch (ChannelException ex) when (
				attempt < cleanupAttempts - 1 &&
				!ex.ClosesChannel &&
				ex.Code == "NAV_PRECONDITION_UNMET" &&
				ex.Message == "Background report unavailable; completion is unknown") {
				if (attempt == 0) log("Waiting for the background report cleanup to settle.");
				delay();
			}
		}
	}
}
