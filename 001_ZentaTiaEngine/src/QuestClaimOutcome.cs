namespace ZentaTia.Engine;

// The closed outcome of one quest claim: the single claim attempt's dispatch
// state, whether the resolution was verified, a code and message, and the
// observed steps.
public sealed record QuestClaimOutcome(
    QuestClaimDispatchState Dispatched,
    bool Verified,
    string Code,
    string Message,
    IReadOnlyList<QuestClaimStep> Steps);

// One observed step of the quest-claim attempt: a name plus the recorded detail.
public sealed record QuestClaimStep(string Name, string Detail);
