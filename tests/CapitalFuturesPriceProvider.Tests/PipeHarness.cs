/*
 * Runs a real pipe server with recorded delegates and a client that speaks its line-per-message
 * JSON protocol. PipeHarness fills a two-row catalog (TX11 and TX12 under type F01) and starts the
 * server. It wires each delegate to a property a test can set or read. PipeClient connects to the
 * fixed pipe name, so the assembly-wide setting turns off test parallelism; two harnesses cannot
 * listen on that name at once.
 */
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CapitalFutures.PriceProvider.Tests;

/// <summary>A CapitalFuturesPipeServer whose delegates do what MainWindow's do, over a filled catalog.</summary>
internal sealed class PipeHarness : IDisposable
{
    public CapitalFuturesCommodityCatalog Catalog { get; } = new();
    public Dictionary<string, CapitalFuturesQuoteSnapshot> Snapshots { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The runtime starts logged in, connected and ready, so subscribe requests reach the upstream
    /// subscribe delegate unless a test changes this.
    /// </summary>
    public CapitalFuturesProviderRuntimeStatus Runtime { get; } = new() { StartupCompleted = true, LoggedIn = true, QuoteConnected = true, QuoteReady = true };
    public bool StartResult { get; set; } = true;
    public bool SubscribeResult { get; set; } = true;
    public CapitalFuturesLoginSettings? LoginSettings { get; private set; }
    /// <summary>
    /// A public field rather than a property, so the reconcile delegate can pass it by ref to
    /// Interlocked.Increment.
    /// </summary>
    public int ReconcileCount;
    public CapitalFuturesPipeServer Server { get; }

    public PipeHarness()
    {
        Catalog.Append(2, "%F01%台指期貨%TX11,台指期11,20261118,TXFK6;TX12,台指期12,20261216,TXFL6;");
        Catalog.Append(2, "##");
        Server = new CapitalFuturesPipeServer(
            settings =>
            {
                // A null settings argument keeps the settings recorded earlier. The start delegate
                // returns whatever StartResult holds at the moment it is called.
                LoginSettings = settings ?? LoginSettings;
                return Task.FromResult(StartResult);
            },
            contract => Task.FromResult(Catalog.Resolve(contract)),
            _ => Task.FromResult(SubscribeResult),
            () =>
            {
                Interlocked.Increment(ref ReconcileCount);
                return Task.CompletedTask;
            },
            symbol => Snapshots.GetValueOrDefault(symbol),
            () => Runtime,
            contract => Task.FromResult(Catalog.DescribeResolution(contract)),
            _ => { });
        Server.Start();
    }

    public async Task<PipeClient> ConnectAsync()
    {
        var client = new PipeClient();
        await client.ConnectAsync();
        // The server greets each connection with hello_ack. Reading it here means the next
        // ReadAsync after a send gets that send's reply.
        Assert.Equal("hello_ack", (string?)(await client.ReadAsync())["type"]);
        return client;
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>A local client that writes and reads JSON lines on the provider's pipe.</summary>
internal sealed class PipeClient : IDisposable
{
    private readonly NamedPipeClientStream _pipe = new(".", CapitalFuturesPipeServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public async Task ConnectAsync()
    {
        // The timeout is in milliseconds, so a server that is not listening fails the test after
        // five seconds.
        await _pipe.ConnectAsync(5000);
        // UTF-8 without a byte-order mark, so no extra bytes go ahead of the first JSON line in
        // either direction.
        _reader = new StreamReader(_pipe, new UTF8Encoding(false));
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public Task WriteLineAsync(string line) => _writer!.WriteLineAsync(line);

    public async Task<JObject> ReadAsync()
    {
        // WaitAsync only stops the wait after five seconds; the pending read itself is not
        // cancelled. A null line means the server closed the pipe.
        var line = await _reader!.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        return JObject.Parse(line ?? throw new EndOfStreamException("pipe closed"));
    }

    /// <summary>
    /// Assumes the reply is the next line. Quotes pushed by the server can interleave, so tests
    /// publish only after their replies are read.
    /// </summary>
    public async Task<JObject> SendAsync(object message)
    {
        await WriteLineAsync(JsonConvert.SerializeObject(message));
        return await ReadAsync();
    }

    public void Dispose() => _pipe.Dispose();
}
