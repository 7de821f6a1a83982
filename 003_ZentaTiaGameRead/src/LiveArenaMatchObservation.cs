/*
 * Immutable record grouping matchmaking search fields with optional draft, combat, finish and
 * finish-overlay records; every member except MatchmakingInProgress is nullable.
 */
namespace ZentaTia.GameRead;

public sealed record LiveArenaMatchObservation(
    bool MatchmakingInProgress,
    int? MatchmakingRevision,
    bool? FriendlySearch,
    int? SearchState,
    int? SearchResult,
    string? AssignedMatchId,
    LiveArenaDraftMatch? Draft,
    LiveArenaCombatMatch? Combat,
    LiveArenaFinishMatch? Finish,
    bool? WinStreakDontAskAgain,
    LiveArenaFinishOverlay? FinishOverlay);
