/*
 * Holds one gear-ascension quest condition as an immutable value. It has five settings, each of
 * which may be null, set through the constructor or through init accessors. As a record it
 * compares by value, and Deconstruct reads the settings back in the constructor's parameter order.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Gear ascension quest condition.
/// </summary>
public sealed record GearAscensionQuestCondition
{
    public GearAscensionQuestCondition(
        bool? AccessoryOnly,
        bool? ArtifactOnly,
        int? AscendLevel,
        bool? AscendLevelOrHigher,
        bool? DifferentArtifacts)
    {
        this.AccessoryOnly = AccessoryOnly;
        this.ArtifactOnly = ArtifactOnly;
        this.AscendLevel = AscendLevel;
        this.AscendLevelOrHigher = AscendLevelOrHigher;
        this.DifferentArtifacts = DifferentArtifacts;
    }

    public bool? AccessoryOnly { get; init; }
    public bool? ArtifactOnly { get; init; }
    public int? AscendLevel { get; init; }
    public bool? AscendLevelOrHigher { get; init; }
    public bool? DifferentArtifacts { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so var (acc, art, level, orHigher, diff)
    /// = c yields the same values that were passed in, one to one.
    /// </summary>
    public void Deconstruct(
        out bool? AccessoryOnly,
        out bool? ArtifactOnly,
        out int? AscendLevel,
        out bool? AscendLevelOrHigher,
        out bool? DifferentArtifacts)
    {
        AccessoryOnly = this.AccessoryOnly;
        ArtifactOnly = this.ArtifactOnly;
        AscendLevel = this.AscendLevel;
        AscendLevelOrHigher = this.AscendLevelOrHigher;
        DifferentArtifacts = this.DifferentArtifacts;
    }
}
