using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class DemonLordFightCli
{
    private static int Refuse(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-fight", "DEMON_LORD_UNAVAILABLE", message)); return 3; }

    private static int Unknown(string message)
    { Console.WriteLine(DesktopActionOutcome.Failure("demon-lord-fight", "DEMON_LORD_SETTLEMENT_PENDING", message)); return 1; }

    /// <summary>
    /// Preflight sees the current UTC time, the difficulties already held for this boss period, and
    /// the debits not yet recorded. This lets it refuse a fight the ledger still accounts for.
    /// </summary>
    private static DemonLordPreflight.Result GuardedInspect(AccountState observed, DemonLordPolicy policy, DemonLordFight.Ledger ledger) =>
        DemonLordPreflight.Inspect(policy, observed, DateTime.UtcNow, ledger.HeldDifficultiesFor(observed.DemonLord.StartTimeUtc ?? ""), ledger.UnrecordedDebits(observed));
}
