/*
 * Checks that FrameJson.TryParseReply holds a foggy_forest_chest reply's payload to a matching
 * reward type and prize count. When they disagree it returns null with a detail message.
 */
using System.Text;
using Xunit;
using ZentaTia.Engine;

namespace ZentaTia.Tests;

public sealed class FrameJsonTests
{
    /// <summary>
    /// Wraps the payload in a successful reply envelope, so only the payload varies between cases.
    /// </summary>
    private static ReplyFrame? Parse(string payload, out string detail) =>
        FrameJson.TryParseReply(
            Encoding.UTF8.GetBytes($$"""{"v":63,"id":5,"ok":true,"err":null,"payload":{{payload}}}"""),
            "foggy_forest_chest", out detail, out _);

    [Theory]
    [InlineData("""{"accountId":7,"rewardType":64,"prizes":0,"energy":null}""")]   // neither chest nor curio
    [InlineData("""{"accountId":7,"rewardType":61,"prizes":0,"energy":12}""")]     // a chest without prizes
    [InlineData("""{"accountId":7,"rewardType":66,"prizes":2,"energy":null}""")]   // a curio with prizes
    public void FoggyChestReceiptRefusesRewardTypeAndPrizeMismatch(string payload)
    {
        // A chest with prizes is accepted, so the nulls below come from the payload rule.
        Assert.NotNull(Parse("""{"accountId":7,"rewardType":61,"prizes":3,"energy":null}""", out _));

        Assert.Null(Parse(payload, out var detail));
        Assert.Contains("foggy_forest_chest requires", detail);
    }
}
