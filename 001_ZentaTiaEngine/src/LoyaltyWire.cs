/*
 * Checks a loyalty reply's JSON shape without touching the game, returning an error message or
 * null when the shape is valid.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZentaTia.Engine;

/// <summary>Shape-only validation for the loyalty step's reply (no game access).</summary>
public static class LoyaltyWire
{
    public static bool IsStep(string step) =>
        step is "inspect" or "open" or "collect";

    /// <summary>Returns an error message when the reply payload is malformed, otherwise null.</summary>
    public static string? Validate(JsonElement p)
    {
        try
        {
            var expected = new HashSet<string>
            {
                "step", "state", "programTypeId", "dayId", "dayNumber",
                "claimCount", "claimable", "overlayOpen", "serverDay",
            };
            // Removing each name from the set rejects both unknown members and a name that appears
            // twice.
            foreach (var member in p.EnumerateObject())
                if (!expected.Remove(member.Name)) return "Unexpected loyalty member";
            // A non-empty set here means at least one required member was missing.
            if (expected.Count != 0 || !IsStep(p.GetProperty("step").GetString() ?? "")
                || p.GetProperty("state").GetString() is not ("ready" or "pending" or "collected" or "deferred" or "unavailable"))
                return "Invalid loyalty state/step";
            // All five numbers must be non-negative 32-bit integers. claimCount and dayNumber may
            // be at most 10000, and serverDay at most 1000000.
            foreach (var property in new[] { "programTypeId", "dayId", "dayNumber", "claimCount", "serverDay" })
                if (!p.GetProperty(property).TryGetInt32(out var number) || number < 0
                    || ((property is "claimCount" or "dayNumber") && number > 10000)
                    || (property == "serverDay" && number > 1_000_000))
                    return "Invalid loyalty identity/count";
            foreach (var property in new[] { "claimable", "overlayOpen" })
                if (p.GetProperty(property).ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return "Invalid loyalty flags";
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException) { return "Invalid loyalty reply"; }
    }
}
