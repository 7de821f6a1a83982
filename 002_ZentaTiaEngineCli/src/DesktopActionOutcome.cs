/*
 * Builds single-line status strings for a desktop shell, each made of a fixed "desktop-action:"
 * prefix followed by camelCase JSON. Most public methods copy selected fields of a domain result
 * into an anonymous object and pass it to Result, which wraps it as {action, result} under the
 * outcome prefix. Failure uses that same prefix with an {action, error} body instead. The
 * background methods use their own prefixes and check their inputs first, throwing
 * ArgumentException rather than emitting an incomplete line.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaTia.Engine.Cli;

/// <summary>Emits the desktop shell's stable one-action effect convention.</summary>
static class DesktopActionOutcome
{
    /// <summary>
    /// Each prefix ends in a pipe that is joined directly to the JSON text, with no space between
    /// them.
    /// </summary>
    const string Prefix = "desktop-action: outcome|";
    const string ChannelControlPrefix = "desktop-action: channel-control|";
    const string BackgroundPrefix = "desktop-action: background|";
    const string BackgroundResolutionPrefix = "desktop-action: background-resolution|";
    /// <summary>
    /// Shared by every method. The camelCase policy turns PascalCase members taken from the domain
    /// values, such as QuestId, into "questId", while members that are already lowercase, such as
    /// accountId, stay the same.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Gear rewards have their own prefix and a flat body with no action/result wrapper, for
    /// example {"accountId":7,"count":3}.
    /// </summary>
    public static string GearReward(long accountId, long count) =>
        "desktop-action: gear-reward|" + JsonSerializer.Serialize(
            new
            {
                accountId,
                count
            },
            Options);

    /// <summary>
    /// Only the members listed here are serialized, so any other members of the observation never
    /// reach the shell.
    /// </summary>
    public static string Campaign(CampaignQuest.Observation value) => Result("campaign-daily", new
    {
        value.State,
        value.QuestId,
        value.CountCollected,
        value.CountRequired,
        value.StageId,
        value.Energy,
        value.EnergyCost,
        value.BattleId,
        value.BattleResult
    });

    /// <summary>
    /// Tavern and Summon pass the whole result, so their JSON shape follows the public properties
    /// of those types.
    /// </summary>
    public static string Tavern(TavernUpgrade.Result value) => Result("tavern-upgrade", value);

    public static string Artifact(ArtifactUpgrade.Result value) => Result("artifact-upgrade", new
    {
        value.State,
        value.QuestId,
        value.ArtifactId,
        value.ArtifactRevision,
        value.Level,
        value.RankId,
        value.IsAccessory,
        value.SilverCost,
        value.SilverBalance,
        value.FailedUpgrades,
        value.CountCollected,
        value.CountRequired
    });

    public static string PostFightGear(PostFightGearSell.RunSummary value) => Result("post-fight-gear-sell", new
    {
        value.State,
        value.Examined,
        value.Sold,
        value.Kept,
        value.SilverEarned,
        value.SilverBalance
    });

    public static string Summon(SummonChampions.Result value) => Result("summon-champions", value);

    /// <summary>
    /// Publishes the market purchase envelope, with the revision written as
    /// an invariant-culture string.
    /// </summary>
    public static string MarketShards(MarketShards.Batch value) => Result("market-shards", new
    {
        value.State,
        Revision = value.Revision.ToString(CultureInfo.InvariantCulture),
        value.Mystery,
        value.Ancient,
        value.Silver
    });

    public static string DemonLord(DemonLordFight.Result value) =>
        DemonLordResult("demon-lord-fight", value);

    /// <summary>Publishes the separately attributed daily Demon Lord outcome.</summary>
    public static string DemonLordDaily(DemonLordFight.Result value) =>
        DemonLordResult("demon-lord-daily", value);

    /// <summary>
    /// Both Demon Lord actions build the same record and differ only in the action name.
    /// </summary>
    static string DemonLordResult(string action, DemonLordFight.Result value)
    {
        return Result(action, new DemonLordOutcome(
            value.Difficulty,
            value.KeysSpent,
            value.Damage,
            value.Target,
            value.TargetMet,
            value.CumulativeDamage));
    }

    /// <summary>
    /// States the action's quantitative outcome without asking the adapter to
    /// infer or invent a field that legacy execution never supplied.
    /// </summary>
    public static string DemonLordDamageLine(DemonLordFight.Result value)
    {
        // With a known total, the line reads, for example, "recorded 1,200 damage (5,000 total
        // against 8,000)." Without one, it compares against the target and, if the target is not
        // met, adds the keys-held sentence. N0 formats with the current culture's group separator.
        long? cumulative = value.CumulativeDamage;
        string comparison = cumulative is { } total
            ? $" ({total:N0} total against {value.Target:N0})."
            : $" against {value.Target:N0}." +
            (value.TargetMet ? string.Empty : " Further Demon Lord keys are held.");

        return $"Demon Lord spent one key and recorded {value.Damage:N0} damage{comparison}";
    }

    /// <summary>
    /// The code and message sit inside a nested error object, so a failure never carries a result
    /// member.
    /// </summary>
    public static string Failure(string action, string code, string message) =>
        Prefix + JsonSerializer.Serialize(new
        {
            action,
            error = new { code, message }
        }, Options);

    /// <summary>
    /// The body matches Failure; only the prefix tells channel-control failures apart from outcome
    /// failures.
    /// </summary>
    public static string ChannelControlFailure(string action, string code, string message) =>
        ChannelControlPrefix + JsonSerializer.Serialize(new
        {
            action,
            error = new { code, message }
        }, Options);

    /// <summary>
    /// Transfers one verified daemon-accepted effect boundary to the UI.
    /// The expected body is action-defined but intentionally opaque here, so
    /// every background action can reuse the same handoff authority.
    /// </summary>
    public static string BackgroundStart(
        string action,
        string runId,
        int stageId,
        DateTime processStartedUtc,
        string botSession,
        string periodId,
        object expected)
    {
        // Every field is required. A DateTime whose Kind is Local or Unspecified is rejected even
        // when its clock value is UTC.
        if (string.IsNullOrWhiteSpace(action) ||
            string.IsNullOrWhiteSpace(runId) ||
            stageId <= 0 ||
            processStartedUtc.Kind != DateTimeKind.Utc ||
            string.IsNullOrWhiteSpace(botSession) ||
            string.IsNullOrWhiteSpace(periodId) ||
            expected is null)
            throw new ArgumentException(
                "A structured background handoff requires complete identity and effect evidence.");

        // The format keeps only milliseconds and appends a literal Z, so any finer ticks are
        // dropped.
        string started = processStartedUtc.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return BackgroundPrefix + JsonSerializer.Serialize(new
        {
            action,
            runId,
            stageId,
            processStartedUtc = started,
            botSession,
            periodId,
            expected
        }, Options);
    }

    public static string BackgroundResolution(
        string action,
        string runId,
        int? stageId,
        string status,
        string accounting,
        string? cause = null)
    {
        // A null stageId is accepted, but 0 or a negative value is rejected. The status and
        // accounting values must come from these closed sets, and cause is not checked.
        if (string.IsNullOrWhiteSpace(action) ||
            string.IsNullOrWhiteSpace(runId) ||
            stageId.HasValue && stageId.GetValueOrDefault() <= 0 ||
            status is not ("collected" or "retired") ||
            accounting is not ("settled" or "pending"))
            throw new ArgumentException(
                "A structured background resolution requires a known run and closed verdict.");

        // The options do not ignore nulls, so a missing stageId or cause is still written, as
        // null.
        return BackgroundResolutionPrefix + JsonSerializer.Serialize(new
        {
            action,
            runId,
            stageId,
            status,
            accounting,
            cause
        }, Options);
    }

    /// <summary>
    /// The value is typed as object, so the serializer writes its runtime properties rather than
    /// only those of object.
    /// </summary>
    static string Result(string action, object result) =>
        Prefix + JsonSerializer.Serialize(new
        {
            action,
            result
        }, Options);

    // A record gives this private envelope value semantics, while the
    // null-suppression attribute leaves out an absent cumulative damage.
    sealed record DemonLordOutcome(
        int Difficulty,
        long KeysSpent,
        long Damage,
        long Target,
        bool TargetMet,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        long? CumulativeDamage);
}
