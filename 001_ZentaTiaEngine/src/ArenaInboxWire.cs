/*
 * Checks a closed inbox refill snapshot received as JSON and converts it into an
 * ArenaInboxRefills.Snapshot. Validate walks every field and item and returns null when the
 * snapshot passes. Any parse or range failure raises one of three exception types, which Validate
 * turns into a single error string. Read does no checking of its own and relies on Validate having
 * accepted the same element first.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

internal static class ArenaInboxWire
{
    public static string? Validate(JsonElement p)
    {
        try
        {
            // Exact rejects unknown, missing and repeated keys, so the snapshot must carry exactly
            // these seven.
            Exact(p, "accountId,step,itemId,tokens,nowTicks,resetId,items");
            var accountElement = p.GetProperty("accountId");
            if (!accountElement.TryGetInt64(out var account) ||
                account is < 1 or > FrameJson.MaxWireInteger)
                throw new FormatException();
            var stepElement = p.GetProperty("step");
            var step = stepElement.GetString();
            if (step is not ("inspect" or "claim")) throw new FormatException();
            Number(p, "itemId", 0, int.MaxValue);
            Number(p, "tokens", 0, int.MaxValue);
            var now = Ticks(p, "nowTicks");
            var reset = Ticks(p, "resetId");
            // Ticks are 100 ns units, so the cap of 900_000_000_000 keeps the reset at most 25
            // hours after now; a reset equal to now fails.
            if (reset <= now || reset - now > 900_000_000_000L)
                throw new FormatException();
            var itemsElement = p.GetProperty("items");
            if (itemsElement.ValueKind != JsonValueKind.Array ||
                itemsElement.GetArrayLength() > 512)
                throw new FormatException();
            var ids = new HashSet<int>();
            foreach (var item in itemsElement.EnumerateArray())
            {
                Exact(item, "id,tokens,expiresTicks");
                var id = Number(item, "id", 1, int.MaxValue);
                if (!ids.Add(id)) throw new FormatException();
                // Number already bounds tokens to 5..10, and this check then rejects the values
                // between them, so 7 fails while 5 and 10 pass.
                var tokens = Number(item, "tokens", 5, 10);
                if (tokens is not (5 or 10) ||
                    Ticks(item, "expiresTicks") <= now)
                    throw new FormatException();
            }
            return null;
        }
        catch (Exception exception) when (exception is FormatException or
            InvalidOperationException or KeyNotFoundException)
        {
            // Reached when GetProperty meets a missing key, a value has the wrong JSON kind, or a
            // range check fails; other exception types propagate.
            return "Invalid closed inbox refill snapshot";
        }
    }

    /// <summary>
    /// Only tokens, the two tick values and the items are carried over, not accountId, step or
    /// itemId. resetId is re-formatted from its parsed value, so "0123" becomes "123".
    /// </summary>
    public static ArenaInboxRefills.Snapshot Read(JsonElement p) => new(
        p.GetProperty("tokens").GetInt32(),
        Ticks(p, "nowTicks"),
        Ticks(p, "resetId").ToString(System.Globalization.CultureInfo.InvariantCulture),
        p.GetProperty("items").EnumerateArray()
            .Select(x => new ArenaInboxRefills.Item(
                x.GetProperty("id").GetInt32(),
                x.GetProperty("tokens").GetInt32(),
                Ticks(x, "expiresTicks"))).ToArray());

    private static long Ticks(JsonElement p, string key)
    {
        var text = p.GetProperty(key).GetString();
        // NumberStyles.None accepts digits only, so signs, spaces and decimal points fail; 19
        // characters is the length of the largest positive long.
        if (text is null || text.Length is < 1 or > 19 ||
            !long.TryParse(text,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value) || value <= 0 || value > DateTime.MaxValue.Ticks)
            throw new FormatException();
        return value;
    }

    private static int Number(
        JsonElement p, string key, int min, int max)
    {
        if (!p.GetProperty(key).TryGetInt32(out var value) || value < min || value > max)
            throw new FormatException();
        return value;
    }

    private static void Exact(JsonElement p, string keys)
    {
        var expected = keys.Split(',').ToHashSet(StringComparer.Ordinal);
        foreach (var property in p.EnumerateObject())
            if (!expected.Remove(property.Name)) throw new FormatException();
        if (expected.Count != 0) throw new FormatException();
    }
}
