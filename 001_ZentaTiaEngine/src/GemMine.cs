/*
 * Claims the gem mine by inspecting it, claiming only when it is ready, and then polling until a
 * readback proves the claim landed. validateIdentity runs before every inspect and before the
 * claim. An ambiguous outcome throws STEP_OUTCOME_AMBIGUOUS.
 */
namespace ZentaTia.Engine;

/// <summary>Applies the verified claim-first protocol for the one account gem mine.</summary>
public static class GemMine
{
    public sealed record Observation(string State, int Produced, int Gems, long CollectedAtTicks);
    public sealed record Outcome(string State, int Collected);

    public static Outcome Run(Func<string, Observation> step, Action validateIdentity,
        Func<bool> shouldPause, Action delay, int attempts = 40)
    {
        // At least one attempt guarantees that the claim is polled at least once.
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        Observation Read()
        {
            validateIdentity();
            return step("inspect");
        }

        Observation same = Read();
        if (same.State == "pending")
            throw Unverified("An earlier gem mine claim is awaiting verified readback.");
        // Any state other than ready is passed through with nothing collected.
        if (same.State != "ready") return new(same.State, 0);

        validateIdentity();
        // Pausing is checked only before the claim is submitted.
        if (shouldPause()) return new("deferred", 0);
        Observation claim = step("claim");
        if (claim.State == "pending")
            throw Unverified("An earlier gem mine claim is awaiting verified readback.");
        if (claim.State != "submitted") return new(claim.State, 0);

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            delay();
            Observation read = Read();
            // Example: the claim shows 12 produced and 100 gems. A read with later ticks, 0
            // produced and 112 gems settles with 12. The long cast keeps the subtraction from
            // overflowing.
            if (read.State is "settled" or "ready"
                && read.CollectedAtTicks > claim.CollectedAtTicks && read.Produced < claim.Produced
                && (long)read.Gems - claim.Gems >= claim.Produced)
                return new("settled", claim.Produced);
        }
        throw Unverified("The gem mine claim did not reconcile within the readback window.");
    }

    private static ChannelException Unverified(string message) =>
        new("STEP_OUTCOME_AMBIGUOUS", message, false);
}
