/*
 * Turns a mutable snapshot of login, quote-connection, reconnect and subscription flags into one
 * immutable status record with a state code, a reason code and a user-facing Chinese detail line.
 * Evaluate checks the flags in a fixed priority order and returns at the first match, so an
 * earlier condition hides every later one. Create builds every result, copying the login,
 * connection and reconnect flags straight from the snapshot and stamping the current local time.
 */
namespace CapitalFutures.PriceProvider;

/// <summary>
/// IsReady is true only for the "ready" state, while IsLoggedIn, IsQuoteConnected and
/// ReconnectScheduled mirror the snapshot whatever state was chosen.
/// </summary>
internal sealed record UnifiedProviderStatus(
    string StateCode,
    string ReasonCode,
    string Detail,
    bool IsLoggedIn,
    bool IsQuoteConnected,
    bool IsReady,
    bool ReconnectScheduled,
    string? LastError,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Mutable snapshot read by Evaluate; an empty or whitespace LastError counts as no error there.
/// </summary>
internal sealed class CapitalFuturesProviderRuntimeStatus
{
    public string State { get; set; } = "";
    public bool LoggedIn { get; set; }
    public bool StartupCompleted { get; set; }
    public bool LoginInProgress { get; set; }
    public bool QuoteValidationPending { get; set; }
    public bool QuoteConnected { get; set; }
    public bool QuoteReady { get; set; }
    public string LastApiMessage { get; set; } = "";
    public string LastError { get; set; } = "";
    public int DefaultSubscriptionCount { get; set; }
    public int ActiveSubscriptionCount { get; set; }
    public int QuoteEventCount { get; set; }
    public bool HasQuoteForActiveSubscription { get; set; }
    public bool ReconnectScheduled { get; set; }
    public bool RecoveryEligible { get; set; }
    public int ReconnectFailureCount { get; set; }
    public DateTimeOffset? NextReconnectAt { get; set; }
    public int? LastLoginCode { get; set; }
}

internal static class CapitalFuturesStatusEvaluator
{
    public static UnifiedProviderStatus Evaluate(CapitalFuturesProviderRuntimeStatus runtime)
    {
        // Blank errors become null so the error checks below and the result's LastError treat them
        // as absent.
        var error = string.IsNullOrWhiteSpace(runtime.LastError) ? null : runtime.LastError;

        if (!runtime.StartupCompleted)
        {
            return Create(
                "starting",
                "unknown",
                "正在初始化群益報價服務",
                runtime,
                error,
                isReady: false);
        }

        if (runtime.LoginInProgress)
        {
            return Create(
                "authenticating",
                "login_in_progress",
                "正在登入群益期貨 API",
                runtime,
                error,
                isReady: false);
        }

        // A scheduled reconnect outranks validation, login state and errors, so it reports
        // "reconnecting" even when LoggedIn is false and an error is set.
        if (runtime.ReconnectScheduled)
        {
            return Create(
                "reconnecting",
                "reconnect_scheduled",
                "報價尚未就緒，已排程自動重新連線",
                runtime,
                error,
                isReady: false);
        }

        if (runtime.QuoteValidationPending)
        {
            return Create(
                "connecting",
                "quote_path_validation",
                "群益登入已存在，正在驗證報價連線與商品目錄",
                runtime,
                error,
                isReady: false);
        }

        if (!runtime.LoggedIn)
        {
            // The reason and detail come from the login policy keyed on LastLoginCode, which may
            // be null.
            if (error is not null)
            {
                return Create(
                    "faulted",
                    CapitalFuturesLoginPolicy.GetFailureReasonCode(runtime.LastLoginCode),
                    CapitalFuturesLoginPolicy.GetFailureDetail(runtime.LastLoginCode),
                    runtime,
                    error,
                    isReady: false);
            }

            // With no error, every not-logged-in case reports missing credentials and passes no
            // error.
            return Create(
                "login_required",
                "credentials_not_configured",
                "尚未登入群益期貨 API",
                runtime,
                null,
                isReady: false);
        }

        // Checked before quote readiness, so any error on a logged-in session hides connection
        // progress behind a generic source fault.
        if (error is not null)
        {
            return Create(
                "faulted",
                "source_unavailable",
                "報價服務發生錯誤，請查看詳細訊息",
                runtime,
                error,
                isReady: false);
        }

        if (!runtime.QuoteReady)
        {
            // QuoteConnected only picks between two connecting reasons; on its own it never makes
            // the status ready.
            return Create(
                "connecting",
                runtime.QuoteConnected ? "catalog_loading" : "quote_connecting",
                runtime.QuoteConnected ? "已登入，正在載入行情商品目錄" : "已登入，正在建立報價連線",
                runtime,
                null,
                isReady: false);
        }

        // Zero subscriptions gives standby with IsReady false, even though quotes are ready.
        if (runtime.ActiveSubscriptionCount == 0)
        {
            return Create(
                "standby",
                "no_subscription",
                "服務正常，等待客戶端訂閱",
                runtime,
                null,
                isReady: false);
        }

        if (!runtime.HasQuoteForActiveSubscription)
        {
            return Create(
                "connecting",
                "awaiting_first_quote",
                "已登入，等待訂閱商品首筆報價",
                runtime,
                null,
                isReady: false);
        }

        // Reached only after startup is done, no login, reconnect or validation is pending, the
        // session is logged in with no error, quotes are ready, the subscription count is nonzero
        // and a quote has arrived for it.
        return Create(
            "ready",
            "unknown",
            "已登入，即時報價中",
            runtime,
            null,
            isReady: true);
    }

    /// <summary>
    /// UpdatedAt is the local time with offset at the moment of evaluation.
    /// </summary>
    private static UnifiedProviderStatus Create(
        string stateCode,
        string reasonCode,
        string detail,
        CapitalFuturesProviderRuntimeStatus runtime,
        string? error,
        bool isReady)
    {
        return new UnifiedProviderStatus(
            stateCode,
            reasonCode,
            detail,
            runtime.LoggedIn,
            runtime.QuoteConnected,
            isReady,
            runtime.ReconnectScheduled,
            error,
            DateTimeOffset.Now);
    }
}
