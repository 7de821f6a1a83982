/*
 * Immutable record of one combat match's state; nullable members may hold no value.
 */
namespace ZentaTia.GameRead;

public sealed record LiveArenaCombatMatch(
    string MatchId,
    bool Friendly,
    int? Revision,
    bool Active,
    bool? AutoEnabled,
    int? ResultType,
    Guid? SetupId);
