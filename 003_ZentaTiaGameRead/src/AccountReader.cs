/*
 * Reads a player's account snapshot through IReadMemory by following pointers from an app slot to
 * the user, social and account objects, checking the managed class name at each step. Read
 * cross-checks the account ID between two objects, reads the display name and level, then copies
 * the resource dictionary's entry array and parses it into an ID-to-amount map. Any layout
 * mismatch surfaces as an IOException. The optional helper key is read separately and becomes null
 * on failure.
 */
namespace ZentaTia.GameRead;

public sealed record AccountState(
    long AccountId,
    string DisplayName,
    int Level,
    long Energy,
    long Silver,
    long Gems,
    long? ClassicTokens,
    long? TagTokens,
    long? LiveTokens) {
    [System.Text.Json.Serialization.JsonRequired]
    public string? RslHelperAccountKey { get; init; }

    /// <summary>
    /// Defaults tag these values as not sampled, so a record built by Read carries that marker
    /// unless a caller sets them with an init.
    /// </summary>
    public FactionWarsAvailability FactionWars { get; init; } =
        FactionWarsAvailability.Unknown("FACTION_WARS_NOT_SAMPLED");

    public DemonLordState DemonLord { get; init; } = DemonLordState.Unknown("DEMON_LORD_NOT_SAMPLED");
    public DoomTowerState DoomTower { get; init; } = DoomTowerState.Unknown("DOOM_TOWER_NOT_SAMPLED");

    [System.Text.Json.Serialization.JsonRequired]
    public ArenaInboxObservation ArenaInbox { get; init; } =
        ArenaInboxObservation.Unknown("ARENA_INBOX_NOT_SAMPLED");

    /// <summary>
    /// PlaytimeRewards and MarketStock have no initializer, so Read leaves them at their default
    /// values, while JsonRequired makes them mandatory when deserializing.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public PlaytimeRewardsProgress PlaytimeRewards { get; init; }

    [System.Text.Json.Serialization.JsonRequired]
    public MarketStockObservation MarketStock { get; init; }

    public IReadOnlyList<ResourceBalance> ResourceBalances { get; init; } = [];
    /// <summary>
    /// Holds the unfloored stock of resource 300, unlike the floored amounts in the map.
    /// </summary>
    internal double DemonLordKeyStock { get; init; }
}

public sealed class AccountReader
{
    private IReadMemory memory;

    public AccountReader(IReadMemory memory)
    {
        this.memory = memory;
    }

