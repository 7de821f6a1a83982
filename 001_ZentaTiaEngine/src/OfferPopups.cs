namespace ZentaTia.Engine;

/// <summary>
/// Closes the offer popups the client shows over other screens. Each close is sent once per
/// observed offer and only later inspections show whether it took effect.
/// </summary>
public static class OfferPopups
{
    public static void CloseAll(
        Func<string, string> step,
        Action validateIdentity,
        Action delay,
        Action<string> log,
        int attempts = 20,
        int maximumCloses = 16)
    {
        if (attempts < 1) throw new ArgumentOutOfRangeException(nameof(attempts));
        int closed = 0;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            if (attempt > 0) delay();
            validateIdentity();
            switch (step("inspect"))
            {
                case "clear":
                    if (closed > 0) log($"close-offers: closed {closed} offer popup(s).");
                    return;
                case "offer":
                    // A stream of offers that never ends is refused rather than closed forever.
                    if (closed >= maximumCloses)
                        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                            $"Offer popups kept appearing after {closed} closes; no further close was sent.", false);
                    validateIdentity();
                    step("close");
                    closed++;
                    break;
                // pending: a close is still settling, so only inspect again.
            }
        }
        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
            $"Offer popups were not observed clear within {attempts} inspections; no close was retried.", false);
    }
}
