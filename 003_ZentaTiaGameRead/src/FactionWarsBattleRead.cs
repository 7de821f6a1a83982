/*
 * Reads the open Crypts of Faction Wars, the player's key balance for each and every stage of
 * those Crypts from game memory. All reads share one SampleGuard, which is verified only after the
 * last read. Account identity is checked twice: against the caller's id here, and again inside
 * FactionWarsReader. Stage lists come from region dictionaries keyed by Crypt id, are joined with
 * per-stage counters when present, and are returned sorted by Crypt, difficulty and stage number.
 */
using System.IO;

namespace ZentaTia.GameRead;

public sealed record FactionWarsBattleObservation(
    long AccountId,
    FactionWarsAvailability Availability,
    IReadOnlyList<ResourceBalance> Keys,
    IReadOnlyList<FactionWarsStageObservation> Stages);

public sealed class FactionWarsBattleReader(IReadMemory memory)
{
    /// <summary>
    /// Two layout digests are admitted, this one and the one compared literally in Read.
    /// </summary>
    internal const string LayoutDigest = "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106";
    private IReadMemory Memory { get; } = memory;
    /// <summary>
    /// Upper bound handed to Walk.ListOf for each difficulty bucket.
    /// </summary>
    private const int MaxStagesPerDifficulty = 64;
    public FactionWarsBattleObservation Read(
        long slot, long gameBase, string digest, DateTime nowUtc, long accountId)
    {
        // Unlike FactionWarsReader, an unknown digest throws here instead of returning an Unknown
        // availability.
        if (digest != LayoutDigest && digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException("FACTION_WARS_BUILD_UNSUPPORTED: the Crypt stage layout is not admitted.");
        // The same guard is passed to both nested readers, so their reads belong to one sample.
        var sample = new SampleGuard(Memory);
        AccountState account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId) throw new IOException("FACTION_WARS_ACCOUNT_CHANGED: the Crypt battle account does not match.");
        FactionWarsAvailability availability = new FactionWarsReader(sample).Read(slot, gameBase, digest, nowUtc, accountId);
        // An availability error is rethrown with its own text, so callers see the FACTION_WARS_
        // code produced by FactionWarsReader.
        if (availability.Error is not null || availability.OpenKeyResourceTypeIds is not { } openCrypts) throw new IOException(availability.Error ?? "FACTION_WARS_UNAVAILABLE: the open Crypts are unknown.");
        // SingleOrDefault throws if the account holds two balances for one Crypt id; a Crypt with
        // no balance gets a zero balance named from ResourceCatalog.
        ResourceBalance[] keys = openCrypts.Select(cryptId => account.ResourceBalances.SingleOrDefault(
            balance => balance.ResourceTypeId == cryptId) ?? new(cryptId, ResourceCatalog.Names[cryptId], 0)).ToArray();
        // Region and stats dictionaries are read only when at least one Crypt is open.
        FactionWarsStageObservation[] stages = openCrypts.Count == 0
            ? [] : ReadOpenCryptStages(sample, slot, gameBase, digest, openCrypts);
        sample.Verify();
        return new(accountId, availability, keys, stages);
    }

    /// <summary>
    /// Every region must echo its Crypt id at +16, and every bucket must be keyed 2 or 9 and hold
    /// at least one stage. Any mismatch throws instead of returning a partial list.
    /// </summary>
    private static FactionWarsStageObservation[] ReadOpenCryptStages(
        IReadMemory sample, long slot, long gameBase, string digest, IReadOnlyList<int> openCrypts)
    {
        Dictionary<int, long> regionsByCrypt = PveStageMemory.Regions(sample, gameBase, digest);
        var byId = new Dictionary<int, FactionWarsStageObservation>();
        foreach (int cryptId in openCrypts)
        {
            long region = Walk.TypedObject(sample, regionsByCrypt.GetValueOrDefault(cryptId), "Region");
            if (Walk.Int32(sample, region + 16) != cryptId) throw new IOException($"Faction Wars region {cryptId} does not match its dictionary entry.");
            Dictionary<int, long> buckets = PveStageMemory.ObjectEntries(sample, region + 48, 8);
            if (buckets.Count == 0) throw new IOException($"Faction Wars region {cryptId} has no admitted stage list.");
            foreach (var bucket in buckets)
            {
                if (bucket.Key is not (2 or 9)) throw new IOException($"Faction Wars model difficulty {bucket.Key} is not mapped.");
                long list = Walk.TypedObject(sample, bucket.Value, "List`1");
                var (items, count) = Walk.ListOf(sample, list, MaxStagesPerDifficulty);
                if (count == 0) throw new IOException($"Faction Wars region {cryptId} has an empty difficulty bucket.");
                for (int at = 0; at < count; at++)
                {
                    // Stage numbers are 1-based list positions, and ReadStage checks them against
                    // the stage id.
                    FactionWarsStageObservation stage = ReadStage(sample, Walk.Typed(sample, items + 32 + at * 8, "Stage"), cryptId, bucket.Key, at + 1);
                    // Stage ids must be unique across all open Crypts and both buckets.
                    if (!byId.TryAdd(stage.StageId, stage)) throw new IOException($"Duplicate Faction Wars stage {stage.StageId}.");
                }
            }
        }
        // Stages with no stats entry keep the zero counters ReadStage gave them.
        Dictionary<int, long> stats = PveStageMemory.StageStats(sample, slot, digest);
        return [.. byId.Values.Select(stage => stats.TryGetValue(stage.StageId, out long item)
            ? ReadStageStats(sample, stage, item) : stage).OrderBy(item => item.CryptId)
            .ThenBy(item => item.DifficultyId).ThenBy(item => item.Number)];
    }

