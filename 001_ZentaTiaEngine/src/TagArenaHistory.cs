/*
 * Keeps one account's Tag Arena attempts as a JSON-lines file under the given root, one serialized
 * attempt per line. Read replays the file, and a later line with the same AttemptId replaces an
 * earlier one. Append adds one line, but only after checking that the previous write ended
 * cleanly.
 */
using System.Text;
using System.Text.Json;

namespace ZentaTia.Engine;

public sealed class TagArenaHistory
{
    private readonly string file;

    public TagArenaHistory(string root, long accountId)
    {
        // The id must be positive because it becomes the file name; for example, 42 gives
        // "42.jsonl".
        if (accountId < 1) throw new ArgumentOutOfRangeException(nameof(accountId));
        Directory.CreateDirectory(root);
        file = Path.Combine(root, accountId + ".jsonl");
    }

    public TagArenaAttempt[] Read()
    {
        if (!File.Exists(file)) return [];
        var lines = File.ReadAllText(file).Split('\n');
        var attempts = new Dictionary<string, TagArenaAttempt>();
        for (var index = 0; index < lines.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(lines[index])) continue;
            TagArenaAttempt attempt;
            // A complete file ends with "\n", so the last split element is normally empty. A parse
            // failure is tolerated only there, which skips a partly written trailing record; a bad
            // earlier line throws.
            try { attempt = JsonSerializer.Deserialize<TagArenaAttempt>(lines[index], ActivityJson.StrictCamelCase) ?? throw new IOException("Invalid Tag Arena history."); }
            catch (JsonException) when (index == lines.Length - 1) { break; }
            attempts[attempt.AttemptId] = attempt;
        }
        return attempts.Values.ToArray();
    }

    public void Append(TagArenaAttempt attempt)
    {
        using var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (stream.Length > 0)
        {
            stream.Seek(-1, SeekOrigin.End);
            // If the file does not end with a newline, the new record would be glued onto a broken
            // line, so appending stops.
            if (stream.ReadByte() != '\n') throw new IOException("Tag Arena history has an interrupted final append; reconcile the local log before further series.");
        }
        stream.Seek(0, SeekOrigin.End);
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(attempt, ActivityJson.StrictCamelCase) + "\n");
        stream.Write(data);
        // Flushing with true also asks the operating system to write the data through to disk.
        stream.Flush(true);
    }
}
