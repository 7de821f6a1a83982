namespace ZentaTia.Engine;

#pragma warning disable IDE0305

/// <summary>A staged policy for upgrading and consuming stat glyphs for one equipment slot.</summary>
public sealed record GlyphPolicy(int GearLevel, int[] MaterialIds)
{
    /// <summary>True when the gear level is a staged level and the materials are distinct stat glyphs.</summary>
    public bool Valid => GearLevel is 0 or 4 or 8 or 12 or 16 && MaterialIds is
    { Length: > 0 and <= 81 } ids && ids.All(IsStatMaterial) && ids.Distinct().Count() == ids.Length;

    /// <summary>
    /// 7001–7089 minus the eight multiples of ten leaves 81 ids, matching the 81-entry cap in
    /// Valid.
    /// </summary>
    internal static bool IsStatMaterial(int materialId) => materialId is >= 7001 and <= 7089 && materialId % 10 != 0;
}

/// <summary>One deliberate gear slot and the stat glyph prototype to consume with it.</summary>
public sealed record GlyphPair(int GearId, int MaterialId)
{
    /// <summary>
    /// Unlike a policy, a pair names one gear id, which must be positive.
    /// </summary>
    public bool Valid => GearId > 0 && GlyphPolicy.IsStatMaterial(MaterialId);
}
#pragma warning restore IDE0305
