/*
 * Checks a JSON element describing shop rewards against a fixed shape and returns either null when
 * it conforms or a short English error string naming the first problem found. Validate walks the
 * top-level object in a fixed order: the exact member set, step and state, account and day ranges,
 * then the gives and statics arrays through ValidateEntries, the defs array through ValidateDefs,
 * and finally the optional target through ValidateTarget. Each entry's retention and progress
 * objects pass through ValidateKeys. Every check returns on the first failure, so later members
 * are not examined once one is rejected.
 */
namespace ZentaTia.Engine;

using System.Text.Json;

/// <summary>Pure validator for the daemon-built `shop_rewards` presentation
/// contract. It accepts only closed vocabularies and bounded arrays.</summary>
public static class ShopRewardsWire
{
  /// <summary>
  /// Target families; IsFamily compares ordinally, so case and spelling must match exactly.
  /// </summary>
  public static readonly string[] Families =
  [
    "give-retention", "static-retention", "static-progress",
    "free-give", "free-static",
  ];

  /// <summary>
  /// Accepted gap codes for give entries and defs; the empty string is a listed member, so an empty
  /// gap passes while a JSON null does not.
  /// </summary>
  public static readonly string[] GapCodes =
  [
    "", "bingo", "change-name", "custom", "triple", "combo", "double",
    "dynamic-price", "trigger", "aggressive", "chain", "give-progress",
    "purchase-route",
  ];

  /// <summary>
  /// Caps on element counts: gives and statics entries, defs, keys per ready or taken list, and the
  /// purchase, takenCount and other counters.
  /// </summary>
  private const int GivesMax = 48;
  private const int StaticsMax = 24;
  private const int DefsMax = 88;
  private const int KeysMax = 12;
  private const int RowsMax = 4096;

  public static bool IsFamily(string family) =>
    Families.Contains(family, StringComparer.Ordinal);

  public static string? Validate(JsonElement p)
  {
    try
    {
      // Each present member is removed from the set, so a repeated or unknown name fails the
      // Remove and is rejected; whatever remains afterward was absent.
      var allowed = new HashSet<string>(
        ["step", "state", "accountId", "serverDay", "gives", "statics",
          "defs", "target"]);
      foreach (var property in p.EnumerateObject())
        if (!allowed.Remove(property.Name))
          return "Unexpected shop_rewards member";
      // Only target may be left over, because it is optional here and its presence is tied to the
      // step further down.
      if (allowed.Except(["target"]).Any())
        return "Missing shop_rewards member";

      var step = p.GetProperty("step").GetString();
      // && binds tighter than ||, so state is assigned and compared only after step is known to be
      // inspect or claim; an invalid step short-circuits before state is read.
      string? state = null;
      if (step != "inspect" && step != "claim"
          || (state = p.GetProperty("state").GetString()) != "ready"
          && state != "pending"
          && state != "deferred" && state != "unavailable")
        return "Invalid shop_rewards step/state";
      var account = p.GetProperty("accountId");
      // TryGetInt64 fails on fractions and on numbers beyond 64 bits; accountId must also be at
      // least 1 and no more than the hexadecimal limit shown.
      if (!account.TryGetInt64(out var accountId)
          || accountId < 1 || accountId > 0x1FFFFFFFFFFFFFL)
        return "Invalid shop_rewards account identity";
      var serverDay = p.GetProperty("serverDay");
      // Day 0 is allowed; 1,000,001 or a fractional day fails.
      if (!serverDay.TryGetInt32(out var day) || day is < 0 or > 1_000_000)
        return "Invalid shop_rewards server day";

      // Each is { } pattern returns the first non-null error string produced by a helper.
      if (ValidateEntries(p.GetProperty("gives"), GivesMax, true)
          is { } gives) return gives;
      if (ValidateEntries(p.GetProperty("statics"), StaticsMax, false)
          is { } statics) return statics;
      if (ValidateDefs(p.GetProperty("defs")) is { } defs) return defs;

      var hasTarget = p.TryGetProperty("target", out var target);
      if (hasTarget && target.ValueKind != JsonValueKind.Object)
        return "Invalid shop_rewards target";
      if (hasTarget && ValidateTarget(target!) is { } bad) return bad;
      // Parsed as (step == "claim") != hasTarget: a claim must carry a target and an inspect must
      // not, so inspect with a target evaluates false != true and fails.
      if (step == "claim" != hasTarget)
        return "Invalid shop_rewards target presence";
      // Pending is accepted only with claim; inspect allows ready, deferred or unavailable.
      if (step == "inspect" && state == "pending")
        return "Invalid shop_rewards step/state";
      return null;
    }
    catch (Exception e) when (e is InvalidOperationException
                                or KeyNotFoundException or FormatException)
    {
      // GetProperty on a missing name throws KeyNotFoundException and GetString or number reads on
      // the wrong JSON kind throw InvalidOperationException, so a malformed member lands here;
      // other exception types propagate.
      return "Invalid shop_rewards reply";
    }
  }

