/*
 * Drives a quest-reward claim sequence through a caller-supplied step delegate, which takes a step
 * name and a section and returns a Result echoing both plus a remaining count. EnsureMenuOpen and
 * CloseMenu each send one navigation step and then only poll until the menu flag matches. Run
 * walks the selected sections in three inspect-and-claim phases, sharing per-section claim counts,
 * submitted quest ids and an unverified map among its local functions. Mutating steps are never
 * resent: any outcome that counts or listed quest ids cannot confirm becomes a ChannelException.
 */
namespace ZentaTia.Engine;

public static class QuestClaimAll
{
    public const int DefaultMaxSectionClaims = 4;
    /// <summary>
    /// ReadSectionQuests reads an observation only when its Status equals this exact string; any
    /// other status yields null.
    /// </summary>
    private const string ValidatedStatus = "candidate-state-validated";
    /// <summary>
    /// Periodic quests share this category and are split into daily, weekly and monthly by
    /// PeriodicQuestGroupId 1, 2 and 3 in MatchesSection.
    /// </summary>
    private const int CategoryPeriodic = 3;
    private const int CategoryAdvanced = 16;

    /// <summary>
    /// The canonical order, which ResolveSections keeps for any subset; the first entry, "daily",
    /// is also the section name sent with every menu step.
    /// </summary>
    public static readonly string[] Sections = ["daily", "weekly", "monthly", "advanced"];
    /// <summary>
    /// For menu steps Remaining is a flag (0 once open, 1 once closed); for section inspects it is
    /// a count accepted only in 0..256.
    /// </summary>
    public sealed record Result(string Step, string Section, int Remaining);

