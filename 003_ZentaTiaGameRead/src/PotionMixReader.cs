/*
 * Reads affinity potion balances and the fuse recipes that upgrade them, for one account on one of
 * two admitted builds. Read checks the digest and account id, then walks static data to the fuse
 * recipe list. It keeps only recipes whose shape and costs pass PotionRecipe.Valid. It then
 * verifies the sample and pairs the recipes with balances from the same account read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

public sealed record PotionRecipe(int OutputId, int IngredientId, int IngredientCount, int Silver)
{
    /// <summary>
    /// Accepts ids whose tens part is 10 to 14 and whose last digit is 2 or 3: 123 splits into 12
    /// and 3 and passes, while 121 fails.
    /// </summary>
    public static bool IsAffinityOutput(int id) => id / 10 is >= 10 and <= 14 && id % 10 is 2 or 3;
    /// <summary>
    /// Output x needs ten of x−1 and a fee of 20,000 when x ends in 2, else 100,000; for example,
    /// 122 takes 10 × 121 and 20,000.
    /// </summary>
    public bool Valid => IsAffinityOutput(OutputId) && IngredientId == OutputId - 1 &&
        IngredientCount == 10 && Silver == (OutputId % 10 == 2 ? 20_000 : 100_000);
}

public sealed record PotionMixObservation(long AccountId, long Silver,
    IReadOnlyList<ResourceBalance> Potions, IReadOnlyList<PotionRecipe> Recipes);

public sealed class PotionMixReader(IReadMemory memory)
{
    public PotionMixObservation Read(long slot, long gameBase, string? digest, long accountId)
    {
        // Any other digest, null included, throws here instead of returning null.
        if (digest != "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106" &&
            digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
        {
            throw new IOException("POTION_MIX_BUILD_UNSUPPORTED: recipes are not admitted.");
        }

        SampleGuard sample = new(memory);
        AccountState account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
        {
            throw new IOException("POTION_MIX_ACCOUNT_CHANGED: the account differs.");
        }
        long staticData = PveStageMemory.StaticData(sample, gameBase, digest);
        long fuses = Walk.Typed(sample, staticData + 88, "StaticFuseData");
        long recipes = Walk.Typed(sample, fuses + 24, "List`1");
        (long items, int size) = Walk.ListOf(sample, recipes, 64);
        Dictionary<int, PotionRecipe> valid = [];
        for (int i = 0; i < size; i++)
        {
            long recipe = Walk.Typed(sample, items + 32 + i * 8L, "FuseResourceRecipe");
            var outputs = PositiveAmounts(sample, recipe + 16);
            // Recipes with no positive output or several, a non-unit output amount, or a
            // non-affinity output are skipped rather than rejected.
            if (outputs?.Length != 1)
            {
                continue;
            }
            KeyValuePair<int, int> output = outputs[0];
            int outputId = output.Key;
            if (output.Value != 1 || !PotionRecipe.IsAffinityOutput(outputId))
            {
                continue;
            }
            var ingredients = PositiveAmounts(sample, recipe + 24);
            var silver = PositiveAmounts(sample, recipe + 32);
            if (ingredients?.Length != 1 || silver?.Length != 1)
            {
                continue;
            }
            var ingredient = ingredients[0];
            int ingredientId = ingredient.Key, ingredientCount = ingredient.Value;
            var fee = silver[0];
            if (fee.Key != 2)
            {
                continue;
            }
            int silverCost = fee.Value;
            PotionRecipe entry = new(outputId, ingredientId, ingredientCount, silverCost);
            // Recipes failing Valid are dropped silently, but two valid recipes for the same
            // output throw.
            if (entry.Valid && !valid.TryAdd(outputId, entry))
            {
                throw new IOException($"Duplicate affinity potion recipe {outputId}.");
            }
        }
        sample.Verify();
        // Balances keep last digits 1 to 3, so the ingredient tier for x2 recipes, such as 121, is
        // reported alongside the outputs.
        ResourceBalance[] potions = account.ResourceBalances
            .Where(row => row.ResourceTypeId / 10 is >= 10 and <= 14 &&
                row.ResourceTypeId % 10 is >= 1 and <= 3)
            .ToArray();
        return new PotionMixObservation(accountId, account.Silver, potions,
            valid.Values.OrderBy(recipe => recipe.OutputId).ToArray());
    }

    private static KeyValuePair<int, int>[]? PositiveAmounts(IReadMemory sample, long field)
    {
        return [.. PveStageMemory.ResourceAmounts(sample, field).Where(row => row.Value > 0)];
    }
}
