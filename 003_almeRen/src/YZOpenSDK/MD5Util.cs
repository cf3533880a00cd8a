/*
 * Computes the MD5 digest of a string's UTF-8 bytes and returns it as lowercase hex, two digits
 * per byte, so every result is 32 characters long.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace YZOpenSDK
{
    public class MD5Util
    {
        private MD5Util()
        {

        }

        public static string Hash(string input)
        {
            MD5 md5 = new MD5CryptoServiceProvider();

            byte[] secretBytes = UTF8Encoding.UTF8.GetBytes(input);
            byte[] hasBytes = md5.ComputeHash(secretBytes);
            StringBuilder sb = new StringBuilder("");

            for (int i = 0; i < hasBytes.Length; i++)
            {
                int temp = hasBytes[i];
                if (temp < 0)
                {
                    temp += 256;
                }
                // Pads values below 16, e.g. byte 10 becomes "0a" instead of "a".
                if (temp < 16)
                {
                    sb.Append("0");
                }
                sb.Append(temp.ToString("x"));
            }
            return sb.ToString();
        }
    }
}