    public static Result EnsureMenuOpen(
        Func<string, string, Result> step,
        Action cleanup,
        Action validateIdentity,
        Action delay,
        int attempts = 8)
    {
        // attempts counts inspects after the open step, with delays only between them, so 8 gives
        // at most 8 inspects and 7 delays.
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        validateIdentity();
        cleanup();
        validateIdentity();
        var observed = step("inspect-menu", Sections[0]);
        ValidateMenuResult(observed, "inspect-menu");
        // A zero flag means the menu is already open, so no open step is sent at all.
        if (observed.Remaining == 0)
        {
            return observed;
        }
        validateIdentity();
        // The reply to the open step is discarded; only the inspects that follow decide the
        // outcome.
        step("open", Sections[0]);
        // One delegated open is authoritative; this bounded poll only observes
        // replies and never retransmits the open request.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            validateIdentity();
            observed = step("inspect-menu", Sections[0]);
            ValidateMenuResult(observed, "inspect-menu");
            if (observed.Remaining == 0)
            {
                return observed;
            }
            // Skipping the delay after the last inspect lets the failure surface without an extra
            // wait.
            if (attempt + 1 < attempts)
            {
                delay();
            }
        }
        // Reached after attempts inspects with no zero flag; the open step is not sent again, so
        // the caller sees an ambiguous outcome instead of a second navigation.
        throw new ChannelException(
            "STEP_OUTCOME_AMBIGUOUS",
            "The Quests menu did not open after one navigation request; it was not reopened.",
            false);
    }

    public static Result CloseMenu(
        Func<string, string, Result> step,
        Action validateIdentity,
        Action delay,
        int attempts = 8)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
        validateIdentity();
        var observed = step("inspect-menu", Sections[0]);
        ValidateMenuResult(observed, "inspect-menu");
        // Mirrors EnsureMenuOpen with 1 as the closed flag and without the cleanup call.
        if (observed.Remaining == 1)
        {
            return observed;
        }
        validateIdentity();
        step("close", Sections[0]);
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            validateIdentity();
            observed = step("inspect-menu", Sections[0]);
            ValidateMenuResult(observed, "inspect-menu");
            if (observed.Remaining == 1)
            {
                return observed;
            }
            if (attempt + 1 < attempts)
            {
                delay();
            }
        }
        throw new ChannelException(
            "STEP_OUTCOME_AMBIGUOUS",
            "The Quests menu did not close after one navigation request; it was not re-closed.",
            false);
    }

    private static void ValidateMenuResult(Result result, string expectedStep)
    {
        // A reply must echo the step and the "daily" section and carry 0 or 1; for example,
        // Remaining 2 or Section "weekly" becomes a CHANNEL_FAULT.
        if (result.Step != expectedStep ||
            result.Section != Sections[0] ||
            result.Remaining is < 0 or > 1)
        {
            throw new ChannelException(
                "CHANNEL_FAULT",
                "quest_claim_all menu reply did not match its request",
                false);
        }
    }

    public static string[] ResolveSections(IReadOnlyList<string>? sections)
    {
        // Null selects all four sections; the spread builds a new array, so callers cannot alter
        // Sections through the result.
        if (sections is null)
        {
            return [.. Sections];
        }
        const int claimDepth = 4;
        // With duplicates rejected and only four valid names, the upper bound is also reached by a
        // full selection.
        if (sections.Count is < 1 or > claimDepth)
        {
            throw new ArgumentException(
                $"Quest claim sections must contain 1..{claimDepth} entries.",
                nameof(sections));
        }
        var requested = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in sections)
        {
            // Matching is ordinal, so "Daily" is rejected; a false return from Add flags a
            // repeated name.
            if (!Sections.Contains(section, StringComparer.Ordinal) ||
                !requested.Add(section))
            {
                throw new ArgumentException(
                    $"Unsupported or duplicate quest section '{section}'.",
                    nameof(sections));
            }
        }
        // Output follows canonical order, not input order: ["advanced", "daily"] becomes ["daily",
        // "advanced"].
        return [.. Sections.Where(requested.Contains)];
    }

    public sealed record SectionQuests(
        IReadOnlySet<int> ClaimableIds,
        IReadOnlySet<int> ClaimedIds);

    public static SectionQuests? ReadSectionQuests(
        ZentaTia.GameRead.ClientObservation? observation,
        string section)
    {
        // Only a complete list is accepted; for example, 40 listed of a TotalCount of 45 returns
        // null, so a partial list never serves as proof of a claim.
        if (observation is null ||
            observation.Status != ValidatedStatus ||
            observation.QuestsError is not null ||
            observation.Quests is not ZentaTia.GameRead.QuestsObservation quests ||
            quests.Quests.Count < quests.TotalCount)
        {
            return null;
        }
        var claimable = new HashSet<int>();
        var claimed = new HashSet<int>();
        foreach (var quest in quests.Quests)
        {
            if (!MatchesSection(quest, section))
            {
                continue;
            }
            // PrizeGiven takes precedence, so a quest lands in at most one set; incomplete
            // unclaimed quests land in neither.
            if (quest.PrizeGiven)
            {
                claimed.Add(quest.QuestId);
            }
            else if (IsCompletedUnclaimed(quest))
            {
                claimable.Add(quest.QuestId);
            }
        }
        return new SectionQuests(claimable, claimed);
    }

    public static bool IsCompletedUnclaimed(
        ZentaTia.GameRead.QuestStateObservation quest)
    {
        if (quest.PrizeGiven)
        {
            return false;
        }
        // StateId 30 alone is enough; otherwise every objective must pass the checks below.
        if (quest.StateId == 30)
        {
            return true;
        }
        // An objective passes with CompletionStateId 9, or when interpreted with a positive target
        // met by points or counts; for example, points 5 of 5 pass, but a target of 0 fails that
        // branch, and an empty objective list returns false.
        return quest.Objectives.Count > 0 &&
               quest.Objectives.All(obj =>
                   obj.CompletionStateId == 9 ||
                   (obj.Interpreted &&
                    ((obj.CurrentPoints is long current &&
                      obj.NeedCollectPoints is long need &&
                      need > 0 &&
                      current >= need) ||
                     (obj.CountCollected is long count &&
                      obj.CountRequired is long required &&
                      required > 0 &&
                      count >= required))));
    }

    private static bool MatchesSection(
        ZentaTia.GameRead.QuestStateObservation quest,
        string section)
    {
        return section switch
        {
            "daily" => quest.CategoryId == CategoryPeriodic &&
                       quest.PeriodicQuestGroupId == 1,
            "weekly" => quest.CategoryId == CategoryPeriodic &&
                        quest.PeriodicQuestGroupId == 2,
            "monthly" => quest.CategoryId == CategoryPeriodic &&
                         quest.PeriodicQuestGroupId == 3,
            "advanced" => quest.CategoryId == CategoryAdvanced,
            _ => false
        };
    }

    public static void Run(
        Func<string, string, Result> step,
        Action validateIdentity,
        Action delay,
        Action<Result>? report = null,
        int inspectAttempts = 8,
        IReadOnlyList<string>? sections = null,
        Func<string, SectionQuests?>? readSectionQuests = null,
        int maxSectionClaims = 4,
        Func<bool>? shouldPause = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(inspectAttempts, 1);
        // claimCount persists across all phases, so maxSectionClaims caps claim steps per section
        // for the whole run, not per phase.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSectionClaims, 1);
        var resolvedSections = ResolveSections(sections);
        // Maps a section to its last remaining count; once present, later phases skip that section
        // and it is listed in the final exception.
        var unverified = new Dictionary<string, int>(StringComparer.Ordinal);
        var claimCount = new Dictionary<string, int>(StringComparer.Ordinal);
        // Records every quest id ever sent in a proven batch for a section; if one of them shows
        // up as claimable again, claiming stops instead of resending.
        var submittedBySection =
            new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        // Phase 1: inspect every selected section and claim where rewards remain.
        foreach (var current in resolvedSections)
        {
            // A pause returns silently, without raising anything for sections already marked
            // unverified.
            if (shouldPause?.Invoke() == true)
            {
                return;
            }
            var observed = Inspect(current);
            if (observed.Remaining != 0)
            {
                ClaimLoop(current, observed);
            }
        }
        // Phase 2: re-inspect sections not yet marked unverified and claim
        // again where rewards are still listed.
        var followUp = new List<(string Section, Result Observed)>();
        foreach (var current in resolvedSections)
        {
            if (shouldPause?.Invoke() == true)
            {
                return;
            }
            if (unverified.ContainsKey(current))
            {
                continue;
            }
            var observed = Inspect(current);
            if (observed.Remaining > 0)
            {
                followUp.Add((current, observed));
            }
        }
        // All phase-two inspects finish before any follow-up claiming starts.
        foreach (var (current, observed) in followUp)
        {
            ClaimLoop(current, observed);
        }
        // Phase 3: a final inspect records any section that still lists rewards.
        foreach (var current in resolvedSections)
        {
            if (shouldPause?.Invoke() == true)
            {
                return;
            }
            if (unverified.ContainsKey(current)) continue;
            var remaining = Inspect(current).Remaining;
            // A nonzero count on this last inspect marks the section unverified without any
            // further claim.
            if (remaining != 0) unverified[current] = remaining;
        }
        if (unverified.Count > 0)
        {
            // Produces text such as "weekly (2), advanced (1)" from the unverified map.
            var wedged = string.Join(
                ", ",
                unverified.Select(row => $"{row.Key} ({row.Value})"));
            throw new ChannelException(
                "STEP_OUTCOME_AMBIGUOUS",
                $"Quest rewards remain or could not be verified (last counts: {wedged}); no claim was replayed.",
                false);
        }
        return;

        void ClaimLoop(string section, Result current)
        {
            if (!submittedBySection.TryGetValue(
                    section, out var submitted))
            {
                submitted = [];
                submittedBySection[section] = submitted;
            }
            // The first pass uses the inspect result passed in; each later pass inspects again
            // before claiming.
            var needsVerification = true;
            while (true)
            {
                if (shouldPause?.Invoke() == true)
                {
                    return;
                }
                if (!needsVerification)
                {
                    current = Inspect(section);
                    if (current.Remaining == 0)
                    {
                        return;
                    }
                }
                needsVerification = false;
                var claims = claimCount.GetValueOrDefault(section);
                // Once the cap is reached the quest list is not read, because the section is
                // marked unverified below.
                var quests = claims < maxSectionClaims
                    ? readSectionQuests?.Invoke(section)
                    : null;
                // Claimable ids that overlap submitted ones mean an earlier batch may not have
                // taken effect, so the section is left unverified rather than claimed again.
                if (claims >= maxSectionClaims ||
                    quests?.ClaimableIds.Overlaps(submitted) == true)
                {
                    unverified[section] = current.Remaining;
                    return;
                }
                // With the exact candidate set, claim each unit once and ask
                // the authoritative list again. Batch success replies and
                // count-only inspects are never sufficient authority.
                HashSet<int>? beforeBatch = quests is { ClaimableIds.Count: var count } &&
                    count == current.Remaining
                    ? new HashSet<int>(quests.ClaimableIds)
                    : null;
                if (beforeBatch is not null)
                {
                    // Ids are recorded before the step is sent, so they count as submitted even if
                    // the step throws.
                    submitted.UnionWith(beforeBatch);
                }
                validateIdentity();
                try
                {
                    step("claim", section);
                }
                catch (ChannelException error) when (
                    error.Code == "NAV_PRECONDITION_UNMET" &&
                    error.Message == "Previous quest batch remains unresolved; no replay")
                {
                    unverified[section] = current.Remaining;
                    return;
                }
                // The claim is counted only after the step returns without throwing.
                claimCount[section] = claims + 1;
                var verified = InspectAfterBatch(section, beforeBatch, submitted);
                // A null result means the section is already marked unverified; a nonzero count
                // loops back to a fresh inspect and possibly another claim.
                if (verified is null || verified.Remaining == 0)
                {
                    return;
                }
            }
        }

        Result Inspect(string section)
        {
            // Observation is a proof boundary, not a safe retry: a mutating
            // claim request may have been applied before its reply timed out.
            validateIdentity();
            var observed = step("inspect", section);
            // Any reply that does not echo the inspect step and section, or has a count outside
            // 0..256, is a CHANNEL_FAULT.
            if (observed.Step != "inspect" ||
                observed.Section != section ||
                observed.Remaining is < 0 or > 256)
            {
                throw new ChannelException(
                    "CHANNEL_FAULT",
                    "quest_claim_all inspect reply did not match the request",
                    false);
            }
            // report receives every valid inspect reply, including the polls made inside
            // InspectAfterBatch.
            report?.Invoke(observed);
            return observed;
        }

        // A count-only zero is authoritative only when no batch was proven.
        // Once a proven batch exists, every quest in it must be listed as
        // claimed before the section counts as verified.
        Result? InspectAfterBatch(
            string section,
            HashSet<int>? beforeBatch,
            HashSet<int> submitted)
        {
            var observed = new Result("", section, 0);
            for (var attempt = 0; attempt < inspectAttempts; attempt++)
            {
                observed = Inspect(section);
                if (beforeBatch is null)
                {
                    if (observed.Remaining == 0)
                    {
                        return observed;
                    }
                }
                else if (readSectionQuests?.Invoke(section) is { } listed &&
                         beforeBatch.All(listed.ClaimedIds.Contains) &&
                         (observed.Remaining == 0 ||
                          (listed.ClaimableIds.Count == observed.Remaining &&
                           !listed.ClaimableIds.Overlaps(submitted))))
                {
                    return observed;
                }
                if (attempt + 1 < inspectAttempts)
                {
                    delay();
                }
            }
            // When no attempt verified the batch, the last observed count is recorded and null
            // tells ClaimLoop to stop.
            unverified[section] = observed.Remaining;
            return null;
        }
    }

}
