namespace ZentaTia.GameRead;

/// <summary>The wire-owned write contract for one recipe already bound to an open Forge dialog.</summary>
public sealed record ForgeRecipeQuote(
    int RecipeId,
    int SetId,
    int RankRangeId,
    IReadOnlyDictionary<int, int> Price,
    bool CanAfford);

/// <summary>Every value needed to replay one forging request without trusting the observation that chose it.</summary>
public sealed record RelicForgeQuote(
    int SlotCount,
    int UnitsPerSlot,
    IReadOnlyList<ResourceBalance> Materials);
