/*
 * Checks one Tag Arena reply object for an exact member set and consistent values, returning null
 * when it passes and a short error text otherwise. Validate first widens the required set for
 * quest-team replies and checks their quest fields. It then requires each listed member exactly
 * once, and finally checks state, result against roundsWon, ids, tokens and battleId.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZentaTia.Engine;

public static class TagArenaWire
{
    public const int MaxTokenReserve = 100;
    public static bool IsStep(string step) => step is "open" or "inspect" or "refresh" or
        "bastion" or "select" or "finish" or "quest-team" or "ack-reward" or "start";

    /// <summary>
    /// Each result allows only its own round counts; "empty" and "unknown" need -1, and any other
    /// result string fails.
    /// </summary>
    public static bool IsRoundsWon(string result, int roundsWon) => result switch
    {
        "win" => roundsWon is 2 or 3,
        "loss" => roundsWon is 0 or 1,
        "empty" or "unknown" => roundsWon == -1,
        _ => false
    };

    /// <summary>
    /// A missing member throws KeyNotFoundException, and a wrong JSON kind throws
    /// InvalidOperationException from GetString, TryGetInt64 or EnumerateObject. Both become the
    /// generic message.
    /// </summary>
    public static string? Validate(JsonElement reply)
    {
        try
        {
            var expected = new HashSet<string>
            { "step", "state", "opponentId", "battleId", "result", "roundsWon", "tokens" };
            if (reply.GetProperty("step").GetString() == "quest-team")
            {
                expected.Add("questQualified");
                expected.Add("questOpponentIds");
                // A quest-team reply must be a selection with an empty result and a positive
                // opponent. It may list at most 10 quest opponents, and none when qualified.
                if (reply.GetProperty("state").GetString() != "selection" ||
                    reply.GetProperty("result").GetString() != "empty" ||
                    !reply.GetProperty("opponentId").TryGetInt64(out var opponent) ||
                    opponent <= 0 ||
                    reply.GetProperty("questQualified").ValueKind is
                        not (JsonValueKind.True or JsonValueKind.False) ||
                    reply.GetProperty("questOpponentIds").ValueKind != JsonValueKind.Array ||
                    reply.GetProperty("questOpponentIds").GetArrayLength() > 10 ||
                    (reply.GetProperty("questQualified").GetBoolean() &&
                     reply.GetProperty("questOpponentIds").GetArrayLength() != 0))
                {
                    return "Invalid Tag Arena quest-team reply";
                }
                var team = new HashSet<long>();
                foreach (var member in reply.GetProperty("questOpponentIds").EnumerateArray())
                {
                    // HashSet.Add returns false on a repeat, so a duplicate quest opponent fails
                    // here, as does one equal to the main opponent.
                    if (!member.TryGetInt64(out var value) || value <= 0 ||
                        value > FrameJson.MaxWireInteger || value == opponent || !team.Add(value))
                    {
                        return "Invalid Tag Arena quest opponent";
                    }
                }
            }
            foreach (var member in reply.EnumerateObject())
            {
                // Removing each name makes a duplicate or extra member fail; any name left in
                // expected afterwards is a missing member.
                if (!expected.Remove(member.Name))
                    return "Unexpected Tag Arena member";
            }
            if (expected.Count != 0 || !IsStep(reply.GetProperty("step").GetString() ?? ""))
                return "Invalid Tag Arena fields";

            var state = reply.GetProperty("state").GetString();
            if (state is not ("bastion" or "loading" or "list" or "selection" or
                    "active" or "reward" or "finished" or "transition"))
            {
                return "Invalid Tag Arena fields";
            }
            // A roundsWon that is not an int becomes int.MinValue, which no result accepts. Here
            // opponentId may be 0, unlike in quest-team. battleId must be a string of at most 128
            // characters; a JSON null gives null and fails the pattern.
            var result = reply.GetProperty("result").GetString();
            if (result is null ||
                !IsRoundsWon(result, reply.GetProperty("roundsWon").TryGetInt32(out var rounds)
                    ? rounds : int.MinValue) ||
                !reply.GetProperty("opponentId").TryGetInt64(out var id) ||
                id < 0 || id > FrameJson.MaxWireInteger ||
                !reply.GetProperty("tokens").TryGetInt32(out var tokens) ||
                tokens < 0 ||
                reply.GetProperty("battleId").GetString() is not { Length: <= 128 })
            {
                return "Invalid Tag Arena fields";
            }
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException)
        {
            return "Invalid Tag Arena reply";
        }
    }
}
