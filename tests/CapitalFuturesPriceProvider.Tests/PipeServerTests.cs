using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class PipeServerTests
{
    private const string Contract = "大型台指_2026_11";

    [Fact]
    public async Task Client_gets_hello_pong_and_evaluated_api_status()
    {
        using var harness = new PipeHarness();
        harness.Runtime.ActiveSubscriptionCount = 1;
        using var client = await harness.ConnectAsync();

        Assert.Equal("pong", (string?)(await client.SendAsync(new { type = "ping" }))["type"]);
        var status = await client.SendAsync(new { type = "api_status" });

        var expected = CapitalFuturesStatusEvaluator.Evaluate(harness.Runtime);
        Assert.Equal("api_status", (string?)status["type"]);
        Assert.Equal("awaiting_first_quote", expected.ReasonCode);
        Assert.Equal(expected.StateCode, (string?)status["stateCode"]);
        Assert.Equal(expected.ReasonCode, (string?)status["reasonCode"]);
        Assert.Equal(expected.Detail, (string?)status["detail"]);
    }
}
