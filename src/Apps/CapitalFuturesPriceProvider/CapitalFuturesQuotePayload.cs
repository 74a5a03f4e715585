/*
 * Derives price-change fields and turns a quote snapshot into the anonymous objects sent as quote
 * pushes or query replies. CapitalFuturesQuoteFieldRules computes change and percent change from
 * nullable prices, and it returns null whenever an input is missing. The snapshot stores those
 * results, and the two builders copy the same fields under fixed names.
 */
using System;

namespace CapitalFutures.PriceProvider
{
    internal static class CapitalFuturesQuoteFieldRules
    {
        /// <summary>
        /// For example, a last price of 17250 and a previous close of 17200 give 50.
        /// </summary>
        public static decimal? CalculateChange(decimal? last, decimal? previousClose)
        {
            if (!last.HasValue || !previousClose.HasValue)
            {
                return null;
            }

            return last.Value - previousClose.Value;
        }

        /// <summary>
        /// A zero previous close returns null instead of throwing DivideByZeroException. Continuing
        /// the example, 50 / 17200 * 100 is about 0.29.
        /// </summary>
        public static decimal? CalculateChangePercent(decimal? change, decimal? previousClose)
        {
            if (!change.HasValue || !previousClose.HasValue || previousClose.Value == 0)
            {
                return null;
            }

            return change.Value / previousClose.Value * 100m;
        }
    }

    internal static class CapitalFuturesQuotePayloadBuilder
    {
        /// <summary>
        /// Both builders emit the same price fields. aggressorSize repeats LastSize and dayVolume
        /// repeats TotalVolume, so each of those values appears under two names. The contract comes
        /// from the argument, not from snapshot.Contract, and TradingDay is not emitted.
        /// </summary>
        public static object BuildQuote(string provider, CapitalFuturesQuoteSnapshot snapshot, string contract) => new
        {
            type = "quote",
            provider,
            contract,
            symbol = snapshot.Symbol,
            last = snapshot.Last,
            bid = snapshot.Bid,
            ask = snapshot.Ask,
            open = snapshot.Open,
            previousClose = snapshot.PreviousClose,
            change = snapshot.Change,
            changePercent = snapshot.ChangePercent,
            volume = snapshot.TotalVolume,
            bidSize = snapshot.BidSize,
            askSize = snapshot.AskSize,
            lastSize = snapshot.LastSize,
            aggressorSize = snapshot.LastSize,
            dayVolume = snapshot.TotalVolume,
            receivedAt = snapshot.ReceivedAt,
            source = snapshot.Source,
            status = snapshot.Status
        };

        /// <summary>
        /// Differs from BuildQuote only by its type tag and the success flag.
        /// </summary>
        public static object BuildQueryResult(string provider, CapitalFuturesQuoteSnapshot snapshot, string contract) => new
        {
            type = "query_result",
            success = true,
            provider,
            contract,
            symbol = snapshot.Symbol,
            last = snapshot.Last,
            bid = snapshot.Bid,
            ask = snapshot.Ask,
            open = snapshot.Open,
            previousClose = snapshot.PreviousClose,
            change = snapshot.Change,
            changePercent = snapshot.ChangePercent,
            volume = snapshot.TotalVolume,
            bidSize = snapshot.BidSize,
            askSize = snapshot.AskSize,
            lastSize = snapshot.LastSize,
            aggressorSize = snapshot.LastSize,
            dayVolume = snapshot.TotalVolume,
            receivedAt = snapshot.ReceivedAt,
            source = snapshot.Source,
            status = snapshot.Status
        };
    }

    internal sealed class CapitalFuturesQuoteSnapshot
    {
        public string Contract { get; set; } = "";
        public string Symbol { get; set; } = "";
        public decimal? Last { get; set; }
        public decimal? Bid { get; set; }
        public decimal? Ask { get; set; }
        public decimal? Open { get; set; }
        public decimal? PreviousClose { get; set; }
        public decimal? Change { get; set; }
        public decimal? ChangePercent { get; set; }
        public int? BidSize { get; set; }
        public int? AskSize { get; set; }
        public int? LastSize { get; set; }
        public int? TotalVolume { get; set; }
        public int? TradingDay { get; set; }
        public DateTimeOffset ReceivedAt { get; set; }
        public string Source { get; set; } = "CapitalFutures";
        public string Status { get; set; } = "";

        /// <summary>
        /// Every member is a value type or an immutable string, so this shallow copy shares no
        /// mutable state with the original.
        /// </summary>
        public CapitalFuturesQuoteSnapshot Clone() => (CapitalFuturesQuoteSnapshot)MemberwiseClone();
    }
}
