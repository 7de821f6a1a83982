using System.Linq;

namespace ZentaTia.Engine;

/// <summary>The buy-craft-return settings for Forge commissions: up to six recipes,
/// a daily attempt cap, and the silver, material and charm reserves to keep.</summary>
public sealed record ForgeCraftPolicy(
    bool Enabled,
    int[] RecipeIds,
    int DailyAttempts,
    long SilverReserve,
    int MaterialReserve,
    int CharmId,
    int CharmReserve,
    int[] RelicSlots = null) {
    /// <summary>
    /// At most six distinct known recipes, zero to ten daily attempts, and silver within 2^53 - 1.
    /// A null or empty relic slot list skips the relic check.
    /// </summary>
    public bool Valid => RecipeIds is
        { Length: <= 6 } recipes
        && recipes.All(ForgeCraft.IsRecipe)
        && recipes.Distinct().Count() == recipes.Length
        && DailyAttempts is >= 0 and <= 10
        && SilverReserve is >= 0 and <= FrameJson.MaxWireInteger
        && MaterialReserve >= 0
        && (CharmId == 0 || ForgeCraft.IsCharm(CharmId))
        && CharmReserve >= 0
        && (RelicSlots is null or { Length: 0 } || ForgeCraft.ValidRelicSlots(RelicSlots));
}
