/*
 * Immutable record pairing a match id with finish details, where the setup id is optional.
 */
namespace ZentaTia.GameRead;

public sealed record LiveArenaFinishOverlay(
    string MatchId,
    Guid? SetupId,
    bool Friendly,
    int ResultType);
