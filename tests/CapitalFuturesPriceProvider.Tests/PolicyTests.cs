/*
 * Table-style checks of the static login and recovery policies. Each assertion maps a small set of
 * inputs to the expected outputs in order.
 */
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class PolicyTests
{
    [Fact]
    public void Login_codes_decide_quote_initialization_validation_and_failure_reason()
    {
        // 0, 2003, 600 and 699 allow quote initialization; 599, 700 and 1097 do not. Every allowed
        // code except 0 also requires quote path validation.
        var codes = new[] { 0, 2003, 600, 699, 599, 700, 1097 };

        Assert.Equal(new[] { true, true, true, true, false, false, false }, codes.Select(CapitalFuturesLoginPolicy.CanAttemptQuoteInitialization));
        Assert.Equal(new[] { false, true, true, true, false, false, false }, codes.Select(CapitalFuturesLoginPolicy.RequiresQuotePathValidation));
        // 1097 has its own reason, login_server_unreachable. Another code, or no code at all,
        // gives login_failed.
        Assert.Equal(("login_server_unreachable", "login_failed", "login_failed"),
            (CapitalFuturesLoginPolicy.GetFailureReasonCode(1097), CapitalFuturesLoginPolicy.GetFailureReasonCode(300), CapitalFuturesLoginPolicy.GetFailureReasonCode(null)));
        Assert.NotEqual(CapitalFuturesLoginPolicy.GetFailureDetail(1097), CapitalFuturesLoginPolicy.GetFailureDetail(300));
    }

    [Fact]
    public void Recovery_knows_connection_failures_and_when_to_schedule()
    {
        // Connection kinds 3002, 3021 and 3033 count as failures. Kind 3001 counts only with a
        // non-zero code.
        Assert.True(new[] { (3002, 0), (3021, 0), (3033, 0), (3001, 1) }.All(pair => CapitalFuturesRecoveryPolicy.IsConnectionFailure(pair.Item1, pair.Item2)));
        Assert.False(CapitalFuturesRecoveryPolicy.IsConnectionFailure(3001, 0) || CapitalFuturesRecoveryPolicy.IsConnectionFailure(3003, 0));

        Assert.True(CapitalFuturesRecoveryPolicy.CanSchedule(hasCompleteLoginSettings: true, isShuttingDown: false, alreadyScheduled: false));
        // Scheduling needs complete login settings, no shutdown in progress, and no retry already
        // scheduled; any single one missing refuses.
        Assert.False(CapitalFuturesRecoveryPolicy.CanSchedule(false, false, false) || CapitalFuturesRecoveryPolicy.CanSchedule(true, true, false) || CapitalFuturesRecoveryPolicy.CanSchedule(true, false, true));
    }

    [Fact]
    public void Retry_delay_grows_by_five_seconds_up_to_a_minute()
    {
        // Failure counts of −2, 0 and 1 all give 5 seconds, 2 gives 10, and both 11 and 30 are
        // held at 60.
        Assert.Equal(new[] { 5, 5, 10, 15, 60, 60 },
            new[] { -2, 0, 1, 2, 11, 30 }.Select(failures => (int)CapitalFuturesRecoveryPolicy.GetRetryDelay(failures).TotalSeconds));
    }
}
