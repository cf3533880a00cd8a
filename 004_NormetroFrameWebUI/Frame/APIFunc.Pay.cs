using System.Security.Cryptography;
using System.Text;

namespace Normetro.Frame.Common
{
    public static partial class APIFunc
    {
        /// <summary>The MD5 sign of WeChat Pay v2 and Allinpay: MD5 of the UTF-8 text (which ends in key=...), upper-case hex.</summary>
        public static string GenerateSign(string s)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(s)))
                    sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
