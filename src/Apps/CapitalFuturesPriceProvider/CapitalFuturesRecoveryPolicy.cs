/*
 * Decides whether an event means a lost connection, whether a reconnect may be scheduled, and how
 * long to wait. The wait is 5 seconds per attempt, capped at 60: 0 prior failures gives 5s, 3
 * gives 20s, and 11 or more gives 60s.
 */
using System;

namespace CapitalFutures.PriceProvider
{
    internal static class CapitalFuturesRecoveryPolicy
    {
        private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromSeconds(60);

        public static bool IsConnectionFailure(int kind, int code) =>
            code != 0 || kind is 3002 or 3021 or 3033;

        public static bool CanSchedule(bool hasCompleteLoginSettings, bool isShuttingDown, bool alreadyScheduled) =>
            hasCompleteLoginSettings && !isShuttingDown && !alreadyScheduled;

        public static TimeSpan GetRetryDelay(int priorFailures)
        {
            var attempt = Math.Max(1, priorFailures + 1);
            return TimeSpan.FromSeconds(Math.Min(MaximumRetryDelay.TotalSeconds, 5 * attempt));
        }
    }
}
