/*
 * Holds one arena battle as a positional record: both account ids, names, team power, champion
 * ids, start time, optional finish time and result text.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// When written to JSON, AdvancedPowerRedirect is omitted while it holds its default, false.
/// </summary>
public sealed record ClassicArenaBattle(
    string BattleId,
    long AccountId,
    long OpponentId,
    string PlayerName,
    string ClanName,
    int TeamPower,
    int[] ChampionIds,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Result,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    bool AdvancedPowerRedirect = false);
