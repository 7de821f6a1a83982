/*
 * Describes one Faction Wars step for an account; Valid checks its fields against the step name,
 * and the text properties give invariant-culture and "D"-format strings, with an empty string for
 * a missing Guid.
 */
using System.Globalization;

namespace ZentaTia.Engine;

public sealed record FactionWarsStep(
    long AccountId,
    string Step,
    long Day,
    int StageId,
    int Stock,
    int StartKeys,
    int VictoryKeys,
    Guid? BattleId = null,
    Guid? ActivationId = null,
    bool RequireRare = false,
    int Multiplier = 1)
{
    internal string DayText => Day.ToString(CultureInfo.InvariantCulture);
    internal string BattleText => BattleId?.ToString("D") ?? "";
    internal string ActivationText => ActivationId?.ToString("D") ?? "";

    /// <summary>
    /// StageId 5012003 splits into 501 (501 to 516, not 504), thousands digit 2 (2 or 9) and 3 (1
    /// to 21); a multiplier other than 1 must be 3 for digit 2 and 2 for digit 9. Day must be a
    /// whole number of days in ticks.
    /// </summary>
    internal bool Valid =>
        AccountId is > 0 and <= FrameJson.MaxWireInteger &&
        Day > 0 &&
        Day <= DateTime.MaxValue.Ticks &&
        Day % TimeSpan.TicksPerDay == 0 &&
        StageId / 10_000 is >= 501 and <= 516 and not 504 &&
        StageId / 1_000 % 10 is 2 or 9 &&
        StageId % 1_000 is >= 1 and <= 21 &&
        (Multiplier == 1 || Multiplier == (StageId / 1_000 % 10 == 2 ? 3 : 2)) &&
        (Step is "start" or "arm-auto" ? ActivationId is { } id && id != Guid.Empty : ActivationId is null) &&
        (!RequireRare || Step == "start") &&
        Step switch
        {
            "open" or "prepare" or "start" =>
                BattleId is null && VictoryKeys > 0 && StartKeys >= 0 && StartKeys <= VictoryKeys && Stock >= VictoryKeys,
            "finish" or "arm-auto" =>
                Stock == 0 && StartKeys == 0 && VictoryKeys == 0 && BattleId is { } battle && battle != Guid.Empty,
            "leave" =>
                Multiplier == 1 && Stock == 0 && StartKeys == 0 && VictoryKeys == 0 && BattleId is null,
            _ => false,
        };
}
