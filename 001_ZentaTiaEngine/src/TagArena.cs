/*
 * Defines a log record for one arena attempt and two IOException subtypes for failures: an attempt
 * that did not run, and an unavailable target.
 */
namespace ZentaTia.Engine;

/// <summary>
/// Запись structured-log попытки TagArena: соперник, клан и составы команд.
/// </summary>
public sealed record TagArenaAttempt(
    string AttemptId,
    long AccountId,
    long OpponentId,
    string BoardId,
    int OpponentTeamsPower,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Result,
    string BattleId,
    int TokensBefore,
    int? TokensAfter,
    string OpponentName = "",
    int? RoundsWon = null,
    string? ClanName = null,
    int[][]? TeamChampionIds = null);

/// <summary>
/// Takes the reason as the exception message and keeps the step name apart in Step.
/// </summary>
public sealed class TagArenaNotExecutedException(string step, string reason)
    : IOException(reason)
{
    public string Step { get; } = step;
}

/// <summary>
/// Unlike the not-executed exception, carries no step, only the reason as message.
/// </summary>
public sealed class TagArenaTargetUnavailableException(string reason)
    : IOException(reason);
