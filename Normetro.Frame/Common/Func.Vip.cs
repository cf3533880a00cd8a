using System.Text.RegularExpressions;

namespace Normetro.Frame.Common
{
    public static partial class Func
    {
        /// <summary>Whether the text is a (signed, possibly decimal) number.</summary>
        public static bool IsDigital(this string s) => s != null && Regex.IsMatch(s, @"^-?\d+(\.\d+)?$");

        /// <summary>Throws the message, formatted with the arguments when there are any.</summary>
        public static void ThrowExp(string msg, params object[] args) => throw new System.Exception(args.Length == 0 ? msg : string.Format(msg, args));
    }
}