    /// <summary>
    /// The id must encode Crypt, model difficulty and position: Crypt 501, difficulty 9, third
    /// stage gives 501*10,000 + 9*1,000 + 3 = 5,019,003. Model difficulty 9 becomes DifficultyId 1
    /// and 2 becomes 2.
    /// </summary>
    private static FactionWarsStageObservation ReadStage(IReadMemory sample, long stage, int crypt, int modelDifficulty, int number)
    {
        int id = Walk.Int32(sample, stage + 16), capacity = Walk.Int32(sample, stage + 40);
        if (id != crypt * 10_000 + modelDifficulty * 1_000 + number || capacity is < 1 or > 5) throw new IOException($"Invalid Faction Wars stage identity or squad capacity ({id}).");
        long prices = Walk.Typed(sample, stage + 112, "StageStartCondition");
        return new(id, crypt, modelDifficulty == 9 ? 1 : 2, number, capacity,
            SemanticWalk.Bool(sample, stage + 152), false, 0, 0, 0, ReadPrice(sample, prices + 24),
            ReadPrice(sample, prices + 16), ReadPrice(sample, prices + 32), 0, ReadMaterialRewardIds(sample, stage));
    }

    /// <summary>
    /// Returns null when any reward read throws IOException, so a broken reward leaves the stage
    /// readable. A zero reward pointer gives an empty list.
    /// </summary>
    private static IReadOnlyList<int>? ReadMaterialRewardIds(IReadMemory sample, long stage)
    {
        try
        {
            long reward = Walk.Int64(sample, stage + 104);
            if (reward == 0) return [];
            long reference = Walk.TypedObject(sample, reward, "FlexibleReward");
            long list = Walk.Typed(sample, reference + 16, "List`1");
            var (items, count) = Walk.ListOf(sample, list, 128);
            HashSet<int> materials = [];
            for (int index = 0; index < count; index++)
            {
                long info = Walk.Typed(sample, items + 32 + 8L * index, "FlexibleRewardInfo");
                int type = Walk.Int32(sample, info + 16);
                // Only reward types 3 and 33 are kept, and only with a positive resource id and a
                // positive value at +68. Duplicates collapse in the set, and the result is sorted
                // ascending.
                if (type is not (3 or 33)) continue;
                int resourceId = SemanticWalk.NullableInt32(sample, info + 176) ?? 0;
                if (resourceId > 0 && Walk.Int32(sample, info + 68) > 0) materials.Add(resourceId);
            }
            return [.. materials.Order()];
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static FactionWarsStageObservation ReadStageStats(IReadMemory sample, FactionWarsStageObservation stage, long stats)
    {
        PveStageStats counters = PveStageMemory.Counters(sample, stats);
        // The `with` copy keeps the identity and price fields and replaces only the counters.
        return stage with { Passed = counters.Passed, Wins = counters.Wins, Defeats = counters.Defeats, Draws = counters.Draws, BestStars = counters.Stars };
    }

    /// <summary>
    /// Non-positive amounts are dropped and the rows are sorted by resource id.
    /// </summary>
    internal static FactionWarsStagePrice[] ReadPrice(IReadMemory sample, long field) =>
        [.. PveStageMemory.ResourceAmounts(sample, field).Where(row => row.Value > 0)
            .OrderBy(row => row.Key).Select(row => new FactionWarsStagePrice(row.Key, row.Value))];
}
