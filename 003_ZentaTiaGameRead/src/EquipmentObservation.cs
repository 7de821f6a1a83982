using System.Collections.Generic;

namespace ZentaTia.GameRead;

// One stat on an artifact (primary or secondary).  IsAbsolute separates flat
// values from percentage values.
public sealed record BonusObservation(int StatKindId, bool IsAbsolute, double Value, int Level);

// One owned artifact.  The numeric ids are raw game ids; clients resolve them
// through a static data catalog.  AscendLevel null means missing, not error.
public sealed record ArtifactObservation(
    int Id,
    int Level,
    int? AscendLevel,
    bool IsActivated,
    int KindId,
    int RankId,
    int RarityId,
    int SetKindId,
    int RequiredFraction,
    BonusObservation? Primary,
    IReadOnlyList<BonusObservation> Secondary);

// One hero's equipped slots: slot index -> artifact id.
public sealed record RosterEquipment(
    int HeroId,
    IReadOnlyList<(int SlotIndex, int ArtifactId)> Equipped);

// The whole roster's equipment at one instant.
public sealed record EquipmentSnapshot(
    int TotalCount,
    IReadOnlyList<ArtifactObservation> Artifacts,
    IReadOnlyList<RosterEquipment> EquippedByHero);
