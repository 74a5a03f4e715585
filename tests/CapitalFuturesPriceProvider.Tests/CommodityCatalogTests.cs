/*
 * Tests for the commodity catalog. Each test feeds it the text chunks a commodity-list callback
 * delivers, in the same order, and ends them with the "##" marker, which completes the catalog.
 * The tests then check how contract names such as 大型台指_2026_11 resolve to native symbols, what the
 * per-row diagnostic reports, and which callback aliases a symbol gets.
 */
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class CommodityCatalogTests
{
    /// <summary>
    /// Every chunk is appended under market number 2, in the order given, so a test can split its
    /// rows over several calls and end them with "##".
    /// </summary>
    private static CapitalFuturesCommodityCatalog Load(params string[] chunks)
    {
        var catalog = new CapitalFuturesCommodityCatalog();
        foreach (var chunk in chunks)
        {
            catalog.Append(2, chunk);
        }
        return catalog;
    }

    [Fact]
    public void Append_reads_wrapped_and_plain_chunks_and_completes_on_the_end_marker()
    {
        var catalog = new CapitalFuturesCommodityCatalog();
        // A %type%name% prefix sets the type number for the rows after it. The plain chunk has no
        // prefix, so MTX12 keeps the last type seen (F02), as the final assertion shows.
        var wrapped = catalog.Append(2, "%F01%台指期貨%TX11,台指期11,20261118,TXFK6;%F02%小型台指%MTX11,小台11,20261118,MXFK6;");
        var plain = catalog.Append(2, "MTX12,小台12,20261216,MXFL6;");

        Assert.Equal((2, false, 1, false), (wrapped.AddedCount, wrapped.Completed, plain.AddedCount, catalog.IsComplete));
        Assert.True(catalog.Append(2, "##").Completed);
        Assert.Equal(new[] { "TX11:F01", "MTX11:F02", "MTX12:F02" },
            new[] { "大型台指_2026_11", "小型台指_2026_11", "小型台指_2026_12" }
                .Select(contract => catalog.Resolve(contract).Commodity!)
                .Select(commodity => commodity.NativeSymbol + ":" + commodity.TypeNo));
    }

    [Fact]
    public void Resolve_picks_the_products_month_preferring_the_non_AM_row()
    {
        // TX11AM and TX11 share product and month; TX11 is the one picked. TX00 is a continuous
        // row and TX12 is a different month, so neither is picked.
        var catalog = Load(
            "%F01%期貨%TX11AM,台指期11盤後,20261118,TXFK6;TX11,台指期11,20261118,TXFK6;TX00,台指近,20261118,TXF00;" +
            "MTX11,小台11,20261118,MXFK6;TM2611,微台11,20261118,TMFK6;TX12,台指期12,20261216,TXFL6",
            "##");

        Assert.Equal(new[] { "TX11", "MTX11", "TM2611" },
            new[] { "大型台指_2026_11", "小型台指_2026_11", "微型台指_2026_11" }.Select(contract => catalog.Resolve(contract).ProviderSymbol));
        // With only the AM row present, that row is used rather than refused.
        Assert.Equal("TX11AM", Load("TX11AM,台指期11盤後,20261118,TXFK6", "##").Resolve("大型台指_2026_11").ProviderSymbol);
    }

    [Fact]
    public void Resolve_refuses_what_it_cannot_pick_and_falls_back_to_a_spread_leg()
    {
        // TX11 and TX11W both match the November large contract, so resolution refuses with
        // ambiguous_catalog_match. The only small-contract row is the spread MTX11/12, whose first
        // leg MTX11 is returned.
        var catalog = Load("TX11,台指期11,20261118,TXFK6;TX11W,台指期11週,20261118,TXFK6W;MTX11/12,小台價差,20261118,MXFK6/L6", "##");

        Assert.Equal("ambiguous_catalog_match", catalog.Resolve("大型台指_2026_11").ErrorCode);
        Assert.Equal("contract_not_in_catalog", catalog.Resolve("微型台指_2026_11").ErrorCode);
        // 中型台指 is not a product the catalog knows, and month 13 does not exist, so both are
        // unsupported rather than missing.
        Assert.Equal("unsupported_contract", catalog.Resolve("中型台指_2026_11").ErrorCode);
        Assert.Equal("unsupported_contract", catalog.Resolve("大型台指_2026_13").ErrorCode);
        Assert.Equal("MTX11", catalog.Resolve("小型台指_2026_11").ProviderSymbol);
    }

    [Fact]
    public void Index_aliases_resolve_before_the_catalog_is_complete_and_contracts_do_not()
    {
        // No "##" is appended, so the catalog stays incomplete.
        var catalog = Load("TX11,台指期11,20261118,TXFK6");

        // The index aliases are matched case-insensitively after trimming, and all of them map to
        // TSE001.
        Assert.All(new[] { "TAIEX", " twii ", "加權指數" }, alias => Assert.Equal("TSE001", catalog.Resolve(alias).ProviderSymbol));
        Assert.Equal("catalog_not_ready", catalog.Resolve("大型台指_2026_11").ErrorCode);
    }

    [Fact]
    public void DescribeResolution_gives_each_rows_filter_result()
    {
        var catalog = Load(
            "TX11,台指期11,20261118,TXFK6;TX11AM,台指期11盤後,20261118,TXFK6;TX11/12,台指價差,20261118,TXFK6/L6;" +
            "TX00,台指近,20261118,TXF00;MTX11,小台11,20261118,MXFK6;TX12,台指期12,20261216,TXFL6;TE12,電子期12,20261216,EXFL6",
            "##");

        // Rows are keyed by native symbol. TE12 is absent from the expected dictionary, so
        // equality shows that DescribeResolution does not report it.
        var rows = catalog.DescribeResolution("大型台指_2026_11").Rows.ToDictionary(row => row.NativeSymbol, row => row.FilterResult);

        Assert.Equal(new Dictionary<string, string>
        {
            ["TX11"] = "exact_match_candidate",
            ["TX11AM"] = "exact_match_am_fallback_candidate",
            ["TX11/12"] = "spread_contract",
            ["TX00"] = "continuous_contract",
            ["MTX11"] = "exchange_product_mismatch",
            ["TX12"] = "last_trade_date_mismatch"
        }, rows);
        // An index alias goes through no catalog rows, so it reports none.
        Assert.Empty(catalog.DescribeResolution("TAIEX").Rows);
    }

    [Fact]
    public void GetCallbackAliases_adds_the_exchange_code_and_the_month_symbol()
    {
        var catalog = Load("TX11AM,台指期11盤後,20261118,TXFK6;MXF11,小台11,20261118,MXFK6;TMF11,微台11,20261118,TMFK6", "##");

        // Each result holds the month symbol (TX11 for TX11AM, MTX11 for MXF11, TM2611 for TMF11),
        // the symbol itself, and the row's exchange code. Each shown list is in ordinal order.
        Assert.Equal(new[] { "TX11", "TX11AM", "TXFK6" }, catalog.GetCallbackAliases("tx11am"));
        Assert.Equal(new[] { "MTX11", "MXF11", "MXFK6" }, catalog.GetCallbackAliases("MXF11"));
        Assert.Equal(new[] { "TM2611", "TMF11", "TMFK6" }, catalog.GetCallbackAliases("TMF11"));
        // A symbol with no catalog row comes back trimmed and upper-cased on its own.
        Assert.Equal(new[] { "ZZZ" }, catalog.GetCallbackAliases(" zzz "));
    }
}
