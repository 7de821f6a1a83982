/*
 * Keeps per-account settings and a battle-attempt journal as JSON files under one root directory,
 * named by account id. ReadPolicy and Read load their files and reject any content that breaks
 * their rules with IOException. Write replaces the journal as a whole. Acquire opens a per-account
 * lock file exclusively, so a caller can hold it around a Read, change and Write sequence.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal sealed class FactionWarsJournal(string root, long accountId)
{
    private string PolicyPath => Path.Combine(root, accountId + ".settings.json");
    private string JournalPath => Path.Combine(root, accountId + ".battle.json");

    internal sealed record Policy(
        [property: JsonRequired] long AccountId,
        [property: JsonRequired] bool Enabled,
        [property: JsonRequired] FactionWarsCryptRule[] Crypts);

    internal Policy ReadPolicy()
    {
        // A missing settings file is not an error: it yields a disabled policy with no crypt
        // rules.
        if (!File.Exists(PolicyPath))
            return new Policy(accountId, false, Array.Empty<FactionWarsCryptRule>());
        var value = JsonSerializer.Deserialize<Policy>(File.ReadAllBytes(PolicyPath), ActivityJson.StrictCamelCase);
        // Each rule needs a crypt id from 501 to 516 other than 504 and a daily limit of at least
        // 1. Difficulty 0 must pair with stage 0, and difficulty 1 or 2 with a stage from 1 to 21,
        // so difficulty 1 with stage 0 is rejected. There can be at most 15 rules, and no two may
        // share a crypt id.
        if (value is null || value.AccountId != accountId || value.Crypts is null || value.Crypts.Length > 15 ||
            value.Crypts.Any(rule => rule is null || rule.CryptId is < 501 or > 516 or 504 ||
                !(rule.DifficultyId == 0 && rule.StageNumber == 0 ||
                    rule.DifficultyId is 1 or 2 && rule.StageNumber is >= 1 and <= 21) ||
                rule.DailyKeyLimit < 1) ||
            value.Crypts.Select(rule => rule.CryptId).Distinct().Count() != value.Crypts.Length)
            throw new IOException("Faction Wars policy is invalid for this account.");
        return value;
    }

    internal FileStream Acquire()
    {
        Directory.CreateDirectory(root);
        // FileShare.None makes a second open of this lock file fail while the returned stream is
        // held, and disposing the stream releases it.
        return new FileStream(Path.Combine(root, accountId + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal sealed record Attempt(
        Guid Id,
        Guid Activation,
        DateTime StartedUtc,
        long Day,
        FactionWarsBattleTarget Target,
        FactionWarsBattleObservation Baseline,
        FactionWarsKeyQuest? Quest = null,
        bool StartRequested = false,
        FactionWarsFinish? Finish = null,
        FactionWarsSettlement? Settlement = null,
        int? RetiredKeys = null,
        Guid? CloseActivation = null,
        bool ReturnPending = false,
        IReadOnlyList<FactionWarsQuestProgress>? Objectives = null,
        bool RareSquad = false,
        long? MaterialsWon = null,
        bool? AllChampionsAlive = null,
        Guid? ObservedBattleId = null);
    /// <summary>
    /// Read and Write both enforce this cap.
    /// </summary>
    private const int MaxAttempts = 4096;

    internal List<Attempt> Read()
    {
        if (!File.Exists(JournalPath))
            return new List<Attempt>();
        var value = JsonSerializer.Deserialize<List<Attempt>>(File.ReadAllBytes(JournalPath), ActivityJson.StrictCamelCase);
        // Day must be a positive whole number of days in ticks. Finish, RetiredKeys and
        // ObservedBattleId need StartRequested, and Settlement needs Finish. A row may not have
        // both RetiredKeys and a Settlement. Multiplier is 1, or 3 on difficulty 2 and 2
        // otherwise, so difficulty 2 with multiplier 2 fails. Duplicate row ids are rejected.
        if (value is null || value.Count > MaxAttempts || value.Any(row => row is null ||
            row.Baseline?.AccountId != accountId ||
            row.Target?.Stage is null ||
            row.Id == Guid.Empty ||
            row.Activation == Guid.Empty ||
            !row.StartRequested && (row.Finish is not null || row.RetiredKeys is not null) ||
            row.Day <= 0 || row.Day > DateTime.MaxValue.Ticks ||
            row.Day % TimeSpan.TicksPerDay != 0 ||
            row.StartedUtc == default || row.Target.VictoryKeys <= 0 ||
            row.Target.Multiplier != 1 &&
                row.Target.Multiplier != (row.Target.Stage.DifficultyId == 2 ? 3 : 2) ||
            row.Settlement is not (null or FactionWarsSettlement.Completed or
                FactionWarsSettlement.Cleared or FactionWarsSettlement.EnergyLimit) ||
            row.Settlement is not null && row.Finish is null ||
            row.RetiredKeys is { } retiredKeys &&
                (retiredKeys < 0 || retiredKeys > row.Target.VictoryKeys || row.Settlement is not null) ||
            (row.ReturnPending || row.CloseActivation is not null) && row.Finish is null ||
            row.CloseActivation == Guid.Empty ||
            row.ObservedBattleId == Guid.Empty ||
            row.ObservedBattleId is not null && !row.StartRequested ||
            row.Finish is not null && row.ObservedBattleId is { } observed &&
                row.Finish.BattleId != observed ||
            row.Finish is not null && (row.Finish.StageId != row.Target.Stage.StageId ||
                row.Finish.BattleId == Guid.Empty)) ||
            value.Select(row => row.Id).Distinct().Count() != value.Count)
            throw new IOException("Faction Wars battle journal is invalid for this account.");
        return value;
    }

    internal void Write(List<Attempt> rows)
    {
        // The count is checked before anything is written, so an oversized list leaves the
        // existing journal untouched.
        if (rows.Count > MaxAttempts)
            throw new IOException("Faction Wars battle journal is full.");
        var temporary = JournalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, rows, ActivityJson.StrictCamelCase);
            // Flush(true) pushes the data to disk before the rename, so the journal is replaced
            // only by a complete file.
            stream.Flush(true);
        }
        // Overwriting in one move means readers see either the old or the new journal, never a
        // partial one.
        File.Move(temporary, JournalPath, true);
    }
}
