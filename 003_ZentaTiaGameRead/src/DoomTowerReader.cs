namespace ZentaTia.GameRead;

/// <summary>
/// The account's Doom Tower from the tower model of the deployed action profile's build: the
/// singleton DoomTowerWrapper (Client.Model, instance in its SingleInstance`1 parent's statics at
/// +8) with the account id, the static/user/region rotation ids, the key grant period, one row per
/// difficulty (its floors and rooms) and the background run slot. Any other build, and any read
/// that fails or changes under the sample, is <see cref="DoomTowerState.Unknown"/> with its cause,
/// never a partial state.
/// </summary>
public static class DoomTowerReader
{
    public const string WrapperClass = "DoomTowerWrapper";
    public const string WrapperNamespace = "Client.Model";
    private const int MaxDifficulties = 2, MaxFloors = 120, MaxRooms = 12;

    public static DoomTowerState Read(IReadMemory memory, IClassLocator locator, string digest, long accountId)
    {
        if (digest != ResourceCatalog.BuildSha256)
            return DoomTowerState.Unknown("DOOM_TOWER_BUILD_UNSUPPORTED: the Doom Tower layout is not admitted for this build.");
        try
        {
            long klass = locator.Find(WrapperClass, WrapperNamespace);
            if (klass == 0)
                return DoomTowerState.Unknown("DOOM_TOWER_UNAVAILABLE: the tower model class is not loaded.");
            var sample = new SampleGuard(memory);
            long parent = Walk.Pointer(sample, klass + 0x58);
            if (Walk.ClassName(sample, parent) != "SingleInstance`1")
                throw new IOException("Doom Tower singleton parent mismatch.");
            long field = Walk.Pointer(sample, parent + 0xB8) + 8;
            // The instance is built once the account's tower is loaded; before that the slot is 0.
            if (Walk.Int64(sample, field) == 0)
                return DoomTowerState.Unknown("DOOM_TOWER_UNAVAILABLE: the account's tower model is not loaded.");
            long tower = Walk.Typed(sample, field, WrapperClass);
            var head = sample.Read(tower + 0x10, 0x30);
            if (BitConverter.ToInt64(head, 0) != accountId)
                return DoomTowerState.Unknown("DOOM_TOWER_ACCOUNT_MISMATCH: the tower model belongs to another account.");
            var difficulties = Objects(sample, tower + 0x30, "DoomTowerDifficultyData", MaxDifficulties)
                .Select(row => Difficulty(sample, row)).ToArray();
            var state = new DoomTowerState(BitConverter.ToInt32(head, 8), BitConverter.ToInt32(head, 12),
                BitConverter.ToInt32(head, 16), null, null, null, null, null, null, null, null, null, null,
                difficulties, Background(sample, tower + 0x38), [], null, Text(sample, tower + 0x28));
            sample.Verify();
            return state;
        }
        catch (IOException error)
        {
            return DoomTowerState.Unknown("DOOM_TOWER_READ_FAILED: " + error.Message);
        }
    }

    /// <summary>DifficultyData: id +0x10, rotation start string +0x18, floors +0x20, rooms +0x28.</summary>
    private static DoomTowerDifficultyState Difficulty(IReadMemory sample, long row)
    {
        // FloorData: stageId +0x10, floor +0x14, boss type +0x18 (0: none), boss +0x1C, passed
        // +0x1D (0 unread, 1 false, 2 true), last battle UTC ticks +0x20 (0: no stage record), battle
        // status string +0x28, completed battles +0x30, finish-triggered UTC ticks +0x38 (0: none).
        var floors = Objects(sample, row + 0x20, "DoomTowerFloorData", MaxFloors).Select(floor =>
        {
            var bytes = sample.Read(floor + 0x10, 0x30);
            long ticks = BitConverter.ToInt64(bytes, 16), finish = BitConverter.ToInt64(bytes, 40);
            return new DoomTowerFloor(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), bytes[12] != 0,
                Flag(bytes[13]), null, BitConverter.ToInt32(bytes, 8) is var boss and > 0 ? boss : null)
            {
                LastBattleUtc = ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc),
                Status = Text(sample, floor + 0x28),
                CompletedBattles = BitConverter.ToInt32(bytes, 32),
                FinishTriggeredUtc = finish == 0 ? null : new DateTime(finish, DateTimeKind.Utc),
            };
        }).ToArray();
        // RoomData: stageId +0x10, chamber +0x14, opener stage +0x18 and floor +0x1C, unlocked
        // +0x20 and completed +0x21 (as passed).
        var rooms = Objects(sample, row + 0x28, "DoomTowerRoomData", MaxRooms).Select(room =>
        {
            var bytes = sample.Read(room + 0x10, 0x12);
            return new DoomTowerRoom(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4),
                BitConverter.ToInt32(bytes, 8), BitConverter.ToInt32(bytes, 12), Flag(bytes[16]), Flag(bytes[17]), null);
        }).ToArray();
        return new DoomTowerDifficultyState(Walk.Int32(sample, row + 0x10), null, null, Text(sample, row + 0x18)!, floors, rooms);
    }

    /// <summary>BackgroundData (0: no run): state +0x10, first and last stage +0x14/+0x18 (0: none),
    /// completed and won battles +0x1C/+0x20, auto-climb +0x24 and collectable +0x25 (as passed),
    /// run id string +0x28.</summary>
    private static DoomTowerBackground? Background(IReadMemory sample, long field)
    {
        if (Walk.Int64(sample, field) == 0) return null;
        long run = Walk.Typed(sample, field, "DoomTowerBackgroundData");
        var bytes = sample.Read(run + 0x10, 0x16);
        int? Stage(int offset) => BitConverter.ToInt32(bytes, offset) is var stage and > 0 ? stage : null;
        return new DoomTowerBackground(BitConverter.ToInt32(bytes, 0), Text(sample, run + 0x28)!, Stage(4), Stage(8),
            BitConverter.ToInt32(bytes, 12), BitConverter.ToInt32(bytes, 16), Flag(bytes[20]), Flag(bytes[21]));
    }

    private static bool? Flag(byte value) => value switch { 0 => null, 1 => false, 2 => true, _ => throw new IOException("Invalid Doom Tower flag.") };

    /// <summary>A managed string field; 0 is null.</summary>
    private static string? Text(IReadMemory sample, long field) =>
        Walk.Int64(sample, field) == 0 ? null : Walk.ManagedText(sample, Walk.Pointer(sample, field), 1, 64);

    private static long[] Objects(IReadMemory sample, long field, string type, int max)
    {
        var (items, count) = Walk.ListOf(sample, Walk.Typed(sample, field, "List`1"), max);
        return Enumerable.Range(0, count)
            .Select(index => Walk.TypedObject(sample, Walk.Pointer(sample, items + 0x20 + index * 8L), type)).ToArray();
    }
}
