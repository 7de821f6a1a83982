/*
 * Reads the weekly clan boss state for Hydra and Chimera through IReadMemory and packages it as
 * one snapshot. Read first checks the build digest and that the account at the slot is the one the
 * caller expects. It then follows fixed offsets from the user wrapper to the alliance wrapper, the
 * user's alliance data and the optional alliance game data. ReadMode runs once per boss on the
 * same pointers, choosing offsets, resource ids and difficulty ranges by its hydra flag, and
 * rejects out-of-range values with IOException. sample.Verify runs only after both modes are read,
 * so any earlier failure yields no snapshot.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Fields read from the user or clan object stay null when that object's pointer is zero, and Keys
/// is null when no balance carries the resource id.
/// </summary>
public sealed record WeeklyClanBossState(
    int KeyResourceId,
    long? Keys,
    DateTime? NextKeyRefreshUtc,
    long? KeyRefreshRevision,
    DateTime? ClanRefreshUtc,
    long? ClanRevision,
    int? MaxUnlockedDifficulty,
    IReadOnlyList<WeeklyClanBossDifficulty> Difficulties,
    bool? QuickBattleEnabled,
    int? QuickBattleAttempts,
    int? MaxQuickBattleDifficulty,
    IReadOnlyList<int>? UsedHeroIds,
    bool? QuickBattleConfirmed = null);

public sealed record WeeklyClanBossSnapshot(
    long? ClanId,
    WeeklyClanBossState Hydra,
    WeeklyClanBossState Chimera);

public sealed class WeeklyClanBossReader(IReadMemory memory)
{
    /// <summary>
    /// Throws IOException when the digest matches neither accepted value or the slot now holds an
    /// account other than accountId.
    /// </summary>
    public WeeklyClanBossSnapshot Read(long slot, string digest, long accountId)
    {
        // Every fixed offset below is tied to these two build digests.
        if (digest != ResourceCatalog.BuildSha256 &&
            digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db")
            throw new IOException(
                "The weekly clan boss layout is unavailable for this build.");
        // All later reads go through sample rather than memory, and Verify is called on it once,
        // after both bosses are read.
        var sample = new SampleGuard(memory);
        var account = new AccountReader(sample).Read(slot, false, digest);
        if (account.AccountId != accountId)
            throw new IOException("The weekly clan boss account changed.");
        var app = Walk.ResolveApp(sample, slot).Game;
        var user = Walk.UserWrapper(sample, app, digest);
        var allianceWrapper = Walk.Typed(sample, user + 248,
            "AllianceWrapper");
        var userData = Walk.Typed(sample, allianceWrapper + 56,
            "UpdatableUserAllianceData");
        var clanId = SemanticWalk.NullableInt64(sample, userData + 16);
        // A zero alliance pointer leaves gameData at 0, and ReadMode then leaves every clan-side
        // field null and returns no difficulty rows.
        var alliance = TypedOrMissing(sample, allianceWrapper + 72, "Alliance");
        var gameData = alliance == 0 ? 0 :
            Walk.Typed(sample, alliance + 96, "UpdatableAllianceGameData");
        // An existing alliance must carry a positive clanId equal to its own id at +16; for
        // example, clanId 42 with alliance id 17 throws.
        if (alliance != 0 &&
            (!clanId.HasValue || clanId.Value <= 0 ||
             Walk.Int64(sample, alliance + 16) != clanId.Value))
            throw new IOException(
                "The cached clan and account membership differ.");
        var hydra = ReadMode(sample, account, userData, gameData, true);
        var chimera = ReadMode(sample, account, userData, gameData, false);
        sample.Verify();
        return new(clanId, hydra, chimera);
    }
    private static WeeklyClanBossState ReadMode(IReadMemory sample,
        AccountState account, long user, long game, bool hydra)
    {
        // 1000 and 1050 are matched against ResourceTypeId in the account's balances to find the
        // key count.
        var resourceId = hydra ? 1000 : 1050;
        var name = hydra ? "Hydra" : "Chimera";
        // SingleOrDefault throws if two balances share the id; no match gives null keys.
        var keys = account.ResourceBalances.SingleOrDefault(
            balance => balance.ResourceTypeId == resourceId)?.Amount;
        var own = TypedOrMissing(sample, user + (hydra ? 136 : 144),
            "UserAlliance" + name + "Data");
        var clan = game == 0 ? 0 : TypedOrMissing(sample,
            game + (hydra ? 144 : 152), "Alliance" + name + "Data");
        // Hydra rows span levels 0 to 3 and Chimera rows 1 to 6, so max - min + 1 caps the list at
        // 4 or 6 entries.
        var min = hydra ? 0 : 1;
        var max = hydra ? 3 : 6;
        DateTime? keyRefresh = own == 0 ? null : ReadDate(
            sample, own + (hydra ? 24 : 32));
        long? keyRevision = own == 0 ? null : SemanticWalk.NullableInt64(
            sample, own + (hydra ? 120 : 48));
        // The flag byte must be exactly 0 or 1; any other value throws.
        bool? quickBattleEnabled = own == 0 ? null :
            sample.Read(own + (hydra ? 88 : 64), 1)[0] switch
            {
                0 => false,
                1 => true,
                _ => throw new IOException(
                    $"Invalid {name} Quick Battle flag.")
            };
        int? quickBattleAttempts = own == 0 ? null :
            Walk.Int32(sample, own + (hydra ? 92 : 68));
        int? maxQuickBattle = own == 0 ? null :
            SemanticWalk.NullableInt32(sample, own + (hydra ? 100 : 76));
        DateTime? clanRefresh = clan == 0 ? null : ReadDate(
            sample, clan + 16);
        long? clanRevision = clan == 0 ? null : Walk.Int64(
            sample, clan + (hydra ? 56 : 32));
        int? maxUnlocked = clan == 0 ? null :
            Walk.Int32(sample, clan + (hydra ? 64 : 40));
        // Comparisons against a null value are false, so absent fields pass. The clan difficulty
        // may reach max + 1 (4 for Hydra, 7 for Chimera), while the Quick Battle difficulty stops
        // at max.
        if (keys < 0 || keyRevision < 0 || clanRevision < 0 ||
            quickBattleAttempts < 0 ||
            maxQuickBattle < 0 || maxQuickBattle > max ||
            maxUnlocked < 0 || maxUnlocked > max + 1)
            throw new IOException(
                $"Invalid {name} counters (keys {keys}, key revision {keyRevision}, clan revision {clanRevision}, " +
                $"Quick Battle attempts {quickBattleAttempts}, Quick Battle difficulty {maxQuickBattle}, clan difficulty {maxUnlocked}).");
        var rows = new Dictionary<int, WeeklyClanBossDifficulty>();
        if (clan != 0)
        {
            var list = TypedOrMissing(sample, clan + (hydra ? 72 : 48), "List`1");
            // A zero list pointer yields an empty Difficulties array, not an error.
            if (list > 0)
            {
                var (items, count) = Walk.ListOf(sample, list,
                    max - min + 1);
                for (var index = 0; index < count; index++)
                {
                    // Element pointers start 32 bytes into the items array and sit 8 bytes apart.
                    var pointer = Walk.Typed(sample,
                        items + 32 + 8L * index, "Alliance" + name);
                    var level = Walk.Int32(sample, pointer + 16);
                    var attempts = Walk.Int64(sample, pointer + 24);
                    // TryAdd fails on a repeated level, so each difficulty appears at most once.
                    if (level < min || level > max || attempts < 0 ||
                        !rows.TryAdd(level, new(level, attempts,
                            ReadOwnKeys(sample, pointer + 32,
                                account.AccountId))))
                        throw new IOException(
                            "Invalid or duplicate " + name + " difficulty row.");
                }
            }
        }
        // Rows are ordered by difficulty id, and used heroes are read only for Hydra when its user
        // object exists.
        return new(resourceId, keys,
            keyRefresh, keyRevision, clanRefresh, clanRevision,
            maxUnlocked, rows.Values.OrderBy(row => row.Id).ToArray(),
            quickBattleEnabled, quickBattleAttempts, maxQuickBattle,
            hydra && own != 0 ? ReadHydraUsedHeroes(sample, own + 16) : null,
            own == 0 ? null : ReadOptionalBool(sample, own + (hydra ? 96 : 72)));
    }
    /// <summary>
    /// The first byte is a has-value flag and the second the value: [0, any] gives null, [1,0]
    /// false, [1,1] true, and [1,2] or a first byte above 1 throws.
    /// </summary>
    private static bool? ReadOptionalBool(IReadMemory sample, long @field)
    {
        var value = sample.Read(@field, 2);
        if (value is not { Length: 2 } || value[0] > 1 ||
            value[0] == 1 && value[1] > 1)
            throw new IOException(
                "Invalid weekly clan boss Quick Battle confirmation.");
        return value[0] == 0 ? null : value[1] != 0;
    }
    private static IReadOnlyList<int>? ReadHydraUsedHeroes(
        IReadMemory sample, long field)
    {
        // A zero pointer gives null, which differs from an empty list.
        if (Walk.Int64(sample, field) == 0)
            return null;
        var ids = new HashSet<int>();
        foreach (var (difficulty, pointer) in
            PveStageMemory.ObjectEntries(sample, field, 8))
        {
            // Difficulty keys must lie in 0 to 3, matching the Hydra row range.
            if (difficulty is < 0 or > 3)
                throw new IOException(
                    "Invalid Hydra used-champion difficulty.");
            // Each per-difficulty list is limited to 24 champions.
            var (items, count) = Walk.ListOf(sample, Walk.TypedObject(
                sample, pointer, "List`1"), 24);
            for (var index = 0; index < count; index++)
            {
                // Champion ids are 4-byte ints packed after the 32-byte array header.
                var champion = Walk.Int32(sample, items + 32 + 4L * index);
                if (champion <= 0)
                    throw new IOException(
                        "Invalid Hydra used-champion ID.");
                // The set merges a champion used on several difficulties; the result is sorted
                // ascending.
                ids.Add(champion);
            }
        }
        return ids.Order().ToArray();
    }
    /// <summary>
    /// Gives null only when the dictionary pointer is zero, and 0 when the account has no entry.
    /// </summary>
    private static int? ReadOwnKeys(IReadMemory sample,
        long @field, long accountId)
    {
        var own = TypedOrMissing(sample, @field, "Dictionary`2");
        if (own == 0)
            return null;
        var (items, count) = SemanticWalk.DictionaryOf(sample, own, 256);
        int? result = null;
        for (var index = 0; index < count; index++)
        {
            // Entries are 24 bytes apart: an int at +0 whose negative value skips the entry, the
            // account key at +8 and the attack list at +16.
            var entry = items + 32 + 24L * index;
            if (Walk.Int32(sample, entry) < 0 ||
                Walk.Int64(sample, entry + 8) != accountId)
                continue;
            // A second entry for the same account throws instead of being summed.
            if (result.HasValue)
                throw new IOException(
                    "The weekly clan boss attack list repeats the account.");
            var list = Walk.Typed(sample, entry + 16, "List`1");
            var (attackItems, attacks) = Walk.ListOf(sample, list, 24);
            var spent = 0;
            for (var attack = 0; attack < attacks; attack++)
            {
                var record = Walk.Typed(sample,
                    attackItems + 32 + 8L * attack,
                    "AllianceAttackShortInfo");
                var value = Walk.Int32(sample, record + 32);
                // Each attack may spend 0 to 24 keys.
                if (value is < 0 or > 24)
                    throw new IOException(
                        "The weekly clan boss attack record has invalid spent keys.");
                spent += value;
            }
            // For example, two attacks spending 2 and 3 keys give 5.
            result = spent;
        }
        return result ?? 0;
    }
    private static long TypedOrMissing(IReadMemory sample,
        long @field, string type)
    {
        // A zero pointer returns 0 instead of failing the type check, so callers can treat the
        // object as absent.
        var value = Walk.Int64(sample, @field);
        return value == 0 ? 0 : Walk.TypedObject(sample, value, type);
    }
    // The date is stored as one long whose high two bits are a kind flag;
    // they are masked off before interpreting its ticks.
    private static DateTime? ReadDate(IReadMemory sample, long @field)
    {
        var packed = SemanticWalk.NullableInt64(sample, @field);
        if (packed is not { } wire)
            return null;
        // The mask keeps the low 62 bits as ticks.
        var ticks = wire & 0x3fff_ffff_ffff_ffffL;
        // Dates before the Unix epoch or beyond DateTime.MaxValue are rejected.
        if (ticks < DateTime.UnixEpoch.Ticks ||
            ticks > DateTime.MaxValue.Ticks)
            throw new IOException("Invalid weekly clan boss refresh date.");
        // The kind is set to Utc whatever the stripped flag bits held.
        return new(ticks, DateTimeKind.Utc);
    }
}
