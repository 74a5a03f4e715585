/*
 * Runs a WPF window that logs in to the SKCOM quote service, keeps one quote connection and a
 * futures commodity catalog, and serves quote snapshots to clients over a named pipe. Pipe
 * callbacks are moved onto the UI dispatcher, and so are SKCOM notifications. Login, connection,
 * the catalog and subscriptions therefore change state on one thread; only the snapshot dictionary
 * is locked, because GetSnapshot reads it from other threads. StartProviderAsync runs in a fixed
 * order: login, then the quote monitor, then catalog validation, then restoring the clients'
 * symbols. Failures schedule a delayed reconnect through the recovery policy. When no client
 * subscription remains, a timer closes the process after ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SKCOMLib;

namespace CapitalFutures.PriceProvider;

/// <summary>
/// The single Capital Futures provider process running inside a visible UI session.
/// It hosts the private named pipe, owns the Capital SKCOM callbacks, and activates SKQuote
/// and realtime callbacks only when requested by Ralrevel.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// How long the provider stays alive with zero pipe subscriptions before
    /// UpdateIdleShutdownSchedule's timer closes the window and shuts down the application.
    /// </summary>
    private static readonly TimeSpan IdleShutdownDelay = TimeSpan.FromMinutes(10);

    // Keep the log bounded to the most recent 180 lines.
    private const int MaxEventLines = 180;
    /// <summary>
    /// Status colours picked by RenderProviderStatus: this one for the "ready" and "standby"
    /// evaluator states, the error brush for "faulted", and the warning brush for every other
    /// state.
    /// </summary>
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(0x48, 0xCD, 0x8D));
    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(0xEE, 0xB8, 0x59));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xF4, 0x69, 0x69));

    /// <summary>
    /// Rows bound to the quote grid through QuoteRows; _quoteRowsBySymbol indexes the same row
    /// objects case-insensitively, so both must be changed together when a row is added or removed.
    /// </summary>
    private readonly ObservableCollection<QuoteGridRowViewModel> _quoteRows = new();
    private readonly Dictionary<string, QuoteGridRowViewModel> _quoteRowsBySymbol = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest snapshot per symbol, published to pipe clients and returned by GetSnapshot; every
    /// access goes through _snapshotSync because the pipe server may call GetSnapshot off the
    /// dispatcher.
    /// </summary>
    private readonly Dictionary<string, CapitalFuturesQuoteSnapshot> _snapshotsBySymbol = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps the page number returned by RequestLiveTick to the symbol it was requested for, so the
    /// page entries of a rolled-back or stale symbol can be found and removed.
    /// </summary>
    private readonly Dictionary<short, string> _symbolsByLiveTickPage = new();
    /// <summary>
    /// Remembers which active symbol a (market, stock index) pair belongs to, so tick callbacks
    /// whose stock lookup fails can still be tied to a contract.
    /// </summary>
    private readonly Dictionary<(short MarketNo, int StockIdx), string> _symbolsByStockIndex = new();
    /// <summary>
    /// Catalog aliases of each subscribed native symbol, pointing back to that symbol, so callbacks
    /// reporting a different code form can be matched to it.
    /// </summary>
    private readonly Dictionary<string, string> _activeSymbolsByCallbackAlias = new(StringComparer.OrdinalIgnoreCase);
    private readonly CapitalFuturesCommodityCatalog _futuresCatalog = new();
    /// <summary>
    /// Symbols currently subscribed at the SKCOM source; SubscribeSymbolsAsync sends requests only
    /// for symbols newly added to this set.
    /// </summary>
    private readonly HashSet<string> _activeSymbols = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _eventLines = new();
    /// <summary>
    /// Guards _snapshotsBySymbol only; the other collections are touched on the dispatcher thread.
    /// </summary>
    private readonly object _snapshotSync = new();
    /// <summary>
    /// Serialises StartProviderAsync, so manual restarts, pipe-triggered starts and scheduled
    /// recoveries never log in or build the quote monitor at the same time.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly string? _settingsPath;
    private readonly bool _diagnosticMode;
    /// <summary>
    /// Replaced wholesale by LoadSettings and by the login settings dialog; StartProviderAsync
    /// works on a normalized clone of its CapitalFutures part.
    /// </summary>
    private CapitalFuturesProviderSettings _settings = new();

    private SKCenterLib? _center;
    private SKReplyLib? _reply;
    private SKQuoteLib? _quote;
    private CapitalFuturesPipeServer? _pipeServer;
    /// <summary>
    /// Completed with true by the connection callback once the quote monitor reports ready, or with
    /// false when the monitor state is reset; EnsureQuoteMonitorAsync waits on it with a timeout.
    /// </summary>
    private TaskCompletionSource<bool>? _quoteReadyCompletion;
    /// <summary>
    /// Non-null only while a futures stock list request is in flight; completed when the catalog
    /// reports its end marker, and also used by RequestFuturesStockList to avoid sending a second
    /// request.
    /// </summary>
    private TaskCompletionSource<bool>? _futuresStockListCompletion;
    private string _lastApiMessage = "";
    private string _lastError = "";
    private DateTime? _lastLogAt;
    private DateTimeOffset? _lastQuoteAt;
    private bool _quoteCallbacksRegistered;
    private bool _loginSucceeded;
    /// <summary>
    /// Set when Login returns a candidate code whose policy demands proof; login counts as
    /// successful only after the quote connection and a non-empty catalog both arrive.
    /// </summary>
    private bool _quoteLoginRequiresValidation;
    private bool _loginInProgress;
    private bool _startupCompleted;
    /// <summary>
    /// An int rather than a bool so StartBackgroundServices can claim it with Interlocked.Exchange
    /// and run at most once.
    /// </summary>
    private int _startupActionsStarted;
    private bool _quoteMonitorRequested;
    private bool _quoteConnected;
    private bool _quoteReady;
    private bool _quoteReconnectScheduled;
    private bool _isShuttingDown;
    private int _quoteEventCount;
    private int _quoteReconnectFailureCount;
    private int? _lastLoginCode;
    /// <summary>
    /// Page number offered to the next RequestLiveTick call; it advances past each page returned,
    /// wraps to zero after short.MaxValue, and returns to zero when no symbol is active.
    /// </summary>
    private short _nextLiveTickPage;
    /// <summary>
    /// Page used for the combined RequestStocks snapshot request; -1 is the starting value sent
    /// with the first request, after which the page the call returns is reused.
    /// </summary>
    private short _snapshotQuotePage = -1;
    private DateTimeOffset? _nextQuoteReconnectAt;
    /// <summary>
    /// Owns the token of the pending or running automatic reconnect; cancelling it stops the delay
    /// and makes a running recovery attempt give up.
    /// </summary>
    private CancellationTokenSource? _quoteReconnectCts;
    /// <summary>
    /// Non-null while an idle shutdown countdown is running; StopAfterIdleDelayAsync disposes it,
    /// and CancelIdleShutdown only cancels it.
    /// </summary>
    private CancellationTokenSource? _idleShutdownCts;

    public ObservableCollection<QuoteGridRowViewModel> QuoteRows { get; }
    internal bool AllowClose { get; set; }

    /// <summary>
    /// Settings are loaded before CheckEnvironmentFiles, because the certificate check needs the
    /// configured user ID. The pipe server is created last and receives the callbacks it uses for
    /// starting, resolving, subscribing, reconciling and reading status. An idle countdown starts
    /// at once, because no client has subscribed yet.
    /// </summary>
    public MainWindow(string? settingsPath = null, bool diagnosticMode = false)
    {
        _settingsPath = settingsPath;
        _diagnosticMode = diagnosticMode;
        InitializeComponent();
        VersionText.Text = $"Ralrevel Price Provider V{CapitalFuturesPipeServer.ProviderVersion}";
        QuoteRows = _quoteRows;
        DataContext = this;
        LoadSettings();
        RenderStatus("尚未登入", WarningBrush);
        CheckEnvironmentFiles();
        // The pipe server receives these delegates in this order; each one that changes provider
        // state moves its work onto the dispatcher before touching SKCOM or the grid.
        _pipeServer = new CapitalFuturesPipeServer(
            EnsureProviderStartedFromPipeAsync,
            ResolveProviderSymbolFromPipeAsync,
            EnsureSubscribedFromPipeAsync,
            ReconcilePipeSubscriptionsAsync,
            GetSnapshot,
            GetRuntimeStatus,
            GetCatalogDiagnosticFromPipeAsync,
            PostLogLine);
        _pipeServer.ShutdownRequested += PipeServer_ShutdownRequested;
        _pipeServer.Start();
        _startupCompleted = true;
        // With no subscriptions yet, this starts the ten-minute idle countdown; the first
        // reconcile after a client subscribes cancels it.
        UpdateIdleShutdownSchedule();
    }

    /// <summary>
    /// Starts automatic login once per process. It can be reached from Window_Loaded and from other
    /// callers, and the Interlocked exchange turns every call after the first into a no-op.
    /// Incomplete login settings only update the status text and the log.
    /// </summary>
    internal void StartBackgroundServices()
    {
        if (Interlocked.Exchange(ref _startupActionsStarted, 1) != 0)
        {
            return;
        }
        if (_settings.CapitalFutures.HasCompleteLoginSettings())
        {
            // Not awaited: StartProviderAsync reports failures through the status text and the
            // log, and schedules its own reconnects.
            _ = StartProviderAsync();
        }
        else
        {
            RenderStatus("登入資料未設定", WarningBrush);
            AppendLogLine("登入設定不完整，請使用 API登入設定。");
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => StartBackgroundServices();

    /// <summary>
    /// Diagnostic mode loads the settings read-only, so editing them is refused here. A confirmed
    /// dialog saves its settings first and then starts an interactive login, which shows message
    /// boxes instead of only logging. A save failure is reported in a message box and no login is
    /// attempted.
    /// </summary>
    private async void ApiLoginSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_diagnosticMode)
        {
            MessageBox.Show(this, "診斷模式只會唯讀既有設定檔，不允許修改或儲存登入資料。", "群益 API", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new CapitalFuturesApiLoginSettingsWindow(_settings.CapitalFutures) { Owner = this };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _settings.CapitalFutures = dialog.Settings;
            _settings.Save();
            AppendLogLine("API 登入設定已儲存。");
            if (_settings.CapitalFutures.HasCompleteLoginSettings())
            {
                await StartProviderAsync(interactive: true);
            }
            else
            {
                RenderStatus("登入資料未設定", WarningBrush);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"API 登入設定儲存失敗：{ex.Message}", "群益 API", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The button stays disabled until the forced reconnect finishes, so repeated clicks cannot
    /// queue more restarts. Reconnect state is cleared first, so this manual attempt also resets
    /// the automatic retry failure count.
    /// </summary>
    private async void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.IsEnabled = false;
        AppendLogLine("手動重新連線：準備重建報價連線並恢復客戶端訂閱。");
        ClearQuoteReconnectState();
        try
        {
            await StartProviderAsync(interactive: true, forceReconnect: true);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Closing is turned into hiding unless AllowClose was set, by the idle timer or by a pipe
    /// shutdown request. A real close marks shutdown first, so queued callbacks and
    /// StartProviderAsync stop acting. It then tears down the pipe, pending reconnects and the idle
    /// timer.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        _isShuttingDown = true;
        if (_pipeServer is not null)
        {
            _pipeServer.ShutdownRequested -= PipeServer_ShutdownRequested;
            _pipeServer.Dispose();
            _pipeServer = null;
        }
        _quoteReconnectCts?.Cancel();
        _quoteReconnectCts?.Dispose();
        _quoteReconnectCts = null;
        CancelIdleShutdown();
        _startLock.Dispose();
    }

    /// <summary>
    /// Without a path the default settings location is used. With a path, diagnostic mode opens it
    /// read-only and normal mode loads it writable. The log records only whether a user ID is
    /// present and the password length, never their values.
    /// </summary>
    private void LoadSettings()
    {
        _settings = string.IsNullOrWhiteSpace(_settingsPath)
            ? CapitalFuturesProviderSettings.Load()
            : _diagnosticMode
                ? CapitalFuturesProviderSettings.LoadReadOnly(_settingsPath)
                : CapitalFuturesProviderSettings.LoadFromPath(_settingsPath);
        AppendLogLine("已讀取設定檔：" + _settings.FilePath);
        if (_settings.LoadError.Length > 0) AppendLogLine("設定檔讀取失敗，改為唯讀以免覆寫：" + _settings.LoadError);
        if (_diagnosticMode)
        {
            AppendLogLine("診斷模式：設定檔唯讀，略過 Provider discovery 註冊；仍沿用正式 mutex，禁止與正式 Provider 同時執行。");
        }
        AppendLogLine("登入設定 userIdPresent=" + (!string.IsNullOrWhiteSpace(_settings.CapitalFutures.UserId)).ToString() + " passwordLength=" + (_settings.CapitalFutures.Password ?? "").Length);
    }

    /// <summary>
    /// Pipe entry point for starting the provider with settings that may have been sent at runtime.
    /// Off the dispatcher, the start is posted to the UI thread and bridged through a
    /// TaskCompletionSource; an exception becomes false, with its message kept in _lastError.
    /// </summary>
    private Task<bool> EnsureProviderStartedFromPipeAsync(CapitalFuturesLoginSettings? runtimeLoginSettings)
    {
        if (Dispatcher.CheckAccess())
        {
            return StartProviderAsync(runtimeLoginSettings: runtimeLoginSettings);
        }
        var completion = new TaskCompletionSource<bool>();
        _ = Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var result = await StartProviderAsync(runtimeLoginSettings: runtimeLoginSettings);
                completion.SetResult(result);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                completion.SetResult(false);
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Pipe entry point for subscribing one symbol; it uses the same dispatcher bridging as the
    /// start call and adds a grid row for the symbol.
    /// </summary>
    private Task<bool> EnsureSubscribedFromPipeAsync(string symbol)
    {
        if (Dispatcher.CheckAccess())
        {
            return SubscribeSymbolsAsync(new[] { symbol }, "Ralrevel 訂閱", addRows: true);
        }
        var completion = new TaskCompletionSource<bool>();
        _ = Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var result = await SubscribeSymbolsAsync(new[] { symbol }, "Ralrevel 訂閱", addRows: true);
                completion.SetResult(result);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                completion.SetResult(false);
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Pipe entry point for turning a contract name into a native SKCOM symbol. An exception on the
    /// UI thread is returned as a "resolver_exception" failure result instead of a faulted task.
    /// </summary>
    private Task<CapitalFuturesSymbolResolution> ResolveProviderSymbolFromPipeAsync(string contract)
    {
        if (Dispatcher.CheckAccess())
        {
            return ResolveProviderSymbolOnUiAsync(contract);
        }

        var completion = new TaskCompletionSource<CapitalFuturesSymbolResolution>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var result = await ResolveProviderSymbolOnUiAsync(contract);
                completion.SetResult(result);
            }
            catch (Exception ex)
            {
                _lastError = "Contract resolver exception: " + ex.Message;
                completion.SetResult(CapitalFuturesSymbolResolution.Failure("resolver_exception", _lastError));
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Resolution needs a complete futures catalog, so it may first wait for the catalog request. A
    /// rejected contract is logged with its error code and stored as the last error. Success clears
    /// the last error and logs the native symbol, exchange code and last trade date.
    /// </summary>
    private async Task<CapitalFuturesSymbolResolution> ResolveProviderSymbolOnUiAsync(string contract)
    {
        if (!await EnsureFuturesCatalogReadyAsync())
        {
            return CapitalFuturesSymbolResolution.Failure(
                "catalog_not_ready",
                string.IsNullOrWhiteSpace(_lastError) ? "群益期貨商品清單尚未就緒。" : _lastError);
        }

        var resolution = _futuresCatalog.Resolve(contract);
        if (!resolution.IsSuccess)
        {
            _lastError = resolution.ErrorMessage;
            AppendLogLine("商品解析拒絕：contract=" + contract + " code=" + resolution.ErrorCode + " detail=" + resolution.ErrorMessage);
            RenderProviderStatus();
            return resolution;
        }

        _lastError = "";
        var commodity = resolution.Commodity!;
        AppendLogLine(
            "商品解析成功：contract=" + contract +
            " native=" + resolution.ProviderSymbol +
            " orderId=" + commodity.ExchangeCode +
            " lastTradeDay=" + commodity.LastTradeDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        return resolution;
    }

    /// <summary>
    /// Forced reconnects first discard the quote monitor and all source subscriptions. Login runs
    /// only if it has not yet succeeded, or if the pipe supplied runtime settings. A candidate
    /// login, or a catalog that is not yet complete, must then pass catalog validation. Finally the
    /// clients' demanded symbols are subscribed again. Returns true only when login succeeded and
    /// the quote monitor is ready.
    /// </summary>
    private async Task<bool> StartProviderAsync(
        CapitalFuturesLoginSettings? runtimeLoginSettings = null,
        bool interactive = false,
        bool forceReconnect = false,
        CancellationToken recoveryToken = default)
    {
        await _startLock.WaitAsync();
        try
        {
            // A cancelled recovery token means a newer reconnect or a manual restart has replaced
            // this attempt, so it stops before touching SKCOM.
            if (_isShuttingDown || recoveryToken.IsCancellationRequested) return false;
            if (forceReconnect)
            {
                // Only a start without a cancellable token, such as the manual restart button,
                // clears the reconnect state. A scheduled recovery passes its own token and must
                // keep both the failure count and the CancellationTokenSource it is running under.
                if (!recoveryToken.CanBeCanceled) ClearQuoteReconnectState();
                ResetQuoteMonitorState(discardSubscriptions: true);
            }
            // Login works on a normalized copy, and PerformQuoteLogin clears the password on the
            // object it receives.
            var loginSettings = (runtimeLoginSettings ?? _settings.CapitalFutures).Clone();
            loginSettings.Normalize();

            if (!loginSettings.HasCompleteLoginSettings())
            {
                RenderStatus("登入資料未設定", WarningBrush);
                if (interactive)
                {
                    MessageBox.Show(this, "請先到右上角「API登入設定」完成登入資料。", "群益 API", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    AppendLogLine("無法自動登入：登入資料不完整。");
                }
                return false;
            }

            EnsureReplyAndCenter();
            if (!_loginSucceeded || runtimeLoginSettings is not null)
            {
                if (!PerformQuoteLogin(loginSettings))
                {
                    RenderProviderStatus();
                    return false;
                }
            }

            var quoteMonitorReady = await EnsureQuoteMonitorAsync();
            RenderProviderStatus();
            if (!quoteMonitorReady)
            {
                // A failed monitor also withdraws any earlier login result, so the next attempt
                // logs in again instead of reusing a stale session.
                _quoteLoginRequiresValidation = false;
                _loginSucceeded = false;
                ScheduleQuoteReconnect("報價連線或商品目錄尚未就緒");
                return false;
            }
            // This branch is what turns a candidate login code into a real login. It also runs
            // after a plain successful login whenever the catalog is incomplete, so resolving
            // contracts has a catalog to use.
            if (_quoteLoginRequiresValidation || !_futuresCatalog.IsComplete)
            {
                if (!await EnsureFuturesCatalogReadyAsync())
                {
                    AppendLogLine("報價登入候選未通過期貨商品清單驗證，不標記為登入成功。");
                    _quoteLoginRequiresValidation = false;
                    _loginSucceeded = false;
                    ResetQuoteMonitorState(discardSubscriptions: true);
                    ScheduleQuoteReconnect("候選登入尚未通過期貨商品目錄驗證");
                    RenderProviderStatus();
                    return false;
                }

                _quoteLoginRequiresValidation = false;
                _loginSucceeded = true;
                _lastError = "";
                AppendLogLine("報價登入已由連線就緒與完整期貨商品清單驗證通過。");
            }

            // After a forced reconnect _activeSymbols is empty, so every symbol the pipe clients
            // still want is requested again here.
            var activeSymbols = _pipeServer?.GetActiveSymbols() ?? Array.Empty<string>();
            if (activeSymbols.Length > 0)
            {
                await SubscribeSymbolsAsync(activeSymbols, "恢復客戶端訂閱", addRows: true);
            }
            var loginAndMonitorReady = _loginSucceeded && _quoteReady;
            if (loginAndMonitorReady) ClearQuoteReconnectState();
            return loginAndMonitorReady;
        }
        catch (COMException ex)
        {
            _lastError = ex.Message;
            RenderStatus("COM 錯誤", ErrorBrush);
            AppendLogLine("COM 錯誤：" + ex.Message + " HRESULT=0x" + ex.ErrorCode.ToString("X8", CultureInfo.InvariantCulture));
            ScheduleQuoteReconnect("SKCOM 元件暫時無法使用");
            return false;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            RenderStatus("啟動失敗", ErrorBrush);
            AppendLogLine("啟動失敗：" + ex.Message);
            ScheduleQuoteReconnect("啟動流程發生例外");
            return false;
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// In AP/APH group mode, GenerateKeyCert runs before Login and any non-zero result stops the
    /// login. A Login code of 0 is a full success. Codes that the login policy accepts as
    /// candidates also return true, but leave _loginSucceeded false so StartProviderAsync must
    /// validate them. Any other code fails and records a hint.
    /// </summary>
    private bool PerformQuoteLogin(CapitalFuturesLoginSettings loginSettings)
    {
        _lastLoginCode = null;
        _loginInProgress = true;
        try
        {
            RenderStatus("登入中", WarningBrush);
            if (loginSettings.UseApAphGroupLogin)
            {
                AppendLogLine("AP／APH 群組模式：使用明確設定的附屬憑證 ID 執行 GenerateKeyCert。");
                var generateCode = _center!.SKCenterLib_GenerateKeyCert(loginSettings.UserId, loginSettings.CertificateUserId);
                _lastApiMessage = "GenerateKeyCert=" + generateCode.ToString(CultureInfo.InvariantCulture);
                AppendLogLine("GenerateKeyCert 回傳：" + FormatReturnCode(generateCode));
                if (generateCode != 0)
                {
                    _lastError = "GenerateKeyCert failed: " + generateCode.ToString(CultureInfo.InvariantCulture);
                    return false;
                }
            }
            AppendLogLine("開始以 SKCenterLib_Login 登入群益 SKCOM；登入後由 Quote Monitor 啟用報價。");
            var code = _center!.SKCenterLib_Login(loginSettings.UserId, loginSettings.Password);
            // Kept for the runtime status sent to pipe clients, whatever the outcome.
            _lastLoginCode = code;
            _lastApiMessage = "Login=" + code.ToString(CultureInfo.InvariantCulture);
            AppendLogLine("Login 回傳：" + FormatReturnCode(code));
            if (code == 0)
            {
                _loginSucceeded = true;
                _quoteLoginRequiresValidation = false;
                _lastError = "";
                AppendLogLine("群益 SKCOM Login 成功，開始驗證報價連線。");
                return true;
            }
            if (CapitalFuturesLoginPolicy.CanAttemptQuoteInitialization(code))
            {
                _loginSucceeded = false;
                _quoteLoginRequiresValidation = CapitalFuturesLoginPolicy.RequiresQuotePathValidation(code);
                _lastError = "";
                AppendLogLine("Login 回傳候選狀態；僅嘗試初始化報價，必須通過報價連線與期貨商品清單驗證才算成功。");
                return true;
            }
            _loginSucceeded = false;
            _quoteLoginRequiresValidation = false;
            var hint = GetLoginReturnHint(code);
            _lastError = "Login failed: " + FormatReturnCode(code) + (string.IsNullOrWhiteSpace(hint) ? "" : " / " + hint);
            AppendLogLine("登入未成功：" + (string.IsNullOrWhiteSpace(hint) ? FormatReturnCode(code) : hint));
            return false;
        }
        finally
        {
            _loginInProgress = false;
            // Runs on every exit path, so the password on the settings object given to this method
            // is blanked after a single use.
            loginSettings.Password = string.Empty;
        }
    }

    /// <summary>
    /// The reply library is created once, together with its announcement handler; the center object
    /// is reused across logins and reconnects.
    /// </summary>
    private void EnsureReplyAndCenter()
    {
        if (_reply is null)
        {
            _reply = new SKReplyLib();
            _reply.OnReplyMessage += OnReplyMessage;
        }
        _center ??= new SKCenterLib();
    }

    /// <summary>
    /// Handlers are attached only once per SKQuoteLib instance; ResetQuoteMonitorState detaches
    /// them and drops the instance, so the next call builds a new object with new handlers.
    /// </summary>
    private void EnsureQuote()
    {
        _quote ??= new SKQuoteLib();
        if (_quoteCallbacksRegistered)
        {
            return;
        }
        _quote.OnConnection += Quote_OnConnection;
        _quote.OnNotifyQuoteLONG += Quote_OnNotifyQuoteLong;
        _quote.OnNotifyTicksLONG += Quote_OnNotifyTicksLong;
        _quote.OnNotifyCommodityListWithTypeNo += Quote_OnNotifyCommodityListWithTypeNo;
        _quoteCallbacksRegistered = true;
    }

    /// <summary>
    /// Waiters on the ready and catalog completions are released with false, so no caller keeps
    /// waiting for a monitor that no longer exists. The catalog is cleared every time. The
    /// subscription maps are kept only when discardSubscriptions is false, as on a
    /// connection-failure callback.
    /// </summary>
    private void ResetQuoteMonitorState(bool discardSubscriptions)
    {
        if (_quote is not null && _quoteCallbacksRegistered)
        {
            _quote.OnConnection -= Quote_OnConnection;
            _quote.OnNotifyQuoteLONG -= Quote_OnNotifyQuoteLong;
            _quote.OnNotifyTicksLONG -= Quote_OnNotifyTicksLong;
            _quote.OnNotifyCommodityListWithTypeNo -= Quote_OnNotifyCommodityListWithTypeNo;
        }
        // Late callbacks of the old SKQuoteLib are ignored by Quote_OnConnection's ReferenceEquals guard.
        _quote = null;
        _quoteCallbacksRegistered = false;
        _quoteMonitorRequested = false;
        _quoteConnected = false;
        _quoteReady = false;
        _quoteReadyCompletion?.TrySetResult(false);
        _quoteReadyCompletion = null;
        _futuresStockListCompletion?.TrySetResult(false);
        _futuresStockListCompletion = null;
        _futuresCatalog.Reset();
        if (!discardSubscriptions)
        {
            return;
        }
        // Forget the source-side subscriptions so that StartProviderAsync requests the clients' symbols again.
        _activeSymbols.Clear();
        _activeSymbolsByCallbackAlias.Clear();
        _symbolsByLiveTickPage.Clear();
        _symbolsByStockIndex.Clear();
        _nextLiveTickPage = 0;
        _snapshotQuotePage = -1;
    }

    /// <summary>
    /// Enters the quote monitor once per SKQuoteLib instance and then waits up to ten seconds for
    /// the ready callback. A second caller during that wait skips EnterMonitor and waits on the
    /// same completion. On timeout the monitor is reset and a reconnect is scheduled. When the
    /// monitor becomes ready, the futures stock list is requested.
    /// </summary>
    private async Task<bool> EnsureQuoteMonitorAsync()
    {
        EnsureQuote();
        if (_quoteReady)
        {
            return true;
        }
        if (!_quoteMonitorRequested)
        {
            _quoteReadyCompletion = new TaskCompletionSource<bool>();
            var monitor = _quote!.SKQuoteLib_EnterMonitorLONG();
            // A non-zero return leaves _quoteMonitorRequested false, so the next call sends
            // EnterMonitorLONG again.
            _quoteMonitorRequested = monitor == 0;
            _lastApiMessage = "EnterMonitor=" + monitor.ToString(CultureInfo.InvariantCulture);
            AppendLogLine("SKQuoteLib_EnterMonitorLONG 回傳：" + FormatReturnCode(monitor));
            if (monitor != 0)
            {
                _lastError = "EnterMonitor failed: " + monitor.ToString(CultureInfo.InvariantCulture);
                return false;
            }
        }
        // Read into a local because ResetQuoteMonitorState can set the field to null while this
        // method waits.
        var completion = _quoteReadyCompletion;
        if (completion is null)
        {
            return _quoteReady;
        }
        var completedTask = await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        if (!ReferenceEquals(completedTask, completion.Task))
        {
            AppendLogLine("等待報價主機商品目錄逾時，暫不送訂閱。");
            _lastError = "Quote monitor ready timeout.";
            ResetQuoteMonitorState(discardSubscriptions: true);
            ScheduleQuoteReconnect("等待商品目錄逾時");
            return false;
        }
        // Even after the completion finishes, _quoteReady is checked again, because a reset
        // completes it with false.
        var ready = await completion.Task && _quoteReady;
        if (ready) RequestFuturesStockList();
        return ready;
    }

    /// <summary>
    /// Skipped when there is no quote object, when the catalog is already complete, or when a
    /// request is still in flight. The catalog is cleared before the request so that the chunks
    /// arriving next start a fresh list. A rejected request completes and clears the pending task
    /// at once, so later callers can try again.
    /// </summary>
    private void RequestFuturesStockList()
    {
        if (_quote is null || _futuresCatalog.IsComplete || _futuresStockListCompletion is not null)
            return;

        _futuresCatalog.Reset();
        _futuresStockListCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Market 2 is the list the commodity-list callback accepts; the log line labels it as
        // futures.
        var code = _quote.SKQuoteLib_RequestStockList(2);
        _lastApiMessage = "RequestStockList(2)=" + code.ToString(CultureInfo.InvariantCulture);
        AppendLogLine("RequestStockList(期貨) 回傳：" + FormatReturnCode(code));
        if (code != 0)
        {
            _lastError = "RequestStockList failed: " + code.ToString(CultureInfo.InvariantCulture);
            _futuresStockListCompletion.TrySetResult(false);
            _futuresStockListCompletion = null;
        }
    }

    /// <summary>
    /// Succeeds at once when a complete catalog holds at least one commodity. Otherwise it starts
    /// or joins the list request and waits up to 15 seconds for the end marker. A catalog that
    /// completes with zero rows counts as failure, and so does a timeout.
    /// </summary>
    private async Task<bool> EnsureFuturesCatalogReadyAsync()
    {
        if (!_quoteReady || _quote is null)
        {
            _lastError = "Quote monitor is not ready for futures catalog.";
            return false;
        }

        if (_futuresCatalog.IsComplete)
            return _futuresCatalog.CommodityCount > 0;

        RequestFuturesStockList();
        var completion = _futuresStockListCompletion;
        if (completion is null)
        {
            _lastError = "Futures catalog request did not start.";
            return false;
        }

        var completedTask = await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(15)));
        if (!ReferenceEquals(completedTask, completion.Task))
        {
            _lastError = "Futures catalog callback timeout.";
            AppendLogLine("等待群益期貨商品清單完整結束標記逾時。");
            return false;
        }

        if (!await completion.Task || !_futuresCatalog.IsComplete || _futuresCatalog.CommodityCount == 0)
        {
            _lastError = "Futures catalog is empty or incomplete.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Symbols already active are skipped at the source but may still get a grid row. Each new
    /// symbol gets its own live tick page. One RequestStocks call then re-requests snapshots for
    /// the whole active set. If any request fails, every symbol added in this call is rolled back:
    /// source cancels, snapshots, rows and page mappings, so the active set matches what SKCOM
    /// accepted.
    /// </summary>
    private async Task<bool> SubscribeSymbolsAsync(IEnumerable<string> symbols, string reason, bool addRows)
    {
        var requestedSymbols = new List<string>();
        var normalizedSymbols = CapitalFuturesLoginSettings.NormalizeSymbols(symbols);
        if (normalizedSymbols.Count == 0)
        {
            AppendLogLine("沒有可訂閱的股票代碼。");
            return false;
        }
        if (!_quoteReady)
        {
            var ready = await EnsureQuoteMonitorAsync();
            if (!ready)
            {
                RenderProviderStatus();
                return false;
            }
        }
        foreach (var symbol in normalizedSymbols)
        {
            // HashSet.Add returns false for an active symbol, so duplicates in the input, or a
            // symbol another client already holds, send no second request.
            if (_activeSymbols.Add(symbol)) requestedSymbols.Add(symbol);
            if (addRows) UpsertPendingRow(symbol);
        }

        var newSymbols = requestedSymbols.ToArray();
        var registeredLiveTickSymbols = new List<string>();
        foreach (var symbol in newSymbols)
        {
            var pageNumber = _nextLiveTickPage;
            // The page is passed by reference; SKCOM may return a different page, and the returned
            // value is the one recorded and used to pick the next page.
            var liveTickCode = _quote!.SKQuoteLib_RequestLiveTick(ref pageNumber, symbol);
            _lastApiMessage = "RequestLiveTick=" + liveTickCode.ToString(CultureInfo.InvariantCulture) + " page=" + pageNumber.ToString(CultureInfo.InvariantCulture) + " symbol=" + symbol;
            AppendLogLine("RequestLiveTick(" + reason + ") 回傳：" + FormatReturnCode(liveTickCode) + " page=" + pageNumber.ToString(CultureInfo.InvariantCulture) + " symbol=" + symbol);
            if (liveTickCode != 0)
            {
                foreach (var activeSymbol in registeredLiveTickSymbols)
                {
                    CancelSourceSubscriptions(activeSymbol, "訂閱失敗回滾");
                }
                foreach (var requestedSymbol in requestedSymbols)
                {
                    _activeSymbols.Remove(requestedSymbol);
                    lock (_snapshotSync) { _snapshotsBySymbol.Remove(requestedSymbol); }
                    if (_quoteRowsBySymbol.Remove(requestedSymbol, out var rollbackRow)) _quoteRows.Remove(rollbackRow);
                }
                _lastError = "RequestLiveTick failed: " + liveTickCode.ToString(CultureInfo.InvariantCulture);
                foreach (var pageMapping in _symbolsByLiveTickPage.Where(pair => requestedSymbols.Contains(pair.Value, StringComparer.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
                {
                    _symbolsByLiveTickPage.Remove(pageMapping);
                }
                // If the rollback leaves nothing active, page numbering starts again from zero.
                if (_activeSymbols.Count == 0) _nextLiveTickPage = 0;
                RenderProviderStatus();
                return false;
            }
            _symbolsByLiveTickPage[pageNumber] = symbol;
            RegisterCallbackAliases(symbol);
            registeredLiveTickSymbols.Add(symbol);
            // Example: a returned page of 5 makes the next request start at 6; a returned page of
            // 32767 wraps to 0 instead of overflowing.
            _nextLiveTickPage = pageNumber == short.MaxValue ? (short)0 : (short)(pageNumber + 1);
        }
        if (newSymbols.Length > 0)
        {
            // Sorted ordinal-ignore-case, so the same active set always produces the same
            // comma-joined list, for example "MTX00,TX00".
            var activeSymbolsForSnapshot = _activeSymbols.OrderBy(symbol => symbol, StringComparer.OrdinalIgnoreCase).ToArray();
            var snapshotSymbolList = string.Join(",", activeSymbolsForSnapshot);
            var snapshotPage = _snapshotQuotePage;
            var snapshotCode = _quote!.SKQuoteLib_RequestStocks(ref snapshotPage, snapshotSymbolList);
            _lastApiMessage = "RequestStocks=" + snapshotCode.ToString(CultureInfo.InvariantCulture) + " page=" + snapshotPage.ToString(CultureInfo.InvariantCulture) + " symbols=" + snapshotSymbolList;
            AppendLogLine("RequestStocks(" + reason + ") 回傳：" + FormatReturnCode(snapshotCode) + " page=" + snapshotPage.ToString(CultureInfo.InvariantCulture) + " symbols=" + snapshotSymbolList);
            if (snapshotCode != 0)
            {
                foreach (var registeredSymbol in registeredLiveTickSymbols)
                {
                    CancelSourceSubscriptions(registeredSymbol, "完整快照訂閱失敗回滾");
                }
                foreach (var requestedSymbol in requestedSymbols)
                {
                    _activeSymbols.Remove(requestedSymbol);
                    lock (_snapshotSync) { _snapshotsBySymbol.Remove(requestedSymbol); }
                    if (_quoteRowsBySymbol.Remove(requestedSymbol, out var rollbackRow)) _quoteRows.Remove(rollbackRow);
                }
                _lastError = "RequestStocks failed: " + snapshotCode.ToString(CultureInfo.InvariantCulture);
                foreach (var pageMapping in _symbolsByLiveTickPage.Where(pair => requestedSymbols.Contains(pair.Value, StringComparer.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
                    _symbolsByLiveTickPage.Remove(pageMapping);
                if (_activeSymbols.Count == 0) _nextLiveTickPage = 0;
                RenderProviderStatus();
                return false;
            }
            // The page SKCOM assigned is stored, so later snapshot requests reuse it instead of
            // opening another one.
            _snapshotQuotePage = snapshotPage;
            _lastError = "";
            foreach (var symbol in requestedSymbols)
            {
                // Publishes any quote SKCOM already holds, so a new subscriber gets a value before
                // the first tick callback arrives.
                PublishCurrentQuoteAfterLiveTickRequest(symbol);
            }
            foreach (var symbol in requestedSymbols)
            {
                // Rows created before login still say "waiting for login"; now that the source
                // accepted the request, they move to "waiting for first tick".
                if (_quoteRowsBySymbol.TryGetValue(symbol, out var pendingRow) && pendingRow.Status == "等待登入")
                    pendingRow.Status = "等待首筆";
            }
        }

        RenderProviderStatus();
        return true;
    }

    /// <summary>
    /// Does nothing unless a ready quote monitor exists. Each cancel call is tried separately, so
    /// one throwing does not skip the other. int.MinValue marks a call that threw, and it is logged
    /// through FormatReturnCode like any other non-zero result.
    /// </summary>
    private void CancelSourceSubscriptions(string symbol, string reason)
    {
        if (_quote is null || !_quoteReady) return;
        var cancelTickCode = int.MinValue;
        var cancelSnapshotCode = int.MinValue;
        try { cancelTickCode = _quote.SKQuoteLib_CancelRequestTicks(symbol); }
        catch (Exception ex) { _lastError = "CancelRequestTicks exception: " + ex.Message; }
        try { cancelSnapshotCode = _quote.SKQuoteLib_CancelRequestStocks(symbol); }
        catch (Exception ex) { _lastError = "CancelRequestStocks exception: " + ex.Message; }
        _lastApiMessage = "CancelRequestTicks=" + cancelTickCode.ToString(CultureInfo.InvariantCulture) + " CancelRequestStocks=" + cancelSnapshotCode.ToString(CultureInfo.InvariantCulture) + " symbol=" + symbol;
        AppendLogLine("取消群益來源訂閱(" + reason + ")：Tick=" + FormatReturnCode(cancelTickCode) + " Snapshot=" + FormatReturnCode(cancelSnapshotCode) + " symbol=" + symbol);
        if (cancelTickCode != 0 || cancelSnapshotCode != 0)
            _lastError = "Cancel source subscription failed: tick=" + cancelTickCode.ToString(CultureInfo.InvariantCulture) + " snapshot=" + cancelSnapshotCode.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the stock that SKCOM holds by symbol. It publishes only when the lookup succeeds and
    /// at least one of close, bid or ask is non-zero, so an all-zero record is never sent to
    /// clients.
    /// </summary>
    private void PublishCurrentQuoteAfterLiveTickRequest(string symbol)
    {
        if (_quote is null) return;

        var stock = new SKSTOCKLONG();
        var code = _quote.SKQuoteLib_GetStockByNoLONG(symbol, ref stock);
        _lastApiMessage = "GetStockByNoLONG=" + code.ToString(CultureInfo.InvariantCulture) + " symbol=" + symbol;
        if (code != 0 || (stock.nClose == 0 && stock.nBid == 0 && stock.nAsk == 0))
        {
            AppendLogLine("RequestLiveTick 後尚無可發布快照：" + FormatReturnCode(code) + " symbol=" + symbol);
            return;
        }

        // Market and index are passed as 0 because they are not known here; the snapshot is then
        // forced to the requested symbol rather than the stock number SKCOM returned.
        var snapshot = UpdateQuoteSnapshot(0, 0, stock);
        snapshot.Contract = symbol;
        snapshot.Symbol = symbol;
        lock (_snapshotSync)
        {
            _snapshotsBySymbol[symbol] = snapshot;
        }
        _quoteEventCount++;
        _pipeServer?.PublishQuote(snapshot);
        AppendLogLine("RequestLiveTick 後已發布群益即時快照：symbol=" + symbol);
    }

    /// <summary>
    /// The SKQuoteLib that raised the callback is captured now, and the posted work drops the event
    /// if a reset has since replaced it, so an old connection cannot mark the new one ready or
    /// failed. Kind 3001 with code 0 only marks the connection. Kind 3003 with code 0 also marks it
    /// ready and releases EnsureQuoteMonitorAsync.
    /// </summary>
    private void Quote_OnConnection(int nKind, int nCode)
    {
        var sourceQuote = _quote;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isShuttingDown || !ReferenceEquals(sourceQuote, _quote)) return;
            _lastApiMessage = "Quote connection kind=" + nKind.ToString(CultureInfo.InvariantCulture) + " code=" + nCode.ToString(CultureInfo.InvariantCulture);
            if (nKind == 3001 && nCode == 0)
            {
                _quoteConnected = true;
            }
            if (nKind == 3003 && nCode == 0)
            {
                _quoteConnected = true;
                _quoteReady = true;
                _lastError = "";
                _quoteReadyCompletion?.TrySetResult(true);
            }
            // A failure keeps the source subscription maps, unlike a timeout or a forced
            // reconnect, and leaves the recovery to the reconnect scheduler.
            if (CapitalFuturesRecoveryPolicy.IsConnectionFailure(nKind, nCode))
            {
                ResetQuoteMonitorState(discardSubscriptions: false);
                _lastError = "Quote connection failure: kind=" + nKind.ToString(CultureInfo.InvariantCulture) + " code=" + nCode.ToString(CultureInfo.InvariantCulture);
                ScheduleQuoteReconnect(_lastError);
            }
            AppendLogLine("報價連線 callback：kind=" + nKind.ToString(CultureInfo.InvariantCulture) + " code=" + FormatReturnCode(nCode));
            RenderProviderStatus();
        }));
    }

    /// <summary>
    /// The stock is read during the callback, and only the handling is posted to the dispatcher.
    /// The reported stock number is matched to an active symbol when possible, and the index
    /// mapping is recorded for later tick callbacks. The snapshot and grid row are always updated,
    /// but the quote is published only for active symbols.
    /// </summary>
    private void Quote_OnNotifyQuoteLong(short sMarketNo, int nStockIdx)
    {
        var quote = _quote;
        if (quote is null) return;

        var stock = new SKSTOCKLONG();
        var code = quote.SKQuoteLib_GetStockByIndexLONG(sMarketNo, nStockIdx, ref stock);
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (code != 0)
            {
                _lastError = "GetStockByIndex failed: " + code.ToString(CultureInfo.InvariantCulture);
                AppendLogLine("OnNotifyQuoteLONG 取得商品資料失敗：market=" + sMarketNo.ToString(CultureInfo.InvariantCulture) + " index=" + nStockIdx.ToString(CultureInfo.InvariantCulture) + " code=" + FormatReturnCode(code));
                return;
            }

            var callbackSymbol = (stock.bstrStockNo ?? "").Trim().ToUpperInvariant();
            // This returns the callback code itself when no active symbol or alias matches, so an
            // index can be mapped to a symbol no client has subscribed.
            var activeSymbol = ResolveActiveSymbolForCallback(callbackSymbol);
            if (!string.IsNullOrWhiteSpace(activeSymbol))
                _symbolsByStockIndex[(sMarketNo, nStockIdx)] = activeSymbol;
            _quoteEventCount++;
            var snapshot = UpdateQuoteSnapshot(sMarketNo, nStockIdx, stock, activeSymbol);
            if (_activeSymbols.Contains(snapshot.Symbol))
                _pipeServer?.PublishQuote(snapshot);
            RenderProviderStatus();
        }));
    }

    /// <summary>
    /// The stock record is read first, and a failed or throwing lookup just leaves no symbol and no
    /// record. On the dispatcher, the symbol is taken from the stored index mapping, then from
    /// callback aliases, and then from the only active symbol if exactly one exists. Tick fields
    /// are laid over the stock record or over the previous snapshot, and the result is stored and
    /// published.
    /// </summary>
    private void Quote_OnNotifyTicksLong(
        short sMarketNo,
        int nStockIdx,
        int nPtr,
        int nDate,
        int nTimeHms,
        int nTimeMillisMicros,
        int nBid,
        int nAsk,
        int nClose,
        int nQty,
        int nSimulate)
    {
        string callbackSymbol = "";
        SKSTOCKLONG? callbackStock = null;
        var quote = _quote;
        if (quote is not null)
        {
            try
            {
                var stock = new SKSTOCKLONG();
                var stockCode = quote.SKQuoteLib_GetStockByIndexLONG(sMarketNo, nStockIdx, ref stock);
                if (stockCode == 0)
                {
                    callbackSymbol = (stock.bstrStockNo ?? "").Trim().ToUpperInvariant();
                    callbackStock = stock;
                }
            }
            catch
            {
            }
        }

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            var symbol = _symbolsByStockIndex.TryGetValue((sMarketNo, nStockIdx), out var mapped)
                ? mapped
                : ResolveActiveSymbolForCallback(callbackSymbol);
            if (string.IsNullOrWhiteSpace(symbol) && _activeSymbols.Count == 1)
            {
                // A single-symbol provider can safely complete a sparse callback with its only active
                // contract.  Multi-symbol callbacks without a reliable contract mapping are logged and ignored.
                symbol = _activeSymbols.First();
            }
            if (string.IsNullOrWhiteSpace(symbol))
            {
                AppendLogLine("OnNotifyTicksLONG 無法對應來源商品：index=" + nStockIdx.ToString(CultureInfo.InvariantCulture) + " ptr=" + nPtr.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // The mapping is stored before the active check, so a later tick for the same index
            // resolves directly without another lookup.
            _symbolsByStockIndex[(sMarketNo, nStockIdx)] = symbol;
            if (!_activeSymbols.Contains(symbol))
            {
                return;
            }
            var now = DateTimeOffset.Now;
            var row = UpsertPendingRow(symbol);
            // With a stock record, UpdateQuoteSnapshot rebuilds every field and also updates the
            // row. Without one, the last stored snapshot is cloned, or a bare snapshot is created
            // if none exists, so fields the tick does not carry are kept.
            var snapshot = callbackStock is SKSTOCKLONG stock
                ? UpdateQuoteSnapshot(sMarketNo, nStockIdx, stock, symbol)
                : GetSnapshot(symbol)?.Clone() ?? new CapitalFuturesQuoteSnapshot
                {
                    Contract = symbol,
                    Symbol = symbol,
                    Source = "CapitalFutures",
                    Status = "報價中"
                };
            snapshot.Contract = symbol;
            snapshot.Symbol = symbol;
            // Tick prices are scaled with two decimal places: nClose 2345678 becomes 23456.78.
            // Zero, negative values and the market-price value make ToQuotePrice return null, and
            // then the earlier price is kept.
            snapshot.Last = ToQuotePrice(nClose, 2) ?? snapshot.Last;
            snapshot.Bid = ToQuotePrice(nBid, 2) ?? snapshot.Bid;
            snapshot.Ask = ToQuotePrice(nAsk, 2) ?? snapshot.Ask;
            snapshot.LastSize = nQty > 0 ? nQty : snapshot.LastSize;
            // Change and percent are recalculated from the possibly updated last price against the
            // stored previous close.
            snapshot.Change = CapitalFuturesQuoteFieldRules.CalculateChange(snapshot.Last, snapshot.PreviousClose);
            snapshot.ChangePercent = CapitalFuturesQuoteFieldRules.CalculateChangePercent(snapshot.Change, snapshot.PreviousClose);
            snapshot.ReceivedAt = now;
            snapshot.Status = "報價中";

            row.Last = FormatNullablePrice(snapshot.Last);
            row.Bid = FormatNullablePrice(snapshot.Bid);
            row.Ask = FormatNullablePrice(snapshot.Ask);
            row.LastSize = snapshot.LastSize?.ToString(CultureInfo.InvariantCulture) ?? "";
            row.TotalVolume = snapshot.TotalVolume?.ToString(CultureInfo.InvariantCulture) ?? "";
            row.UpdatedAt = now.ToString("HH:mm:ss");
            row.Status = "報價中";

            lock (_snapshotSync)
            {
                _snapshotsBySymbol[symbol] = snapshot;
            }
            _quoteEventCount++;
            _lastQuoteAt = now;
            _pipeServer?.PublishQuote(snapshot);
            RenderProviderStatus();
        }));
    }

    /// <summary>
    /// Only market 2 chunks with text are used; everything else returns before reaching the
    /// dispatcher. Chunks are appended in arrival order. When the catalog reports completion, the
    /// result is written to the diagnostic file and any waiter is released with whether at least
    /// one commodity row arrived.
    /// </summary>
    private void Quote_OnNotifyCommodityListWithTypeNo(short marketNo, string stockListData)
    {
        if (marketNo != 2 || string.IsNullOrWhiteSpace(stockListData))
            return;

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            var result = _futuresCatalog.Append(marketNo, stockListData);
            _lastApiMessage = "StockList(2) chunks=" + _futuresCatalog.ChunkCount.ToString(CultureInfo.InvariantCulture) +
                " rows=" + _futuresCatalog.CommodityCount.ToString(CultureInfo.InvariantCulture) +
                " added=" + result.AddedCount.ToString(CultureInfo.InvariantCulture) +
                " complete=" + result.Completed;
            if (result.Completed)
            {
                var usable = _futuresCatalog.CommodityCount > 0;
                if (!usable) _lastError = "Futures catalog completed without commodity rows.";
                AppendLogLine("期貨商品清單完整接收：" + _lastApiMessage);
                WriteCatalogDiagnosticSnapshot();
                _futuresStockListCompletion?.TrySetResult(usable);
            }
            RenderProviderStatus();
        }));
    }

    /// <summary>
    /// The symbol comes from the override, then the reported stock number, and finally the stock
    /// index as text. Prices are scaled by the stock's own decimal count. The grid row is updated,
    /// and created first if missing, for any symbol given here. The new snapshot replaces the
    /// stored one.
    /// </summary>
    private CapitalFuturesQuoteSnapshot UpdateQuoteSnapshot(short marketNo, int stockIdx, SKSTOCKLONG stock, string? symbolOverride = null)
    {
        var symbol = string.IsNullOrWhiteSpace(symbolOverride)
            ? (string.IsNullOrWhiteSpace(stock.bstrStockNo)
                ? stockIdx.ToString(CultureInfo.InvariantCulture)
                : stock.bstrStockNo.Trim().ToUpperInvariant())
            : symbolOverride.Trim().ToUpperInvariant();
        var row = UpsertPendingRow(symbol);
        var last = ToQuotePrice(stock.nClose, stock.sDecimal);
        var bid = ToQuotePrice(stock.nBid, stock.sDecimal);
        var ask = ToQuotePrice(stock.nAsk, stock.sDecimal);
        var open = ToQuotePrice(stock.nOpen, stock.sDecimal);
        var previousClose = ToQuotePrice(stock.nRef, stock.sDecimal);
        var change = CapitalFuturesQuoteFieldRules.CalculateChange(last, previousClose);
        var changePercent = CapitalFuturesQuoteFieldRules.CalculateChangePercent(change, previousClose);
        var receivedAt = DateTimeOffset.Now;

        row.Symbol = symbol;
        row.Name = stock.bstrStockName ?? "";
        row.Last = FormatNullablePrice(last);
        row.Bid = FormatNullablePrice(bid);
        row.Ask = FormatNullablePrice(ask);
        // The grid shows quantities only when positive, while the snapshot keeps a zero total
        // volume and drops only negative values.
        row.LastSize = stock.nTickQty > 0 ? stock.nTickQty.ToString(CultureInfo.InvariantCulture) : "";
        row.TotalVolume = stock.nTQty > 0 ? stock.nTQty.ToString(CultureInfo.InvariantCulture) : "";
        row.DealTime = FormatDealTime(stock.nDealTime);
        row.UpdatedAt = receivedAt.ToString("HH:mm:ss");
        row.Status = "報價中";

        var snapshot = new CapitalFuturesQuoteSnapshot
        {
            Contract = symbol,
            Symbol = symbol,
            Last = last,
            Bid = bid,
            Ask = ask,
            Open = open,
            PreviousClose = previousClose,
            Change = change,
            ChangePercent = changePercent,
            BidSize = stock.nBc > 0 ? stock.nBc : null,
            AskSize = stock.nAc > 0 ? stock.nAc : null,
            LastSize = stock.nTickQty > 0 ? stock.nTickQty : null,
            TotalVolume = stock.nTQty >= 0 ? stock.nTQty : null,
            TradingDay = stock.nTradingDay > 0 ? stock.nTradingDay : null,
            ReceivedAt = receivedAt,
            Source = "CapitalFutures",
            Status = "報價中"
        };

        lock (_snapshotSync)
        {
            _snapshotsBySymbol[symbol] = snapshot;
        }
        _lastQuoteAt = receivedAt;
        return snapshot;
    }

    /// <summary>
    /// Every alias the catalog knows for the native symbol is pointed at it; a later registration
    /// overwrites an alias shared with an earlier symbol.
    /// </summary>
    private void RegisterCallbackAliases(string nativeSymbol)
    {
        foreach (var alias in _futuresCatalog.GetCallbackAliases(nativeSymbol))
        {
            _activeSymbolsByCallbackAlias[alias] = nativeSymbol;
        }
    }

    /// <summary>
    /// Input is trimmed and upper-cased. Blank input gives an empty string, a direct active match
    /// returns itself, and an alias returns its native symbol. Anything else comes back unchanged,
    /// even if it is not active.
    /// </summary>
    private string ResolveActiveSymbolForCallback(string? callbackSymbol)
    {
        var normalized = (callbackSymbol ?? "").Trim().ToUpperInvariant();
        if (normalized.Length == 0)
        {
            return "";
        }
        if (_activeSymbols.Contains(normalized))
        {
            return normalized;
        }
        return _activeSymbolsByCallbackAlias.TryGetValue(normalized, out var activeSymbol)
            ? activeSymbol
            : normalized;
    }

    /// <summary>
    /// Symbols are normalized first, so "tx00 " and "TX00" share a row. A new row starts as
    /// "waiting for first tick" after a successful login, and as "waiting for login" otherwise.
    /// </summary>
    private QuoteGridRowViewModel UpsertPendingRow(string symbol)
    {
        symbol = (symbol ?? "").Trim().ToUpperInvariant();
        if (_quoteRowsBySymbol.TryGetValue(symbol, out var row))
        {
            return row;
        }
        row = new QuoteGridRowViewModel
        {
            Symbol = symbol,
            Status = _loginSucceeded ? "等待首筆" : "等待登入"
        };
        _quoteRowsBySymbol.Add(symbol, row);
        _quoteRows.Add(row);
        UpdateQuoteCount();
        return row;
    }

    /// <summary>
    /// Returns the stored snapshot object itself, not a copy, under the snapshot lock; the tick
    /// handler clones it before changing anything.
    /// </summary>
    private CapitalFuturesQuoteSnapshot? GetSnapshot(string symbol)
    {
        symbol = (symbol ?? "").Trim().ToUpperInvariant();
        lock (_snapshotSync)
        {
            return _snapshotsBySymbol.TryGetValue(symbol, out var snapshot) ? snapshot : null;
        }
    }

    /// <summary>
    /// Built from the same flags BuildStateText uses. Recovery counts as eligible whenever complete
    /// login settings exist and the process is not shutting down, whether or not a reconnect is
    /// pending.
    /// </summary>
    private CapitalFuturesProviderRuntimeStatus GetRuntimeStatus()
    {
        return new CapitalFuturesProviderRuntimeStatus
        {
            LoggedIn = _loginSucceeded,
            StartupCompleted = _startupCompleted,
            LoginInProgress = _loginInProgress,
            QuoteValidationPending = _quoteLoginRequiresValidation,
            QuoteConnected = _quoteConnected,
            QuoteReady = _quoteReady,
            State = BuildStateText(),
            DefaultSubscriptionCount = 0,
            ActiveSubscriptionCount = _activeSymbols.Count,
            QuoteEventCount = _quoteEventCount,
            HasQuoteForActiveSubscription = _activeSymbols.Any(symbol => _snapshotsBySymbol.ContainsKey(symbol)),
            ReconnectScheduled = _quoteReconnectScheduled,
            RecoveryEligible = _settings.CapitalFutures.HasCompleteLoginSettings()
                && !_isShuttingDown,
            ReconnectFailureCount = _quoteReconnectFailureCount,
            NextReconnectAt = _nextQuoteReconnectAt,
            LastLoginCode = _lastLoginCode,
            LastApiMessage = _lastApiMessage,
            LastError = _lastError
        };
    }

    /// <summary>
    /// Always posted to the dispatcher, even when called there, because the catalog is only touched
    /// on the UI thread. Exceptions reach the caller as a faulted task.
    /// </summary>
    private Task<CapitalFuturesCatalogDiagnostic> GetCatalogDiagnosticFromPipeAsync(string contract)
    {
        var completion = new TaskCompletionSource<CapitalFuturesCatalogDiagnostic>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                completion.SetResult(_futuresCatalog.DescribeResolution(contract));
            }
            catch (Exception ex)
            {
                _lastError = "Catalog diagnostic exception: " + ex.Message;
                completion.SetException(ex);
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Describes how three fixed contract names resolve against the catalog just received. JSON is
    /// written to a temporary file and then moved over the target, so readers never see a
    /// half-written file. Write errors are only logged.
    /// </summary>
    private void WriteCatalogDiagnosticSnapshot()
    {
        try
        {
            var directory = Path.Combine(AppContext.BaseDirectory, "CapitalLog");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "catalog-diagnostic.json");
            var temporaryPath = path + ".tmp";
            var diagnostics = new[]
            {
                _futuresCatalog.DescribeResolution("大型台指_2026_11"),
                _futuresCatalog.DescribeResolution("小型台指_2026_11"),
                _futuresCatalog.DescribeResolution("微型台指_2026_11")
            };
            var payload = new
            {
                GeneratedAt = DateTimeOffset.Now,
                CommodityCount = _futuresCatalog.CommodityCount,
                Diagnostics = diagnostics
            };
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }),
                Encoding.UTF8);
            File.Move(temporaryPath, path, overwrite: true);
            AppendLogLine("已更新商品目錄診斷快照：" + path);
        }
        catch (Exception ex)
        {
            AppendLogLine("商品目錄診斷快照寫入失敗：" + ex.Message);
        }
    }

    /// <summary>
    /// The recovery policy decides whether scheduling is allowed, from complete settings, shutdown
    /// and whether a reconnect is already pending. Its delay grows with the failure count. Any
    /// older pending attempt is cancelled, the delay runs off the UI thread, and the retry is
    /// posted back to the dispatcher. A failed retry schedules the next one.
    /// </summary>
    private void ScheduleQuoteReconnect(string reason)
    {
        if (!CapitalFuturesRecoveryPolicy.CanSchedule(
                _settings.CapitalFutures.HasCompleteLoginSettings(),
                _isShuttingDown,
                _quoteReconnectScheduled))
        {
            return;
        }
        var delay = CapitalFuturesRecoveryPolicy.GetRetryDelay(_quoteReconnectFailureCount);
        // Truncated for the log only; a 1.9-second delay is logged as 1 second but waited in full.
        var delaySeconds = (int)delay.TotalSeconds;
        _quoteReconnectScheduled = true;
        _nextQuoteReconnectAt = DateTimeOffset.Now.Add(delay);
        _quoteReconnectCts?.Cancel();
        _quoteReconnectCts?.Dispose();
        _quoteReconnectCts = new CancellationTokenSource();
        var token = _quoteReconnectCts.Token;
        AppendLogLine("報價恢復排程：" + reason + "；將於 " + delaySeconds.ToString(CultureInfo.InvariantCulture) + " 秒後嘗試重新連線。");
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (token.IsCancellationRequested) return;
                // Cleared before the attempt, so failures inside StartProviderAsync can schedule
                // the next retry.
                _quoteReconnectScheduled = false;
                _nextQuoteReconnectAt = null;
                _quoteReconnectFailureCount++;
                AppendLogLine("嘗試重新連線群益報價主機。");
                var recovered = await StartProviderAsync(
                    forceReconnect: true,
                    recoveryToken: token);
                // If StartProviderAsync already scheduled a new attempt, that cancelled this
                // token, and no second retry is queued here.
                if (!recovered && !token.IsCancellationRequested)
                {
                    ScheduleQuoteReconnect("前次自動恢復尚未成功");
                }
            }));
        }, token);
    }

    /// <summary>
    /// Cancelling the token also stops a recovery attempt already waiting on _startLock, because
    /// StartProviderAsync checks the token once it gets the lock.
    /// </summary>
    private void ClearQuoteReconnectState()
    {
        _quoteReconnectScheduled = false;
        _quoteReconnectFailureCount = 0;
        _nextQuoteReconnectAt = null;
        _quoteReconnectCts?.Cancel();
        _quoteReconnectCts?.Dispose();
        _quoteReconnectCts = null;
    }

    /// <summary>
    /// Pipe entry point called when client demand changes; it uses the same dispatcher bridging as
    /// the other pipe calls but passes exceptions back to the caller.
    /// </summary>
    private Task ReconcilePipeSubscriptionsAsync()
    {
        if (Dispatcher.CheckAccess())
        {
            return ReconcilePipeSubscriptionsOnUiAsync();
        }
        var completion = new TaskCompletionSource<bool>();
        _ = Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await ReconcilePipeSubscriptionsOnUiAsync();
                completion.SetResult(true);
            }
            catch (Exception ex)
            {
                _lastError = "Subscription reconcile exception: " + ex.Message;
                AppendLogLine(_lastError);
                completion.SetException(ex);
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Stale symbols are removed before new ones are added, so a symbol swap cancels the old source
    /// request first. Afterwards the counts and status are refreshed and the idle countdown is
    /// started or cancelled to match the new subscription count.
    /// </summary>
    private async Task ReconcilePipeSubscriptionsOnUiAsync()
    {
        RemoveInactiveSourceSubscriptions();

        var demandedSymbols = new HashSet<string>(
            _pipeServer?.GetActiveSymbols() ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        var newSymbols = demandedSymbols.Where(symbol => !_activeSymbols.Contains(symbol)).ToArray();
        if (newSymbols.Length > 0)
        {
            await SubscribeSymbolsAsync(newSymbols, "同步客戶端訂閱", addRows: true);
        }

        UpdateQuoteCount();
        RenderProviderStatus();
        UpdateIdleShutdownSchedule();
    }

    /// <summary>
    /// Every active symbol the pipe clients no longer ask for is cancelled at the source. All its
    /// aliases, pages and index mappings are removed, along with its snapshot and grid row.
    /// </summary>
    private void RemoveInactiveSourceSubscriptions()
    {
        var demandedSymbols = new HashSet<string>(
            _pipeServer?.GetActiveSymbols() ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        var staleSymbols = _activeSymbols.Where(symbol => !demandedSymbols.Contains(symbol)).ToArray();
        for (var index = 0; index < staleSymbols.Length; index++)
        {
            var symbol = staleSymbols[index];
            CancelSourceSubscriptions(symbol, "最後訂閱者離開");
            _activeSymbols.Remove(symbol);

            foreach (var alias in _activeSymbolsByCallbackAlias.Where(pair => string.Equals(pair.Value, symbol, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
            {
                _activeSymbolsByCallbackAlias.Remove(alias);
            }
            foreach (var page in _symbolsByLiveTickPage.Where(pair => string.Equals(pair.Value, symbol, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
            {
                _symbolsByLiveTickPage.Remove(page);
            }
            foreach (var mapping in _symbolsByStockIndex.Where(pair => string.Equals(pair.Value, symbol, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
            {
                _symbolsByStockIndex.Remove(mapping);
            }
            lock (_snapshotSync)
            {
                _snapshotsBySymbol.Remove(symbol);
            }
            if (_quoteRowsBySymbol.Remove(symbol, out var row))
            {
                _quoteRows.Remove(row);
            }
        }
        if (_activeSymbols.Count == 0)
        {
            _nextLiveTickPage = 0;
        }
    }

    /// <summary>
    /// Any subscription cancels a running countdown. A countdown already running, or a close
    /// already allowed, leaves things as they are. Otherwise a new countdown starts.
    /// </summary>
    private void UpdateIdleShutdownSchedule()
    {
        if ((_pipeServer?.SubscriptionCount ?? 0) > 0)
        {
            CancelIdleShutdown();
            return;
        }

        if (_idleShutdownCts is not null || AllowClose)
        {
            return;
        }

        // After all shared subscriptions disappear, remain available briefly, then exit.
        var cts = new CancellationTokenSource();
        _idleShutdownCts = cts;
        AppendLogLine("目前沒有客戶端訂閱；閒置 10 分鐘後將自動結束 Provider。");
        _ = StopAfterIdleDelayAsync(cts);
    }

    /// <summary>
    /// ConfigureAwait(true) brings the code back to the dispatcher, which Close and the log need.
    /// The subscription count is checked again after the delay, in case a client subscribed without
    /// cancelling the timer. The field is cleared only if it still holds this source, so a newer
    /// countdown is not lost.
    /// </summary>
    private async Task StopAfterIdleDelayAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(IdleShutdownDelay, cts.Token).ConfigureAwait(true);
            if (!cts.IsCancellationRequested && (_pipeServer?.SubscriptionCount ?? 0) == 0)
            {
                AppendLogLine("閒置 10 分鐘且無客戶端訂閱，正常結束 Provider。");
                AllowClose = true;
                Close();
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (TaskCanceledException)
        {
            // A new client subscribed before the idle interval elapsed.
        }
        finally
        {
            if (ReferenceEquals(_idleShutdownCts, cts))
            {
                _idleShutdownCts = null;
            }
            cts.Dispose();
        }
    }

    private void CancelIdleShutdown()
    {
        var cts = _idleShutdownCts;
        _idleShutdownCts = null;
        cts?.Cancel();
    }

    /// <summary>
    /// Raised by the pipe server; the close is posted to the dispatcher, and setting AllowClose
    /// makes Window_Closing close for real instead of hiding.
    /// </summary>
    private void PipeServer_ShutdownRequested(object? sender, EventArgs e)
    {
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            AllowClose = true;
            Close();
            System.Windows.Application.Current.Shutdown();
        }));
    }

    /// <summary>
    /// The out parameter must be set before returning, so confirmCode is assigned at once and only
    /// the log line is posted to the dispatcher.
    /// </summary>
    private void OnReplyMessage(string userId, string message, out short confirmCode)
    {
        confirmCode = -1;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            AppendLogLine("收到公告 callback，已回覆確認。User=" + MaskUserId(userId));
        }));
    }

    /// <summary>
    /// Logs whether the three SKCOM DLLs are present next to the executable, then counts
    /// certificates in the current user's store that could belong to the configured login ID. A
    /// certificate check error is logged and does not stop startup.
    /// </summary>
    private void CheckEnvironmentFiles()
    {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        CheckFile("SKCOM.dll", Path.Combine(baseDirectory, "SKCOM.dll"));
        CheckFile("CTSecuritiesATL.dll", Path.Combine(baseDirectory, "CTSecuritiesATL.dll"));
        CheckFile("SKWebCALib.dll", Path.Combine(baseDirectory, "SKWebCALib.dll"));
        try
        {
            var inspection = InspectCapitalCertificates(_settings.CapitalFutures.UserId);
            if (inspection.ExactLoginIdWithPrivateKeyCount > 0)
            {
                AppendLogLine("目前使用者憑證庫：登入 ID 相符且含私鑰的有效憑證=" + inspection.ExactLoginIdWithPrivateKeyCount.ToString(CultureInfo.InvariantCulture) + " 張。");
            }
            else
            {
                AppendLogLine("憑證預檢警告：登入 ID 相符且含私鑰的有效憑證=0 張；ID 相符有效憑證=" + inspection.ExactLoginIdMatchCount.ToString(CultureInfo.InvariantCulture) + " 張，其他 TaiCA／群益候選=" + inspection.OtherProviderCandidateCount.ToString(CultureInfo.InvariantCulture) + " 張。候選憑證不代表 SKCOM 驗證一定成功。");
            }
        }
        catch (Exception ex)
        {
            AppendLogLine("憑證檢查失敗：" + ex.Message);
        }
    }

    private void CheckFile(string name, string path)
    {
        AppendLogLine(File.Exists(path) ? "已找到 " + name + "。" : "找不到 " + name + "。");
    }

    /// <summary>
    /// Only certificates valid right now are counted. Exact ID matches are split into those with
    /// and without a private key. Certificates outside the exact matches are counted as other
    /// candidates when their subject or issuer contains either fixed marker text.
    /// </summary>
    private static CapitalCertificateInspection InspectCapitalCertificates(string? userId)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var now = DateTime.Now;
        var validCertificates = store.Certificates
            .OfType<X509Certificate2>()
            .Where(certificate => certificate.NotBefore <= now && certificate.NotAfter > now)
            .ToArray();

        var exactMatches = validCertificates
            .Where(certificate => CertificateMatchesLoginId(certificate, userId))
            .ToArray();
        var exactWithPrivateKey = exactMatches.Count(certificate => certificate.HasPrivateKey);
        var otherProviderCandidates = validCertificates.Count(certificate =>
            !exactMatches.Contains(certificate) &&
            (certificate.Subject.IndexOf("The Capital Group", StringComparison.OrdinalIgnoreCase) >= 0 ||
             certificate.Issuer.IndexOf("TaiCA", StringComparison.OrdinalIgnoreCase) >= 0));

        return new CapitalCertificateInspection(
            ExactLoginIdMatchCount: exactMatches.Length,
            ExactLoginIdWithPrivateKeyCount: exactWithPrivateKey,
            OtherProviderCandidateCount: otherProviderCandidates);
    }

    /// <summary>Matches a complete login ID or an exact X.500 name component value.
    /// Do not match a label as a substring: C000000001 must not match AC000000001.</summary>
    private static bool CertificateMatchesLoginId(X509Certificate2 certificate, string? userId)
    {
        // A blank login ID matches nothing, so the inspection then reports zero exact matches.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }
        if (string.Equals(
                certificate.GetNameInfo(X509NameType.SimpleName, false).Trim(),
                userId,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // UseNewLines puts each name component on its own line; each value after '=' is trimmed of
        // spaces and quotes, so OU="X1" compares as X1.
        var distinguishedName = certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines);
        return distinguishedName
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(component =>
            {
                var separator = component.IndexOf('=');
                return separator < 0 ? "" : component[(separator + 1)..].Trim().Trim('"');
            })
            .Any(value => string.Equals(value, userId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces "code / message" or "code / message / hint", for example "300 / &lt;SKCOM
    /// message&gt; / &lt;hint&gt;". If the message lookup throws, only the bare code is returned.
    /// </summary>
    private string FormatReturnCode(int code)
    {
        try
        {
            var message = _center?.SKCenterLib_GetReturnCodeMessage(code) ?? "";
            var hint = GetLoginReturnHint(code);
            return string.IsNullOrWhiteSpace(hint)
                ? code.ToString(CultureInfo.InvariantCulture) + " / " + message
                : code.ToString(CultureInfo.InvariantCulture) + " / " + message + " / " + hint;
        }
        catch
        {
            return code.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The market-price value returned by SKCOM is treated as no price, and an error while reading
    /// it is ignored. Non-positive raw values are also null. Otherwise the value is divided by ten
    /// to the power of the decimal count: 1234 with 2 gives 12.34, and a negative count is treated
    /// as 0.
    /// </summary>
    private decimal? ToQuotePrice(int value, short decimalPlaces)
    {
        try
        {
            if (_quote is not null && value == _quote.SKQuoteLib_GetMarketPriceTS())
            {
                return null;
            }
        }
        catch
        {
        }

        if (value <= 0)
        {
            return null;
        }

        var decimals = Math.Max(0, (int)decimalPlaces);
        decimal divisor = 1;
        for (var index = 0; index < decimals; index++)
        {
            divisor *= 10m;
        }
        return value / divisor;
    }

    private static string FormatNullablePrice(decimal? value)
    {
        // One decimal place, rounded: 23456.78 shows as "23456.8". Null shows as an empty cell.
        return value.HasValue ? value.Value.ToString("0.0", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// The time is padded to six digits and split into hours, minutes and seconds: 93015 becomes
    /// "093015" and then "09:30:15". Values with more than six digits are shown unchanged, and zero
    /// or negative values give an empty string.
    /// </summary>
    private static string FormatDealTime(int value)
    {
        if (value <= 0)
        {
            return "";
        }
        var text = value.ToString("D6", CultureInfo.InvariantCulture);
        return text.Length == 6 ? text.Substring(0, 2) + ":" + text.Substring(2, 2) + ":" + text.Substring(4, 2) : text;
    }

    /// <summary>
    /// Exact codes are checked before the ranges, so 502 gets its own hint while 550 gets the
    /// general 500–599 hint. Codes with no case and outside both ranges give an empty string, and
    /// callers then leave the hint out.
    /// </summary>
    private static string GetLoginReturnHint(int code)
    {
        switch (code)
        {
            case 0:
                return "登入成功";
            case 101:
                return "未使用雙因子登入成功，官方 sample 提示需重新登入";
            case 300:
                return "請確認密碼";
            case 306:
                return "請確認身分證 ID；若為 DEV 環境需先申請";
            case 307:
                return "密碼目前鎖定，官方 sample 提示需至金融網解鎖";
            case 321:
                return "測試未完成，官方 sample 提示需先至 API 下載專區完成測試";
            case 502:
                return "強制雙因子登入，請確認群組欲指定子帳 ID";
            case 507:
                return "強制雙因子登入，請確認裝置碼綁定";
            case 511:
                return "強制雙因子登入，請確認群組是否申請權限";
            case 600:
                return "未使用雙因子登入成功，請在強制雙因子實施前確認憑證是否有效";
            case 604:
                return "未使用雙因子登入成功，請在強制雙因子實施前確認憑證是否有效";
            case 1097:
                return "群益登入主機連線測試失敗；請檢查此 Server 的防火牆、hosts、DNS、Proxy／EDR 與對外網路，這不是帳密或憑證錯誤";
            case 1129:
                return "登入失敗，請稍等五秒後再試";
            case 2003:
                return "登入已存在；僅可在報價連線與期貨商品清單均驗證成功後視為可用";
            case 9997:
                return "登入失敗已達五次，請重啟 API";
        }
        if (code >= 500 && code <= 599) return "強制雙因子登入相關錯誤，請確認 AP/APH 群組、登入 ID 與權限";
        if (code >= 600 && code <= 699) return "憑證或雙因子狀態提示，請確認憑證有效性";
        return "";
    }

    /// <summary>
    /// The runtime status goes through the shared evaluator, so the window shows the same state
    /// that pipe clients receive.
    /// </summary>
    private void RenderProviderStatus()
    {
        var unified = CapitalFuturesStatusEvaluator.Evaluate(GetRuntimeStatus());
        Brush detailBrush = unified.StateCode switch
        {
            "ready" or "standby" => SuccessBrush,
            "faulted" => ErrorBrush,
            _ => WarningBrush
        };
        RenderStatus(unified.Detail, detailBrush);
        LastQuoteText.Text = _lastQuoteAt.HasValue
            ? "最後報價 " + _lastQuoteAt.Value.ToString("HH:mm:ss")
            : "等待即時報價";
        UpdateQuoteCount();
    }

    /// <summary>
    /// Checked in order: login, then quote readiness, then connection. A candidate login waiting
    /// for validation is reported before the failure and not-logged-in texts.
    /// </summary>
    private string BuildStateText()
    {
        if (!_loginSucceeded)
        {
            if (_quoteLoginRequiresValidation)
                return "登入狀態待報價驗證";
            return string.IsNullOrWhiteSpace(_lastError) ? "尚未登入" : "登入失敗";
        }
        if (_quoteReady)
        {
            return _activeSymbols.Count == 0 ? "已登入，等待客戶端訂閱" : "已登入，即時報價中";
        }
        return _quoteConnected ? "已登入，行情商品目錄載入中" : "已登入，等待行情連線";
    }

    private void RenderStatus(string text, Brush brush)
    {
        StatusText.Text = text;
        StatusText.Foreground = brush;
    }

    /// <summary>
    /// Grid rows can differ from the pipe subscription count, because quote callbacks also create
    /// rows for symbols that are not active.
    /// </summary>
    private void UpdateQuoteCount()
    {
        var demandCount = _pipeServer?.SubscriptionCount ?? 0;
        QuoteCountText.Text = _quoteRows.Count.ToString(CultureInfo.InvariantCulture) + " 檔，Ralrevel 訂閱 " + demandCount.ToString(CultureInfo.InvariantCulture) + " 檔";
    }

    /// <summary>
    /// Given to the pipe server so it can log from any thread; AppendLogLine itself touches the
    /// text box and must run on the dispatcher.
    /// </summary>
    private void PostLogLine(string text)
    {
        if (Dispatcher.CheckAccess())
        {
            AppendLogLine(text);
            return;
        }
        _ = Dispatcher.BeginInvoke(new Action(() => AppendLogLine(text)));
    }

    /// <summary>
    /// A gap of more than one minute since the last entry inserts a blank separator line.
    /// Separators count toward the line cap, and the oldest lines are dropped first. The whole text
    /// box is rewritten on each call.
    /// </summary>
    private void AppendLogLine(string text)
    {
        var now = DateTime.Now;
        if (_lastLogAt.HasValue && (now - _lastLogAt.Value).TotalMinutes > 1)
        {
            _eventLines.Add("");
        }
        _eventLines.Add("[" + now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + text);
        while (_eventLines.Count > MaxEventLines)
        {
            _eventLines.RemoveAt(0);
        }
        EventLogBox.Text = string.Join(Environment.NewLine, _eventLines);
        EventLogBox.ScrollToEnd();
        _lastLogAt = now;
    }

    /// <summary>
    /// Keeps the first two and last two characters: "ABCDEFGH" becomes "AB****GH". IDs of four or
    /// fewer characters become "****".
    /// </summary>
    private static string MaskUserId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        if (value.Length <= 4)
        {
            return "****";
        }
        return value.Substring(0, 2) + new string('*', value.Length - 4) + value.Substring(value.Length - 2);
    }

    private readonly record struct CapitalCertificateInspection(
        int ExactLoginIdMatchCount,
        int ExactLoginIdWithPrivateKeyCount,
        int OtherProviderCandidateCount);

    /// <summary>
    /// One grid row, held as preformatted strings. Each setter raises PropertyChanged only when the
    /// value actually changes, so repeated identical ticks do not redraw the cell.
    /// </summary>
    public sealed class QuoteGridRowViewModel : INotifyPropertyChanged
    {
        private string _symbol = "";
        private string _name = "";
        private string _last = "";
        private string _bid = "";
        private string _ask = "";
        private string _lastSize = "";
        private string _totalVolume = "";
        private string _dealTime = "";
        private string _updatedAt = "";
        private string _status = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Symbol { get => _symbol; set => SetValue(ref _symbol, value); }
        public string Name { get => _name; set => SetValue(ref _name, value); }
        public string Last { get => _last; set => SetValue(ref _last, value); }
        public string Bid { get => _bid; set => SetValue(ref _bid, value); }
        public string Ask { get => _ask; set => SetValue(ref _ask, value); }
        public string LastSize { get => _lastSize; set => SetValue(ref _lastSize, value); }
        public string TotalVolume { get => _totalVolume; set => SetValue(ref _totalVolume, value); }
        public string DealTime { get => _dealTime; set => SetValue(ref _dealTime, value); }
        public string UpdatedAt { get => _updatedAt; set => SetValue(ref _updatedAt, value); }
        public string Status { get => _status; set => SetValue(ref _status, value); }

        private void SetValue(ref string field, string value, [CallerMemberName] string? propertyName = null)
        {
            // Null is stored as an empty string, so bindings never see null and a null assignment
            // after "" raises no change.
            value ??= "";
            if (field == value)
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
