using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CapitalFutures.PriceProvider;

/// <summary>
/// Accumulates commodity-list chunks and resolves contract strings of the form
/// "&lt;label&gt;_&lt;yyyy&gt;_&lt;mm&gt;" to one catalog row. It holds no locks, so Append, Reset
/// and lookups must not run concurrently.
/// </summary>
internal sealed class CapitalFuturesCommodityCatalog
{
    /// <summary>
    /// The key is built in AppendRecords from market, type number, symbol, raw date and exchange
    /// code. A repeated row therefore replaces the earlier one instead of adding a second entry,
    /// and casing variants collapse.
    /// </summary>
    private readonly Dictionary<string, CapitalFuturesCommodity> _commodities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The type header is carried across chunks. Records in a chunk without their own
    /// "%typeNo%typeName%" header take the last header seen, even one from a previous chunk.
    /// </summary>
    private string _currentTypeNo = "";
    private string _currentTypeName = "";

    public bool IsComplete { get; private set; }

    public int ChunkCount { get; private set; }

    public int CommodityCount => _commodities.Count;

    /// <summary>
    /// Call this before a new download. Otherwise the old rows stay and IsComplete remains true
    /// from the previous list.
    /// </summary>
    public void Reset()
    {
        _commodities.Clear();
        _currentTypeNo = "";
        _currentTypeName = "";
        IsComplete = false;
        ChunkCount = 0;
    }

    /// <summary>
    /// Records are ';'-separated and fields are ','-separated, optionally grouped behind
    /// "%typeNo%typeName%" headers. "##" at the start of a chunk or record marks the end of the
    /// list. AddedCount counts new keys only.
    /// </summary>
    public CapitalFuturesCatalogChunkResult Append(short marketNo, string data)
    {
        // A blank chunk is not counted in ChunkCount and changes nothing.
        if (string.IsNullOrWhiteSpace(data))
        {
            return new CapitalFuturesCatalogChunkResult(0, IsComplete);
        }

        ChunkCount++;
        var beforeCount = _commodities.Count;
        var payload = data.Trim();
        // A terminator chunk: any text after "##" in it is ignored.
        if (payload.StartsWith("##", StringComparison.Ordinal))
        {
            IsComplete = true;
            return new CapitalFuturesCatalogChunkResult(0, true);
        }

        var searchStart = 0;
        var wrappedFormatDetected = false;
        // Headers are walked left to right. Example: "A;%1%X%B;C;%2%Y%D" stores A under the
        // carried-over type, B and C under 1/X, and D under 2/Y.
        while (searchStart < payload.Length)
        {
            var suffixStart = payload.IndexOf('%', searchStart);
            if (suffixStart < 0)
            {
                if (wrappedFormatDetected)
                {
                    break;
                }

                AppendRecords(marketNo, _currentTypeNo, _currentTypeName, payload[searchStart..]);
                break;
            }

            // Records before the first header use the carried-over type. After a header,
            // searchStart sits on a '%', so nothing is appended twice.
            if (suffixStart > searchStart && !wrappedFormatDetected)
            {
                AppendRecords(marketNo, _currentTypeNo, _currentTypeName, payload[searchStart..suffixStart]);
            }

            var typeNoEnd = payload.IndexOf('%', suffixStart + 1);
            var typeNameEnd = typeNoEnd < 0 ? -1 : payload.IndexOf('%', typeNoEnd + 1);
            // A header cut off by the end of the chunk (fewer than three '%') is not applied. The
            // whole tail, '%' included, is parsed as records and the current type stays unchanged.
            if (typeNoEnd < 0 || typeNameEnd < 0)
            {
                AppendRecords(marketNo, _currentTypeNo, _currentTypeName, payload[suffixStart..]);
                break;
            }

            // This updates the carried type for the rest of this chunk and for later chunks.
            _currentTypeNo = payload[(suffixStart + 1)..typeNoEnd].Trim();
            _currentTypeName = payload[(typeNoEnd + 1)..typeNameEnd].Trim();
            wrappedFormatDetected = true;
            var nextSuffix = payload.IndexOf('%', typeNameEnd + 1);
            var segmentEnd = nextSuffix < 0 ? payload.Length : nextSuffix;
            AppendRecords(marketNo, _currentTypeNo, _currentTypeName, payload[(typeNameEnd + 1)..segmentEnd]);

            if (nextSuffix < 0)
            {
                break;
            }

            searchStart = nextSuffix;
        }

        // Computed as a count difference, so a chunk that only replaces existing keys reports 0
        // added.
        return new CapitalFuturesCatalogChunkResult(_commodities.Count - beforeCount, IsComplete);
    }

