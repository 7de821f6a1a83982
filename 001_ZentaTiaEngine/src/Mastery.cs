/*
 * Holds a hero/node approval and a three-tier scroll count with affordability checks and
 * subtraction.
 */
namespace ZentaTia.Engine;

public sealed record MasteryApproval(int HeroId, int NodeId)
{
    public bool Valid => HeroId > 0 && NodeId > 0;
}

// Bronze, Silver and Gold mastery scrolls.
public sealed record MasteryScrolls(int Bronze, int Silver, int Gold)
{
    /// <summary>
    /// Widened to long so three large counts cannot overflow int.
    /// </summary>
    public long Total => Bronze + (long)Silver + Gold;

    public bool Valid => Bronze >= 0 && Silver >= 0 && Gold >= 0;

    public bool Affords(MasteryScrolls price) =>
        Bronze >= price.Bronze && Silver >= price.Silver && Gold >= price.Gold;

    public MasteryScrolls Subtract(MasteryScrolls price) =>
        new(Bronze - price.Bronze, Silver - price.Silver, Gold - price.Gold);

    /// <summary>
    /// Keys 1, 2 and 3 fill Bronze, Silver and Gold, and missing keys give 0.
    /// </summary>
    public static MasteryScrolls From(IReadOnlyDictionary<int, int> values) =>
        new(values.GetValueOrDefault(1), values.GetValueOrDefault(2), values.GetValueOrDefault(3));
}
