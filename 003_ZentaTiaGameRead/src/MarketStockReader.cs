/*
 * Reads the time the account's daily magic-shop stock was last read out of target memory and
 * returns those ticks together with the next refresh time. Control makes one pass: a build digest
 * check, a walk from the app slot to the user wrappers, an account check, the encoded timestamp,
 * then a walk from gameBase into shared static data for the interval. Every read shares one
 * SampleGuard, and any rejected value or any of the four caught exception types yields null.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace ZentaTia.GameRead;

/// <summary>
/// Validated daily-stock reader anchored by the SharedModelManager root containing the account's
/// UpdatableUserMagicShopData.  The next UTC refresh is exactly last-read UTC + StaticMagicShopData::period.
/// </summary>
internal sealed class MarketStockReader(IReadMemory memory)
{
    public MarketStockObservation? Read(long slot, long gameBase, string digest, long accountId)
    {
        // A digest other than the catalog build hash returns null before any memory is read.
        if (digest != ResourceCatalog.BuildSha256) return null;
        try
        {
            var s = new SampleGuard(memory);
            var app = Walk.ResolveApp(s, slot).Game;
            var user = Walk.UserWrapper(s, app, null);
            var userData = Walk.Typed(s, user + 16, "User");
            var social = Walk.Typed(s, user + 24, "SocialWrapper");
            // The account ID must be positive and must match both the user data and the social
            // wrapper, so a switched account returns null.
            if (accountId <= 0 || Walk.Int64(s, userData + 16) != accountId ||
                Walk.Int64(s, social + 32) != accountId) return null;
            var magic = Walk.Typed(s, user + 88, "MagicShopWrapper");
            var state = Walk.Typed(s, magic + 32, "UpdatableUserMagicShopData");
            var encoded = Walk.Int64(s, state + 40);
            // The mask keeps the low 62 bits; the raw value must not be negative, and the ticks
            // must lie between the Unix epoch and DateTime.MaxValue.
            var binaryTicks = encoded & 0x3FFFFFFFFFFFFFFF;
            if (encoded < 0 || binaryTicks < DateTime.UnixEpoch.Ticks || binaryTicks > DateTime.MaxValue.Ticks) return null;
            var modelsPointer = gameBase + 0x52235D0;
            var models = Walk.Pointer(s, modelsPointer);
            if (Walk.ClassName(s, models) != "SharedModelManager") return null;
            var dataContainer = Walk.Pointer(s, models + 0xB8);
            var data = Walk.Pointer(s, dataContainer + 8);
            var dataType = Walk.ClassOf(s, data);
            if (dataType is not "StaticData" and not "ClientStaticData") return null;
            var magicData = Walk.Typed(s, data + 0x70, "StaticMagicShopData");
            var settings = Walk.Typed(s, magicData + 16, "MagicShopSettings");
            if (!SemanticWalk.Bool(s, settings + 0x10)) return null;
            var interval = Walk.Int32(s, settings + 0x14);
            // The interval is accepted only from 1 to 86400 seconds; for example, 3600 read at
            // 09:00 UTC gives a next refresh of 10:00 UTC.
            if (interval is < 1 or > 24 * 60 * 60) return null;
            var read = new DateTime(binaryTicks, DateTimeKind.Utc);
            var next = read.AddSeconds(interval);
            // Verify comes after the last read, so a result is built only once it returns.
            s.Verify();
            return new MarketStockObservation(
                binaryTicks.ToString(CultureInfo.InvariantCulture), next);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or OverflowException)
        {
            // Only these four exception types become null; any other exception propagates.
            return null;
        }
    }
}
