/*
 * Closes a chest overlay by calling a dismiss action and polling visibility through
 * caller-supplied callbacks, pacing every poll with the delay action. DismissAfterClaim first
 * waits for the overlay to appear, while DismissIfVisible acts only if it is already showing. Both
 * hand off to DismissLoop, which after each dismiss waits for the overlay to vanish, then watches
 * briefly for a replacement chest. It stops once a close is not followed by a new overlay. The
 * Result reports whether the overlay ended hidden, plus counts of dismiss calls and observed
 * closes.
 */
namespace ZentaTia.Engine;

public static class DemonLordChestDismissal
{
    public const string OverlayContextClass = "GachaChestOverlayContext";

    public static Result DismissAfterClaim(
        Func<bool> isOverlayVisible,
        Action dismissOnce,
        Action delay,
        int expectedChests = 1,
        int appearPolls = 12,
        int settlePollsPerClose = 6,
        int replacementWatchPolls = 4,
        int finalQuietPolls = 2,
        int maxDismissals = 12)
    {
        ArgumentNullException.ThrowIfNull(isOverlayVisible);
        ArgumentNullException.ThrowIfNull(dismissOnce);
        ArgumentNullException.ThrowIfNull(delay);
        ArgumentOutOfRangeException.ThrowIfLessThan(expectedChests, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(appearPolls, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(settlePollsPerClose, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(replacementWatchPolls, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(finalQuietPolls, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDismissals, 1);

        var visible = isOverlayVisible();
        // Visibility is checked once before any delay and again after each one, so at most
        // appearPolls delays pass; with 12, the check runs up to 13 times.
        for (var poll = 0; !visible && poll < appearPolls; poll++, visible = isOverlayVisible())
            delay();
        // An overlay that never appears counts as cleared, with zero dismissals and zero closes.
        return visible
            ? DismissLoop(
                isOverlayVisible,
                dismissOnce,
                delay,
                expectedChests,
                settlePollsPerClose,
                replacementWatchPolls,
                finalQuietPolls,
                maxDismissals)
            : new(true, 0, 0);
    }

    public static Result DismissIfVisible(
        Func<bool> isOverlayVisible,
        Action dismissOnce,
        Action delay,
        int settlePollsPerClose = 6,
        int replacementWatchPolls = 4,
        int finalQuietPolls = 2,
        int maxDismissals = 12)
    {
        ArgumentNullException.ThrowIfNull(isOverlayVisible);
        ArgumentNullException.ThrowIfNull(dismissOnce);
        ArgumentNullException.ThrowIfNull(delay);
        ArgumentOutOfRangeException.ThrowIfLessThan(settlePollsPerClose, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(replacementWatchPolls, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(finalQuietPolls, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDismissals, 1);

        // Passing 2 as the expected chest count gives the first close the longer replacement watch
        // before the shorter quiet watch applies.
        return isOverlayVisible()
            ? DismissLoop(
                isOverlayVisible,
                dismissOnce,
                delay,
                2,
                settlePollsPerClose,
                replacementWatchPolls,
                finalQuietPolls,
                maxDismissals)
            : new(true, 0, 0);
    }

    private static Result DismissLoop(
        Func<bool> isOverlayVisible,
        Action dismissOnce,
        Action delay,
        int expectedChests,
        int settlePollsPerClose,
        int replacementWatchPolls,
        int finalQuietPolls,
        int maxDismissals)
    {
        var dismissals = 0;
        var clears = 0;
        while (dismissals < maxDismissals)
        {
            dismissOnce();
            dismissals++;
            var closed = false;
            var replaced = false;
            // This loop ends at the first poll that sees the overlay gone. If it stays visible for
            // all settlePollsPerClose polls, the outer loop dismisses again.
            for (var poll = 0; poll < settlePollsPerClose && !replaced; poll++)
            {
                delay();
                if (isOverlayVisible()) continue;

                closed = true;
                clears++;
                // Until the expected number of closes is reached, the longer replacementWatchPolls
                // window is used, and after that finalQuietPolls. With expectedChests 1, the first
                // close already makes clears equal 1, so only the 2 default quiet polls follow.
                var watchPolls = clears < System.Math.Max(1, expectedChests)
                    ? replacementWatchPolls
                    : finalQuietPolls;
                for (var followUp = 0; followUp < watchPolls; followUp++)
                {
                    delay();
                    if (!isOverlayVisible()) continue;
                    replaced = true;
                    break;
                }
                break;
            }
            // A close with no replacement seen during the watch returns success at once; a
            // replacement starts another dismiss round.
            if (closed && !replaced) return new(true, dismissals, clears);
        }
        // Once the dismissal budget is spent, success rests on a single final visibility check.
        return new(!isOverlayVisible(), dismissals, clears);
    }

    public sealed record Result(bool Cleared, int DismissCalls, int ClearTransitions);
}
