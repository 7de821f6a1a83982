/*
 * Reads an alliance boss snapshot out of another process's memory and returns it as a
 * DemonLordState. Read admits only two build digests, then walks the object graph through Walk
 * helpers: from the app slot to the user, the alliance, the boss period data and the
 * per-difficulty entries, and then to the static alliance settings and chest tables. The private
 * helpers each decode one dictionary or list and are called only from Read. Every read goes
 * through one SampleGuard, whose Verify is called once, after all reads and before the state is
 * built. Bad shapes or values throw IOException, which Read turns into an Unknown state with a
 * message.
 */
#nullable enable

namespace ZentaTia.GameRead;

/// What the tracker already knows: is an alliance boss running, for whom, with which rhythm.
/// Any shape anomaly yields <c>unknown</c>.
public sealed class AllianceBossReader
{
    /// <summary>
    /// Memory source for every call; each Read wraps it in a fresh SampleGuard, so the reader keeps
    /// no per-call state.
    /// </summary>
    private readonly IReadMemory _memory;
    public AllianceBossReader(IReadMemory memory) => _memory = memory;

    /// <summary>
    /// Never throws for IOException, ArgumentException or OverflowException, since those become
    /// Unknown states; other exceptions pass through. A non-null expectedAccountId must equal the
    /// id read from memory. A fractional keyStock only drives the next-key estimate.
    /// </summary>
    public DemonLordState Read(
        long slot,
        long gameBase,
        string digest,
        DateTime nowUtc,
        long? expectedAccountId = null,
        double? keyStock = null)
    {
        // Demon Lord layout differs per build; an unadmitted digest yields unknown, never a
        // layout guess.
        if (digest != "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106"
            && digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            return DemonLordState.Unknown(
                "DEMON_LORD_BUILD_UNSUPPORTED: tracker layout is not admitted for this build.");
        // Every shape check below throws instead of guessing, so a half-read layout can never
        // produce a state.
        try
        {
            // One guard spans the whole walk, so the Verify call near the end covers every read
            // made through it.
            var sample = new SampleGuard(_memory);
            var (_, instances) = Walk.ResolveApp(sample, slot);
            long user = Walk.UserWrapper(sample, instances, digest);
            long userModel = Walk.Typed(sample, user + 16, "User");
            // This value serves as the account id used to pick this account's rows out of the
            // attack and reward dictionaries; zero, negative or mismatched values end as Unknown.
            long clanId = Walk.Int64(sample, userModel + 16);
            if (clanId <= 0
                || (expectedAccountId != null && clanId != expectedAccountId.Value))
                throw new System.IO.IOException(
                    "DEMON_LORD_ACCOUNT_CHANGED: tracker account does not match the balance sample.");

            long allianceWrapper = Walk.Typed(sample, user + 248, "AllianceWrapper");
            // The raw pointer is read first so that a null pointer gives a specific Unknown
            // message before the typed check would fail.
            long bosses = Walk.Int64(sample, allianceWrapper + 112);
            if (bosses == 0)
                return DemonLordState.Unknown(
                    "DEMON_LORD_NO_ALLIANCE: the account has no alliance wrapper state.");
            long model = Walk.TypedObject(sample, bosses, "AllianceBossesWrapper");
            long alliance = Walk.Int64(sample, model + 24);
            if (alliance == 0)
                return DemonLordState.Unknown(
                    "DEMON_LORD_NO_ALLIANCE: the account has no alliance or alliance data is not loaded.");
            long alliancePayload = Walk.TypedObject(sample, alliance, "Alliance");
            long gameData = Walk.Typed(sample, alliancePayload + 96, "UpdatableAllianceGameData");
            long boss = Walk.Int64(sample, gameData + 136);
            if (boss == 0)
                return DemonLordState.Unknown(
                    "DEMON_LORD_NO_BOSS_DATA: the alliance carries no boss period data.");
            long bossModel = Walk.TypedObject(sample, boss, "AllianceBossData");
            // The start time must not fall before a fixed lower bound or more than three days
            // after nowUtc.
            var startUtc = Date(Walk.Int64(sample, bossModel + 16), "start time");
            CheckPeriod(startUtc, nowUtc);
            // Accepts 0 to 6, while the difficulty ids checked below run from 0 to 5.
            int unlocked = Walk.Int32(sample, bossModel + 24);
            if (unlocked < 0 || unlocked > 6)
                throw new System.IO.IOException(
                    $"Max unlocked difficulty outside 0..6 (observed {unlocked}).");
            var nextRefresh = ReadNullableDate(sample, bossModel + 48);
            var (bossList, bossCount) = Walk.ListOf(
                sample, Walk.Typed(sample, bossModel + 32, "List`1"), 6);
            // The clan's reward ledger for this account wins; the account-level one fills in
            // when the clan ledger carries no date.
            long userReward = Walk.Int64(sample, model + 32);
            (DateTime? Refresh, Dictionary<int, long> Lists) userRewards = userReward == 0
                ? (null, []) : ReadUserRewards(sample, userReward);
            // Looks up the clan ledger by account id; when there is no matching row it yields no
            // date and no lists.
            var clanRewards = ReadRewardInfo(sample, bossModel + 40, clanId);
            // Revisions come only from the clan ledger's chest lists.
            var rewardRevisions = ReadRewardRevisions(sample, clanRewards.ChestLists);
            // Takes the raw pointer, which may be zero; the helper then returns an empty list.
            var claimedRewards = ReadClaimedRewards(sample, userReward, alliancePayload);

            // Key rhythm timing lives on the static data.
            long shared = Walk.SharedModelStatics(sample, gameBase, digest);
            long staticData = Walk.Int64(sample, shared + 8);
            if (staticData == 0)
                return DemonLordState.Unknown(
                    "DEMON_LORD_UNAVAILABLE: static alliance data is not loaded.");
            // Either of two class names is accepted at this slot; anything else ends as Unknown.
            string staticClass = Walk.ClassOf(sample, staticData);
            if (staticClass != "StaticData" && staticClass != "ClientStaticData")
                throw new System.IO.IOException(
                    $"Expected StaticData or ClientStaticData, found {staticClass}.");
            long allianceStatic = Walk.Typed(sample, staticData + 208, "StaticAllianceData");
            long settings = Walk.Typed(sample, allianceStatic + 16, "AllianceSettings");
            // Key capacity is bounded to 0..100 before it is used as the upper limit for the
            // key-stock check.
            int maxKeys = Walk.Int32(sample, settings + 116);
            if (maxKeys is < 0 or > 100)
                throw new System.IO.IOException("MaxBossKeys outside plausible bounds.");
            DateTime? nextKeyAt = null;
            // The estimate is made only when a non-negative stock is supplied and is below
            // capacity; a null stock or a full stock leaves nextKeyAt null.
            if (keyStock is >= 0 and var observedKeyStock && observedKeyStock < maxKeys)
            {
                // The eight bytes at this offset are reinterpreted as a double giving hours per
                // key; values outside the range from just above 0 up to 24 leave the estimate
                // null.
                double hours = System.BitConverter.Int64BitsToDouble(Walk.Int64(sample, settings + 120));
                if (hours > 0 && hours <= 24)
                {
                    // The fractional part is the progress toward the next key. Example: a stock of
                    // 2.25 with 8 hours per key gives a phase of 0.25, so the next key is due in
                    // 0.75 × 8 = 6 hours. A whole-number stock waits a full interval.
                    double phase = observedKeyStock - Math.Floor(observedKeyStock);
                    nextKeyAt = nowUtc.AddHours((1.0 - phase) * hours);
                }
            }

            var chests = ReadStaticChests(sample, allianceStatic);
            var difficulties = new System.Collections.Generic.List<DemonLordDifficulty>();
            // Rejects a difficulty id seen twice, so each difficulty appears at most once in the
            // result.
            var seen = new System.Collections.Generic.HashSet<int>();
            for (int index = 0; index < bossCount; index++)
            {
                // List elements are 8-byte references that start 32 bytes into the backing array.
                long entry = Walk.Typed(sample, bossList + 32 + index * 8, "AllianceBoss");
                int difficulty = Walk.Int32(sample, entry + 16);
                if (difficulty is < 0 or > 5 || !seen.Add(difficulty))
                    throw new System.IO.IOException($"Invalid or duplicate difficulty id {difficulty}.");
                long damage = Walk.Int64(sample, entry + 24);
                long revision = Walk.Int64(sample, entry + 48);
                if (damage < 0 || damage > 1125899906842624 || revision < 0 || revision > 1125899906842624)
                    throw new System.IO.IOException("Boss damage/revision outside plausible bounds.");
                // Null when this account has no row in the entry's attack dictionary.
                var attack = ReadOwnAttack(sample, entry + 32, clanId);
                // A difficulty with no static chest table gets an empty chest list.
                IReadOnlyList<DemonLordChest> chestList = chests.TryGetValue(difficulty, out var mapped)
                    ? mapped : [];
                difficulties.Add(new DemonLordDifficulty(
                    difficulty,
                    Walk.Int32(sample, entry + 20),
                    damage,
                    revision,
                    Walk.Int32(sample, entry + 40),
                    attack,
                    chestList));
            }

            // Authoritative re-read before the snapshot leaves the reader.
            sample.Verify();
            // Times are stored as round-trip "O" strings. The boss period date prefers the clan
            // ledger date and uses the account-level date only when the clan date is missing.
            var state = new DemonLordState(
                StartTimeUtc: startUtc.ToString("O"),
                NextRefreshTimeUtc: nextRefresh?.ToString("O"),
                BossPeriodTimeUtc: (clanRewards.RewardUpdatedUtc ?? userRewards.Refresh)?.ToString("O"),
                MaxUnlockedId: unlocked,
                MaxBossKeys: maxKeys,
                Difficulties: difficulties,
                Error: null)
            {
                RewardRevisions = rewardRevisions,
                ClaimedRewards = claimedRewards,
            };
            // Set after construction; stays null unless the key estimate above was made.
            state.NextKeyAtUtc = nextKeyAt?.ToString("O");
            return state;
        }
        catch (Exception error) when (error is System.IO.IOException or ArgumentException or OverflowException)
        {
            // The prefix keeps one status code for every read failure, with the thrown message
            // after it.
            return DemonLordState.Unknown("DEMON_LORD_UNAVAILABLE: " + error.Message);
        }
    }

    /// Static chest ranges -> per-difficulty minimum chest value (range percent x boss max HP,
    /// rounded up to a multiple of 10000).
    private static Dictionary<int, IReadOnlyList<DemonLordChest>> ReadStaticChests(
        IReadMemory sample, long staticAlliance)
    {
        // Boss types sit at offset 48 and reward ranges at offset 64 of the static alliance data.
        var (typesList, typesCount) = Walk.ListOf(
            sample, Walk.Typed(sample, staticAlliance + 48, "List`1"), 8);
        var (rangesList, rangesCount) = Walk.ListOf(
            sample, Walk.Typed(sample, staticAlliance + 64, "List`1"), 16);
        var ranges = new Dictionary<int, double>(); // range id -> chance percent
        for (int index = 0; index < rangesCount; index++)
        {
            long range = Walk.Typed(sample, rangesList + 32 + index * 8, "AllianceAttackRewardRange");
            int id = Walk.Int32(sample, range + 16);
            double chance = System.BitConverter.Int64BitsToDouble(Walk.Int64(sample, range + 24));
            // Range ids must be 1..4 and unique, and each chance must be above 0 and at most 100.
            if (id is < 1 or > 4 || ranges.ContainsKey(id) || chance is <= 0 or > 100)
                throw new System.IO.IOException($"Invalid static chest range band {id}/{chance}.");
            ranges.Add(id, chance);
        }
        var result = new Dictionary<int, IReadOnlyList<DemonLordChest>>();
        for (int index = 0; index < typesCount; index++)
        {
            long type = Walk.Typed(sample, typesList + 32 + index * 8, "AllianceBossType");
            int difficulty = Walk.Int32(sample, type + 16);
            int maximumHealth = Walk.Int32(sample, type + 20);
            // Each difficulty must be 0..5 and unique, with positive maximum health.
            if (difficulty is < 0 or > 5 || result.ContainsKey(difficulty) || maximumHealth <= 0)
                throw new System.IO.IOException($"Invalid static boss type {difficulty}/{maximumHealth}.");
            var chestList = new List<DemonLordChest>();
            // A null mapping still produces an entry for the difficulty, just with no chests.
            long dictionaryReference = Walk.Int64(sample, type + 32);
            if (dictionaryReference != 0)
            {
                long dictionary = Walk.TypedObject(sample, dictionaryReference, "Dictionary`2");
                long entries = Walk.Typed(sample, dictionary + 24, "Entry[]");
                int count = Walk.Int32(sample, dictionary + 32);
                long capacity = Walk.Int64(sample, entries + 24);
                // The used count must fit within the entry array, and that array may hold at most
                // 8 slots.
                if (count < 0 || count > capacity || capacity > 8)
                    throw new System.IO.IOException("Invalid chest range mapping bounds.");
                for (int i = 0; i < count; i++)
                {
                    // Entries are 16 bytes each after a 32-byte header; a negative first int marks
                    // an unused slot, which is skipped.
                    long entry = entries + 32 + i * 16;
                    if (Walk.Int32(sample, entry) < 0) continue;
                    int range = Walk.Int32(sample, entry + 8);
                    int rewardType = Walk.Int32(sample, entry + 12);
                    if (range is < 1 or > 4 || rewardType is < 1 or > 12 || !ranges.TryGetValue(range, out double chance)
                        || chestList.Any(existing => existing.RangeId == range))
                        throw new System.IO.IOException($"Invalid chest range mapping {range}->{rewardType}.");
                    // Example: maximum health 1,234,567 and chance 25 give 308,641.75; divided by
                    // 10,000 that is 30.86, rounded up to 31, so 310,000.
                    double upper = Math.Ceiling(maximumHealth * chance / 100.0 / 10_000.0) * 10_000.0;
                    if (upper <= 0 || upper > 1125899906842624)
                        throw new System.IO.IOException("Derived chest minimum outside plausible bounds.");
                    chestList.Add(new DemonLordChest(range, (long)upper, rewardType));
                }
            }
            // Chests are ordered by range id, so output order does not depend on dictionary slot
            // order.
            result.Add(difficulty, chestList.OrderBy(chest => chest.RangeId).ToArray());
        }
        return result;
    }

    /// UpdatableUserAllianceData's boss reward info (+176): the account's per-difficulty chest ledger.
    private static (DateTime? RewardUpdatedUtc, Dictionary<int, long> ChestLists) ReadUserRewards(
        IReadMemory sample,
        long userAlliancePointer)
    {
        long userAlliance = Walk.TypedObject(sample, userAlliancePointer, "UpdatableUserAllianceData");
        long pointer = Walk.Int64(sample, userAlliance + 176);
        // No reward info yields no date and no lists rather than an error.
        if (pointer == 0) return (null, []);
        long info = Walk.TypedObject(sample, pointer, "UserAllianceBossRewardInfo");
        // A zero tick value here means no date, not an error.
        DateTime? refresh = ReadRewardPeriod(sample, info + 40, "user reward period");
        long dictionaryReference = Walk.Int64(sample, info + 16);
        var lists = new Dictionary<int, long>();
        if (dictionaryReference == 0) return (refresh, lists);
        long dictionary = Walk.TypedObject(sample, dictionaryReference, "Dictionary`2");
        // Entries are 24 bytes each: a marker int, a difficulty key at offset 8 and a list
        // reference at offset 16.
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, 16);
        for (int index = 0; index < count; index++)
        {
            long entry = entries + 32 + index * 24;
            if (Walk.Int32(sample, entry) < 0) continue;
            int difficulty = Walk.Int32(sample, entry + 8);
            if (difficulty is < 0 or > 5 || lists.ContainsKey(difficulty))
                throw new System.IO.IOException($"Invalid or duplicate chest difficulty id {difficulty}.");
            lists.Add(difficulty, Walk.Int64(sample, entry + 16));
        }
        return (refresh, lists);
    }

