/*
 * Reports whether any argument is --show, matched case-insensitively. A null array or no match
 * keeps the main window hidden.
 */
namespace CapitalFutures.PriceProvider
{
    public static class CapitalFuturesStartupMode
    {
        public static bool ShouldShowMainWindow(string[] args)
        {
            if (args is null)
            {
                return false;
            }

            foreach (var argument in args)
            {
                if (string.Equals(argument, "--show", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
