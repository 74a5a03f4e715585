// STAND-IN: not Capital's SKCOM library. Capital's SKCOM COM API and the broker servers behind it
// cannot be had here, so this plain replacement holds only the members that MainWindow calls,
// written from those calls. Login accepts any non-empty ID and password; the quote "server" is the
// text file named by the environment variable SKCOM_STUB_DATA, one commodity a line:
//   native symbol,name,last trade date yyyyMMdd,exchange code,close,bid,ask,reference price
// with the prices as integers in hundredths, e.g. TX11,台指期11,20261118,TXFK6,2345600,2345500,2345700,2340000
// Build against Capital's real interop assembly with -p:CapitalSkcomInteropPath=... (see README).
namespace SKCOMLib;

public delegate void OnReplyMessageHandler(string bstrUserID, string bstrMessage, out short sConfirmCode);
public delegate void OnConnectionHandler(int nKind, int nCode);
public delegate void OnNotifyQuoteLongHandler(short sMarketNo, int nStockIdx);
public delegate void OnNotifyTicksLongHandler(short sMarketNo, int nStockIdx, int nPtr, int nDate, int nTimehms,
    int nTimemillismicros, int nBid, int nAsk, int nClose, int nQty, int nSimulate);
public delegate void OnNotifyCommodityListWithTypeNoHandler(short sMarketNo, string bstrStockListData);

public struct SKSTOCKLONG
{
    public string? bstrStockNo;
    public string? bstrStockName;
    public short sDecimal;
    public int nOpen;
    public int nClose;
    public int nBid;
    public int nAsk;
    public int nRef;
    public int nBc;
    public int nAc;
    public int nTickQty;
    public int nTQty;
    public int nDealTime;
    public int nTradingDay;
}

internal static class StubCodes
{
    public const int Success = 0;
    public const int MissingCredentials = 1;
    public const int DataFileUnavailable = 2;
    public const int UnknownSymbol = 3;
    public const int NotMonitoring = 4;

    public static string Describe(int code) => code switch
    {
        Success => "stand-in: success",
        MissingCredentials => "stand-in: login ID or password missing",
        DataFileUnavailable => "stand-in: SKCOM_STUB_DATA does not name a readable file",
        UnknownSymbol => "stand-in: symbol not in the data file",
        NotMonitoring => "stand-in: quote monitor not entered",
        _ => "stand-in: unknown code " + code
    };
}

public class SKCenterLib
{
    public int SKCenterLib_Login(string bstrUserID, string bstrPassword) =>
        string.IsNullOrWhiteSpace(bstrUserID) || string.IsNullOrEmpty(bstrPassword) ? StubCodes.MissingCredentials : StubCodes.Success;

    public int SKCenterLib_GenerateKeyCert(string bstrLogInID, string bstrCustCertID) =>
        string.IsNullOrWhiteSpace(bstrLogInID) || string.IsNullOrWhiteSpace(bstrCustCertID) ? StubCodes.MissingCredentials : StubCodes.Success;

    public string SKCenterLib_GetReturnCodeMessage(int nCode) => StubCodes.Describe(nCode);
}

public class SKReplyLib
{
    // Capital's servers send announcements through this event; the stand-in has none to send.
#pragma warning disable CS0067
    public event OnReplyMessageHandler? OnReplyMessage;
#pragma warning restore CS0067
}

public class SKQuoteLib
{
    private const string DataVariable = "SKCOM_STUB_DATA";
    private const short FuturesMarketNo = 2;
    private const int MarketPriceMarker = int.MaxValue;
    private List<string[]>? _rows;

    public event OnConnectionHandler? OnConnection;
    public event OnNotifyQuoteLongHandler? OnNotifyQuoteLONG;
    public event OnNotifyTicksLongHandler? OnNotifyTicksLONG;
    public event OnNotifyCommodityListWithTypeNoHandler? OnNotifyCommodityListWithTypeNo;

    public int SKQuoteLib_EnterMonitorLONG()
    {
        var path = Environment.GetEnvironmentVariable(DataVariable);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return StubCodes.DataFileUnavailable;
        }

