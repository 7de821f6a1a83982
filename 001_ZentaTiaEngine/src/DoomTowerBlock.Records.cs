/*
 * Declares the immutable records that carry a tower run's start, attempt, reconciliation and
 * verdict data between steps, plus a public JSON-serializable bound-block record whose process
 * start time is left out of the JSON when null.
 */
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
    private sealed partial record BossFight;

    private sealed record Attempted(Outcome Outcome, Started StartedRun, ClientObservation Fresh, int Day,
        DoomTowerScheduleBlock Block);

    private sealed record Reconciled(Outcome Outcome, ClientObservation Fresh, int Day);

    /// <summary>
    /// RunId may be null; GoldBefore keeps the gold amount from before the run.
    /// </summary>
    private sealed record Started(int StageId, int Difficulty, int ExpectedKeys, string? RunId, long GoldBefore);

    /// <summary>
    /// The nullable counts and floors mean an unknown value, not zero.
    /// </summary>
    private sealed record Verdict(bool Complete, int? LastPassedFloor, int? LastPassedStageId,
        IReadOnlyList<DoomTowerScheduleStage> Unpassed, int? CompletedBattles, int? WonBattles);

    public sealed partial record BoundBlock(string RunId, int[] Stages, bool Retry, bool Lost, string BotSession,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTime? ProcessStartedUtc = null);
}
