using System;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Normetro.Frame.Common
{
    /// <summary>WeChat's open API for the mini-programs (base URL: setting WeChatApi, default https://api.weixin.qq.com).</summary>
    public partial class WXHelper
    {
        public const string WeChatHost = "https://api.weixin.qq.com";

        public static string WeChatApi => ConfigurationManager.AppSettings["WeChatApi"] ?? WeChatHost;

        /// <summary>A WeChat URL with its host replaced by the WeChatApi setting.</summary>
        public static string Url(string url) => url.StartsWith(WeChatHost) ? WeChatApi + url.Substring(WeChatHost.Length) : url;

        /// <summary>jscode2session: {0} appid, {1} secret, {2} the code of wx.login.</summary>
        public static string JSCODE => WeChatApi + "/sns/jscode2session?appid={0}&secret={1}&js_code={2}&grant_type=authorization_code";

        /// <summary>GETs the URL template filled with the arguments and returns the reply text.</summary>
        public static string GetWXJson(string url, params object[] args)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.DownloadString(string.Format(url, args));
        }

        /// <summary>The mini-program's encrypted user data (AES-128-CBC, PKCS7; all three Base64) as its JSON text.</summary>
        public static string DecryptData(string encryptedData, string sessionKey, string iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Convert.FromBase64String(sessionKey);
                aes.IV = Convert.FromBase64String(iv);
                byte[] data = Convert.FromBase64String(encryptedData);
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
