/*
 * Maps a login result code to whether quote setup may proceed, whether quote paths need checking,
 * and which failure reason and message to report.
 */
namespace CapitalFutures.PriceProvider;

public static class CapitalFuturesLoginPolicy
{
    public static bool CanAttemptQuoteInitialization(int loginCode)
    {
        // Code 0 passes here but not in RequiresQuotePathValidation; 2003 and 600 to 699 pass
        // both.
        return loginCode is 0 or 2003 || loginCode is >= 600 and <= 699;
    }

    public static bool RequiresQuotePathValidation(int loginCode)
    {
        return loginCode == 2003 || loginCode is >= 600 and <= 699;
    }

    public static string GetFailureReasonCode(int? loginCode)
    {
        // Null, like any code except 1097, gives the generic failure reason.
        return loginCode == 1097
            ? "login_server_unreachable"
            : "login_failed";
    }

    public static string GetFailureDetail(int? loginCode)
    {
        return loginCode == 1097
            ? "群益登入主機連線失敗，請檢查 Server 防火牆、hosts 與網路環境"
            : "群益期貨 API 登入失敗";
    }
}
