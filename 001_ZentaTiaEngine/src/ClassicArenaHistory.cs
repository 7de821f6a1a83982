/*
 * Keeps a per-account JSON Lines log of arena battles on disk. Append adds one newline-terminated
 * record, refusing if the last record lacks its newline; Read parses every line and keeps the
 * latest record per battle id.
 */
using System.Text.Json;

namespace ZentaTia.Engine;
public sealed class ClassicArenaHistory
{
    private readonly string file;
    public ClassicArenaHistory(string root, long accountId)
    {
        if (accountId < 1) throw new ArgumentOutOfRangeException("accountId");
        // Account 42 maps to root/42.jsonl.
        Directory.CreateDirectory(root); file = Path.Combine(root, accountId + ".jsonl");
    }
    public ClassicArenaBattle[] Read()
    {
        if (!File.Exists(file)) return [];
        var lines = File.ReadAllText(file).Split('\n'); var byBattle = new Dictionary<string, ClassicArenaBattle>();
        for (var i = 0; i < lines.Length; i++) if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                ClassicArenaBattle battle;
                try { battle = JsonSerializer.Deserialize<ClassicArenaBattle>(lines[i], ActivityJson.StrictCamelCase) ?? throw new IOException("Invalid arena history."); }
                catch (JsonException) when (i == lines.Length - 1) { break; }
                // A later line with the same BattleId replaces the earlier one.
                byBattle[battle.BattleId] = battle;
            }
        return byBattle.Values.ToArray();
    }
    public void Append(ClassicArenaBattle battle)
    {
        using var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        // Byte 10 is '\n', which ends every complete record.
        if (stream.Length > 0) { stream.Seek(-1, SeekOrigin.End); if (stream.ReadByte() != 10) throw new IOException("Arena history has an interrupted final append; reconcile the local log before further fights."); }
        stream.Seek(0, SeekOrigin.End); var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(battle, ActivityJson.StrictCamelCase) + "\n");
        // Flush(true) also flushes operating-system buffers to disk.
        stream.Write(bytes); stream.Flush(true);
    }
}
