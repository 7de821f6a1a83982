/*
 * Picks the affinity output to mix and the non-negative ingredient and silver reserves to keep.
 */
namespace ZentaTia.Engine;

using ZentaTia.GameRead;

public sealed record PotionMixPolicy(int OutputId, int IngredientReserve, long SilverReserve)
{
    public bool Valid => PotionRecipe.IsAffinityOutput(OutputId) && IngredientReserve >= 0
                         && SilverReserve is >= 0 and <= FrameJson.MaxWireInteger;
}
