/*
 * Null-tolerant conversions that read column values or request fields in one call, treating null,
 * DBNull and empty text as missing and returning a default then. The exception helpers unwrap to
 * the innermost exception for the message shown to users.
 */
using System;
using System.Globalization;

namespace Normetro.Frame.Common
{
    /// <summary>Conversion and error helpers, usable as Func.X(o) and as o.X().</summary>
    public static partial class Func
    {
        /// <summary>
        /// Any object whose ToString is empty also counts as null.
        /// </summary>
        public static bool IsNull(this object o) => o == null || o is DBNull || o.ToString().Length == 0;

        public static string ConvertStr(this object o) => o == null || o is DBNull ? "" : o.ToString();

        public static int ConvertInt(this object o) => ConvertInt(o, 0);

        public static int ConvertInt(this object o, int def)
        {
            if (o.IsNull()) return def;
            // Non-string numbers go through Convert, which rounds half to even (2.5 gives 2). Text
            // parses as a decimal with invariant culture and the cast truncates, so "2.7" gives 2
            // and "1,234" gives 1234.
            if (o is IConvertible && !(o is string))
                try { return Convert.ToInt32(o); } catch { return def; }
            return decimal.TryParse(o.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? (int)d : def;
        }

        public static decimal ConvertMoney(this object o)
        {
            if (o.IsNull()) return 0m;
            if (o is IConvertible && !(o is string))
                try { return Convert.ToDecimal(o); } catch { return 0m; }
            return decimal.TryParse(o.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
        }

        public static bool ConvertFlg(this object o)
        {
            if (o is bool b) return b;
            string s = o.ConvertStr().Trim().ToLowerInvariant();
            // Only 1, true, y or yes, in any case and with surrounding spaces, count as true;
            // anything else, null included, is false.
            return s == "1" || s == "true" || s == "y" || s == "yes";
        }

        public static DateTime ConvertDate(this object o)
        {
            if (o is DateTime d) return d;
            // Text parses with the current culture, and missing or unreadable text gives
            // DateTime.MinValue.
            return DateTime.TryParse(o.ConvertStr(), out d) ? d : DateTime.MinValue;
        }

        public static void ThrowExp(string msg) => throw new Exception(msg);

        public static Exception GetInner(this Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        /// <summary>The message a user is shown: the innermost one, without an "ORA-nnnnn: " prefix.</summary>
        public static string GetErrMsg(this Exception e)
        {
            string msg = e.GetInner().Message;
            // "ORA-20001: Stock short" followed by a newline and further lines yields "Stock
            // short": the first 11 characters are cut, along with everything from the first
            // newline. A message of 11 characters or fewer is kept whole.
            if (msg.StartsWith("ORA-") && msg.Length > 11)
                msg = msg.IndexOf('\n') > 11 ? msg.Substring(11, msg.IndexOf('\n') - 11) : msg.Substring(11);
            return msg;
        }
    }
}
