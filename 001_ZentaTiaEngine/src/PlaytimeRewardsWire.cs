/*
 * Checks a parsed playtime rewards reply against a fixed shape and returns a message for the first
 * problem found, or null when it fits. The checks run in order: the exact member set, then step
 * and state, then flags, minutes and finally the received lists. Reading a value of the wrong kind
 * throws, and those exceptions are turned into a generic message.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>
/// Strict validator for the remote playtime rewards reply: every member must be
/// present and no other member allowed, the step and state must be known, flags
/// must be booleans, minutes non-negative, and the received lists must hold
/// unique non-negative ids up to a bounded length.
/// </summary>
public static class PlaytimeRewardsWire
{
    /// <summary>
    /// Largest number of ids accepted in each received list.
    /// </summary>
    public const int ReceivedMax = 64;

    public static bool IsStep(string step) => PlaytimeRewards.IsStep(step);

    /// <summary>Null on success (including "deferred").</summary>
    public static string? Validate(JsonElement p)
    {
        try
        {
            var allowed = new HashSet<string>(new[]
            {
                "step", "state", "hasAnyRegular", "hasAnyPlarium", "allCollected",
                "allPlariumCollected", "ended", "plariumEnded", "stale",
                "playtimeRegular", "playtimePlarium", "receivedRegular",
                "receivedPlarium", "menuOpen", "rewardsOpen"
            });
            // A repeated member name fails Remove the second time and is reported as unexpected; a
            // reply that is not a JSON object makes EnumerateObject throw, which the catch
            // handles.
            foreach (var x in p.EnumerateObject())
                if (!allowed.Remove(x.Name)) return "Unexpected playtime rewards member";
            if (allowed.Count != 0) return "Missing playtime rewards member";
            // GetString throws for non-string values, while a JSON null state reaches IsState as
            // null and fails its pattern match.
            if (!PlaytimeRewards.IsStep(p.GetProperty("step").GetString() ?? "") ||
                !PlaytimeRewards.IsState(p.GetProperty("state").GetString()))
                return "Invalid playtime rewards step/state";
            foreach (var name in new[] {
                "hasAnyRegular", "hasAnyPlarium", "allCollected", "allPlariumCollected",
                "ended", "plariumEnded", "stale", "menuOpen", "rewardsOpen" })
            {
                var kind = p.GetProperty(name).ValueKind;
                if (kind != JsonValueKind.True && kind != JsonValueKind.False)
                    return "Invalid playtime rewards flag";
            }
            foreach (var name in new[] { "playtimeRegular", "playtimePlarium" })
                if (!p.GetProperty(name).TryGetInt32(out var m) || m < 0)
                    return "Invalid playtime minutes";
            foreach (var name in new[] { "receivedRegular", "receivedPlarium" })
            {
                var array = p.GetProperty(name);
                if (array.ValueKind != JsonValueKind.Array)
                    return "Invalid playtime received list";
                var ids = new HashSet<int>();
                var count = 0;
                foreach (var item in array.EnumerateArray())
                {
                    // Because count only increases for non-negative integer ids, the 65th valid id
                    // trips the limit even when every id is unique.
                    if (!item.TryGetInt32(out var id) || id < 0 ||
                        ++count > ReceivedMax || !ids.Add(id))
                        return "Invalid playtime received list";
                }
            }
            return null;
        }
        catch (Exception exc) when (exc is InvalidOperationException or KeyNotFoundException)
        {
            return "Invalid playtime rewards reply";
        }
    }
}
