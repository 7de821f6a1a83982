/*
 * Turns one snapshot's account status and the read result of each family into a capability list in
 * a fixed order. Compose first decides whether the account leg is blocked. A blocked leg is copied
 * onto the views, arena and quests legs, so a failed account status overrides every result from
 * those families. Otherwise ViewsLeg, QuestsLeg and Family sort each family's value and error text
 * into a state and code, and the remaining IDs are reported as unsupported.
 */
namespace ZentaTia.GameRead;

/// <summary>
/// Maps a game read to normalized provider capability IDs.
/// </summary>

public static class CapabilityReport
{
    /// <summary>
    /// Message attached to every ID in UnmappedIds.
    /// </summary>
    public const string ReaderNotImplementedMessage =
        "No semantic reader is implemented for this capability in this slice; a matching view identity does not imply support.";
    /// <summary>
    /// Serves as the NOT_DISPLAYED message when Classic has no value and no error, and as the exact
    /// error text that Family maps to NOT_OPEN.
    /// </summary>
    public const string NotOpenClassic = "Classic Arena dialog is not open.";
    public const string NotOpenTag = "Tag Arena dialog is not open.";
    /// <summary>
    /// Error texts starting with this, compared ordinally, are classified as unsupported with code
    /// LAYOUT_BUILD_UNSUPPORTED.
    /// </summary>
    public const string BuildUnsupportedPrefix = "LAYOUT_BUILD_UNSUPPORTED:";
    /// <summary>
    /// Error texts starting with this, compared ordinally, become FAMILY_DISABLED errors; this
    /// prefix is tested before the build prefix.
    /// </summary>
    public const string ManifestDisabledPrefix = "Arena layout manifest is missing or unusable:";
    public const string NotOpenSquads = "Tag squad selection dialog is not open.";
    public const string NotOpenDraft = "No live arena draft is active.";
    public const string NotOpenFinish = "No battle finish screen is visible.";

    /// <summary>Builds the capability list for one snapshot from the account
    /// status and the per-family read results.</summary>
    public static IReadOnlyList<ReadCapability> Compose(
        string status, string detail,
        string? viewsError, IReadOnlyList<ViewIdentity>? views,
        string? questsError, bool questsValue,
        ArenaObservation? arena,
        bool arenaRequested)
    {
        // The statuses discovery-only and read-access-confirmed never request reads. This flag
        // gates views and quests as well as arena, so all of them report NOT_REQUESTED under those
        // statuses.
        arenaRequested = arenaRequested && status is not "discovery-only" and not "read-access-confirmed";

        // Only candidate-state-validated skips BlockedLeg, and only that status gives an available
        // account leg. Any other status except the two not-requested ones yields an account error.
        var blocked = status == "candidate-state-validated" ? null : BlockedLeg(status, detail);
        var account = blocked ?? (status is "discovery-only" or "read-access-confirmed"
            ? new ReadCapability("account", "inactive", "NOT_REQUESTED", "No read was requested for this snapshot leg.")
            : new ReadCapability("account", "available"));

        var list = new List<ReadCapability>
        {
            account,
            ViewsLeg(viewsError, views, arenaRequested, blocked),
        };
        list.Add(Family("arena.classic", arena?.ClassicError, arena?.Classic is not null, NotOpenClassic, arenaRequested, blocked));
        list.Add(Family("arena.tag", arena?.TagError, arena?.Tag is not null, NotOpenTag, arenaRequested, blocked));
        list.Add(Family("arena.squads", arena?.SquadsError, arena?.Squads is not null, NotOpenSquads, arenaRequested, blocked));
        list.Add(Family("arena.draft", arena?.DraftError, arena?.Draft is not null, NotOpenDraft, arenaRequested, blocked));
        list.Add(Family("arena.finish", arena?.FinishError, arena?.Finish is not null, NotOpenFinish, arenaRequested, blocked));
        list.Add(QuestsLeg(questsError, questsValue, arenaRequested, blocked));
        // Roster is not read here; its fixed not-requested capability sits where FixedIds lists
        // roster.
        list.Add(RosterReadResult.NotRequested.Capability);
        list.AddRange(UnmappedIds.Select(id => new ReadCapability(id, "unsupported", "READER_NOT_IMPLEMENTED", ReaderNotImplementedMessage)));
        return list;
    }

    private static ReadCapability? BlockedLeg(string status, string detail)
    {
        if (status is "discovery-only" or "read-access-confirmed") return null;
        // For example, status "read-denied" becomes code READ_DENIED. A blank or whitespace detail
        // falls back to "Observation unavailable: read-denied.".
        var code = status.ToUpperInvariant().Replace('-', '_');
        var message = string.IsNullOrWhiteSpace(detail) ? $"Observation unavailable: {status}." : detail;
        return new ReadCapability("account", "error", code, message);
    }

