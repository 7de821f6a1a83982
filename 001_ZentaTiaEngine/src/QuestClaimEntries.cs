namespace ZentaTia.Engine;

// The admitted quest-claim entry catalogue, with the refusal code and sentence
// used when no entry is admitted for the targeted build.
public static class QuestClaimEntries
{
    /// <summary>
    /// Find returns null when no admitted entry carries the targeted digest, and this code and
    /// sentence report that case. Digests compare ordinally ignoring case, so digests that differ
    /// only in letter case match.
    /// </summary>
    public const string UnadmittedCode = "CLAIM_ENTRY_UNADMITTED";

    public const string UnadmittedSentence =
        "No claim entry is admitted for this build: the game's own quest-claim path is not decoded "
        + "to instruction level, so no method signature is callable and nothing was dispatched.";

    // The admitted entry set for this build.
    public static IReadOnlyList<QuestClaimEntry> Admitted() =>
    [
        new(
            "quest_claim",
            "Client.ViewModel.Contextes.Quests",
            "PeriodicQuestItemContext",
            "ClaimReward",
            [],
            ActionBuild.PinnedDigest),
    ];

    // The entry admitted for the targeted build, or null when this build has
    // no admitted claim entry.
    public static QuestClaimEntry? Find(
        IReadOnlyList<QuestClaimEntry> entries, string gameAssemblySha256) =>
        entries.FirstOrDefault(entry => string.Equals(
            entry.GameAssemblySha256, gameAssemblySha256, StringComparison.OrdinalIgnoreCase));
}
