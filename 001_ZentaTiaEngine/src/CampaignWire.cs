/*
 * Checks a campaign JSON payload against a closed schema and turns an accepted payload into a
 * CampaignQuest.Observation. Validate walks every field with the Exact, Text and Number helpers,
 * which signal any violation by throwing. The catch turns those exceptions into one fixed message,
 * and a null result means the payload passed. Read makes no checks of its own, so callers should
 * run Validate first and call Read only when it returned null.
 */
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>Validation of the controller-produced campaign JSON payload.</summary>
internal static class CampaignWire
{
    public static string? Validate(JsonElement payload)
    {
        try
        {
            // Exact rejects both missing and extra keys, so every later top-level GetProperty is
            // sure to find its key.
            Exact(payload, "step,state,questId,resetId,countCollected,countRequired,stageId,energy,energyCost,heroIds,heroes,battleId,battleResult,queuedHeroIds,battleLimit,stopOnLoss,stopOnMaxLevel,superRaids,atBastion");
            string state = Text(payload, "state");
            if (!CampaignQuest.IsStep(Text(payload, "step")) || !CampaignQuest.IsState(state))
                throw new FormatException();
            foreach (string key in new[] { "questId", "stageId", "energy", "energyCost" }) Number(payload, key, 0, int.MaxValue);
            // A state other than settings caps battleLimit at 7. For example, battleLimit 10
            // passes only while state is settings.
            Number(payload, "battleLimit", 0, state == "settings" ? int.MaxValue : 7);
            foreach (string key in new[] { "stopOnLoss", "stopOnMaxLevel", "superRaids", "atBastion" })
            {
                JsonValueKind kind = payload.GetProperty(key).ValueKind;
                if (kind is not (JsonValueKind.True or JsonValueKind.False)) throw new FormatException();
            }
            var queued = payload.GetProperty("queuedHeroIds");
            // Queued IDs come as none or exactly three, the same all-or-nothing shape that Queue
            // in CampaignTeamSelection returns, and the set rejects duplicates.
            if (queued.ValueKind != JsonValueKind.Array || queued.GetArrayLength() is not (0 or 3)) throw new FormatException();
            var queuedIds = new HashSet<int>();
            foreach (var q in queued.EnumerateArray())
                if (!q.TryGetInt32(out int qid) || qid <= 0 || !queuedIds.Add(qid)) throw new FormatException();
            Number(payload, "countRequired", 0, 7);
            Number(payload, "countCollected", 0, 7);
            Text(payload, "resetId"); Text(payload, "battleId");
            string result = Text(payload, "battleResult");
            if (result is not ("none" or "unknown" or "running" or "win" or "loss")) throw new FormatException();
            var team = payload.GetProperty("heroIds");
            if (team.ValueKind != JsonValueKind.Array || team.GetArrayLength() > 4) throw new FormatException();
            var teamIds = new HashSet<int>();
            // Allows at most four IDs, each positive, and Add returning false marks a repeat.
            foreach (var x in team.EnumerateArray()) { if (!x.TryGetInt32(out int value) || value <= 0 || !teamIds.Add(value)) throw new FormatException(); }
            var heroes = payload.GetProperty("heroes");
            if (heroes.ValueKind != JsonValueKind.Array || heroes.GetArrayLength() > 4096) throw new FormatException();
            // The set is reused to check that hero IDs are unique across the roster.
            teamIds.Clear();
            foreach (JsonElement h in heroes.EnumerateArray())
            {
                Exact(h, "id,rank,level,inStorage,inBathhouse");
                Number(h, "id", 1, int.MaxValue); Number(h, "rank", 1, 6); Number(h, "level", 1, 60);
                if (!teamIds.Add(h.GetProperty("id").GetInt32())) throw new FormatException();
                foreach (string key in new[] { "inStorage", "inBathhouse" })
                {
                    JsonValueKind kind = h.GetProperty(key).ValueKind;
                    if (kind is not (JsonValueKind.True or JsonValueKind.False)) throw new FormatException();
                }
            }
            return null;
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // Only these three exception types become the message. GetProperty throws
            // KeyNotFoundException for a missing key, and the typed getters throw
            // InvalidOperationException for a wrong value kind. Any other exception propagates.
            return "campaign requires the closed step, state, identity, progress, roster and battle fields";
        }
    }

    private static string Text(JsonElement element, string key)
    {
        var value = element.GetProperty(key);
        // GetString on a JSON string never returns null, so the 129 fallback can only make the
        // length test fail. Strings longer than 128 characters are rejected.
        if (value.ValueKind != JsonValueKind.String || (value.GetString()?.Length ?? 129) > 128) throw new FormatException();
        return value.GetString()!;
    }

    private static void Number(JsonElement element, string key, int min, int max)
    {
        var value = element.GetProperty(key);
        // TryGetInt32 limits the value to int range, and the raw-text test also rejects spellings
        // such as 1e2 or 3.0, so only plain integer literals pass.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number) || number < min || number > max || value.GetRawText().Any(c => c is '.' or 'E' or 'e')) throw new FormatException();
    }

    private static void Exact(JsonElement element, string keys)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new FormatException();
        var expected = keys.Split(',').ToHashSet(StringComparer.Ordinal);
        // Remove both confirms that a property is expected and consumes it, so a repeated name
        // fails on its second occurrence. Any keys left afterwards are missing.
        foreach (var p in element.EnumerateObject()) if (!expected.Remove(p.Name)) throw new FormatException();
        if (expected.Count != 0) throw new FormatException();
    }

    /// <summary>
    /// The null-forgiving operators and unchecked getters rely on Validate having accepted this
    /// same payload. The step field is not carried into the observation.
    /// </summary>
    public static CampaignQuest.Observation Read(JsonElement p) => new(
        p.GetProperty("state").GetString()!, p.GetProperty("questId").GetInt32(),
        p.GetProperty("resetId").GetString()!, p.GetProperty("countCollected").GetInt32(),
        p.GetProperty("countRequired").GetInt32(), p.GetProperty("stageId").GetInt32(),
        p.GetProperty("energy").GetInt32(), p.GetProperty("energyCost").GetInt32(),
        p.GetProperty("heroIds").EnumerateArray().Select(x => x.GetInt32()).ToArray(),
        p.GetProperty("heroes").EnumerateArray().Select(h => new CampaignQuest.Hero(
            h.GetProperty("id").GetInt32(), h.GetProperty("rank").GetInt32(),
            h.GetProperty("level").GetInt32(), h.GetProperty("inStorage").GetBoolean(),
            h.GetProperty("inBathhouse").GetBoolean())).ToArray(),
        p.GetProperty("battleId").GetString()!, p.GetProperty("battleResult").GetString()!,
        p.GetProperty("queuedHeroIds").EnumerateArray().Select(x => x.GetInt32()).ToArray(),
        p.GetProperty("battleLimit").GetInt32(), p.GetProperty("stopOnLoss").GetBoolean(),
        p.GetProperty("stopOnMaxLevel").GetBoolean(), p.GetProperty("superRaids").GetBoolean(),
        p.GetProperty("atBastion").GetBoolean());
}