        _rows = File.ReadAllLines(path)
            .Where(line => line.Trim().Length > 0)
            .Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
            .Where(fields => fields.Length >= 8)
            .ToList();
        OnConnection?.Invoke(3001, 0);
        OnConnection?.Invoke(3003, 0);
        return StubCodes.Success;
    }

    public int SKQuoteLib_RequestStockList(short sMarketNo)
    {
        if (_rows is null)
        {
            return StubCodes.NotMonitoring;
        }

        OnNotifyCommodityListWithTypeNo?.Invoke(sMarketNo, string.Join(";", _rows.Select(fields => string.Join(",", fields.Take(4)))) + ";");
        OnNotifyCommodityListWithTypeNo?.Invoke(sMarketNo, "##");
        return StubCodes.Success;
    }

    public int SKQuoteLib_RequestLiveTick(ref short psPageNo, string bstrStockNo)
    {
        var index = IndexOf(bstrStockNo);
        if (index < 0)
        {
            return MissingSymbolCode;
        }

        var fields = _rows![index];
        var now = DateTime.Now;
        OnNotifyTicksLONG?.Invoke(FuturesMarketNo, index, 0, now.Year * 10000 + now.Month * 100 + now.Day, now.Hour * 10000 + now.Minute * 100 + now.Second, 0,
            Price(fields, 5), Price(fields, 6), Price(fields, 4), 0, 0);
        return StubCodes.Success;
    }

    public int SKQuoteLib_RequestStocks(ref short psPageNo, string bstrStockNos)
    {
        var indexes = bstrStockNos.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(IndexOf).ToArray();
        if (indexes.Any(index => index < 0))
        {
            return MissingSymbolCode;
        }

        psPageNo = Math.Max((short)0, psPageNo);
        foreach (var index in indexes)
        {
            OnNotifyQuoteLONG?.Invoke(FuturesMarketNo, index);
        }
        return StubCodes.Success;
    }

    public int SKQuoteLib_GetStockByNoLONG(string bstrStockNo, ref SKSTOCKLONG pSKStockLONG) =>
        Fill(IndexOf(bstrStockNo), ref pSKStockLONG);

    public int SKQuoteLib_GetStockByIndexLONG(short sMarketNo, int nStockIdx, ref SKSTOCKLONG pSKStockLONG) =>
        Fill(_rows is not null && nStockIdx >= 0 && nStockIdx < _rows.Count ? nStockIdx : -1, ref pSKStockLONG);

    public int SKQuoteLib_CancelRequestTicks(string bstrStockNo) =>
        IndexOf(bstrStockNo) < 0 ? StubCodes.UnknownSymbol : StubCodes.Success;

    public int SKQuoteLib_CancelRequestStocks(string bstrStockNos) =>
        bstrStockNos.Split(',', StringSplitOptions.RemoveEmptyEntries).All(symbol => IndexOf(symbol) >= 0)
            ? StubCodes.Success
            : StubCodes.UnknownSymbol;

    public int SKQuoteLib_GetMarketPriceTS() => MarketPriceMarker;

    private int MissingSymbolCode => _rows is null ? StubCodes.NotMonitoring : StubCodes.UnknownSymbol;

    private int IndexOf(string symbol) =>
        _rows?.FindIndex(fields => string.Equals(fields[0], symbol?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? -1;

    private static int Price(string[] fields, int position) => int.TryParse(fields[position], out var value) ? value : 0;

    private int Fill(int index, ref SKSTOCKLONG stock)
    {
        if (index < 0)
        {
            return MissingSymbolCode;
        }

        var fields = _rows![index];
        stock.bstrStockNo = fields[0];
        stock.bstrStockName = fields[1];
        stock.sDecimal = 2;
        stock.nClose = Price(fields, 4);
        stock.nBid = Price(fields, 5);
        stock.nAsk = Price(fields, 6);
        stock.nRef = Price(fields, 7);
        return StubCodes.Success;
    }
}