    /// <summary>
    /// A nonzero first item from ResolveApp means the slot resolves; read failures reported as
    /// IOException give false instead of propagating.
    /// </summary>
    public bool IsAppModelSlot(long slot)
    {
        try
        {
            return Walk.ResolveApp(memory, slot).Item1 != 0;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }

    public AccountState Read(long slot, bool namedResources = true, string? gameAssemblyDigest = null)
    {
        // Every read in Read goes through this guard, and Verify is called only after all reads
        // succeed, just before the record is built.
        var guard = new SampleGuard(memory);
        var (appModel, app) = Walk.ResolveApp(guard, slot);
        // A caller-supplied digest replaces the built-in default passed to UserWrapper.
        var user = Walk.UserWrapper(guard, app,
            gameAssemblyDigest ?? "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106");
        var userState = Walk.Typed(guard, user + 16, "User");
        var social = Walk.Typed(guard, user + 24, "SocialWrapper");
        var accountId = Walk.Int64(guard, userState + 16);
        // The ID must be positive and must equal the copy at offset 32 of the social object; 0 or
        // a mismatch rejects the whole sample.
        if (accountId <= 0 || accountId != Walk.Int64(guard, social + 32))
        {
            throw new System.IO.IOException("Account ID cross-check failed.");
        }

        var socialData = Walk.Typed(guard, userState + 24, "UserSocialData");
        // Uses its own guard and returns null on failure, so a bad key never fails Read.
        var rslHelperAccountKey = namedResources ? ReadRslHelperAccountKey(socialData) : null;

        // Evidence-backed layout: UserState.socialData → UserSocialData → displayName managed String*.
        var displayNamePointer = Walk.Int64(guard, socialData + 104);
        string? displayName = null;
        // A null pointer leaves the name unset; otherwise the text must be 1 to 64 characters and
        // is trimmed.
        if (displayNamePointer != 0)
        {
            Walk.Validate(displayNamePointer);
            displayName = Walk.ManagedText(guard, displayNamePointer, minLen: 1, maxLen: 64).Trim();
        }

        var account = Walk.Typed(guard, user + 32, "AccountWrapper");
        var concrete = Walk.Pointer(guard, account + 32);
        var accountClass = Walk.ClassOf(guard, concrete);
        if (accountClass is not ("UpdatableUserAccount" or "UserAccount"))
        {
            throw new System.IO.IOException("Account class mismatch.");
        }

        var level = Walk.Int32(guard, concrete + 48);
        // Levels outside 1 to 200 are treated as a wrong layout.
        if (level is < 1 or > 200)
        {
            throw new System.IO.IOException("Player level is outside the candidate layout.");
        }

        var resources = Walk.Typed(guard, concrete + 96, "Resources");
        var dictionary = Walk.Typed(guard, resources + 16, "Dictionary`2");
        var entries = Walk.Typed(guard, dictionary + 24, "Entry[]");
        var count = Walk.Int32(guard, dictionary + 32);
        var capacity = Walk.Int64(guard, entries + 24);
        // Count must satisfy 0 < count ≤ capacity ≤ 4096, which caps the copy below at 4096 × 24
        // bytes.
        if (count <= 0 || count > capacity || capacity > 4096)
        {
            throw new System.IO.IOException("Invalid resource collection bounds.");
        }

        // Entries start 32 bytes into the array at 24 bytes each, so a count of 10 copies 240
        // bytes.
        var map = ParseResources(guard.Read(entries + 32, checked(count * 24)), out var demonLordKeyStock);
        // IDs 1, 2 and 4 feed Energy, Silver and Gems and must exist, while IDs 3, 6 and 7 fall
        // back to 0.
        foreach (var required in (ReadOnlySpan<int>) [1, 2, 4])
        {
            if (!map.ContainsKey(required))
            {
                throw new System.IO.IOException($"Missing core resource {required}.");
            }
        }

        guard.Verify();
        return new AccountState(
            accountId,
            displayName,
            level,
            map[1].Value,
            map[2].Value,
            map[4].Value,
            map.GetValueOrDefault(3, 0),
            map.GetValueOrDefault(6, 0),
            map.GetValueOrDefault(7, 0)) {
            RslHelperAccountKey = rslHelperAccountKey,
            ResourceBalances = ResourceCatalog.Map(map, namedResources),
            DemonLordKeyStock = demonLordKeyStock
        };
    }

    private string? ReadRslHelperAccountKey(long socialData)
    {
        try
        {
            var guard = new SampleGuard(memory);
            var text = Walk.ManagedText(guard, Walk.Pointer(guard, socialData + 16), minLen: 3, maxLen: 34);
            guard.Verify();

            // Never publish a malformed player-supplied token or invent one locally.
            return text.StartsWith("um", StringComparison.Ordinal) &&
                text.AsSpan(2).IndexOfAnyExceptInRange('0', '9') < 0 ? text : null;
        }
        catch (System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// This public overload discards the resource-300 stock.
    /// </summary>
    public static Dictionary<int, long?> ParseResources(byte[] entries) =>
        ParseResources(entries, out _);

    private static Dictionary<int, long?> ParseResources(byte[] entries, out double demonLordKeyStock)
    {
        // Input must be whole 24-byte records: 48 bytes is two entries, but 50 bytes is rejected.
        if (entries.Length == 0 || entries.Length % 24 != 0)
        {
            throw new System.IO.IOException("Malformed resource entries.");
        }

        var map = new Dictionary<int, long?>();
        demonLordKeyStock = 0;
        for (var offset = 0; offset < entries.Length; offset += 24)
        {
            // Each record holds an int hash at 0, an int ID at 8 and a double amount at 16, and
            // records with a negative hash are skipped.
            var hash = System.BitConverter.ToInt32(entries, offset);
            if (hash < 0)
            {
                continue;
            }

            var id = System.BitConverter.ToInt32(entries, offset + 8);
            if (id <= 0)
            {
                throw new System.IO.IOException("Invalid resource ID.");
            }

            var value = System.BitConverter.ToDouble(entries, offset + 16);
            // IDs 1, 3, 4, 6 and 7 must stay below int.MaxValue and others below 1e15, and amounts
            // are floored (12.9 becomes 12). NaN, negative, oversized or duplicate IDs throw.
            var maximum = id is 1 or 3 or 4 or 6 or 7 ? int.MaxValue : 1_000_000_000_000_000d;
            if (!double.IsFinite(value) || value < 0 || value >= maximum || !map.TryAdd(id, (long) System.Math.Floor(value)))
            {
                throw new System.IO.IOException($"Invalid or duplicate resource {id}.");
            }

            if (id == 300)
            {
                demonLordKeyStock = value;
            }
        }

        return map;
    }
}
