namespace ZentaTia.GameRead;

/// <summary>
/// Reads one account's event state; any inconsistent or out-of-range value throws IOException
/// instead of returning a partial snapshot.
/// </summary>
public sealed class AbyssDevourerReader(IReadMemory memory)
{
    public const int KeyResourceId = 8;

    public AbyssDevourerObservation Read(long slot, string digest, long accountId)
    {
        // The field offsets below only fit the build with this digest, so any other digest is
        // refused before memory is read.
        if (!string.Equals(digest, "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db", StringComparison.Ordinal))
            throw new IOException("The Abyss Devourer layout is unavailable for this build.");

        var sample = new SampleGuard(memory);
        // All reads share one SampleGuard, and Verify runs only after every read has succeeded.
        var account = new AccountReader(sample).Read(slot, false, digest);
        // A non-positive expected id never matches, so callers must pass a real account id.
        if (accountId <= 0 || account.AccountId != accountId)
            throw new IOException("The Abyss Devourer account changed.");
        // A missing key resource yields null rather than zero; SingleOrDefault throws if the
        // resource appears twice.
        long? keys = account.ResourceBalances.SingleOrDefault(balance => balance.ResourceTypeId == KeyResourceId)?.Amount;
        if (keys is < 0)
            throw new IOException("Invalid Abyss key stock.");

        long accountWrapper = Walk.UserWrapper(sample, Walk.ResolveApp(sample, slot).Game, digest);
        long liveBoss = ReadOptionalObject(sample, accountWrapper + 512, "LiveBossWrapper");
        AbyssDevourerPlayerState? player = null;
        AbyssDevourerPhase? phase = null;
        if (liveBoss != 0)
        {
            // The back-reference must lead to the same account wrapper, or the boss data belongs
            // to someone else.
            if (Walk.Typed(sample, liveBoss + 40, "UserWrapper") != accountWrapper)
                throw new IOException("The Abyss Devourer wrapper belongs to another account.");
            long liveData = ReadOptionalObject(sample, liveBoss + 48, "UpdatableUserLiveBossData");
            if (liveData != 0) player = ReadPlayer(sample, liveData);
            // The phase is read whenever the wrapper exists, even without player data.
            phase = ReadPhase(sample, liveBoss + 112);
        }
        sample.Verify();
        return new(keys, player, phase);
    }

    private static AbyssDevourerPlayerState ReadPlayer(IReadMemory sample, long data)
    {
        int? rotation = SemanticWalk.NullableInt32(sample, data + 16);
        int? raid = SemanticWalk.NullableInt32(sample, data + 24);
        long? revision = SemanticWalk.NullableInt64(sample, data + 136);
        int difficulty = Walk.Int32(sample, data + 40);
        // Difficulty is accepted only in the range 0 to 4 inclusive.
        if (rotation is < 0 || raid is < 0 || revision is < 0 || difficulty is < 0 or > 4)
            throw new IOException("Invalid Abyss Devourer progression.");
        long lobby = ReadOptionalObject(sample, data + 104, "UserLiveBossLobbyData");
        // Current lobby and draft are followed only when their parent exists; a zero address
        // becomes a null identity.
        long currentLobby = lobby == 0 ? 0 : ReadOptionalObject(sample, lobby + 24, "UserLiveBossCurrentLobbyData");
        long draft = ReadOptionalObject(sample, data + 112, "UserLiveBossDraftData");
        long currentDraft = draft == 0 ? 0 : ReadOptionalObject(sample, draft + 24, "UserLiveBossCurrentDraft");
        long battle = ReadOptionalObject(sample, data + 48, "UserLiveBossBattleInfo");
        return new(
            rotation,
            raid,
            revision,
            ReadOptionalUtc(sample, data + 120, "key refresh"),
            difficulty,
            ReadLockedChampions(sample, data + 32),
            ReadOptionalUtc(sample, data + 176, "matchmaking"),
            ReadIdentity(sample, currentLobby, 16),
            ReadIdentity(sample, currentDraft, 24),
            SemanticWalk.Bool(sample, data + 44),
            ReadIdentity(sample, battle, 16));
    }

    private static AbyssDevourerPhase? ReadPhase(IReadMemory sample, long field)
    {
        long address = ReadOptionalObject(sample, field, "LiveBossPhase");
        if (address == 0) return null;
        long raw = Walk.Int64(sample, address + 16);
        int uid = Walk.Int32(sample, address + 24);
        int type = Walk.Int32(sample, address + 28);
        if (type is < 0 or > 2 || raw < 0 || uid < 0) throw new IOException("Invalid Abyss Devourer phase.");
        // Type 0 phases carry no rotation or time range.
        if (type == 0) return new(type, raw, uid, null, null, null, null);
        long rotation = ReadOptionalObject(sample, address + 32, "LiveBossRotationInfo");
        int? raid = rotation == 0 ? null : Walk.Int32(sample, rotation + 16);
        int? key = rotation == 0 ? null : Walk.Int32(sample, rotation + 20);
        DateTime begin = ReadUtc(Walk.Int64(sample, address + 40), "phase start");
        DateTime end = ReadUtc(Walk.Int64(sample, address + 48), "phase end");
        // Equal start and end timestamps are rejected too.
        if (begin >= end || raid is < 0 || key is < 0) throw new IOException("Invalid Abyss Devourer phase range.");
        return new(type, raw, uid, raid, key, begin, end);
    }

    private static IReadOnlyList<int>? ReadLockedChampions(IReadMemory sample, long field)
    {
        long list = ReadOptionalObject(sample, field, "List`1");
        if (list == 0) return null;
        var (items, count) = Walk.ListOf(sample, list, 65536);
        var champions = new HashSet<int>();
        for (int index = 0; index < count; index++)
        {
            // Elements start 32 bytes into the item array and take 4 bytes each; index 3 is at
            // items + 44.
            int champion = Walk.Int32(sample, items + 32L + 4L * index);
            // A single zero, negative or duplicate id rejects the whole snapshot.
            if (champion <= 0 || !champions.Add(champion))
                throw new IOException("Invalid Abyss Devourer locked champion.");
        }
        // Sorting makes the result independent of in-memory order.
        return champions.Order().ToArray();
    }

    private static long ReadOptionalObject(IReadMemory sample, long field, string expected)
    {
        long address = Walk.Int64(sample, field);
        // Zero means absent; any other address must hold an object of the expected type.
        return address == 0 ? 0 : Walk.TypedObject(sample, address, expected);
    }

    private static string? ReadIdentity(IReadMemory sample, long address, int offset)
    {
        if (address == 0) return null;
        long text = ReadOptionalObject(sample, address + offset, "String");
        return text == 0 ? null : Walk.ManagedText(sample, text, 1, 128);
    }

    private static DateTime? ReadOptionalUtc(IReadMemory sample, long field, string purpose)
        => SemanticWalk.NullableInt64(sample, field) is { } raw ? ReadUtc(raw, purpose) : null;

    private static DateTime ReadUtc(long raw, string purpose)
    {
        // The two high bits of a raw DateTime hold its kind, so they are cleared to leave only
        // ticks.
        long ticks = raw & 0x3fff_ffff_ffff_ffffL;
        // Times before the Unix epoch are treated as corrupt.
        if (ticks < DateTime.UnixEpoch.Ticks || ticks > DateTime.MaxValue.Ticks)
            throw new IOException($"Invalid Abyss Devourer {purpose} timestamp.");
        return new(ticks, DateTimeKind.Utc);
    }

}
