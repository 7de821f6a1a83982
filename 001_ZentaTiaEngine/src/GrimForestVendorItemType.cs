namespace ZentaTia.Engine;

/// <summary>
/// The vendor offer's ItemType values as GrimForestVendorReader publishes them.
/// </summary>
public static class GrimForestVendorItemType
{
    public const int Curio = 0;
    public const int Chest = 2;
}
