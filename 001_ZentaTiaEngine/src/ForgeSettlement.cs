namespace ZentaTia.Engine;

/// <summary>
/// How a Forge craft settled from its receipt, the wallet and the target quest. The CLI reads the
/// same results under its own names: Settled is Credited, Submitted is Crafted, Progress is
/// AwaitingCredit, Failed is Rejected and PreviousDay is Expired.
/// </summary>
public enum ForgeSettlement
{
    Unverified,
    Credited,
    Crafted,
    AwaitingCredit,
    Rejected,
    Expired,
    Settled = Credited,
    Submitted = Crafted,
    Progress = AwaitingCredit,
    Failed = Rejected,
    PreviousDay = Expired,
}
