/*
 * Drives the Iron Twins background run through callbacks supplied by the caller. step submits a
 * named action and, for "inspect", returns the observed state. validateIdentity runs before every
 * submission, delay paces the polling, and log reports progress. Run inspects first and then does
 * one of three things: walks the setup chain up to starting the background run, sends the
 * foreground back to the Bastion, or finishes an existing run by opening and collecting rewards.
 * Each action is sent once and confirmed only by polling with inspections. An unexpected or
 * unconfirmed outcome throws a ChannelException instead of resending.
 */
using System;

namespace ZentaTia.Engine;

public static class IronTwins {
    /// <summary>
    /// Exact, case-sensitive match against the ten action names, including the Sunday-key variant
    /// of start-background.
    /// </summary>
    public static bool IsStep(string value) => value is
        "inspect" or "open-stage-15" or "open-multi-battle" or "return-to-bastion" or "enable-super-raids" or
        "start-background" or "start-background-sunday-keys" or "return-to-stage" or "collect-rewards" or "open-rewards";
    /// <summary>
    /// Inspect rejects any observation outside these ten names, so every later comparison in Run
    /// sees one of them.
    /// </summary>
    public static bool IsState(string value) => value is
        "idle" or "stage-15" or "multi-battle" or "super-raids" or "background-running" or "background-complete" or
        "rewards-pending" or "rewards-ready" or "rewards-collected" or "unknown";
    public static void Run(Func<string, string> step, Action validateIdentity, Action delay, Action<string> log,
        int observationAttempts = 40, bool startBackground = true, bool finishOnly = false,
        Func<bool>? atBastion = null, bool purchaseSundayKeys = false, Func<DateTimeOffset>? utcNow = null) {
        // Every polling loop needs at least one inspection. With 1, each loop inspects once and
        // never calls delay.
        if (observationAttempts < 1) throw new ArgumentOutOfRangeException(nameof(observationAttempts));
        var state = Inspect();
        if (state == "unknown") Refuse("The current game state cannot be identified.");
        // finish-only must not start a fight, so it refuses from any pre-run state.
        // "rewards-collected" is not listed here, so it passes through and ends at the success log
        // below.
        if (finishOnly && state is "idle" or "stage-15" or "multi-battle" or "super-raids") {
            Refuse("finish-only requires an existing background run or its result; no new fight was started.");
        }
        // Preparation-only mode must not touch a run or reward screen. "rewards-collected" is
        // absent here, so that state restarts setup from open-stage-15.
        if (!finishOnly && !startBackground && state is "background-running" or "background-complete" or "rewards-pending" or "rewards-ready") {
            Refuse("preparation cannot modify an existing run or rewards screen.");
        }

        if (!finishOnly && state is not ("background-running" or "background-complete" or "rewards-pending" or "rewards-ready")) {
            var sequence = new[] {
                ("open-stage-15", "stage-15"),
                ("open-multi-battle", "multi-battle"),
                ("enable-super-raids", "super-raids"),
                ("start-background", "background-running")
            };
            // The index is the step already reached, and the loop begins at the next one. For
            // example, "multi-battle" gives 1, so the loop starts at enable-super-raids. Any other
            // state restarts at open-stage-15.
            int start = state switch { "idle" => -1, "stage-15" => 0, "multi-battle" => 1, "super-raids" => 2, _ => -1 };
            // Without startBackground the bound is 3, so preparation stops once super-raids is
            // reached.
            for (int index = start + 1; index < (startBackground ? sequence.Length : sequence.Length - 1); index++) {
                var (action, target) = sequence[index];
                validateIdentity();
                // Uses the Sunday-key variant only when it is opted in and the clock reads Sunday
                // in UTC.
                string submitted = action == "start-background" &&
                    AllowsSundayKeyPurchase(purchaseSundayKeys, (utcNow ?? (() => DateTimeOffset.UtcNow))())
                    ? "start-background-sunday-keys"
                    : action;
                step(submitted);
                log($"Sent {submitted}; waiting for game state.");
                // After open-multi-battle, super-raids may already be active, so WaitForTransition
                // accepts that state as success.
                state = WaitForTransition(target, allowSuperRaids: index == 1);
                log($"Observed {state}.");
                // Skips enable-super-raids when it is already on. Together with the loop
                // increment, the next index is 3, which is start-background.
                if (index == 1 && state == "super-raids") index++;
            }
            if (!startBackground) return;
        }

        if (!finishOnly && startBackground) {
            // Fresh observation, taken after setup or when a run already existed.
            state = Inspect();
            if (state is "background-running" or "background-complete") {
                validateIdentity();
                step("return-to-bastion");
                log("Sent return-to-bastion; verifying the foreground reached the Bastion.");
                bool verified = false;
                // Only inspects and never resends. Every observation must still show the
                // background run, or the outcome is ambiguous. A null atBastion makes the first
                // such observation count as reaching the Bastion.
                for (int attempt = 0; attempt < observationAttempts; attempt++) {
                    var current = Inspect();
                    if (current is not ("background-running" or "background-complete")) {
                        throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                            $"Iron Twins run changed to '{current}' while returning to the Bastion; no action was retried.", false);
                    }
                    if (atBastion?.Invoke() != false) {
                        verified = true;
                        break;
                    }
                    if (attempt + 1 < observationAttempts) delay();
                }
                if (!verified) {
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                        "Iron Twins return-to-bastion was sent once, but the Bastion was not observed; no action was retried.", false);
                }
                log("Returned to the Bastion while Iron Twins continues in the background.");
                return;
            }
            // In start mode, reward screens are left untouched; collecting happens only in the
            // finish path.
            if (state is "background-complete" or "rewards-pending" or "rewards-ready" or "rewards-collected") {
                return;
            }
        }

        // Finish path. Any state it cannot advance to "rewards-collected" ends in Refuse or an
        // exception.
        state = Inspect();
        if (state == "background-running") {
            log("Iron Twins background run is active; waiting for positive completion evidence.");
            state = WaitForAny(["background-complete", "rewards-pending", "rewards-ready", "rewards-collected"]);
        }
        // Each stage re-inspects, so a jump straight to a later state skips earlier stages.
        // Example: complete, then open-rewards gives ready, then collect-rewards gives collected.
        if (state == "background-complete") {
            Act("open-rewards", ["rewards-ready", "rewards-collected"]);
            state = Inspect();
        }
        if (state == "rewards-pending") {
            Act("open-rewards", ["rewards-ready", "rewards-collected"]);
            state = Inspect();
        }
        if (state == "rewards-ready") {
            Act("collect-rewards", ["rewards-collected"]);
            state = Inspect();
        }

        if (state == "rewards-collected") {
            log("Iron Twins rewards are confirmed collected for this run.");
        } else if (state == "background-running") {
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                "Iron Twins run remains active; no navigation or reward action was sent.", false);
        } else {
            Refuse($"state '{state}' cannot safely finish this Iron Twins run.");
        }

        // Identity is validated before every inspection, so each polling round checks it again.
        string Inspect() {
            validateIdentity();
            string observed = step("inspect");
            if (!IsState(observed)) throw new InvalidOperationException("Invalid Iron Twins observation.");
            return observed;
        }
        // While waiting, only the four in-progress states are tolerated. "unknown" refuses at
        // once, and any other unexpected state throws immediately instead of using up attempts.
        string WaitForAny(string[] expected) {
            for (int attempt = 0; attempt < observationAttempts; attempt++) {
                var observed = Inspect();
                if (Array.Exists(expected, value => value == observed)) return observed;
                if (observed == "unknown") Refuse("The current game state cannot be identified.");
                if (observed is not ("background-running" or "background-complete" or "rewards-pending" or "rewards-ready")) {
                    throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                        $"Iron Twins transition did not reach '{string.Join("' or '", expected)}'; observed '{observed}'. No action was retried.", false);
                }
                if (attempt + 1 < observationAttempts) delay();
            }
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                $"Iron Twins completion was not observed within {observationAttempts} inspections; no action was retried.", false);
        }
        // Unlike WaitForAny, this tolerates any intermediate state during navigation.
        // "background-complete" counts as reaching "background-running", so a run that has already
        // ended when first observed still counts as started.
        string WaitForTransition(string target, bool allowSuperRaids) {
            int unknownStreak = 0;
            for (int attempt = 0; attempt < observationAttempts; attempt++) {
                var observed = Inspect();
                if (observed == target ||
                    (allowSuperRaids && observed == "super-raids") ||
                    (target == "background-running" && observed == "background-complete")) {
                    return observed;
                }
                if (observed == "unknown") {
                    // Only consecutive unknowns count. For example, unknown, unknown, stage-15
                    // resets the streak to 0, while six in a row refuses even if attempts remain.
                    if (++unknownStreak >= 6) Refuse("The current game state cannot be identified.");
                } else {
                    unknownStreak = 0;
                }
                if (attempt + 1 < observationAttempts) delay();
            }
            throw new ChannelException("STEP_OUTCOME_AMBIGUOUS",
                $"Iron Twins setup did not reach '{target}'; no action was retried.", false);
        }
        // Sends once and waits. The matched state is discarded, so callers inspect again
        // afterwards.
        void Act(string action, string[] expected) {
            validateIdentity();
            step(action);
            log($"Sent {action}; waiting for game state.");
            WaitForAny(expected);
        }
    }
    /// <summary>
    /// The day is judged in UTC. For example, Sunday 01:00 at +03:00 is Saturday 22:00 UTC, so this
    /// returns false.
    /// </summary>
    public static bool AllowsSundayKeyPurchase(bool enabled, DateTimeOffset now) =>
        enabled && now.UtcDateTime.DayOfWeek == DayOfWeek.Sunday;
    /// <summary>
    /// Always throws, so Run never continues past a Refuse call.
    /// </summary>
    private static void Refuse(string detail) => throw new ChannelException(
        "NAV_PRECONDITION_UNMET", $"Iron Twins: {detail} No further action was submitted.", false);
}
