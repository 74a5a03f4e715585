/*
 * Checks the order in which the status evaluator chooses a state. The test walks one runtime
 * object through a table of changes and asserts the state, the reason and the ready flag after
 * each change.
 */
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class StatusEvaluatorTests
{
    [Fact]
    public void Each_state_holds_until_the_condition_before_it_clears()
    {
        // Every condition is set at first; each step clears the one that decides, so that the next state shows.
        var runtime = new CapitalFuturesProviderRuntimeStatus
        {
            LoginInProgress = true,
            ReconnectScheduled = true,
            QuoteValidationPending = true,
            LastError = "Login failed",
            LastLoginCode = 1097
        };
        // Each step changes the runtime, then states the expected result. The state only moves
        // past login checks once LastError is blank, and past quote checks once LoggedIn is set;
        // after that it moves through connection, catalog and subscription until the state is
        // ready.
        var steps = new (Action Change, string State, string Reason)[]
        {
            (() => { }, "starting", "unknown"),
            (() => runtime.StartupCompleted = true, "authenticating", "login_in_progress"),
            (() => runtime.LoginInProgress = false, "reconnecting", "reconnect_scheduled"),
            (() => runtime.ReconnectScheduled = false, "connecting", "quote_path_validation"),
            (() => runtime.QuoteValidationPending = false, "faulted", "login_server_unreachable"),
            (() => runtime.LastLoginCode = 300, "faulted", "login_failed"),
            (() => runtime.LastError = " ", "login_required", "credentials_not_configured"),
            (() => (runtime.LoggedIn, runtime.LastError) = (true, "quote failure"), "faulted", "source_unavailable"),
            (() => runtime.LastError = "", "connecting", "quote_connecting"),
            (() => runtime.QuoteConnected = true, "connecting", "catalog_loading"),
            (() => runtime.QuoteReady = true, "standby", "no_subscription"),
            (() => runtime.ActiveSubscriptionCount = 1, "connecting", "awaiting_first_quote"),
            (() => runtime.HasQuoteForActiveSubscription = true, "ready", "unknown")
        };

        foreach (var (change, state, reason) in steps)
        {
            change();
            var status = CapitalFuturesStatusEvaluator.Evaluate(runtime);
            // IsReady is expected to be true only for the final ready state.
            Assert.Equal((state, reason, state == "ready"), (status.StateCode, status.ReasonCode, status.IsReady));
            // For the login failure steps, the detail must be the login policy's text for the
            // current code: 1097 first, then 300.
            if (reason.StartsWith("login_", StringComparison.Ordinal) && state == "faulted")
            {
                Assert.Equal(CapitalFuturesLoginPolicy.GetFailureDetail(runtime.LastLoginCode), status.Detail);
            }
        }
    }
}
