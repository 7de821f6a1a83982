/*
 * Drives a weekly Arena reward claim through a caller-supplied step function: inspect, claim only
 * when the state is ready, then poll until the reward reads back as collected. A pending state, or
 * a claim never confirmed as collected, throws instead of returning.
 */
namespace ZentaTia.Engine;

public static class ArenaWeeklyRewards
{
    public static bool IsMode(string? mode) => mode is "classic" or "tag";

    public static Observation Run(
        Func<string, Observation> step, Action delay, int attempts = 40)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        var observation = step("inspect");
        if (observation.State == "pending") throw Unverified();
        if (observation.State != "ready") return observation;
        observation = step("claim");
        if (observation.State == "pending") throw Unverified();
        if (observation.State != "submitted") return observation;
        // Each attempt waits before inspecting, so the default of 40 attempts means 40 delays and
        // 40 readbacks after the claim.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            delay();
            observation = step("inspect");
            if (observation.State == "collected") return observation;
        }
        throw Unverified();
    }

    private static ChannelException Unverified() => new(
        "STEP_OUTCOME_AMBIGUOUS",
        "The weekly Arena reward claim is awaiting verified readback.",
        false);

    public sealed record Observation(string State, int Amount);
}
