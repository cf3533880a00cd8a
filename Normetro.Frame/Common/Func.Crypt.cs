/*
 * Two reversible ciphers with fixed keys and IVs share one transform helper. Encrypt/Decrypt run
 * DES in .NET's default CBC mode with PKCS7 padding and carry the ciphertext as hex, while
 * EncryptImp/DecryptImp run AES the same way and carry it as Base64. Null or empty input gives an
 * empty string in either direction.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The framework's two reversible ciphers: Encrypt/Decrypt, the password cipher (sysuser.loginpswd holds
    /// Encrypt(plain), as upper-case hex), and EncryptImp/DecryptImp, the one offered to clients (Base64).
    /// </summary>
    public static partial class Func
    {
        /// <summary>
        /// DES needs an 8-byte key and IV, and each of these ASCII strings is exactly 8 bytes.
        /// </summary>
        private static readonly byte[] pswdKey = Encoding.ASCII.GetBytes("NmFr#Pwd"), pswdIV = Encoding.ASCII.GetBytes("Pwd@2008");
        /// <summary>
        /// A 32-byte key makes this AES-256, and the IV is the 16 bytes AES requires.
        /// </summary>
        private static readonly byte[] impKey = Encoding.ASCII.GetBytes("Normetro.Frame.Imp#Key:2008/AES!"),
            impIV = Encoding.ASCII.GetBytes("Normetro.ImpIV16");

        /// <summary>
        /// BitConverter writes "0A-FF", and removing the dashes leaves "0AFF".
        /// </summary>
        public static string Encrypt(this string s) =>
            s.IsNull() ? "" : BitConverter.ToString(Crypt(DES.Create(), pswdKey, pswdIV, Encoding.UTF8.GetBytes(s), true)).Replace("-", "");

        public static string Decrypt(this string s)
        {
            if (s.IsNull()) return "";
            // Two hex digits make one byte, so "0AFF" gives {0x0A, 0xFF}; an odd last digit is
            // ignored and a non-hex pair throws.
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return Encoding.UTF8.GetString(Crypt(DES.Create(), pswdKey, pswdIV, b, false));
        }

        public static string EncryptImp(string s) =>
            s.IsNull() ? "" : Convert.ToBase64String(Crypt(Aes.Create(), impKey, impIV, Encoding.UTF8.GetBytes(s), true));

        public static string DecryptImp(string s) =>
            s.IsNull() ? "" : Encoding.UTF8.GetString(Crypt(Aes.Create(), impKey, impIV, Convert.FromBase64String(s), false));

        private static byte[] Crypt(SymmetricAlgorithm alg, byte[] key, byte[] iv, byte[] data, bool encrypt)
        {
            // The algorithm is disposed here, so every caller passes a fresh instance from Create.
            using (alg)
            using (ICryptoTransform t = encrypt ? alg.CreateEncryptor(key, iv) : alg.CreateDecryptor(key, iv))
                return t.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
