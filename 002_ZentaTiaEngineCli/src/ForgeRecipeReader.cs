using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// Prices the Forge recipes of the requested sets, and the Relic forge's slots, from the static
/// Forge data against the account's own wallet, in one verified sample per call.
/// </summary>
internal sealed class ForgeRecipeReader(IReadMemory memory)
{
    // StaticData → StaticForgeData: recipes by id at +0x10, the Relic forge rule at +0x18.
    private const int ForgeDataField = 0xD8, RecipesField = 0x10, RelicField = 0x18;
    // ForgeRecipe: id, set and rank range ints, then its price Resources.
    private const int RecipeId = 0x10, RecipeSet = 0x14, RecipeRankRange = 0x18, RecipePrice = 0x20;
    // RelicForgeRule: slot count and units per slot.
    private const int RelicSlots = 0x10, RelicUnits = 0x14;

    public IReadOnlyList<ForgeRecipeQuote> Read(long slot, long gameBase, string digest, long accountId,
        IReadOnlySet<int> setIds)
    {
        var sample = new SampleGuard(memory);
        var wallet = Wallet(sample, slot, digest, accountId)
            .ToDictionary(row => row.ResourceTypeId, row => row.Amount);
        var recipes = PveStageMemory.ObjectEntries(sample, ForgeData(sample, gameBase, digest) + RecipesField, 512);
        var quotes = new List<ForgeRecipeQuote>();
        foreach (var (id, pointer) in recipes.OrderBy(entry => entry.Key))
        {
            var recipe = Walk.TypedObject(sample, pointer, "ForgeRecipe");
            int set = Walk.Int32(sample, recipe + RecipeSet), rank = Walk.Int32(sample, recipe + RecipeRankRange);
            // A row must agree with its own key: recipe 37010 is set 37, rank range 10.
            if (Walk.Int32(sample, recipe + RecipeId) != id || set != id / 1000 || rank != id % 1000)
                throw new IOException($"The Forge recipe {id} disagrees with its catalog key.");
            if (!setIds.Contains(set)) continue;
            var price = new SortedDictionary<int, int>(PveStageMemory.ResourceAmounts(sample, recipe + RecipePrice));
            if (price.Count == 0)
                throw new IOException($"The Forge recipe {id} has no price.");
            quotes.Add(new ForgeRecipeQuote(id, set, rank, price,
                price.All(cost => wallet.GetValueOrDefault(cost.Key) is { } amount && amount >= cost.Value)));
        }
        sample.Verify();
        return quotes;
    }

    public RelicForgeQuote ReadRelics(long slot, long gameBase, string digest, long accountId)
    {
        var sample = new SampleGuard(memory);
        var wallet = Wallet(sample, slot, digest, accountId);
        var rule = Walk.Typed(sample, ForgeData(sample, gameBase, digest) + RelicField, "RelicForgeRule");
        int slots = Walk.Int32(sample, rule + RelicSlots), units = Walk.Int32(sample, rule + RelicUnits);
        if (slots is < 1 or > 8 || units is < 1 or > 1000)
            throw new IOException("The Relic forge rule is out of bounds.");
        // Relic materials are resources 4100..4203 whose last digit is the rarity 0..3.
        var materials = wallet.Where(row => row.ResourceTypeId is >= 4100 and <= 4203 && row.ResourceTypeId % 10 <= 3)
            .ToArray();
        sample.Verify();
        return new RelicForgeQuote(slots, units, materials);
    }

    private static long ForgeData(IReadMemory sample, long gameBase, string digest) =>
        Walk.Typed(sample, PveStageMemory.StaticData(sample, gameBase, digest) + ForgeDataField, "StaticForgeData");

    private static IReadOnlyList<ResourceBalance> Wallet(IReadMemory sample, long slot, string digest, long accountId)
    {
        var account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
            throw new IOException("The Forge account changed.");
        return account.ResourceBalances;
    }
}
