/*
 * Describes, as anonymous objects ready for serialization, what quote data the provider offers: a
 * TAIFEX futures entry for three product codes and a TWSE index entry. It holds no state beyond
 * two fixed code lists, and builders hand out copies of them.
 */
namespace CapitalFutures.PriceProvider;

/// <summary>群益 Provider 對外能力宣告；不呼叫群益 API、不產生副作用。</summary>
internal static class CapitalFuturesProviderCapabilityContract
{
    /// <summary>
    /// Products exposes this array directly; the builders pass ToArray copies so a changed payload
    /// cannot alter it.
    /// </summary>
    private static readonly string[] SupportedProductCodes = ["TXF", "MXF", "TMF"];
    private static readonly string[] SupportedIndexCodes = ["TAIEX", "TWII", "加權指數"];

    public static IReadOnlyList<string> Products => SupportedProductCodes;

    /// <summary>
    /// Bid, ask, last and times are marked realtime, while tick size and tick value are marked as
    /// calculated.
    /// </summary>
    public static object BuildQuoteCapability()
    {
        return new
        {
            capabilityId = "quote.taifex.futures",
            operation = "quote",
            exchange = "TAIFEX",
            instrumentType = "futures",
            products = SupportedProductCodes.ToArray(),
            supportsBidAsk = true,
            supportsLastPrice = true,
            supportsTickSize = true,
            supportsLevel1Query = true,
            fieldSources = new
            {
                bidPrice = "official-realtime",
                bidSize = "official-realtime",
                askPrice = "official-realtime",
                askSize = "official-realtime",
                lastPrice = "official-realtime",
                tickSize = "calculated",
                tickValue = "calculated",
                asOfTime = "official-realtime",
                quoteUpdatedAt = "official-realtime"
            }
        };
    }

    /// <summary>
    /// Puts the futures entry first, then an index entry that offers last price and tick size but
    /// no bid/ask sizes or level-1 query.
    /// </summary>
    public static object[] BuildQuoteCapabilities()
    {
        return
        [
            BuildQuoteCapability(),
            new
            {
                capabilityId = "quote.twse.index",
                operation = "quote",
                exchange = "TWSE",
                instrumentType = "index",
                products = SupportedIndexCodes.ToArray(),
                supportsBidAsk = false,
                supportsLastPrice = true,
                supportsTickSize = true,
                supportsLevel1Query = false,
                fieldSources = new
                {
                    bidPrice = "official-realtime",
                    bidSize = "unsupported",
                    askPrice = "unsupported",
                    askSize = "unsupported",
                    lastPrice = "official-realtime",
                    tickSize = "calculated",
                    tickValue = "calculated",
                    asOfTime = "unsupported",
                    quoteUpdatedAt = "unsupported"
                }
            }
        ];
    }
}
