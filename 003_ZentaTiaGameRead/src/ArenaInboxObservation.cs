namespace ZentaTia.GameRead;

/// <summary>
/// Either the inbox items or the cause they are unknown, never both.
/// </summary>
public sealed record ArenaInboxObservation(IReadOnlyList<ArenaInboxItem>? Items, string? Error)
{
    public static ArenaInboxObservation Unknown(string cause) => new(null, cause);

    public void Validate()
    {
        // Item ids must be positive and unique, tokens positive and expiry times UTC.
        if ((Items is null) == (Error is null) || Items is not null &&
            (Items.Any(item => item is null || item.ItemId <= 0 || item.Tokens <= 0 || item.ExpiresUtc.Kind != DateTimeKind.Utc) ||
             Items.Select(item => item.ItemId).Distinct().Count() != Items.Count))
            throw new IOException("Invalid arena inbox observation.");
    }
}