  public static string? ValidateTarget(JsonElement t)
  {
    // Unlike the top level, all five target members are required.
    var allowed = new HashSet<string>(["family", "id", "promoId", "uid", "key"]);
    foreach (var property in t.EnumerateObject())
      if (!allowed.Remove(property.Name))
        return "Unexpected shop_rewards target member";
    if (allowed.Count > 0) return "Missing shop_rewards target member";

    var family = t.GetProperty("family").GetString();
    if (family is null || !IsFamily(family))
      return "Invalid shop_rewards target family";
    // All four numeric members must be non-negative 32-bit integers before the family rules
    // compare them.
    foreach (var name in new[] { "id", "promoId", "uid", "key" })
    {
      if (!t.GetProperty(name).TryGetInt32(out var v) || v is < 0 or > int.MaxValue)
        return $"Invalid shop_rewards target member '{name}'";
    }
    // The target id must be positive, while promoId may be zero unless a family rule ties it to
    // id.
    if (t.GetProperty("id").GetInt32() <= 0)
      return "Invalid shop_rewards target id";
    // Retention and progress families require a key from 1 to 1,000,000; free-give and free-static
    // require key 0.
    if (family is "give-retention" or "static-retention" or "static-progress")
    {
      var key = t.GetProperty("key").GetInt32();
      if (key is <= 0 or > 1_000_000)
        return "Invalid shop_rewards target key";
    }
    else if (t.GetProperty("key").GetInt32() != 0)
    {
      return "Acquisition targets carry no key";
    }

    // Static families need a positive uid and an id equal to promoId; give-retention, free-give
    // and free-static need uid 0. For example static-progress with id 7, promoId 7, uid 3 and key
    // 2 passes.
    if (family is "static-retention" or "static-progress")
    {
      if (t.GetProperty("uid").GetInt32() <= 0)
        return "Static claims bind an owned instance";
      if (t.GetProperty("id").GetInt32() != t.GetProperty("promoId").GetInt32())
        return "Static target id must equal the PromoOfferId";
    }
    else if (t.GetProperty("uid").GetInt32() != 0)
    {
      return "Give targets carry no owned-instance identity";
    }
    // free-static shares the id-equals-promoId rule even though its uid must be 0.
    if (family == "free-static"
        && t.GetProperty("id").GetInt32() != t.GetProperty("promoId").GetInt32())
      return "Static target id must equal the PromoOfferId";
    return null;
  }

  /// <summary>
  /// give selects the give-entry shape; otherwise the static-entry shape applies.
  /// </summary>
  private static string? ValidateEntries(
    JsonElement array, int max, bool give)
  {
    if (array.ValueKind != JsonValueKind.Array)
      return "shop_rewards entries are not an array";
    var count = 0;
    foreach (var entry in array.EnumerateArray())
    {
      // Counting happens before any other check, so the 49th give or 25th static entry fails
      // regardless of its content.
      if (++count > max) return "Too many shop_rewards entries";
      if (entry.ValueKind != JsonValueKind.Object)
        return "shop_rewards entry is not an object";
      // Give entries carry boolean flags and a gap code, while static entries carry a purchase
      // count instead; both share identity fields and the two row objects.
      var names = give
        ? new[] { "id", "promoId", "stateId", "free", "avail", "instant",
          "gap", "retention", "progress" }
        : new[] { "id", "promoId", "stateId", "purchases", "retention",
          "progress" };
      var allowed = new HashSet<string>(names);
      foreach (var property in entry.EnumerateObject())
        if (!allowed.Remove(property.Name))
          return "Unexpected shop_rewards entry member";
      if (allowed.Count > 0)
        return "Missing shop_rewards entry member";
      if (!give && (!entry.GetProperty("purchases").TryGetInt32(out var purchases)
          || purchases is < 0 or > RowsMax))
        return "Invalid shop_rewards purchase count";
      // stateId is bounded to 0..64, while id and promoId only need to be non-negative.
      if (!entry.GetProperty("id").TryGetInt32(out var id) || id < 0
          || !entry.GetProperty("promoId").TryGetInt32(out var promo) || promo < 0
          || !entry.GetProperty("stateId").TryGetInt32(out var stateId)
          || stateId is < 0 or > 64)
        return "Invalid shop_rewards entry identity";
      if (give)
      {
        foreach (var flag in new[] { "free", "avail", "instant" })
        {
          var kind = entry.GetProperty(flag).ValueKind;
          if (kind != JsonValueKind.True && kind != JsonValueKind.False)
            return $"Invalid shop_rewards entry flag '{flag}'";
        }
        // A JSON null gap yields null from GetString and is mapped to a NUL string absent from
        // GapCodes, so it fails; a non-string gap throws and is caught by Validate.
        if (!GapCodes.Contains(
          entry.GetProperty("gap").GetString() ?? "\u0000", StringComparer.Ordinal))
          return "Invalid shop_rewards gap code";
      }
      if (ValidateKeys(entry.GetProperty("retention")) is { } retention)
        return retention;
      if (ValidateKeys(entry.GetProperty("progress")) is { } progress)
        return progress;
    }
    return null;
  }

