/*
 * Records for glyph catalog entries and a wallet holding stock, silver and time-limited-stock
 * state.
 */
namespace ZentaTia.GameRead;

public sealed record GlyphCatalogEntry(int MaterialId, int Rank, int StatId, bool Absolute, double Minimum,
    double Maximum, int PermanentStock, bool HasTimeLimitedStock, int Silver);

public sealed record GlyphWallet(int Stock, long? Silver, bool HasTimeLimitedStock);