    private static ReadCapability ViewsLeg(
        string? viewsError, IReadOnlyList<ViewIdentity>? views, bool requested, ReadCapability? blocked)
    {
        // The account error's state, code and message are kept; only the Id changes.
        if (blocked is not null) return blocked with { Id = "views" };
        if (!requested)
        {
            return new ReadCapability("views", "inactive", "NOT_REQUESTED", "No read was requested for this snapshot leg.");
        }
        // Success needs both no error and a list. A null list with no error gets the default
        // message and VIEWS_READ_FAILED. An empty list still counts as available.
        if (viewsError is null && views is not null)
        {
            return new ReadCapability("views", "available");
        }
        viewsError ??= "View inventory was unavailable.";
        if (viewsError.StartsWith(ManifestDisabledPrefix, StringComparison.Ordinal))
        {
            return new ReadCapability("views", "error", "FAMILY_DISABLED", viewsError);
        }
        if (viewsError.StartsWith(BuildUnsupportedPrefix, StringComparison.Ordinal))
        {
            return new ReadCapability("views", "unsupported", "LAYOUT_BUILD_UNSUPPORTED", viewsError);
        }
        return new ReadCapability("views", "error", "VIEWS_READ_FAILED", viewsError);
    }

    private static ReadCapability QuestsLeg(string? error, bool hasValue, bool requested, ReadCapability? blocked)
    {
        if (blocked is not null) return blocked with { Id = "quests" };
        if (!requested)
        {
            return new ReadCapability("quests", "inactive", "NOT_REQUESTED", "No read was requested for this snapshot leg.");
        }
        // Unlike views, a present value wins here even when an error string is also set.
        if (hasValue) return new ReadCapability("quests", "available");
        error ??= "Quests read was unavailable.";
        if (error.StartsWith(ManifestDisabledPrefix, StringComparison.Ordinal))
        {
            return new ReadCapability("quests", "error", "FAMILY_DISABLED", error);
        }
        if (error.StartsWith(BuildUnsupportedPrefix, StringComparison.Ordinal))
        {
            return new ReadCapability("quests", "unsupported", "LAYOUT_BUILD_UNSUPPORTED", error);
        }
        return new ReadCapability("quests", "error", "READ_FAILED", error);
    }

    private static ReadCapability Family(
        string id, string? error, bool hasValue, string notOpenSentence, bool requested, ReadCapability? blocked)
    {
        if (blocked is not null) return blocked with { Id = id };
        if (!requested)
        {
            return new ReadCapability(id, "inactive", "NOT_REQUESTED", "No read was requested for this snapshot leg.");
        }
        // A value wins over any error text.
        if (hasValue) return new ReadCapability(id, "available");
        // No value and no error means the screen is not shown, which is reported as inactive
        // rather than as a failure.
        if (error is null) return new ReadCapability(id, "inactive", "NOT_DISPLAYED", notOpenSentence);
        if (error.StartsWith(ManifestDisabledPrefix, StringComparison.Ordinal))
        {
            return new ReadCapability(id, "error", "FAMILY_DISABLED", error);
        }
        if (error.StartsWith(BuildUnsupportedPrefix, StringComparison.Ordinal))
        {
            return new ReadCapability(id, "unsupported", "LAYOUT_BUILD_UNSUPPORTED", error);
        }
        // A closed dialog counts as NOT_OPEN only for the Classic/Tag
        // display-absence reads; every other family reports a read failure.
        if (error == notOpenSentence
            && notOpenSentence is (NotOpenClassic or NotOpenTag))
        {
            // For example, Classic with error equal to NotOpenClassic lands here. Squads with
            // error equal to NotOpenSquads falls through to READ_FAILED.
            return new ReadCapability(id, "inactive", "NOT_OPEN", error);
        }
        return new ReadCapability(id, "error", "READ_FAILED", error);
    }

    /// <summary>
    /// Compose emits its entries in this order: account, views, the five arena families, quests,
    /// the roster slot, then UnmappedIds. Adding an ID here without a matching leg in Compose
    /// breaks that alignment.
    /// </summary>
    public static readonly IReadOnlyList<string> FixedIds =
    [
        "account", "views",
        "arena.classic", "arena.tag", "arena.squads", "arena.draft", "arena.finish",
        "quests",
        "roster", "equipment", "shops", "events", "dungeon-selection", "combat",
    ];

    /// <summary>
    /// Each of these IDs becomes an unsupported READER_NOT_IMPLEMENTED entry, appended after the
    /// roster slot.
    /// </summary>
    private static readonly string[] UnmappedIds =
    {
        "equipment", "shops", "events", "dungeon-selection", "combat",
    };
}
