/*
 * Immutable arena inbox item with item and resource ids, token count and UTC expiry.
 */
#nullable enable

namespace ZentaTia.GameRead;

public sealed record ArenaInboxItem(int ItemId, int ResourceTypeId, int Tokens, DateTime ExpiresUtc);
