/*
 * End-to-end tests of the pipe protocol through PipeHarness. Each test opens a fresh harness and
 * server and connects one or two clients. It sends JSON requests and checks the reply fields. Some
 * tests switch the harness's start and subscribe results between requests to drive the failure
 * paths.
 */
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class PipeServerTests
{
    /// <summary>
    /// Resolves to TX11 in the harness catalog, which has only TX11 and TX12.
    /// </summary>
    private const string Contract = "大型台指_2026_11";

    [Fact]
    public async Task Client_gets_hello_pong_and_evaluated_api_status()
    {
        using var harness = new PipeHarness();
        // One active subscription but no quote yet. In an otherwise ready runtime this gives the
        // awaiting_first_quote reason, which the test asserts.
        harness.Runtime.ActiveSubscriptionCount = 1;
        using var client = await harness.ConnectAsync();

        Assert.Equal("pong", (string?)(await client.SendAsync(new { type = "ping" }))["type"]);
        var status = await client.SendAsync(new { type = "api_status" });

        // The expected status comes from the same evaluator. The test checks that the server
        // passes its fields through unchanged, not the evaluation itself.
        var expected = CapitalFuturesStatusEvaluator.Evaluate(harness.Runtime);
        Assert.Equal("api_status", (string?)status["type"]);
        Assert.Equal("awaiting_first_quote", expected.ReasonCode);
        Assert.Equal(expected.StateCode, (string?)status["stateCode"]);
        Assert.Equal(expected.ReasonCode, (string?)status["reasonCode"]);
        Assert.Equal(expected.Detail, (string?)status["detail"]);
    }

    [Fact]
    public async Task Subscribe_streams_quotes_answers_query_and_unsubscribe_releases()
    {
        using var harness = new PipeHarness();
        using var client = await harness.ConnectAsync();

        var subscribed = await client.SendAsync(new { type = "subscribe", contract = Contract });
        Assert.Equal(("subscribed", "TX11", true), ((string?)subscribed["type"], (string?)subscribed["symbol"], (bool)subscribed["providerReady"]!));
        // The pong is read and dropped before the quote is published, so the next read below
        // returns the quote and not a late reply.
        await client.SendAsync(new { type = "ping" });

        // Worked numbers: change is 23460 − 23400 = 60, and the percent is 60 / 23400 × 100 ≈
        // 0.2564, compared to 10 decimal places.
        decimal last = 23460m, previousClose = 23400m;
        var change = CapitalFuturesQuoteFieldRules.CalculateChange(last, previousClose);
        harness.Server.PublishQuote(new CapitalFuturesQuoteSnapshot
        {
            Symbol = "TX11",
            Last = last,
            PreviousClose = previousClose,
            Change = change,
            ChangePercent = CapitalFuturesQuoteFieldRules.CalculateChangePercent(change, previousClose)
        });
        var quote = await client.ReadAsync();
        // The pushed quote names the contract the client subscribed to, not the native symbol
        // TX11.
        Assert.Equal(("quote", Contract, 60m), ((string?)quote["type"], (string?)quote["contract"], (decimal)quote["change"]!));
        Assert.Equal(60m / 23400m * 100m, (decimal)quote["changePercent"]!, 10);

        var query = await client.SendAsync(new { type = "query", contract = Contract });
        // harness.Snapshots is never filled in this test, so the last price here comes from the
        // quote published above.
        Assert.Equal(("query_result", true, 23460m), ((string?)query["type"], (bool)query["success"]!, (decimal)query["last"]!));

        var unsubscribed = await client.SendAsync(new { type = "unsubscribe", contract = Contract });
        Assert.True((bool)unsubscribed["removed"]! && (bool)unsubscribed["released"]!);
        // Unsubscribing the only subscriber releases the contract and triggers exactly one
        // reconcile.
        Assert.Equal(1, harness.ReconcileCount);
    }

    [Fact]
    public async Task Release_of_one_client_keeps_the_shared_subscription_of_another()
    {
        using var harness = new PipeHarness();
        using var first = await harness.ConnectAsync();
        using var second = await harness.ConnectAsync();
        await first.SendAsync(new { type = "subscribe", contract = Contract });
        // Both clients share one contract subscription, so the second subscribe reports two
        // subscribers.
        Assert.Equal(2, (int)(await second.SendAsync(new { type = "subscribe", contract = Contract }))["subscribers"]!);

        Assert.Equal("release_ack", (string?)(await first.SendAsync(new { type = "release" }))["type"]);

        // Releasing the first client drops only its share; one pipe subscription remains.
        Assert.Equal(1, (int)(await second.SendAsync(new { type = "api_status" }))["activePipeSubscriptions"]!);
        // The second client subscribes again to a contract it still holds, and the reply reports
        // restored as true.
        Assert.True((bool)(await second.SendAsync(new { type = "subscribe", contract = Contract }))["restored"]!);
    }

    [Fact]
    public async Task Login_hands_trimmed_settings_to_the_start_and_catalog_diagnostic_lists_the_rows()
    {
        using var harness = new PipeHarness();
        // With the start delegate returning false, login_ack reports that no request was sent. The
        // settings are still recorded.
        harness.StartResult = false;
        using var client = await harness.ConnectAsync();

        var ack = await client.SendAsync(new { type = "login", userId = " A123456789 ", password = "secret" });
        Assert.Equal(("login_ack", false), ((string?)ack["type"], (bool)ack["requestSent"]!));
        // The user ID arrives with its surrounding spaces removed.
        Assert.Equal(("A123456789", "secret"), (harness.LoginSettings!.UserId, harness.LoginSettings.Password));

        // The diagnostic object keeps PascalCase member names (Rows, NativeSymbol, FilterResult),
        // unlike the camelCase message fields.
        var diagnostic = (await client.SendAsync(new { type = "catalog_diagnostic", contract = Contract }))["diagnostic"]!;
        Assert.Equal(new[] { "TX11:exact_match_candidate", "TX12:last_trade_date_mismatch" },
            diagnostic["Rows"]!.Select(row => (string?)row["NativeSymbol"] + ":" + (string?)row["FilterResult"]));
    }

    [Fact]
    public async Task Shutdown_is_acknowledged_and_raised()
    {
        using var harness = new PipeHarness();
        var raised = new TaskCompletionSource();
        // The event handler completes a task, so the test can wait up to five seconds for it after
        // the acknowledgement.
        harness.Server.ShutdownRequested += (_, _) => raised.TrySetResult();
        using var client = await harness.ConnectAsync();

        Assert.Equal("shutdown_ack", (string?)(await client.SendAsync(new { type = "shutdown" }))["type"]);
        await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Bad_requests_answer_their_error_codes()
    {
        using var harness = new PipeHarness();
        using var client = await harness.ConnectAsync();

        // A raw malformed line, sent without SendAsync's serializer, gets an error reply carrying
        // a code field.
        await client.WriteLineAsync("{not json");
        Assert.Equal("invalid_json", (string?)(await client.ReadAsync())["code"]);
        Assert.Equal("unknown_type", (string?)(await client.SendAsync(new { type = "dance" }))["code"]);
        Assert.Equal("missing_contract", (string?)(await client.SendAsync(new { type = "subscribe" }))["code"]);
        // Protocol errors use code, but a catalog resolution failure comes back in errorCode. This
        // contract has no row in the harness catalog.
        Assert.Equal("contract_not_in_catalog", (string?)(await client.SendAsync(new { type = "subscribe", contract = "小型台指_2026_11" }))["errorCode"]);
        // No quote was published on this connection, so there is no snapshot to answer with.
        var query = await client.SendAsync(new { type = "query", contract = Contract });
        Assert.Equal((false, "snapshot_not_available"), ((bool)query["success"]!, (string?)query["reason"]));
    }

    [Fact]
    public async Task Failed_start_or_upstream_subscribe_releases_the_subscription()
    {
        using var harness = new PipeHarness();
        using var client = await harness.ConnectAsync();

        harness.StartResult = false;
        // A failed start answers provider_not_ready and releases the subscription just made.
        var notReady = await client.SendAsync(new { type = "subscribe", contract = Contract });
        Assert.Equal(("provider_not_ready", true), ((string?)notReady["errorCode"], (bool)notReady["released"]!));

        harness.StartResult = true;
        harness.SubscribeResult = false;
        var failed = await client.SendAsync(new { type = "subscribe", contract = Contract });
        Assert.Equal(("upstream_subscribe_failed", true), ((string?)failed["errorCode"], (bool)failed["released"]!));
        // After two failed subscribes no subscription remains, and the reconcile delegate ran once
        // in all.
        Assert.Equal((1, 0), (harness.ReconcileCount, harness.Server.SubscriptionCount));
    }
}
