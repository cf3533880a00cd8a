using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace Normetro.Frame.Common
{
    /// <summary>Helpers of the order pages.</summary>
    public static partial class Func
    {
        /// <summary>Hexadecimal text as a number (0 when it is not one).</summary>
        public static int Str2Hex(string s) => int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int i) ? i : 0;

        public static int ToInt(this string s) => s.ConvertInt();

        /// <summary>The address of the web client being served, or else this machine's first IPv4 address.</summary>
        public static string IPHost => HttpContext.Current?.Request.UserHostAddress
            ?? Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";
    }
}
