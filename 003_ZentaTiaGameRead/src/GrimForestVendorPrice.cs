/*
 * Immutable price: a currency id and a 64-bit amount, compared by value.
 */
namespace ZentaTia.GameRead;

public sealed record GrimForestVendorPrice(int CurrencyId, long Amount);
