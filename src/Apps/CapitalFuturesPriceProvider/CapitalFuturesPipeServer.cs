/*
 * Hosts a local named-pipe server that accepts many clients at once, reads newline-delimited JSON
 * requests from each and answers with single-line JSON replies. All work against the quote source
 * goes through the delegates given to the constructor, so the server itself only tracks which
 * client holds which contract and which provider symbol each contract resolves to. Start launches
 * an accept loop that hands each connection to its own handler task, and that handler dispatches
 * messages until the client disconnects, sends release, or shutdown is requested, then drops the
 * client's subscriptions. PublishQuote caches each incoming snapshot and pushes it only to
 * contracts whose upstream subscription was confirmed. The shared contract map and every client's
 * own subscription maps are read and changed under _subscriptionSync.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CapitalFutures.PriceProvider;

/// <summary>本機命名管道 server，啟動時不主動登入。</summary>
internal sealed class CapitalFuturesPipeServer : IDisposable
{
    public const string ProviderName = "CapitalFutures";
    /// <summary>
    /// Every server instance created by the accept loop listens on this name, so clients must open
    /// exactly this pipe.
    /// </summary>
    public const string PipeName = "Ralrevel.PriceProvider.CapitalFutures.v1";
    public static readonly string ProviderVersion = typeof(CapitalFuturesPipeServer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Called with parsed settings on a login message and with null before each subscribe, where
    /// its result is treated as whether the API is ready to take subscriptions.
    /// </summary>
    private readonly Func<CapitalFuturesLoginSettings?, Task<bool>> _ensureProviderStartedAsync;
    /// <summary>
    /// Turns the contract a client asked for into the provider's own symbol, or reports an error
    /// code and message that are passed back to the client.
    /// </summary>
    private readonly Func<string, Task<CapitalFuturesSymbolResolution>> _resolveProviderSymbolAsync;
    /// <summary>
    /// Asks the upstream source for live data on a symbol; a false result makes SubscribeAsync roll
    /// back the client's binding.
    /// </summary>
    private readonly Func<string, Task<bool>> _ensureSubscribedAsync;
    /// <summary>
    /// Invoked after any change that may leave an upstream symbol with no pipe subscriber, and
    /// after a failed upstream subscribe.
    /// </summary>
    private readonly Func<Task> _reconcileSubscriptionsAsync;
    /// <summary>
    /// Last fallback in FindSnapshot when neither the symbol nor the contract's symbol is found in
    /// _quoteCaches.
    /// </summary>
    private readonly Func<string, CapitalFuturesQuoteSnapshot?> _getSnapshot;
    private readonly Func<CapitalFuturesProviderRuntimeStatus> _getRuntimeStatus;
    private readonly Func<string, Task<CapitalFuturesCatalogDiagnostic>> _getCatalogDiagnosticAsync;
    private readonly Action<string> _log;
    /// <summary>
    /// Cancelled by a shutdown message or by Dispose; it ends the accept loop, and each client loop
    /// checks it between messages.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Live connections keyed by their sequence id; each handler removes its own entry in its
    /// finally block.
    /// </summary>
    private readonly ConcurrentDictionary<int, CapitalFuturesPipeClient> _clients = new();
    /// <summary>
    /// Latest snapshot per provider symbol, compared case-insensitively; filled by PublishQuote and
    /// trimmed when the last contract bound to a symbol is released.
    /// </summary>
    private readonly ConcurrentDictionary<string, CapitalFuturesQuoteSnapshot> _quoteCaches = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _subscriptionSync = new();
    /// <summary>
    /// One entry per contract shared by all clients; a contract stays bound to the first symbol it
    /// resolved to until no client holds it.
    /// </summary>
    private readonly Dictionary<string, CapitalFuturesProviderSubscription> _subscriptionsByContract = new(StringComparer.OrdinalIgnoreCase);
    private Task? _runTask;
    /// <summary>
    /// Incremented atomically per connection, so client ids start at 1 and are not reused while the
    /// server runs.
    /// </summary>
    private int _clientSequence;
    /// <summary>
    /// Message of the last failure the server itself saw; api_status falls back to it only when the
    /// runtime reports no error.
    /// </summary>
    private string _lastError = "";

    public CapitalFuturesPipeServer(
        Func<CapitalFuturesLoginSettings?, Task<bool>> ensureProviderStartedAsync,
        Func<string, Task<CapitalFuturesSymbolResolution>> resolveProviderSymbolAsync,
        Func<string, Task<bool>> ensureSubscribedAsync,
        Func<Task> reconcileSubscriptionsAsync,
        Func<string, CapitalFuturesQuoteSnapshot?> getSnapshot,
        Func<CapitalFuturesProviderRuntimeStatus> getRuntimeStatus,
        Func<string, Task<CapitalFuturesCatalogDiagnostic>> getCatalogDiagnosticAsync,
        Action<string> log)
    {
        _ensureProviderStartedAsync = ensureProviderStartedAsync;
        _resolveProviderSymbolAsync = resolveProviderSymbolAsync;
        _ensureSubscribedAsync = ensureSubscribedAsync;
        _reconcileSubscriptionsAsync = reconcileSubscriptionsAsync;
        _getSnapshot = getSnapshot;
        _getRuntimeStatus = getRuntimeStatus;
        _getCatalogDiagnosticAsync = getCatalogDiagnosticAsync;
        _log = log;
    }

    /// <summary>
    /// Raised on a shutdown message after the ack is sent and before _shutdown is cancelled.
    /// </summary>
    public event EventHandler? ShutdownRequested;

    /// <summary>
    /// Counts distinct contracts, not clients: three clients on the same contract give 1.
    /// </summary>
    public int SubscriptionCount
    {
        get
        {
            lock (_subscriptionSync)
            {
                return _subscriptionsByContract.Count;
            }
        }
    }

    /// <summary>
    /// Two contracts that resolve to the same provider symbol appear once, and the result is sorted
    /// without regard to case.
    /// </summary>
    public string[] GetActiveSymbols()
    {
        lock (_subscriptionSync)
        {
            return _subscriptionsByContract.Values
                .Select(subscription => subscription.Symbol)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(symbol => symbol, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// A second call returns without starting another accept loop.
    /// </summary>
    public void Start()
    {
        if (_runTask is not null)
        {
            return;
        }

        _runTask = Task.Run(() => RunAsync(_shutdown.Token));
    }

    public void PublishQuote(CapitalFuturesQuoteSnapshot snapshot)
    {
        // Caching happens before any client lookup, so a later subscribe or query can be answered
        // from this snapshot even when nobody is listening now.
        _quoteCaches[snapshot.Symbol] = snapshot;
        CapitalFuturesPipeClient[] clients;
        lock (_subscriptionSync)
        {
            // Clients are picked under the lock, but the sends below happen outside it, so a slow
            // client cannot hold up other subscription changes.
            clients = _clients.Values
                .Where(client => client.Subscriptions.Values.Any(symbol => string.Equals(symbol, snapshot.Symbol, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }

        foreach (CapitalFuturesPipeClient client in clients)
        {
            string[] contracts;
            lock (_subscriptionSync)
            {
                // A client may hold several contracts that resolve to the same symbol; each ready
                // one gets its own payload, so contracts "A" and "B" both bound to symbol S yield
                // two quote messages for one snapshot.
                contracts = client.Subscriptions
                    .Where(pair => string.Equals(pair.Value, snapshot.Symbol, StringComparison.OrdinalIgnoreCase) && client.ReadySubscriptions.Contains(pair.Key))
                    .Select(pair => pair.Key)
                    .ToArray();
            }

            foreach (string contract in contracts)
            {
                // Not awaited: the publisher never waits on a client, TrySendAsync swallows write
                // failures, and the client's write lock keeps these lines from interleaving with
                // replies.
                _ = client.TrySendAsync(BuildQuotePayload(snapshot, contract));
            }
        }
    }

    /// <summary>
    /// Each pass creates a fresh server instance and waits for one connection; because the accepted
    /// pipe lives on in its own handler, MaxAllowedServerInstances lets the next instance open
    /// while earlier clients stay connected.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        _log("Ralrevel 連線服務已啟動。");
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                _lastError = ex.Message;
                _log("Ralrevel 連線服務異常：" + ex.Message);
                // Any other failure is logged and retried after one second; a cancel during that
                // delay throws out of the loop and ends it.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            // The handler is not awaited so the loop returns at once to accept the next client;
            // CancellationToken.None makes sure the task is still scheduled after shutdown, so its
            // finally block disposes the pipe.
            _ = Task.Run(() => HandleClientAsync(pipe, cancellationToken), CancellationToken.None);
        }
    }

    /// <summary>
    /// Registers the client, greets it unprompted, then handles one JSON message per line; the read
    /// itself takes no token, so the shutdown token is only checked between messages.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        int id = Interlocked.Increment(ref _clientSequence);
        CapitalFuturesPipeClient client = new(id, pipe);
        _clients[id] = client;
        try
        {
            // This greeting carries no clientId; a later hello message gets one.
            await client.SendAsync(new
            {
                type = "hello_ack",
                provider = ProviderName,
                version = ProviderVersion,
                pipe = PipeName,
                timeUtc = DateTimeOffset.Now
            }).ConfigureAwait(false);

            while (!cancellationToken.IsCancellationRequested && pipe.IsConnected)
            {
                string? line = await client.Reader.ReadLineAsync().ConfigureAwait(false);
                // A null line means the client closed its end.
                if (line is null)
                {
                    break;
                }

                await HandleMessageAsync(client, line).ConfigureAwait(false);
                if (client.CloseRequested)
                {
                    break;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            // Best-effort report to the client, since the pipe may already be broken.
            await client.TrySendAsync(new
            {
                type = "error",
                provider = ProviderName,
                message = ex.Message
            }).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit path, so upstream interest held only by this client is dropped
            // even after a crash in message handling.
            await RemoveClientSubscriptionsAsync(client).ConfigureAwait(false);
            _clients.TryRemove(id, out _);
            client.Dispose();
        }
    }

    private async Task HandleMessageAsync(CapitalFuturesPipeClient client, string line)
    {
        JObject message;
        try
        {
            message = JObject.Parse(line);
        }
        catch (JsonException ex)
        {
            // A malformed line is answered with an error and the connection stays open for the
            // next line.
            await client.SendAsync(new
            {
                type = "error",
                code = "invalid_json",
                provider = ProviderName,
                message = ex.Message
            }).ConfigureAwait(false);
            return;
        }

        // Matching is trimmed and case-insensitive, so " Ping " works; a missing type becomes ""
        // and falls to unknown_type.
        string type = GetString(message, "type").Trim().ToLowerInvariant();
        switch (type)
        {
            case "hello":
                // Name and version are only stored on the client object.
                client.ClientName = GetString(message, "clientName");
                client.ClientVersion = GetString(message, "version");
                await client.SendAsync(new
                {
                    type = "hello_ack",
                    provider = ProviderName,
                    version = ProviderVersion,
                    clientId = client.Id,
                    timeUtc = DateTimeOffset.Now
                }).ConfigureAwait(false);
                break;

            case "ping":
                await client.SendAsync(new
                {
                    type = "pong",
                    provider = ProviderName,
                    timeUtc = DateTimeOffset.Now
                }).ConfigureAwait(false);
                break;

            case "api_status":
                await client.SendAsync(BuildApiStatusPayload()).ConfigureAwait(false);
                break;

            case "catalog_diagnostic":
            {
                string contract = GetString(message, "contract").Trim();
                if (string.IsNullOrWhiteSpace(contract))
                {
                    await client.SendAsync(new
                    {
                        type = "error",
                        code = "missing_contract",
                        provider = ProviderName,
                        message = "contract is required"
                    }).ConfigureAwait(false);
                    break;
                }

                // The contract is passed to the delegate as given, only trimmed.
                CapitalFuturesCatalogDiagnostic diagnostic = await _getCatalogDiagnosticAsync(contract).ConfigureAwait(false);
                await client.SendAsync(new
                {
                    type = "catalog_diagnostic",
                    provider = ProviderName,
                    diagnostic,
                    timeUtc = DateTimeOffset.Now
                }).ConfigureAwait(false);
                break;
            }

            case "login":
            {
                // Missing userId or password fields become empty strings before Normalize runs.
                CapitalFuturesLoginSettings settings = BuildLoginSettings(message);
                bool requestSent = await _ensureProviderStartedAsync(settings).ConfigureAwait(false);
                await client.SendAsync(new
                {
                    type = "login_ack",
                    provider = ProviderName,
                    requestSent
                }).ConfigureAwait(false);
                break;
            }

            case "subscribe":
                await SubscribeAsync(client, message).ConfigureAwait(false);
                break;

            case "unsubscribe":
                await UnsubscribeAsync(client, message).ConfigureAwait(false);
                break;

            case "query":
                await QueryAsync(client, message).ConfigureAwait(false);
                break;

            case "release":
                // Subscriptions are dropped before the ack, and CloseRequested makes the read loop
                // exit right after this message.
                await RemoveClientSubscriptionsAsync(client).ConfigureAwait(false);
                client.CloseRequested = true;
                await client.SendAsync(new
                {
                    type = "release_ack",
                    releaseProvider = false,
                    remainingClients = Math.Max(0, _clients.Count - 1)
                }).ConfigureAwait(false);
                break;

            case "shutdown":
                // The ack is written before cancelling so the requesting client still receives it.
                await client.SendAsync(new
                {
                    type = "shutdown_ack"
                }).ConfigureAwait(false);
                ShutdownRequested?.Invoke(this, EventArgs.Empty);
                // Stops the accept loop; other clients' loops notice only after their next message
                // or disconnect.
                _shutdown.Cancel();
                break;

            default:
                await client.SendAsync(new
                {
                    type = "error",
                    code = "unknown_type",
                    provider = ProviderName,
                    message = "Unknown message type: " + type
                }).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Merges raw runtime fields with the evaluated unified status into one reply.
    /// </summary>
    private object BuildApiStatusPayload()
    {
        CapitalFuturesProviderRuntimeStatus runtime = _getRuntimeStatus();
        UnifiedProviderStatus status = CapitalFuturesStatusEvaluator.Evaluate(runtime);
        return new
        {
            type = "api_status",
            provider = ProviderName,
            quoteConnected = runtime.QuoteConnected,
            loggedIn = runtime.LoggedIn,
            state = runtime.State,
            activeSubscriptions = runtime.ActiveSubscriptionCount,
            activePipeSubscriptions = SubscriptionCount,
            defaultSubscriptions = runtime.DefaultSubscriptionCount,
            quoteEvents = runtime.QuoteEventCount,
            reconnectScheduled = runtime.ReconnectScheduled,
            level1KnownSymbols = true,
            level1Source = "mixed",
            tickSizeAuthoritative = true,
            tickSizePolicy = "closed",
            reconnectFailureCount = runtime.ReconnectFailureCount,
            nextReconnectAtUtc = runtime.NextReconnectAt,
            nextReconnectAt = "",
            lastLoginCode = runtime.LastLoginCode,
            lastApiMessage = runtime.LastApiMessage,
            currentError = string.IsNullOrWhiteSpace(runtime.LastError) ? _lastError : runtime.LastError,
            timeUtc = DateTimeOffset.Now,
            stateCode = status.StateCode,
            reasonCode = status.ReasonCode,
            detail = status.Detail,
            isLoggedIn = status.IsLoggedIn,
            isQuoteConnected = status.IsQuoteConnected,
            isReady = status.IsReady,
            updatedAt = status.UpdatedAt
        };
    }

    private async Task SubscribeAsync(CapitalFuturesPipeClient client, JObject message)
    {
        // The contract field wins; symbol is read only when contract is blank.
        string contract = GetString(message, "contract").Trim();
        if (string.IsNullOrWhiteSpace(contract))
        {
            contract = GetString(message, "symbol").Trim();
        }
        if (string.IsNullOrWhiteSpace(contract))
        {
            await client.SendAsync(new
            {
                type = "error",
                code = "missing_contract",
                provider = ProviderName,
                message = "contract or symbol is required"
            }).ConfigureAwait(false);
            return;
        }

        // Called with null settings, so a subscribe never carries login data.
        bool apiReady = await _ensureProviderStartedAsync(null).ConfigureAwait(false);
        if (!apiReady)
        {
            await SendSubscribeFailureAsync(
                    client,
                    contract,
                    "provider_not_ready",
                    "群益 Provider 尚未完成登入或行情連線。")
                .ConfigureAwait(false);
            return;
        }

        CapitalFuturesSymbolResolution resolution = await _resolveProviderSymbolAsync(contract).ConfigureAwait(false);
        if (!resolution.IsSuccess)
        {
            // Resolution failures are also kept for api_status.
            _lastError = resolution.ErrorMessage;
            await SendSubscribeFailureAsync(
                    client,
                    contract,
                    resolution.ErrorCode,
                    resolution.ErrorMessage)
                .ConfigureAwait(false);
            return;
        }
        string symbol = resolution.ProviderSymbol;

        bool alreadyExisted = false;
        CapitalFuturesProviderSubscription? conflict = null;
        int subscriberCount;
        lock (_subscriptionSync)
        {
            // Conflict case: contract "A" already bound to symbol S1 by another client, and
            // resolution now gives S2; nothing changes, existing subscribers keep S1, and this
            // client gets an error.
            if (_subscriptionsByContract.TryGetValue(contract, out CapitalFuturesProviderSubscription? existingContractBinding)
                && !string.Equals(existingContractBinding.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            {
                conflict = existingContractBinding;
                subscriberCount = existingContractBinding.ClientIds.Count;
            }
            else
            {
                if (!_subscriptionsByContract.TryGetValue(contract, out CapitalFuturesProviderSubscription? subscription))
                {
                    subscription = new CapitalFuturesProviderSubscription(contract, symbol);
                    _subscriptionsByContract.Add(contract, subscription);
                }

                // Checked before the write below; a client repeating a subscribe gets
                // restored=true without a second upstream request, and ClientIds being a set keeps
                // it counted once.
                alreadyExisted = client.Subscriptions.ContainsKey(contract);
                subscription.ClientIds.Add(client.Id);
                client.Subscriptions[contract] = symbol;
                subscriberCount = subscription.ClientIds.Count;
            }
        }

        if (conflict is not null)
        {
            await client.SendAsync(new
            {
                type = "error",
                code = "contract_symbol_conflict",
                provider = ProviderName,
                contract,
                existingSymbol = conflict.Symbol,
                requestedSymbol = symbol
            }).ConfigureAwait(false);
            return;
        }

        if (alreadyExisted)
        {
            await client.SendAsync(new
            {
                type = "subscribed",
                contract,
                symbol,
                provider = ProviderName,
                subscribers = subscriberCount,
                providerReady = true,
                created = false,
                released = false,
                restored = true
            }).ConfigureAwait(false);
            return;
        }

        // The upstream call runs outside the lock; on failure this client's new binding is undone
        // and reconcile is asked to drop anything no longer needed.
        bool providerReady = await _ensureSubscribedAsync(symbol).ConfigureAwait(false);
        if (!providerReady)
        {
            RemoveClientSubscription(client, contract);
            await _reconcileSubscriptionsAsync().ConfigureAwait(false);
        }

        await client.SendAsync(new
        {
            type = "subscribed",
            contract,
            symbol,
            provider = ProviderName,
            subscribers = providerReady ? subscriberCount : 0,
            providerReady,
            created = false,
            error = !providerReady,
            errorCode = providerReady ? "" : "upstream_subscribe_failed",
            errorMessage = providerReady ? "" : "群益 RequestLiveTick 未成功建立來源端訂閱。",
            released = !providerReady
        }).ConfigureAwait(false);

        // Marking ready only after the subscribed reply means PublishQuote cannot push a quote for
        // this contract before that reply; the symbol re-check skips marking if the client
        // unsubscribed meanwhile.
        if (providerReady)
        {
            lock (_subscriptionSync)
            {
                if (client.Subscriptions.TryGetValue(contract, out string? currentSymbol) && string.Equals(currentSymbol, symbol, StringComparison.OrdinalIgnoreCase))
                {
                    client.ReadySubscriptions.Add(contract);
                }
            }
        }

        // Sends a known snapshot at once so the client need not wait for the next tick; this may
        // repeat one a concurrent publish also sends.
        CapitalFuturesQuoteSnapshot? cachedSnapshot = FindSnapshot(symbol);
        if (cachedSnapshot is not null)
        {
            await client.TrySendAsync(BuildQuotePayload(cachedSnapshot, contract)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same shape as a successful subscribed reply, with an empty symbol and released=true to show
    /// nothing is held.
    /// </summary>
    private static Task SendSubscribeFailureAsync(
        CapitalFuturesPipeClient client,
        string contract,
        string errorCode,
        string errorMessage)
    {
        return client.SendAsync(new
        {
            type = "subscribed",
            contract,
            symbol = "",
            provider = ProviderName,
            subscribers = 0,
            providerReady = false,
            created = false,
            error = true,
            errorCode,
            errorMessage,
            released = true
        });
    }

    private async Task UnsubscribeAsync(CapitalFuturesPipeClient client, JObject message)
    {
        // The key is upper-cased here but only trimmed in subscribe; both maps ignore case, so
        // they still match.
        string contract = NormalizeKey(GetString(message, "contract"));
        if (string.IsNullOrWhiteSpace(contract))
        {
            await client.SendAsync(new
            {
                type = "error",
                code = "missing_contract",
                provider = ProviderName,
                message = "contract is required"
            }).ConfigureAwait(false);
            return;
        }

        bool removed = false;
        int activeSubscribers = 0;
        string orphanedSymbol = "";
        lock (_subscriptionSync)
        {
            // Only acts if this client held the contract. Example: two clients on "MXF"; the first
            // unsubscribe gives removed=true, subscribers=1, released=false; the second empties
            // the entry, drops the cached snapshot, and replies released=true with 0.
            if (client.Subscriptions.Remove(contract)
                && _subscriptionsByContract.TryGetValue(contract, out CapitalFuturesProviderSubscription? subscription))
            {
                client.ReadySubscriptions.Remove(contract);
                removed = subscription.ClientIds.Remove(client.Id);
                activeSubscribers = subscription.ClientIds.Count;
                if (subscription.ClientIds.Count == 0)
                {
                    orphanedSymbol = subscription.Symbol;
                    _subscriptionsByContract.Remove(contract);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(orphanedSymbol))
        {
            _quoteCaches.TryRemove(orphanedSymbol, out _);
        }

        if (removed)
        {
            // Reconcile runs only when a binding was actually removed.
            await _reconcileSubscriptionsAsync().ConfigureAwait(false);
        }

        await client.SendAsync(new
        {
            type = "unsubscribed",
            contract,
            removed,
            released = removed && activeSubscribers == 0,
            subscribers = activeSubscribers
        }).ConfigureAwait(false);
    }

    private async Task QueryAsync(CapitalFuturesPipeClient client, JObject message)
    {
        string contract = NormalizeKey(GetString(message, "contract"));
        string requestedSymbol = NormalizeKey(GetString(message, "symbol"));
        // The symbol field takes precedence over contract as the lookup key.
        string key = string.IsNullOrWhiteSpace(requestedSymbol) ? contract : requestedSymbol;
        if (string.IsNullOrWhiteSpace(key))
        {
            await client.SendAsync(new
            {
                type = "error",
                code = "missing_contract_or_symbol",
                provider = ProviderName,
                message = "contract or symbol is required"
            }).ConfigureAwait(false);
            return;
        }

        CapitalFuturesQuoteSnapshot? snapshot = FindSnapshot(key);
        if (snapshot is null)
        {
            await client.SendAsync(new
            {
                type = "query_result",
                success = false,
                reason = "snapshot_not_available",
                provider = ProviderName,
                contract = string.IsNullOrWhiteSpace(contract) ? key : contract,
                symbol = key
            }).ConfigureAwait(false);
            return;
        }

        // With no contract given, the snapshot's own contract is reported.
        await client.SendAsync(BuildQueryPayload(snapshot, string.IsNullOrWhiteSpace(contract) ? snapshot.Contract : contract)).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks the key up first as a symbol in the cache, then as a contract mapped to its symbol,
    /// then through the delegate. Example: "txf" normalizes to "TXF"; with no cache entry under
    /// "TXF" but a binding TXF→S, the cache entry for S is returned.
    /// </summary>
    private CapitalFuturesQuoteSnapshot? FindSnapshot(string key)
    {
        key = NormalizeKey(key);
        if (_quoteCaches.TryGetValue(key, out CapitalFuturesQuoteSnapshot? cached))
        {
            return cached;
        }

        lock (_subscriptionSync)
        {
            if (_subscriptionsByContract.TryGetValue(key, out CapitalFuturesProviderSubscription? subscription))
            {
                key = subscription.Symbol;
            }
        }

        return _quoteCaches.TryGetValue(key, out cached)
            ? cached
            : _getSnapshot(key);
    }

    /// <summary>
    /// Used on release and on disconnect; after a release the client's maps are empty, so the
    /// second run in the finally block changes nothing and skips reconcile.
    /// </summary>
    private async Task RemoveClientSubscriptionsAsync(CapitalFuturesPipeClient client)
    {
        bool removedAny = false;
        HashSet<string> orphanedSymbols = new(StringComparer.OrdinalIgnoreCase);
        lock (_subscriptionSync)
        {
            foreach (string contract in client.Subscriptions.Keys.ToArray())
            {
                if (_subscriptionsByContract.TryGetValue(contract, out CapitalFuturesProviderSubscription? subscription))
                {
                    subscription.ClientIds.Remove(client.Id);
                    if (subscription.ClientIds.Count == 0)
                    {
                        orphanedSymbols.Add(subscription.Symbol);
                        _subscriptionsByContract.Remove(contract);
                    }
                    removedAny = true;
                }
            }

            client.Subscriptions.Clear();
            client.ReadySubscriptions.Clear();
        }

        foreach (string symbol in orphanedSymbols)
        {
            _quoteCaches.TryRemove(symbol, out _);
        }

        if (removedAny)
        {
            await _reconcileSubscriptionsAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Synchronous rollback of one contract for a failed upstream subscribe; the caller runs
    /// reconcile afterwards.
    /// </summary>
    private void RemoveClientSubscription(CapitalFuturesPipeClient client, string contract)
    {
        string orphanedSymbol = "";
        lock (_subscriptionSync)
        {
            if (!client.Subscriptions.Remove(contract)
                || !_subscriptionsByContract.TryGetValue(contract, out CapitalFuturesProviderSubscription? subscription))
            {
                return;
            }

            client.ReadySubscriptions.Remove(contract);
            subscription.ClientIds.Remove(client.Id);
            if (subscription.ClientIds.Count == 0)
            {
                orphanedSymbol = subscription.Symbol;
                _subscriptionsByContract.Remove(contract);
            }
        }

        if (!string.IsNullOrWhiteSpace(orphanedSymbol))
        {
            _quoteCaches.TryRemove(orphanedSymbol, out _);
        }
    }

    private static object BuildQuotePayload(CapitalFuturesQuoteSnapshot snapshot, string contract)
    {
        return CapitalFuturesQuotePayloadBuilder.BuildQuote(ProviderName, snapshot, contract);
    }

    private static object BuildQueryPayload(CapitalFuturesQuoteSnapshot snapshot, string contract)
    {
        return CapitalFuturesQuotePayloadBuilder.BuildQueryResult(ProviderName, snapshot, contract);
    }

    private static CapitalFuturesLoginSettings BuildLoginSettings(JObject message)
    {
        CapitalFuturesLoginSettings settings = new()
        {
            UserId = GetString(message, "userId"),
            Password = GetString(message, "password")
        };
        settings.Normalize();
        return settings;
    }

    private static string GetString(JObject message, string name)
    {
        // Field names match case-insensitively; missing or null gives "", and a non-string token
        // yields its text, so a number 5 reads as "5".
        return message.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out JToken? token) && token.Type != JTokenType.Null
            ? token.ToString()
            : "";
    }

    private static bool GetBool(JObject message, string name)
    {
        // Missing or null fields read as false.
        return message.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out JToken? token)
               && token.Type != JTokenType.Null
               && token.Value<bool>();
    }

    /// <summary>
    /// Null becomes "", then the value is trimmed and upper-cased, so " mxf " becomes "MXF".
    /// </summary>
    private static string NormalizeKey(string? value) => (value ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Cancels the loops, then disposes every registered client, closing their pipes.
    /// </summary>
    public void Dispose()
    {
        _shutdown.Cancel();
        foreach (CapitalFuturesPipeClient client in _clients.Values)
        {
            client.Dispose();
        }

        _shutdown.Dispose();
    }

    /// <summary>
    /// Wraps one accepted connection; reader and writer share the pipe with leaveOpen, so the pipe
    /// is closed only by its own Dispose call.
    /// </summary>
    private sealed class CapitalFuturesPipeClient : IDisposable
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly StreamWriter _writer;
        /// <summary>
        /// Writes come from the read loop and from PublishQuote tasks at the same time; this
        /// semaphore lets one line through at a time so JSON lines never interleave.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public CapitalFuturesPipeClient(int id, NamedPipeServerStream pipe)
        {
            Id = id;
            _pipe = pipe;
            Reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            // UTF-8 without a byte-order mark, and AutoFlush pushes each line out as soon as it is
            // written.
            _writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true)
            {
                AutoFlush = true
            };
        }

        public int Id { get; }
        public string ClientName { get; set; } = "";
        public string ClientVersion { get; set; } = "";
        public StreamReader Reader { get; }
        /// <summary>
        /// Contract to provider symbol, for this client only.
        /// </summary>
        public Dictionary<string, string> Subscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Contracts whose upstream subscribe succeeded; PublishQuote sends only to these.
        /// </summary>
        public HashSet<string> ReadySubscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by release to end the read loop after the current message.
        /// </summary>
        public bool CloseRequested { get; set; }

        /// <summary>
        /// Writes one compact JSON object per line; write failures reach the caller.
        /// </summary>
        public async Task SendAsync(object payload)
        {
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                string json = JsonConvert.SerializeObject(payload, Formatting.None);
                await _writer.WriteLineAsync(json).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Any failure is swallowed, for pushes and last-chance error reports.
        /// </summary>
        public async Task TrySendAsync(object payload)
        {
            try
            {
                await SendAsync(payload).ConfigureAwait(false);
            }
            catch
            {
                // 客戶端可能已離開。
            }
        }

        public void Dispose()
        {
            _writeLock.Dispose();
            Reader.Dispose();
            _writer.Dispose();
            _pipe.Dispose();
        }
    }
}

/// <summary>
/// Shared per-contract entry; ClientIds is a set, so one client is counted once however often it
/// subscribes, and the entry is removed from the map when the set empties.
/// </summary>
internal sealed class CapitalFuturesProviderSubscription
{
    public CapitalFuturesProviderSubscription(string contract, string symbol)
    {
        Contract = contract;
        Symbol = symbol;
    }

    public string Contract { get; }
    public string Symbol { get; }
    public HashSet<int> ClientIds { get; } = new();
}
