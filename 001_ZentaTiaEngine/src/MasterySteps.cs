/*
 * Models a mastery unlock exchange as a quote of opened nodes and scroll balances, a reservation
 * tying a quest and deadline to that quote, and a step carrying an approval. Each Valid property
 * also requires its nested records to be valid, so one check on a step covers the whole chain.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTia.GameRead;

namespace ZentaTia.Engine;

public sealed record MasteryUnlockQuote(int HeroTypeId, int ResetCount, string Opened,
    MasteryScrolls Scrolls, MasteryScrolls Price) {
    public bool Valid => HeroTypeId > 0 && ResetCount >= 0 && Nodes(Opened) != null &&
        Scrolls?.Valid is true && Price?.Valid is true && Price.Total > 0 && Scrolls.Affords(Price);

    /// <summary>
    /// Returns null for any malformed list: over 704 characters, over 64 entries, non-positive
    /// values, non-canonical text such as "07", or values not strictly ascending; "3,5" yields
    /// [3,5] and an empty string yields an empty array.
    /// </summary>
    internal static int[]? Nodes(string text) {
        if (text == null || text.Length > 704) return null;
        if (text.Length == 0) return [];
        var parts = text.Split(',');
        if (parts.Length > 64) return null;
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out result[i]) || result[i] <= 0 ||
                parts[i] != result[i].ToString(CultureInfo.InvariantCulture) || i > 0 && result[i - 1] >= result[i])
                return null;
        return result;
    }

    /// <summary>
    /// Sorting ascending makes the output pass Nodes unless it holds duplicates or non-positive
    /// values.
    /// </summary>
    public static string EncodeNodes(IEnumerable<int> nodes) => string.Join(',', nodes.Order().Select(
        node => node.ToString(CultureInfo.InvariantCulture)));
}

public sealed record MasteryReservation(int QuestId, long Deadline, int Kind, int Before, int Required,
    Guid AttemptId, MasteryUnlockQuote Quote) {
    /// <summary>
    /// Deadline must be a whole number of days in ticks. For kind 2, with Before 3 and Required 5,
    /// Price.Total must be at least 2, and Before plus Price.Total must not overflow.
    /// </summary>
    public bool Valid => QuestId > 0 && Deadline is >= 864_000_000_000L && Deadline <= DateTime.MaxValue.Ticks &&
        Deadline % 864_000_000_000L == 0 && AttemptId != Guid.Empty && Quote?.Valid is true && Kind switch {
            2 => Before >= 0 && Required > Before && Quote.Price.Total >= Required - Before &&
                 !(Quote.Price.Total > int.MaxValue - Before),
            3 or 8 => Before == 0 && Required == 1,
            26 => Before == 0 && Required == 1,
            _ => false,
        };
}

public sealed record MasteryStep(string Step, long AccountId, MasteryApproval Approval,
    MasteryReservation? Reservation = null) {
    /// <summary>
    /// A quote step carries no reservation. Submit and inspect steps need a valid one whose opened
    /// nodes exclude the approved node.
    /// </summary>
    public bool Valid => AccountId is > 0 and <= FrameJson.MaxWireInteger && Approval is { Valid: true } &&
        (Step == "quote" ? Reservation == null
            : Step is "submit" or "inspect" && Reservation is { Valid: true } && MasteryUnlockQuote.Nodes(
                Reservation.Quote.Opened) is { } nodes && !nodes.Contains(Approval.NodeId));
}

public sealed record MasteryReply(MasteryStep Target, string State, MasteryUnlockQuote? Quote);
