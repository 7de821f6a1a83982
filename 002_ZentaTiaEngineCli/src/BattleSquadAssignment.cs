using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The squad the desktop assigned to one region (0 where the action has a single team): a preset,
/// a gear assignment per member, or both. Unavailable marks a region the desktop has no team for.
/// </summary>
public sealed record BattleSquadAssignment(
    int RegionId,
    int PresetId,
    SquadGearMember[] Members,
    bool Unavailable);