    /// <summary>
    /// Returns the first live entry whose key equals the account id, with its period date and
    /// per-difficulty list references. A missing dictionary or no match gives no date and empty
    /// lists.
    /// </summary>
    private static (DateTime? RewardUpdatedUtc, Dictionary<int, long> ChestLists) ReadRewardInfo(
        IReadMemory sample, long field, long accountId)
    {
        // Checks for null before Walk.Typed is applied, so a missing dictionary is treated as
        // empty instead of as a type mismatch.
        if (Walk.Int64(sample, field) == 0) return (null, []);
        long dictionary = Walk.Typed(sample, field, "Dictionary`2");
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, 64);
        for (int index = 0; index < count; index++)
        {
            long entry = entries + 32 + index * 24;
            if (Walk.Int32(sample, entry) < 0 || Walk.Int64(sample, entry + 8) != accountId) continue;
            long info = Walk.Typed(sample, entry + 16, "UserAllianceBossRewardInfo");
            DateTime? refresh = ReadRewardPeriod(sample, info + 40, "clan reward period");
            long pointer = Walk.Int64(sample, info + 16);
            var lists = new Dictionary<int, long>();
            // An account row with no reward dictionary still reports its period date.
            if (pointer == 0) return (refresh, lists);
            long rewards = Walk.TypedObject(sample, pointer, "Dictionary`2");
            var (list, value) = SemanticWalk.DictionaryOf(sample, rewards, 16);
            for (int rewardIndex = 0; rewardIndex < value; rewardIndex++)
            {
                long listEntry = list + 32 + rewardIndex * 24;
                if (Walk.Int32(sample, listEntry) < 0) continue;
                int difficulty = Walk.Int32(sample, listEntry + 8);
                if (difficulty is < 0 or > 5 || lists.ContainsKey(difficulty))
                    throw new System.IO.IOException($"Invalid or duplicate chest difficulty id {difficulty}.");
                lists.Add(difficulty, Walk.Int64(sample, listEntry + 16));
            }
            return (refresh, lists);
        }
        return (null, []);
    }

    /// Per-difficulty chest reward revisions tied to a present claim date.
    private static IReadOnlyList<DemonLordRewardRevision> ReadRewardRevisions(
        IReadMemory sample, Dictionary<int, long> lists)
    {
        // Each difficulty's list is skipped when its reference is null, when it is empty, or when
        // its first reward carries no date.
        var rows = new List<DemonLordRewardRevision>(lists.Count);
        foreach (var (difficulty, list) in lists)
        {
            if (list == 0) continue;
            var (entries, count) = Walk.ListOf(sample, Walk.TypedObject(sample, list, "List`1"), 8);
            if (count == 0) continue;
            // Only the first element is read, and it is taken as the latest reward.
            long latest = Walk.Typed(sample, entries + 32, "AllianceAttackReward");
            // The flag byte at offset 56 tells whether the tick value at offset 64 holds a date.
            bool hasDate = sample.Read(latest + 56, 1)[0] != 0;
            if (!hasDate) continue;
            long updated = Walk.Int64(sample, latest + 64);
            // An out-of-range value drops the row silently instead of throwing. The raw value is
            // kept as a number, not converted to a date.
            if (updated >= 0 && updated <= 1125899906842624)
                rows.Add(new DemonLordRewardRevision(difficulty, updated, count));
        }
        return rows;
    }

    private static IReadOnlyList<DemonLordClaimedReward> ReadClaimedRewards(
        IReadMemory sample, long userAlliance, long alliance)
    {
        // A missing user alliance data or a missing claim dictionary means no claims.
        if (userAlliance == 0 || Walk.Int64(sample, userAlliance + 168) == 0)
            return [];
        long allianceId = Walk.Int64(sample, alliance + 16);
        long takings = Walk.Typed(sample, userAlliance + 168, "Dictionary`2");
        int count = Walk.Int32(sample, takings + 32);
        if (count == 0) return [];
        long entries = Walk.Typed(sample, takings + 24, "Entry[]");
        long capacity = Walk.Int64(sample, entries + 24);
        // The count must fit within the entry array, and that array may hold at most 16 slots.
        if (count < 0 || count > capacity || capacity > 16)
            throw new System.IO.IOException("Invalid Demon Lord claim history bounds.");
        var rows = new List<DemonLordClaimedReward>(count);
        for (int index = 0; index < count; index++)
        {
            long entry = entries + 32 + index * 24;
            if (Walk.Int32(sample, entry) < 0) continue;
            int difficulty = Walk.Int32(sample, entry + 8);
            long model = Walk.Typed(sample, entry + 16, "AllianceBossRewardTakingData");
            // Claims recorded for a different alliance are skipped, so only the current alliance's
            // claims are reported.
            if (Walk.Int64(sample, model + 16) != allianceId) continue;
            long updated = Walk.Int64(sample, model + 24);
            // A second claim for the same difficulty throws rather than overwriting the first.
            if (difficulty is < 0 or > 5 || updated < 0 || updated > 1125899906842624
                || rows.Any(row => row.DifficultyId == difficulty))
                throw new System.IO.IOException("Invalid Demon Lord claim history row.");
            rows.Add(new DemonLordClaimedReward(difficulty, updated));
        }
        return rows;
    }

    /// The own AllianceAttackShortInfo inside the alliance's attack-info dictionary.
    private static DemonLordAttackInfo? ReadOwnAttack(
        IReadMemory sample, long field, long accountId)
    {
        // Returns null when the entry has no attack dictionary or when no live row matches the
        // account id.
        if (Walk.Int64(sample, field) == 0) return null;
        long dictionary = Walk.Typed(sample, field, "Dictionary`2");
        var (entries, count) = SemanticWalk.DictionaryOf(sample, dictionary, 256);
        for (int index = 0; index < count; index++)
        {
            long entry = entries + 32 + index * 24;
            if (Walk.Int32(sample, entry) < 0 || Walk.Int64(sample, entry + 8) != accountId) continue;
            long shortInfo = Walk.Typed(sample, entry + 16, "AllianceAttackShortInfo");
            long handoverPointer = Walk.Int64(sample, shortInfo + 16);
            // The handover count is the length of the list, or 0 when there is no list.
            int handovers = handoverPointer == 0 ? 0
                : Walk.ListOf(sample, Walk.TypedObject(sample, handoverPointer, "List`1"), 6).Item2;
            long damage = Walk.Int64(sample, shortInfo + 24);
            int relics = Walk.Int32(sample, shortInfo + 32);
            int bonus = Walk.Int32(sample, shortInfo + 36);
            if (damage < 0 || damage > 1125899906842624 || relics < 0 || relics > 100 || bonus < 0)
                throw new System.IO.IOException("Attack record outside plausible bounds.");
            return new DemonLordAttackInfo(damage, relics, bonus, handovers);
        }
        return null;
    }

    private static DateTime? ReadNullableDate(IReadMemory sample, long field)
    {
        // A zero flag int means no value; otherwise the ticks are read from 8 bytes further on.
        if (Walk.Int32(sample, field) == 0) return null;
        return Date(Walk.Int64(sample, field + 8), "next refresh time");
    }

    private static DateTime? ReadRewardPeriod(IReadMemory sample, long field, string name)
    {
        long raw = Walk.Int64(sample, field);
        // Only the tick bits are tested, so a value that carries a kind flag but zero ticks still
        // counts as absent.
        if ((raw & 0x3FFFFFFFFFFFFFFF) == 0) return null;
        var value = Date(raw, name);
        // With no current time given, only the lower bound applies.
        CheckPeriod(value, null);
        return value;
    }

    /// <summary>
    /// Throws when the value is before the fixed lower bound, or, when nowUtc is given, more than
    /// three days after it.
    /// </summary>
    private static void CheckPeriod(DateTime value, DateTime? nowUtc)
    {
        if (value < new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            || (nowUtc != null && value > nowUtc.Value + TimeSpan.FromDays(3)))
            throw new System.IO.IOException("Boss period timestamp outside plausible range.");
    }

    // Unity serializes DateTime with ToBinaryRaw; the kind lives in the top two bits.
    private static DateTime Date(long raw, string field)
    {
        // Masking off the two kind bits leaves only the ticks, and the result is always labelled
        // Utc, whatever kind the raw value carried.
        long ticks = raw & 0x3FFFFFFFFFFFFFFF;
        // Ticks before the Unix epoch are rejected, as are ticks beyond the largest DateTime.
        if (ticks < DateTime.UnixEpoch.Ticks || ticks > DateTime.MaxValue.Ticks)
            throw new System.IO.IOException($"Invalid Demon Lord {field}.");
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
