using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public static class MarketShardsCli
{
    /// <summary>
    /// Refusals print an outcome line to stdout and exit 3.
    /// </summary>
    private static int Refused(string code, string message)
    {
        Console.WriteLine(DesktopActionOutcome.Failure(
            "market-shards", code, message));
        return 3;
    }

    /// <summary>
    /// Unconfirmed outcomes go to stderr and exit 1.
    /// </summary>
    private static int Unconfirmed(string message)
    {
        Console.Error.WriteLine("MARKET_OUTCOME_UNCONFIRMED: " + message);
        return 1;
    }
}