    /// <summary>
    /// The index aliases resolve even before the catalog is complete; everything else waits for
    /// IsComplete. Exactly one row must match. None triggers the spread fallback, and several is
    /// reported as an error rather than picking one.
    /// </summary>
    public CapitalFuturesSymbolResolution Resolve(string contract)
    {
        if (IsTaiwanWeightedIndexAlias(contract))
        {
            return CapitalFuturesSymbolResolution.Success(CapitalFuturesCommodity.TaiwanWeightedIndex());
        }

        if (!IsComplete)
        {
            return CapitalFuturesSymbolResolution.Failure("catalog_not_ready", "群益期貨商品清單尚未完整回傳。");
        }

        if (!TryParseContract(contract, out var product, out var year, out var month))
        {
            return CapitalFuturesSymbolResolution.Failure("unsupported_contract", "不支援的期貨 contract 格式：" + contract);
        }

        // An empty prefix would let StartsWith match every code. A new product kind therefore
        // needs an arm here, in DescribeResolution and in TryResolveFromSpreadLeg.
        var exchangePrefix = product switch
        {
            CapitalFuturesProductKind.LargeTaiwanIndex => "TXF",
            CapitalFuturesProductKind.MiniTaiwanIndex => "MXF",
            CapitalFuturesProductKind.MicroTaiwanIndex => "TMF",
            _ => ""
        };

        // Only market-2 rows with the same last-trade year and month and a matching prefix pass.
        // Spreads ('/') and codes ending in "00" are excluded; GetDiagnosticReason labels the
        // latter as continuous contracts.
        var candidates = _commodities.Values
            .Where(item => item.MarketNo == 2)
            .Where(item => item.LastTradeDate?.Year == year && item.LastTradeDate.Value.Month == month)
            .Where(item => item.ExchangeCode.StartsWith(exchangePrefix, StringComparison.OrdinalIgnoreCase))
            .Where(item => !item.ExchangeCode.Contains('/', StringComparison.Ordinal))
            .Where(item => !item.ExchangeCode.EndsWith("00", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.NativeSymbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Symbols ending in "AM" are used only when no other candidate is left.
        var preferred = candidates
            .Where(item => !item.NativeSymbol.EndsWith("AM", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var selected = preferred.Length > 0 ? preferred : candidates;

        if (selected.Length == 0)
        {
            // If there is no outright row for the month, the symbol is derived from a spread that
            // lists it as a leg.
            var spreadResolution = TryResolveFromSpreadLeg(product, year, month, exchangePrefix);
            if (spreadResolution is not null)
            {
                return CapitalFuturesSymbolResolution.Success(spreadResolution);
            }

            return CapitalFuturesSymbolResolution.Failure(
                "contract_not_in_catalog",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "群益商品清單找不到 {0}（{1:0000}-{2:00}），catalog rows={3}。",
                    GetProductLabel(product),
                    year,
                    month,
                    CommodityCount));
        }

        if (selected.Length > 1)
        {
            return CapitalFuturesSymbolResolution.Failure(
                "ambiguous_catalog_match",
                "群益商品清單有多筆符合 " + contract + "：" + string.Join(",", selected.Select(item => item.NativeSymbol)));
        }

        return CapitalFuturesSymbolResolution.Success(selected[0]);
    }

    /// <summary>
    /// This works whether or not the catalog is complete. Rows pass if they match the prefix OR the
    /// month (Resolve requires both). They are sorted with undated rows first, capped at 80, and
    /// tagged with the first filter they fail.
    /// </summary>
    public CapitalFuturesCatalogDiagnostic DescribeResolution(string contract)
    {
        if (!TryParseContract(contract, out var product, out var year, out var month))
        {
            return CapitalFuturesCatalogDiagnostic.InvalidContract(contract, IsComplete, CommodityCount);
        }

        var exchangePrefix = product switch
        {
            CapitalFuturesProductKind.LargeTaiwanIndex => "TXF",
            CapitalFuturesProductKind.MiniTaiwanIndex => "MXF",
            CapitalFuturesProductKind.MicroTaiwanIndex => "TMF",
            _ => ""
        };

        var futures = _commodities.Values
            .Where(item => item.MarketNo == 2)
            .Where(item => item.ExchangeCode.StartsWith(exchangePrefix, StringComparison.OrdinalIgnoreCase) ||
                           (item.LastTradeDate?.Year == year && item.LastTradeDate.Value.Month == month))
            .OrderBy(item => item.LastTradeDate)
            .ThenBy(item => item.ExchangeCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.NativeSymbol, StringComparer.OrdinalIgnoreCase)
            .Take(80)
            .Select(item => new CapitalFuturesCatalogDiagnosticRow(
                item.NativeSymbol,
                item.Name,
                item.LastTradeDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                item.ExchangeCode,
                item.TypeNo,
                GetDiagnosticReason(item, year, month, exchangePrefix)))
            .ToArray();

        return new CapitalFuturesCatalogDiagnostic(
            contract,
            IsComplete,
            CommodityCount,
            GetProductLabel(product),
            year,
            month,
            exchangePrefix,
            futures);
    }

    /// <summary>
    /// The checks run in the same order as Resolve's filters, so the reason names the first filter
    /// that rejects the row.
    /// </summary>
    private static string GetDiagnosticReason(CapitalFuturesCommodity item, int year, int month, string exchangePrefix)
    {
        if (item.LastTradeDate?.Year != year || item.LastTradeDate.Value.Month != month)
        {
            return "last_trade_date_mismatch";
        }

        if (!item.ExchangeCode.StartsWith(exchangePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return "exchange_product_mismatch";
        }

        if (item.ExchangeCode.Contains('/', StringComparison.Ordinal))
        {
            return "spread_contract";
        }

        if (item.ExchangeCode.EndsWith("00", StringComparison.OrdinalIgnoreCase))
        {
            return "continuous_contract";
        }

        if (!item.NativeSymbol.EndsWith("AM", StringComparison.OrdinalIgnoreCase))
        {
            return "exact_match_candidate";
        }

        return "exact_match_am_fallback_candidate";
    }

    /// <summary>
    /// This finds a spread whose native symbol contains the wanted leg. The result copies the
    /// spread's market and type, has no last-trade date and takes the leg's exchange code.
    /// </summary>
    private CapitalFuturesCommodity? TryResolveFromSpreadLeg(
        CapitalFuturesProductKind product,
        int year,
        int month,
        string exchangePrefix)
    {
        // Examples: large contract for March gives "TX03", mini gives "MTX03", micro for 2025-03
        // gives "TM2503". Large and mini symbols carry no year, so the year does not narrow their
        // match.
        var fallbackSymbol = product switch
        {
            CapitalFuturesProductKind.LargeTaiwanIndex => "TX" + month.ToString("00", CultureInfo.InvariantCulture),
            CapitalFuturesProductKind.MiniTaiwanIndex => "MTX" + month.ToString("00", CultureInfo.InvariantCulture),
            CapitalFuturesProductKind.MicroTaiwanIndex => "TM" + (year % 100).ToString("00", CultureInfo.InvariantCulture) +
                                                           month.ToString("00", CultureInfo.InvariantCulture),
            _ => ""
        };

        var spreadCommodity = _commodities.Values
            .Where(item => item.MarketNo == 2)
            .Where(item => item.NativeSymbol.Contains('/', StringComparison.Ordinal))
            .Where(item => item.ExchangeCode.Contains('/', StringComparison.Ordinal))
            .Where(item => item.ExchangeCode.StartsWith(exchangePrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.NativeSymbol, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(item => SpreadContainsNativeLeg(item.NativeSymbol, fallbackSymbol));
        // The first match in native-symbol order wins.
        if (spreadCommodity is null)
        {
            return null;
        }

        // The exchange code is chosen by position. If the first native leg is the wanted symbol,
        // the first code is used; otherwise the last.
        var exchangeLegs = spreadCommodity.ExchangeCode.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var isNearLeg = string.Equals(spreadCommodity.NativeSymbol.Split('/')[0].Trim(), fallbackSymbol, StringComparison.OrdinalIgnoreCase);
        var exchangeCode = (isNearLeg ? exchangeLegs.FirstOrDefault() : exchangeLegs.LastOrDefault())
            ?.Trim()
            .ToUpperInvariant() ?? "";

        return new CapitalFuturesCommodity(
            spreadCommodity.MarketNo,
            spreadCommodity.TypeNo,
            spreadCommodity.TypeName,
            fallbackSymbol,
            fallbackSymbol,
            null,
            exchangeCode,
            Array.Empty<string>());
    }

    /// <summary>
    /// A leg may be written in full or without the letter prefix. For "TX04", both "TX03/04" and
    /// "TX03/TX04" match. A trailing "AM" on the whole symbol is dropped first.
    /// </summary>
    private static bool SpreadContainsNativeLeg(string nativeSymbol, string expectedSymbol)
    {
        if (string.IsNullOrWhiteSpace(nativeSymbol) || string.IsNullOrWhiteSpace(expectedSymbol))
        {
            return false;
        }

        var normalized = nativeSymbol.Trim().ToUpperInvariant();
        if (normalized.EndsWith("AM", StringComparison.Ordinal))
        {
            normalized = normalized[..^2];
        }

        var legs = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single leg is an outright contract, not a spread.
        if (legs.Length < 2)
        {
            return false;
        }

        // The prefix is the leading letters of the expected symbol, e.g. "MTX" from "MTX05".
        var prefixLength = expectedSymbol.TakeWhile(char.IsLetter).Count();
        var prefix = expectedSymbol[..prefixLength];
        return legs.Any(leg =>
            string.Equals(leg, expectedSymbol, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(prefix + leg, expectedSymbol, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns every symbol form a quote callback may carry for this commodity, sorted and
    /// de-duplicated case-insensitively. An unknown symbol returns just the normalized input.
    /// </summary>
    public IReadOnlyList<string> GetCallbackAliases(string nativeSymbol)
    {
        var normalized = (nativeSymbol ?? "").Trim().ToUpperInvariant();
        if (normalized.Length == 0)
        {
            return Array.Empty<string>();
        }

        // The same native symbol can sit under several keys (different type or date). The first
        // one in dictionary order is used.
        var commodity = _commodities.Values.FirstOrDefault(item =>
            string.Equals(item.NativeSymbol, normalized, StringComparison.OrdinalIgnoreCase));
        if (commodity is null)
        {
            return new[] { normalized };
        }

        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            commodity.NativeSymbol,
            commodity.ExchangeCode
        };

        // The short symbol is built the same way as in TryResolveFromSpreadLeg. For example, a TXF
        // row expiring in March adds "TX03".
        if (commodity.LastTradeDate is { } tradeDate)
        {
            if (commodity.ExchangeCode.StartsWith("TXF", StringComparison.OrdinalIgnoreCase))
            {
                aliases.Add("TX" + tradeDate.Month.ToString("00", CultureInfo.InvariantCulture));
            }
            else if (commodity.ExchangeCode.StartsWith("MXF", StringComparison.OrdinalIgnoreCase))
            {
                aliases.Add("MTX" + tradeDate.Month.ToString("00", CultureInfo.InvariantCulture));
            }
            else if (commodity.ExchangeCode.StartsWith("TMF", StringComparison.OrdinalIgnoreCase))
            {
                aliases.Add("TM" + (tradeDate.Year % 100).ToString("00", CultureInfo.InvariantCulture) +
                            tradeDate.Month.ToString("00", CultureInfo.InvariantCulture));
            }
        }

        return aliases.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The input is trimmed before comparing; null never matches.
    /// </summary>
    private static bool IsTaiwanWeightedIndexAlias(string? contract)
    {
        return string.Equals(contract?.Trim(), "TAIEX", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contract?.Trim(), "TWII", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(contract?.Trim(), "加權指數", StringComparison.Ordinal);
    }

    /// <summary>
    /// Records with fewer than four fields or an empty first field are skipped silently. Field 2 is
    /// the last-trade date. A row whose date does not parse is kept without a date, so Resolve
    /// never matches it.
    /// </summary>
    private void AppendRecords(short marketNo, string typeNo, string typeName, string payload)
    {
        foreach (var segment in payload.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var record = segment.Trim();
            if (record.Length == 0)
            {
                continue;
            }

            // An end marker inside a data chunk also completes the catalog. The remaining records
            // in the same payload are still parsed.
            if (record.StartsWith("##", StringComparison.Ordinal))
            {
                IsComplete = true;
                continue;
            }

            var fields = record.Split(',');
            if (fields.Length < 4)
            {
                continue;
            }

            var nativeSymbol = fields[0].Trim().ToUpperInvariant();
            if (nativeSymbol.Length == 0)
            {
                continue;
            }

            DateTime? lastTradeDate = null;
            // The format must match exactly: "20250319" gives 2025-03-19, while "2025/03/19" gives
            // no date.
            if (DateTime.TryParseExact(fields[2].Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
            {
                lastTradeDate = parsedDate.Date;
            }

            var commodity = new CapitalFuturesCommodity(
                marketNo,
                typeNo,
                typeName,
                nativeSymbol,
                fields[1].Trim(),
                lastTradeDate,
                fields[3].Trim().ToUpperInvariant(),
                fields.Select(field => field.Trim()).ToArray());

            // The raw date text, not the parsed date, is part of the key.
            var key = string.Join(
                "|",
                marketNo.ToString(CultureInfo.InvariantCulture),
                typeNo,
                commodity.NativeSymbol,
                fields[2].Trim(),
                commodity.ExchangeCode);
            _commodities[key] = commodity;
        }
    }

    /// <summary>
    /// Exactly three '_'-separated parts are required. NumberStyles.None rejects signs and spaces
    /// inside the numbers. The year must be 2000–9999 and the month 1–12.
    /// </summary>
    private static bool TryParseContract(string? contract, out CapitalFuturesProductKind product, out int year, out int month)
    {
        product = CapitalFuturesProductKind.LargeTaiwanIndex;
        year = 0;
        month = 0;
        var parts = (contract ?? "").Trim().Split('_');
        if (parts.Length != 3 ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out year) ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out month) ||
            year < 2000 || year > 9999 || month < 1 || month > 12)
        {
            return false;
        }

        // An unknown label still sets a product, but the method returns false for it.
        product = parts[0] switch
        {
            "大型台指" => CapitalFuturesProductKind.LargeTaiwanIndex,
            "小型台指" => CapitalFuturesProductKind.MiniTaiwanIndex,
            "微型台指" => CapitalFuturesProductKind.MicroTaiwanIndex,
            _ => CapitalFuturesProductKind.LargeTaiwanIndex
        };

        return parts[0] is "大型台指" or "小型台指" or "微型台指";
    }

    private static string GetProductLabel(CapitalFuturesProductKind product)
    {
        return product switch
        {
            CapitalFuturesProductKind.LargeTaiwanIndex => "大型台指",
            CapitalFuturesProductKind.MiniTaiwanIndex => "小型台指",
            CapitalFuturesProductKind.MicroTaiwanIndex => "微型台指",
            _ => "未知商品"
        };
    }
}

internal readonly struct CapitalFuturesCatalogChunkResult
{
    public CapitalFuturesCatalogChunkResult(int addedCount, bool completed)
    {
        AddedCount = addedCount;
        Completed = completed;
    }

    public int AddedCount { get; }

    public bool Completed { get; }
}

/// <summary>
/// An immutable catalog row. RawFields keeps every trimmed field of the source record.
/// </summary>
internal sealed class CapitalFuturesCommodity
{
    public CapitalFuturesCommodity(
        short marketNo,
        string typeNo,
        string typeName,
        string nativeSymbol,
        string name,
        DateTime? lastTradeDate,
        string exchangeCode,
        IReadOnlyList<string> rawFields)
    {
        MarketNo = marketNo;
        TypeNo = typeNo;
        TypeName = typeName;
        NativeSymbol = nativeSymbol;
        Name = name;
        LastTradeDate = lastTradeDate;
        ExchangeCode = exchangeCode;
        RawFields = rawFields;
    }

    public short MarketNo { get; }

    public string TypeNo { get; }

    public string TypeName { get; }

    public string NativeSymbol { get; }

    public string Name { get; }

    public DateTime? LastTradeDate { get; }

    public string ExchangeCode { get; }

    public IReadOnlyList<string> RawFields { get; }

    /// <summary>
    /// The fixed entry for the index aliases. Market 0 keeps it out of every market-2 filter.
    /// </summary>
    public static CapitalFuturesCommodity TaiwanWeightedIndex()
    {
        return new CapitalFuturesCommodity(
            0,
            "INDEX",
            "上市指數",
            "TSE001",
            "加權股價指數",
            null,
            "TSE001",
            Array.Empty<string>());
    }
}

internal sealed class CapitalFuturesCatalogDiagnostic
{
    public CapitalFuturesCatalogDiagnostic(
        string? contract,
        bool isComplete,
        int catalogRowCount,
        string product,
        int year,
        int month,
        string exchangePrefix,
        IReadOnlyList<CapitalFuturesCatalogDiagnosticRow> rows)
    {
        Contract = contract;
        IsComplete = isComplete;
        CatalogRowCount = catalogRowCount;
        Product = product;
        Year = year;
        Month = month;
        ExchangePrefix = exchangePrefix;
        Rows = rows;
    }

    public string? Contract { get; }
    public bool IsComplete { get; }
    public int CatalogRowCount { get; }
    public string Product { get; }
    public int Year { get; }
    public int Month { get; }
    public string ExchangePrefix { get; }
    public IReadOnlyList<CapitalFuturesCatalogDiagnosticRow> Rows { get; }

    /// <summary>
    /// Product and prefix are empty, year and month are 0, and there are no rows.
    /// </summary>
    public static CapitalFuturesCatalogDiagnostic InvalidContract(
        string? contract,
        bool isComplete,
        int catalogRowCount)
    {
        return new CapitalFuturesCatalogDiagnostic(
            contract,
            isComplete,
            catalogRowCount,
            "",
            0,
            0,
            "",
            Array.Empty<CapitalFuturesCatalogDiagnosticRow>());
    }
}

internal sealed class CapitalFuturesCatalogDiagnosticRow
{
    public CapitalFuturesCatalogDiagnosticRow(
        string nativeSymbol,
        string name,
        string lastTradeDate,
        string exchangeCode,
        string typeNo,
        string filterResult)
    {
        NativeSymbol = nativeSymbol;
        Name = name;
        LastTradeDate = lastTradeDate;
        ExchangeCode = exchangeCode;
        TypeNo = typeNo;
        FilterResult = filterResult;
    }

    public string NativeSymbol { get; }
    public string Name { get; }
    public string LastTradeDate { get; }
    public string ExchangeCode { get; }
    public string TypeNo { get; }
    public string FilterResult { get; }
}

/// <summary>
/// On success, ProviderSymbol is the native symbol and ErrorCode is empty. On failure,
/// ProviderSymbol is empty and Commodity is null.
/// </summary>
internal sealed class CapitalFuturesSymbolResolution
{
    private CapitalFuturesSymbolResolution(
        bool isSuccess,
        string providerSymbol,
        string errorCode,
        string errorMessage,
        CapitalFuturesCommodity? commodity)
    {
        IsSuccess = isSuccess;
        ProviderSymbol = providerSymbol;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        Commodity = commodity;
    }

    public bool IsSuccess { get; }

    public string ProviderSymbol { get; }

    public string ErrorCode { get; }

    public string ErrorMessage { get; }

    public CapitalFuturesCommodity? Commodity { get; }

    public static CapitalFuturesSymbolResolution Success(CapitalFuturesCommodity commodity)
    {
        return new CapitalFuturesSymbolResolution(true, commodity.NativeSymbol, "", "", commodity);
    }

    public static CapitalFuturesSymbolResolution Failure(string errorCode, string errorMessage)
    {
        return new CapitalFuturesSymbolResolution(false, "", errorCode, errorMessage, null);
    }
}
