/*
 * Holds a Market stock revision and next refresh time, and Validate rejects inconsistent pairs
 * with IOException.
 */
namespace ZentaTia.GameRead;

public sealed record MarketStockObservation(string Revision, DateTime NextRefreshUtc)
{
    public void Validate()
    {
        // The revision must be canonical digits, so "007" fails the round trip, and its value must
        // be at least the Unix epoch in ticks.
        bool validRevision = long.TryParse(Revision, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long revision) &&
            revision.ToString(System.Globalization.CultureInfo.InvariantCulture) == Revision && revision >= DateTime.UnixEpoch.Ticks;
        // The UTC refresh must fall between one second and one day after the revision ticks.
        if (!validRevision || NextRefreshUtc.Kind != DateTimeKind.Utc ||
            NextRefreshUtc.Ticks - revision is < TimeSpan.TicksPerSecond or > TimeSpan.TicksPerDay)
            throw new IOException("Invalid Market refresh timer.");
    }
}
