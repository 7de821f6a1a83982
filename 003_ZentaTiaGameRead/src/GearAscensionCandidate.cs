namespace ZentaTia.GameRead;

/// <summary>
/// An unascended gear item. Kind is the gear slot kind (7 and up are accessories) and Level the
/// item level.
/// </summary>
public sealed record GearAscensionCandidate(int Id, int Revision, int Rank, int Kind, int Level, int AscensionLevel);
