/*
 * Formatting helpers that turn a byte count into a scaled size string, a date string into
 * MM/dd/yyyy text, and an address string into an IPv6 check. Each method is static, keeps no state
 * and returns null or false on input it cannot handle instead of throwing.
 */
using System.Globalization;
using System.Management;
using System.Net;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

public class WMIConverter
{
    public static string ConvertBytesToString(ulong bytes)
    {
        var ScaleList = new[] { "bytes", "KB", "MB", "GB", "TB" };
        var i = 0;
        double convert = bytes;
        // Divides by 1024 until the value is below 1024 or the scale reaches TB; 1536 gives
        // convert 1.5 and i 1, printed as "1.5 KB" by the 0.# format.
        for (i = 0; i < ScaleList.Length - 1 && bytes >= 1024; i++, bytes /= 1024)
            convert = bytes / 1024.0;
        return $"{convert:0.#} {ScaleList[i]}";
    }

    public static string? ConvertToDateTime(string stringValue)
    {
        DateTime dateTime;

        try
        {
            if (!string.IsNullOrEmpty(stringValue))
            {
                // Exactly eight digits in year, month, day order are required; null or empty input
                // skips parsing and returns null.
                dateTime = DateTime.ParseExact(stringValue, "yyyyMMdd", CultureInfo.InvariantCulture);
                return dateTime.ToString("MM/dd/yyyy");
            }
        }
        catch (Exception)
        {
            // The fallback for input that is not yyyyMMdd parses with the current culture and
            // returns null when that also fails.
            if (DateTime.TryParse(stringValue, out dateTime))
                return dateTime.ToString("MM/dd/yyyy");
        }

        return null;
    }

    public static bool IsIPv6Address(string input)
    {
        var isIPv6 = false;

        try
        {
            if (IPAddress.TryParse(input, out var ipAddress))
            {
                switch (ipAddress.AddressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork:
                        isIPv6 = false;
                        break;
                    case System.Net.Sockets.AddressFamily.InterNetworkV6:
                        isIPv6 = true;
                        break;
                    default:
                        isIPv6 = false;
                        break;
                }
            }
        }
        catch (Exception)
        {
        }

        return isIPv6;
    }
}
