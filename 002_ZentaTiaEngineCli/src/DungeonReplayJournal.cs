/*
 * Keeps per-account dungeon replay data as JSON files under one root directory: a settings policy,
 * a journal of battle attempts and one potion-mix attempt. Each read returns a default, null or
 * empty value when its file is absent. Otherwise it deserializes with strict camel-case options
 * and throws IOException if any field fails its checks or names another account. Writes go to a
 * temporary file, which is flushed to disk and then moved over the target. Acquire opens the
 * account's lock file with no sharing, so another open of it fails while the stream is held.
 */
namespace ZentaTia.Engine.Cli;

using System.Text.Json;
using ZentaTia.GameRead;

internal sealed class DungeonReplayJournal
{
    private readonly string root;
    private readonly long account;
    /// <summary>
    /// Caps the journal on both read and write, so an oversized list is never loaded or saved.
    /// </summary>
    private const int MaxRows = 4096;
    public DungeonReplayJournal(string root, long accountId)
    {
        this.root = root;
        account = accountId;
    }

    private string SettingsPath => Path.Combine(root, account + ".settings.json");
    private string JournalPath => Path.Combine(root, account + ".battle.json");
    private string PotionPath => Path.Combine(root, account + ".potion.json");

    internal Policy ReadPolicy()
    {
        // A missing settings file yields a disabled policy for this account with reserve 0, daily
        // limit 60, no stages and no potion mix.
        if (!File.Exists(SettingsPath)) return new(account, false, 0, 60, [], null);
        var value = JsonSerializer.Deserialize<Policy>(File.ReadAllBytes(SettingsPath),
            ActivityJson.StrictCamelCase);
        // Besides the account match, this requires reserve and daily limit within 0 to 100000, at
        // most six valid stages, no two stages in the same region, and a valid potion mix if one
        // is given.
        if (value is not { AccountId: var owner }
            || owner != account || value.EnergyReserve is < 0 or > 100000
            || value.DailyEnergyLimit is < 0 or > 100000
            || value.Stages is null || value.Stages.Length > 6
            || value.Stages.Any(row => row is null
                || !DungeonBattleReader.ValidStage(row.RegionId, row.DifficultyId,
                    row.StageNumber))
            || value.Stages.Select(row => row.RegionId).Distinct().Count()
                != value.Stages.Length
            || value.PotionMix is { Valid: false })
            throw new IOException("Dungeon replay settings are invalid for this account.");
        return value;
    }

    internal PotionAttempt? ReadPotion()
    {
        if (!File.Exists(PotionPath)) return null;
        var value = JsonSerializer.Deserialize<PotionAttempt>(File.ReadAllBytes(PotionPath),
            ActivityJson.StrictCamelCase);
        // The saved target must be untouched and well formed: quest count zero and not complete, a
        // UTC deadline at exact midnight (any time of day fails), and ingredients and silver at
        // least what the recipe needs.
        if (value is not { AccountId: var owner, Target: { Recipe.Valid: true, Quest: not null } target }
            || owner != account || value.Id == Guid.Empty || value.Activation == Guid.Empty
            || value.ProcessStart == default || target.Quest.Count != 0
            || target.Quest.Complete || target.AccountId != account
            || target.Quest.Id <= 0 || target.Quest.DeadlineUtc.Kind != DateTimeKind.Utc
            || target.Quest.DeadlineUtc != target.Quest.DeadlineUtc.Date
            || target.Ingredients < target.Recipe.IngredientCount || target.Output < 0
            || target.Silver < target.Recipe.Silver
            || !Enum.IsDefined(value.State))
            throw new IOException("The potion mix journal is unavailable for this account.");
        return value;
    }

    internal void WritePotion(PotionAttempt attempt)
        => WriteAtomic(PotionPath, attempt);

