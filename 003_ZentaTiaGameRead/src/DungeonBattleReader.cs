/*
 * Reads one account's dungeon stage state from game memory and checks every value against a fixed
 * scheme of regions, difficulties and stage numbers. Any mismatch throws an IOException. Read
 * admits the build digest, confirms the live account id, and then walks each region object, its
 * difficulty entries and their stage lists. ReadStage and ReadGearLoot turn each stage into one
 * DungeonStageObservation. All reads go through a single SampleGuard, which is verified after the
 * walk and before the sorted result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZentaTia.GameRead;

/// <summary>
/// EnergyCost is null unless the start condition holds exactly one positive amount, under resource
/// key 1, and every cost amount is zero.
/// </summary>
public sealed record DungeonStageObservation : IEquatable<DungeonStageObservation>
{
    private readonly int _stageId;
    private readonly int _regionId;
    private readonly int _difficultyId;
    private readonly int _number;
    private readonly int _squadCapacity;
    private readonly bool _passed;
    private readonly int _wins;
    private readonly int _defeats;
    private readonly int _draws;
    private readonly int? _energyCost;
    private readonly bool _dropsGear;

    public DungeonStageObservation(
        int StageId, int RegionId, int DifficultyId, int Number, int SquadCapacity, bool Passed,
        int Wins, int Defeats, int Draws, int? EnergyCost, bool DropsGear)
    {
        _stageId = StageId;
        _regionId = RegionId;
        _difficultyId = DifficultyId;
        _number = Number;
        _squadCapacity = SquadCapacity;
        _passed = Passed;
        _wins = Wins;
        _defeats = Defeats;
        _draws = Draws;
        _energyCost = EnergyCost;
        _dropsGear = DropsGear;
    }

    public int StageId { get => _stageId; init => _stageId = value; }
    public int RegionId { get => _regionId; init => _regionId = value; }
    public int DifficultyId { get => _difficultyId; init => _difficultyId = value; }
    public int Number { get => _number; init => _number = value; }
    public int SquadCapacity { get => _squadCapacity; init => _squadCapacity = value; }
    public bool Passed { get => _passed; init => _passed = value; }
    public int Wins { get => _wins; init => _wins = value; }
    public int Defeats { get => _defeats; init => _defeats = value; }
    public int Draws { get => _draws; init => _draws = value; }
    public int? EnergyCost { get => _energyCost; init => _energyCost = value; }
    public bool DropsGear { get => _dropsGear; init => _dropsGear = value; }
}

/// <summary>
/// Read fills Stages with an array sorted by region, then difficulty, then stage number.
/// </summary>
public sealed record DungeonBattleObservation : IEquatable<DungeonBattleObservation>
{
    private readonly long _accountId;
    private readonly long _energy;
    private readonly IReadOnlyList<DungeonStageObservation> _stages;

    public DungeonBattleObservation(long AccountId, long Energy, IReadOnlyList<DungeonStageObservation> Stages)
    {
        _accountId = AccountId;
        _energy = Energy;
        _stages = Stages;
    }

    public long AccountId { get => _accountId; init => _accountId = value; }
    public long Energy { get => _energy; init => _energy = value; }
    public IReadOnlyList<DungeonStageObservation> Stages { get => _stages; init => _stages = value; }
}

public sealed class DungeonBattleReader
{
    private IReadMemory _memory;
    public DungeonBattleReader(IReadMemory memory) { _memory = memory; }

    internal static bool Supports(string digest)
        => digest == "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106" ||
           digest == "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
    /// <summary>
    /// Gear regions are 206 to 209 inclusive, and replay regions add 216 and 217 to these.
    /// </summary>
    public static bool IsGearRegion(int region) => region is >= 206 and <= 209;
    public static bool IsReplayRegion(int region) => IsGearRegion(region) || region is 216 or 217;
    /// <summary>
    /// Difficulty 9 allows stages 1 to 25 in any replay region, while difficulty 2 allows stages 1
    /// to 10 only in gear regions, so (216, 2, 1) is rejected.
    /// </summary>
    public static bool ValidStage(int region, int difficulty, int stageNumber)
        => IsReplayRegion(region) && (
            (difficulty == 9 && stageNumber is >= 1 and <= 25) ||
            (difficulty == 2 && IsGearRegion(region) && stageNumber is >= 1 and <= 10));
    /// <summary>
    /// Splits an id laid out as region*10000 + difficulty*1000 + number: 2092007 gives region 209,
    /// difficulty 2, stage 7, which is valid.
    /// </summary>
    public static bool ValidStageId(int id) => ValidStage(id / 10_000, id / 1_000 % 10, id % 1_000);

    public DungeonBattleObservation Read(
        long slot,
        long gameBase,
        string digest,
        long accountId,
        IReadOnlySet<int>? regionFilter = null)
    {
        // The digest is checked before any memory is touched, so an unadmitted build fails without
        // reading.
        if (!Supports(digest))
            throw new IOException("DUNGEON_BATTLE_BUILD_UNSUPPORTED: the stage catalog is not admitted.");
        var sample = new SampleGuard(_memory);
        // The account is read through the same sample as the stages, so a different live account
        // aborts the whole read.
        var account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
            throw new IOException("DUNGEON_BATTLE_ACCOUNT_CHANGED: the live dungeon account differs.");
        var rows = PveStageMemory.Regions(sample, gameBase, digest);
        var stats = PveStageMemory.StageStats(sample, slot, digest);
        var stages = new List<DungeonStageObservation>();
        // Regions are visited in this fixed order; a null regionFilter keeps all of them, and a
        // non-null one skips regions it lacks.
        foreach (var region in new[] { 206, 207, 208, 209, 216, 217 })
        {
            if (regionFilter is not null && !regionFilter.Contains(region))
                continue;
            var objectRef = Walk.TypedObject(sample, rows.GetValueOrDefault(region), "Region");
            // The id stored 16 bytes into the region object must equal the region being walked.
            if (Walk.Int32(sample, objectRef + 16) != region)
                throw new IOException($"Dungeon region {region} does not match the catalog.");
            var difficulties = PveStageMemory.ObjectEntries(sample, objectRef + 48, 8);
            foreach (var (difficulty, dictionary) in difficulties)
            {
                // Testing stage 1 confirms only that this difficulty is allowed in this region;
                // the individual stage numbers are checked later by id.
                if (!ValidStage(region, difficulty, 1))
                    throw new IOException($"Dungeon difficulty {difficulty} is outside region {region}.");
                var list = Walk.TypedObject(sample, dictionary, "List`1");
                // The list read is capped at 25 entries, and its count must be exactly 25 for
                // difficulty 9 and 10 otherwise.
                var (first, count) = Walk.ListOf(sample, list, 25);
                if (count != (difficulty == 9 ? 25 : 10))
                    throw new IOException($"Dungeon stage count for region {region} changed.");
                for (var number = 0; number < count; number++)
                {
                    // List elements are 8-byte references that start 32 bytes past the first
                    // address, and stage numbers are one-based.
                    var stage = Walk.Typed(sample, first + 32 + number * 8L, "Stage");
                    stages.Add(ReadStage(sample, stage, stats, region, difficulty, number + 1));
                }
            }
        }
        sample.Verify();
        // Sorting makes the output order independent of the order in which the difficulty entries
        // were read.
        return new DungeonBattleObservation(accountId, account.Energy, stages.OrderBy(x => x.RegionId).ThenBy(x => x.DifficultyId).ThenBy(x => x.Number).ToArray());
    }

    private static DungeonStageObservation ReadStage(
        IReadMemory sample, long stage, Dictionary<int, long> stats, int region, int difficulty, int number)
    {
        var id = Walk.Int32(sample, stage + 16);
        var capacity = Walk.Int32(sample, stage + 40);
        // The stored id must equal the id built from the walk position, for example region 207,
        // difficulty 9, number 3 gives 2079003, and the squad capacity must be between 1 and 5.
        if (id != region * 10_000 + difficulty * 1_000 + number || capacity is < 1 or > 5)
            throw new IOException($"Dungeon stage {id} disagrees with the catalog.");
        var condition = Walk.Typed(sample, stage + 112, "StageStartCondition");
        var resources = PveStageMemory.ResourceAmounts(sample, condition + 24);
        var wetStone = resources.Where(row => row.Value > 0).ToArray();
        var costs = PveStageMemory.ResourceAmounts(sample, condition + 32);
        // For example, resources {1: 30} with all costs 0 gives 30, while {1: 30, 2: 5} or any
        // nonzero cost gives null.
        var wetStoneCost = wetStone.Length == 1 && wetStone[0].Key == 1 && wetStone[0].Value > 0 &&
                           costs.Values.All(amount => amount == 0)
            ? wetStone[0].Value
            : (int?)null;
        // A stage with no stats entry passes 0 to Counters.
        var counters = PveStageMemory.Counters(sample, stats.GetValueOrDefault(id));
        // Because of the && short-circuit, loot is read only for gear regions; other regions
        // always get false.
        return new DungeonStageObservation(
            id, region, difficulty, number, capacity, counters.Passed, counters.Wins,
            counters.Defeats, counters.Draws, wetStoneCost,
            IsGearRegion(region) && ReadGearLoot(sample, stage));
    }

    private static bool ReadGearLoot(IReadMemory sample, long stage)
    {
        var reward = Walk.Int64(sample, stage + 104);
        // A zero reward pointer means the stage has no reward, so no gear is reported.
        if (reward == 0)
            return false;
        var dictionary = Walk.TypedObject(sample, reward, "FlexibleReward");
        var list = Walk.Typed(sample, dictionary + 16, "List`1");
        // Up to 128 reward entries are examined.
        var (first, count) = Walk.ListOf(sample, list, 128);
        for (var index = 0; index < count; index++)
        {
            var info = Walk.Typed(sample, first + 32 + index * 8L, "FlexibleRewardInfo");
            var kind = Walk.Int32(sample, info + 16);
            // An entry counts as gear when its kind is 4 or 6 and the amount at offset 68 is
            // positive, and the first such entry ends the scan.
            if (kind is 4 or 6 && Walk.Int32(sample, info + 68) > 0)
                return true;
        }
        return false;
    }
}
