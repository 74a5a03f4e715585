/*
 * Lists three Taiwan index futures contract sizes: large, mini and micro.
 */
namespace CapitalFutures.PriceProvider;

internal enum CapitalFuturesProductKind
{
    LargeTaiwanIndex,
    MiniTaiwanIndex,
    MicroTaiwanIndex
}
