/*
 * Immutable record of a finished match; unlike the other records here, SetupId is required.
 */
namespace ZentaTia.GameRead;

public sealed record LiveArenaFinishMatch(
    Guid SetupId,
    bool Friendly,
    int ResultType);
