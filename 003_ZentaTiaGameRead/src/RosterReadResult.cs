/*
 * Reads a roster from another process's memory and reports one of four outcomes: not requested,
 * unsupported, error or available. Each outcome carries an error message, an optional observation
 * and a matching "roster" capability entry, and Apply merges it into a client observation. The
 * admitted path refuses to touch memory unless the build digest, account id and slot pass fixed
 * checks, and it confirms the session before and after a metered read. The fixture path walks from
 * the app object to the user and social objects and checks the account before reading.
 */
namespace ZentaTia.GameRead;

/// <summary>Distinct roster outcomes; missing layout or drift never fabricates unavailability.</summary>
public sealed record RosterReadResult(string? Error, RosterObservation? Value, ReadCapability Capability)
{
    public const string NotRequestedMessage = "Roster was not requested for this snapshot.";
    public const string UnavailableMessage = "ROSTER_LAYOUT_UNAVAILABLE: the pinned roster mapping or required build, account and process preconditions are unavailable.";

    public static RosterReadResult NotRequested => new(NotRequestedMessage, null, new ReadCapability("roster", "inactive", "NOT_REQUESTED", NotRequestedMessage));
    public static RosterReadResult Unavailable => new(UnavailableMessage, null, new ReadCapability("roster", "unsupported", "ROSTER_LAYOUT_UNAVAILABLE", UnavailableMessage));
    /// <summary>
    /// The code comes from the message prefix: "ROSTER_TRUNCATED: …" gives ROSTER_TRUNCATED, and
    /// any other message, including one starting "ROSTER_SESSION_CHANGED:", gives
    /// ROSTER_READ_FAILED.
    /// </summary>
    internal static RosterReadResult Failed(string message) => new(message, null, new ReadCapability("roster", "error", message.StartsWith("ROSTER_TRUNCATED:", StringComparison.Ordinal) ? "ROSTER_TRUNCATED" : "ROSTER_READ_FAILED", message));

    public ClientObservation Apply(ClientObservation state)
    {
        var result = this;
        // Only active outcomes (available or error) need a candidate-validated state with an
        // account, while inactive and unsupported outcomes pass through as they are.
        if (Capability.Status is not "inactive" and not "unsupported" &&
            (state.Status != "candidate-state-validated" || state.Account is null))
            result = Failed("ROSTER_READ_FAILED: a validated account observation is required.");
        else if (Value is not null)
        {
            // The observation is checked against the state's account id, and an IOException from
            // that check turns the result into a failure.
            try { Value.Validate(state.Account?.AccountId); }
            catch (IOException exception) { result = Failed(exception.Message); }
        }
        // The capability is swapped by id, so if the state lists no "roster" entry, the list is
        // unchanged while RosterError and Roster are still set.
        return state with
        {
            RosterError = result.Error,
            Roster = result.Value,
            Capabilities = state.Capabilities.Select(c => c.Id == "roster" ? result.Capability : c).ToArray()
        };
    }

    internal static RosterReadResult ReadAdmitted(IReadMemory memory, long slot, string digest, long expectedAccountId, Func<bool> sameSession)
    {
        // Any failed precondition gives Unavailable, not an error. The slot must be 8-byte aligned
        // and lie in [0x10000, 0x8000_0000_0000), so 0x10004 fails on alignment. The account id
        // must be in 1..MaxAccountId.
        if (digest != "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db" ||
            expectedAccountId <= 0 || expectedAccountId > OwnedRosterReader.MaxAccountId || slot < 0x1_0000 ||
            slot >= 0x8000_0000_0000 || (slot & 7) != 0 || sameSession is null) return Unavailable;

        try
        {
            // A session change before the read counts as unsupported, while one during the read
            // counts as a failure.
            if (!sameSession()) return Unavailable;
            var meter = new OwnedRosterReader.MeteredMemory(memory, null, 56000, 2 * 1024 * 1024, "ROSTER_READ_BUDGET_EXCEEDED");
            var sample = OwnedRosterReader.Read(meter, slot, digest, expectedAccountId, null);
            if (!sameSession()) return Failed("ROSTER_SESSION_CHANGED: process generation or build changed during the read.");
            meter.CheckTime();
            return new RosterReadResult(null, sample.Value, new ReadCapability("roster", "available", null, null));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OverflowException or ArgumentException)
        { return Failed(exception.Message); }
    }

    internal static RosterReadResult ReadFixture(IReadMemory memory, long slot, LayoutManifest layout, string digest, long expectedAccountId)
    {
        try
        {
            layout.ValidateGameAssembly(digest);
            var guard = new SampleGuard(memory);
            var app = Walk.ResolveApp(guard, slot).Item2;
            var user = Walk.UserWrapper(guard, app, null);
            var userObject = Walk.Typed(guard, user + 0x10, "User");
            var social = Walk.Typed(guard, user + 0x18, "SocialWrapper");
            var account = Walk.Int64(guard, userObject + 0x10);
            // The account read at User+0x10 must equal both the expected id and the value at
            // SocialWrapper+0x20.
            if (account != expectedAccountId || account != Walk.Int64(guard, social + 0x20))
                throw new IOException("ROSTER_ACCOUNT_MISMATCH: account identity changed before the roster read.");
            var observation = RosterObservation.FromReader(account, new RosterReader(guard).Read(slot, layout, digest));
            guard.Verify();
            return new RosterReadResult(null, observation, new ReadCapability("roster", "available", null, null));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OverflowException or ArgumentException)
        { return Failed(exception.Message); }
    }
}

/// <summary>Account-wide observed counts only.</summary>
public sealed record RosterSummary(int HeroCount, int InventorySlots, int StorageSlots, int BathhouseSlots, IReadOnlyList<(int Grade, int Count)> CountByRarity, long? KnownGlobalHeroRevision);

public sealed record HeroObservation(int Id, int TypeId, int Grade, int Level, int EmpowerLevel, bool Locked, bool InStorage, bool InBathhouse, int Marker, long? ClaimDateUtcTicks);

public sealed record RosterSnapshot(RosterSummary Summary, IReadOnlyList<HeroObservation> Heroes);
internal sealed record RosterDictionaryBounds(int EntryCount, int Capacity, int FreeCount);
