/*
 * Immutable records describe the quote, the reservation, the step and the receipt of a glyph
 * purchase, and their Valid properties bound every field before use.
 */
namespace ZentaTia.Engine;

public sealed record GlyphQuote(int Revision, int Stock, long Silver, int Price, bool UnusedBonus)
{
    public bool Valid => Revision >= 0 && Stock > 0 && Silver is >= 0 and <= FrameJson.MaxWireInteger && Price > 0;
}

public sealed record GlyphReservation(int QuestId, long Deadline, int Before, Guid AttemptId, GlyphQuote Quote)
{
    /// <summary>
    /// Deadline is a whole number of days in ticks, 864000000000 per day, no higher than
    /// DateTime.MaxValue's ticks.
    /// </summary>
    public bool Valid => QuestId > 0 && Deadline is >= 864000000000 and <= 3155378975999999999 && Deadline % 864000000000 == 0 && Before is >= 0 and < 3 && AttemptId != Guid.Empty && Quote is { Valid: true } && Quote.Silver >= Quote.Price;
}

public sealed record GlyphStep(string Step, long AccountId, GlyphPair Pair, GlyphReservation? Reservation = null)
{
    /// <summary>
    /// A quote step carries no reservation, submit and inspect need a valid one, and any other step
    /// name is invalid.
    /// </summary>
    public bool Valid => AccountId is > 0 and <= FrameJson.MaxWireInteger && Pair is { Valid: true } && Step switch
    {
        "quote" => Reservation is null,
        "submit" or "inspect" => Reservation is { Valid: true },
        _ => false,
    };
}

public sealed record GlyphReceipt(GlyphStep Target, string State, GlyphQuote Quote, int ResultRevision);
