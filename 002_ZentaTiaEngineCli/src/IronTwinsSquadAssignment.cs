using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>The Iron Twins team: preset 0 or 1101..1115, and up to five gear assignments.</summary>
public sealed record IronTwinsSquadAssignment(int PresetId, SquadGearMember[] Members);
