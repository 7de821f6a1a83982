namespace ZentaTia.Engine;

/// <summary>How a potion mix settled; None until a mix is reconciled.</summary>
public enum PotionMixSettlement
{
    None,
    Settled,
    Rejected,
    NotSubmitted,
    Unverified,
}