    /// <summary>
    /// JsonRequired makes deserialization throw when any of the first five fields is missing, while
    /// PotionMix may be left out.
    /// </summary>
    internal sealed record Policy(
        [property: System.Text.Json.Serialization.JsonRequired] long AccountId,
        [property: System.Text.Json.Serialization.JsonRequired] bool Enabled,
        [property: System.Text.Json.Serialization.JsonRequired] int EnergyReserve,
        [property: System.Text.Json.Serialization.JsonRequired] int DailyEnergyLimit,
        [property: System.Text.Json.Serialization.JsonRequired] DungeonReplayRule[] Stages,
        PotionMixPolicy? PotionMix = null);

    internal sealed record PotionAttempt(long AccountId, Guid Id, Guid Activation,
        DateTime ProcessStart, PotionMixTarget Target,
        PotionMixSettlement State = PotionMixSettlement.None);

    internal FileStream Acquire()
    {
        Directory.CreateDirectory(root);
        // FileShare.None makes a second open of the same account's lock file throw IOException
        // until this stream is disposed.
        return new(Path.Combine(root, account + ".lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    internal sealed record Attempt(Guid Id, Guid Activation, DateTime ProcessStart,
        long Day, DungeonReplayTarget Target,
        IReadOnlyList<DungeonQuestProgress> Quests,
        bool StartRequested = false, bool ExactDebit = false,
        DungeonBattleFinish? Finish = null,
        Guid? CloseActivation = null, bool ReturnPending = false,
        bool Settled = false, bool Retired = false,
        DateTime? RetryAt = null);

    internal List<Attempt> Read()
    {
        if (!File.Exists(JournalPath)) return [];
        var rows = JsonSerializer.Deserialize<List<Attempt>>(File.ReadAllBytes(JournalPath),
            ActivityJson.StrictCamelCase);
        // Day must be a whole number of days in ticks: 864000000000 is one day (10,000,000 ticks a
        // second times 86400), so 1728000000000 passes and 864000000001 fails. Flags must follow
        // their order: Finish, ExactDebit or Retired need StartRequested, and CloseActivation,
        // ReturnPending or Settled need Finish. Duplicate Ids reject the whole file.
        if (rows is null || rows.Count > MaxRows || rows.Any(row => row is not
                { Id: var id, Activation: var activation } ||
                id == Guid.Empty || activation == Guid.Empty || row.Day <= 0 ||
                row.ProcessStart == default ||
                row.Day > DateTime.MaxValue.Ticks || row.Day % 864000000000 != 0 ||
                row.Target?.Stage is not { } stage ||
                !DungeonBattleReader.ValidStageId(stage.StageId) ||
                row.Target.EnergyCost <= 0 ||
                row.Target.EnergyBefore < row.Target.EnergyCost ||
                row.Quests is null ||
                ((row.Finish is not null || row.ExactDebit || row.Retired) &&
                    !row.StartRequested) ||
                (row.Finish is { } finish &&
                    (finish.BattleId == Guid.Empty || finish.StageId != stage.StageId ||
                        finish.Result is < 1 or > 3 ||
                        finish.GearCount is < 0 or > 64)) ||
                ((row.CloseActivation is not null || row.ReturnPending || row.Settled) &&
                    row.Finish is null) ||
                (row.CloseActivation is { } close && close == Guid.Empty)) ||
            rows.Select(row => row.Id).Distinct().Count() != rows.Count)
            throw new IOException("The dungeon battle journal is invalid for this account.");
        return rows;
    }

    internal void Write(List<Attempt> rows)
    {
        // The check runs before anything is written, so an over-limit list leaves the existing
        // journal unchanged.
        if (rows.Count > MaxRows) throw new IOException("The dungeon battle journal is full.");
        WriteAtomic(JournalPath, rows);
    }

    private static void WriteAtomic<T>(string path, T value)
    {
        var temp = path + ".tmp";
        using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write,
            FileShare.None))
        {
            JsonSerializer.Serialize(output, value, ActivityJson.StrictCamelCase);
            // Flushing to disk before the move means a crash leaves either the old file or the
            // complete new one.
            output.Flush(true);
        }
        // Overwrite replaces the old file in one step; FileMode.Create above truncates any stale
        // temporary file left by an earlier failed write.
        File.Move(temp, path, true);
    }
}
