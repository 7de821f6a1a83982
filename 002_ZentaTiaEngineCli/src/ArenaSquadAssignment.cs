/*
 * Holds squad members and preset choices for an arena assignment, with the scope defaulting to
 * active.
 */
namespace ZentaTia.Engine.Cli;

using ZentaTia.GameRead;

public sealed record ArenaSquadAssignment(
    SquadGearMember[] Members,
    string LiveScope = "active",
    int PresetId = 0,
    int[]? LiveTags = null,
    int[]? TagPresetIds = null);