  /// <summary>
  /// Checks one row object: exactly four members, two bounded counters and two key lists.
  /// </summary>
  private static string? ValidateKeys(JsonElement rows)
  {
    if (rows.ValueKind != JsonValueKind.Object)
      return "shop_rewards rows are not an object";
    var allowed = new HashSet<string>(["ready", "taken", "takenCount", "other"]);
    foreach (var property in rows.EnumerateObject())
      if (!allowed.Remove(property.Name))
        return "Unexpected shop_rewards rows member";
    if (allowed.Count > 0) return "Missing shop_rewards rows member";
    if (!rows.GetProperty("takenCount").TryGetInt32(out var taken)
        || taken is < 0 or > RowsMax
        || !rows.GetProperty("other").TryGetInt32(out var other)
        || other is < 0 or > RowsMax)
      return "Invalid shop_rewards row counts";
    foreach (var name in new[] { "ready", "taken" })
    {
      var keys = rows.GetProperty(name);
      if (keys.ValueKind != JsonValueKind.Array)
        return "shop_rewards row keys are not an array";
      var count = 0; var previous = -1;
      foreach (var value in keys.EnumerateArray())
      {
        // previous starts at -1 and each key must exceed it, so lists are strictly increasing: [0,
        // 2, 5] passes, [2, 2] or [3, 1] fails, as does a 13th key.
        if (++count > KeysMax || !value.TryGetInt32(out var key)
            || key < 0 || key <= previous)
          return "Invalid shop_rewards row keys";
        previous = key;
      }
    }
    return null;
  }

  /// <summary>
  /// Defs use the give-entry flags plus owned, and treat avail as an integer rather than a flag.
  /// </summary>
  private static string? ValidateDefs(JsonElement array)
  {
    if (array.ValueKind != JsonValueKind.Array)
      return "shop_rewards defs are not an array";
    var count = 0;
    foreach (var def in array.EnumerateArray())
    {
      if (++count > DefsMax) return "Too many shop_rewards defs";
      if (def.ValueKind != JsonValueKind.Object)
        return "shop_rewards def is not an object";
      var allowed = new HashSet<string>(
        ["promoId", "free", "avail", "instant", "owned", "gap"]);
      foreach (var property in def.EnumerateObject())
        if (!allowed.Remove(property.Name))
          return "Unexpected shop_rewards def member";
      if (allowed.Count > 0) return "Missing shop_rewards def member";
      // avail here is a number from 0 to 3, unlike the boolean avail of give entries.
      if (!def.GetProperty("promoId").TryGetInt32(out var promoId) || promoId < 0
          || !def.GetProperty("avail").TryGetInt32(out var available)
          || available is < 0 or > 3)
        return "Invalid shop_rewards def identity";
      foreach (var flag in new[] { "free", "instant", "owned" })
      {
        var kind = def.GetProperty(flag).ValueKind;
        if (kind != JsonValueKind.True && kind != JsonValueKind.False)
          return $"Invalid shop_rewards def flag '{flag}'";
      }
      if (!GapCodes.Contains(
        def.GetProperty("gap").GetString() ?? "\u0000", StringComparer.Ordinal))
        return "Invalid shop_rewards gap code";
    }
    return null;
  }
}
