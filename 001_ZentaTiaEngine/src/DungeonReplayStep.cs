using System;
using System.Globalization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

/// <summary>
/// One ledger row for the dungeon-battle counter. <c>start</c> opens a slot
/// only with a non-empty activation UUID. <c>open</c> carries neither a battle
/// UUID nor an activation UUID. <c>finish</c> carries a non-empty battle UUID
/// and <c>leave</c> carries no UUID. Neither of them has ticket state.
/// </summary>
public sealed record DungeonReplayStep(long AccountId, string Step, long Day,
    int StageId, int Stock, int Energy, int Reserve, Guid? BattleId = null,
    Guid? ActivationId = null)
{
    /// <summary>
    /// Invariant culture keeps the tick count as plain digits with no culture-specific group
    /// separators.
    /// </summary>
    internal string DayText => Day.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The "D" format gives 32 hex digits in 8-4-4-4-12 hyphenated groups. A null id becomes an
    /// empty string, not the text "null".
    /// </summary>
    internal string BattleText => BattleId?.ToString("D") ?? "";

    /// <summary>
    /// This uses the same "D" form as BattleText, and it is empty on every row except start.
    /// </summary>
    internal string ActivationText => ActivationId?.ToString("D") ?? "";

    /// <summary>
    /// Positive account ID no larger than 2^53 - 1, positive whole-day tick
    /// Day, valid stage, non-negative ticket fields, zero-ticket terminal rows,
    /// non-empty battle IDs on <c>finish</c>, exact stock arithmetic, and an
    /// activation ID only on <c>start</c>.
    /// </summary>
    internal bool Valid => AccountId > 0
        && AccountId <= FrameJson.MaxWireInteger
        && Day > 0
        && Day <= DateTime.MaxValue.Ticks
        && Day % TimeSpan.TicksPerDay == 0
        && DungeonBattleReader.ValidStageId(StageId)
        && (Step == "start"
            ? ActivationId is { } activation && activation != Guid.Empty
            : ActivationId is null)
        && (Step switch
        {
            "open" or "start" => BattleId is null
                && Energy > 0
                && Reserve >= 0
                && Stock >= (long)Energy + Reserve,
            "finish" => Stock == 0 && Energy == 0 && Reserve == 0
                && BattleId is { } id && id != Guid.Empty,
            "leave" => Stock == 0 && Energy == 0 && Reserve == 0
                && BattleId is null,
            _ => false,
        });
}
