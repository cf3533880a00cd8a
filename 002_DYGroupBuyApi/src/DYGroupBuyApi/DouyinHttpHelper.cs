/*
 * Holds Douyin credentials and the access token in static fields and builds HTTP calls from them.
 * GetAppToken fills AppKey and AppSecret, posts to the token relay through HttpPost, and stores
 * the returned token and its expiry. HttpGet then stamps each request with that token, the client
 * key, a Unix timestamp and a SHA-256 signature, while HttpPost sends only the token header. All
 * of this state is static and shared, so GetAppToken must run before the request methods, and
 * every caller in the process sees the same token.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace DYGroupBuyApi
{ 
    /// <summary>
    /// 抖音帮助类
    /// </summary>
    public class DouyinHttpHelper
    {
        /// <summary>
        /// 回调地址URL
        /// </summary>
        private static string getToken = (System.Configuration.ConfigurationManager.AppSettings["TokenRelay"] ?? "https://token.example") + "/Service/GetToken.ashx";
        /// <summary>
        /// AppKey
        /// </summary>
        public static string AppKey="";
        /// <summary>
        /// AppSecret
        /// </summary>
        public static string AppSecret = "";
        /// <summary>
        /// AccessToken
        /// </summary>
        public static string accessToken = "";
        /// <summary>
        /// Holds the local time at which the last fetched token expires; only GetAppToken writes
        /// it.
        /// </summary>
        public static DateTime apptoken_expires = DateTime.MinValue;
        /// <summary>
        /// 获取APPtoken
        /// </summary>
        public static string GetAppToken(ref string strMsg)
        {
            // Each call sets the credentials, then requests a new token from the relay without
            // checking apptoken_expires. The result is the token on success, the previous
            // accessToken with strMsg set on a non-zero error_code, or an empty string with strMsg
            // set when anything throws.
            AppKey = "YOUR_APP_KEY";
            AppSecret = "YOUR_APP_SECRET";
            try
            {
           
                // The relay is called with an empty body. HttpPost still sends the current
                // accessToken header, which is empty on the first call.
                string result = DouyinHttpHelper.HttpPost(getToken,"");

                // A null or unexpected response leaves commonResponse or its data null, and the
                // resulting NullReferenceException is handled by the catch below.
                var commonResponse = JsonConvert.DeserializeObject<CommonResponse<TokenResponse>>(result);
                if (commonResponse.data.error_code == 0)
                {
                    accessToken = commonResponse.data.access_token;
                    // expires_in is read as seconds: a value of 7200 fetched at 10:00 gives an
                    // expiry of 12:00 local time.
                    apptoken_expires = DateTime.Now.AddSeconds(commonResponse.data.expires_in);

                }
                else
                {
                    // accessToken is left unchanged here, so the method still returns any token
                    // from an earlier success.
                    strMsg = "获取抖音令牌获取失败" + commonResponse.data.description;
                }
            }
            catch (Exception ex)
            {
                strMsg = "获取抖音令牌获取异常" + ex.ToString();
                return "";
            }
            return accessToken;
        }
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long GetTimestamp( DateTime dateTime)
        {
            // Returns seconds since the Unix epoch in UTC. DateTime.Now is converted from local
            // time before subtracting, and Convert.ToInt64 rounds to nearest with ties to even, so
            // a difference of 12.5 s becomes 12.
            TimeSpan ts = dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0);
            return Convert.ToInt64(ts.TotalSeconds);
        }

        /// <summary>
        /// Builds an MD5 signature: parameters are sorted by key with the default string comparer,
        /// each key is followed directly by its value, and AppSecret comes last. Example: {b:"2",
        /// a:"1"} with secret "S" hashes "a1b2S" into 32 lowercase hex characters. A null
        /// dictionary throws ArgumentNullException.
        /// </summary>
        public static string GenerateSignature(Dictionary<string, string> parameters)
        {
            SortedDictionary<string, string> sortedParameters = new SortedDictionary<string, string>(parameters);
            StringBuilder stringMake = new StringBuilder();

            foreach (KeyValuePair<string, string> item in sortedParameters)
            {
                stringMake.Append(item.Key).Append(item.Value);
            }

            stringMake.Append(AppSecret);
            // 计算MD5签名
            using (MD5 md5 = MD5.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes(stringMake.ToString());
                byte[] hashBytes = md5.ComputeHash(data);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// 自定义加密算法
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public static string GenerateSign(long timestamp, string body="")
        {
            // The signed text is the secret, then client_key and timestamp, plus http_body when
            // body is non-empty; null counts as empty. Example: secret "s", key "k", timestamp 100
            // and no body give "s&client_key=k&timestamp=100", which SHA-256 turns into 64
            // lowercase hex characters.
            string stringToSign = "";
            if (string.IsNullOrEmpty(body))
            {
                // TrimEnd strips only trailing ampersands, which matters only when a body itself
                // ends in '&'.
                stringToSign = string.Format("{0}&client_key={1}&timestamp={2}", AppSecret, AppKey, timestamp).TrimEnd('&');
            }
            else
            stringToSign = string.Format("{0}&client_key={1}&timestamp={2}&http_body={3}", AppSecret, AppKey, timestamp,body).TrimEnd('&');
            // 计算SHA256签名
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes(stringToSign);
                byte[] hashBytes = sha256.ComputeHash(data);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        #region 调用抖音接口获取券码信息
        /// <summary>
        /// Posts data as UTF-8 JSON with only the access-token header, without the x-life signature
        /// headers, and returns the response body. Getting the request stream and getting the
        /// response each time out after 20000 ms.
        /// </summary>
        public static string HttpPost(string url, string data)
        {
            try {
                // This assignment changes the protocol for the whole process, not just this
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // 创建POST请求
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Timeout = 20000;
                request.Headers.Add("access-token", accessToken);

                // 添加POST参数
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                // ContentLength counts UTF-8 bytes, which differs from the character count for
                // non-ASCII text such as Chinese.
                request.ContentLength = bytes.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                // 获取响应结果
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // Non-success status codes never reach this line: GetResponse throws WebException
                // for them, and that goes to the catch.
                StreamReader sr = new StreamReader(response.GetResponseStream());
                string result = sr.ReadToEnd();
                response.Close();
                sr.Close();

                request.Abort();
                response.Close();
                return result;
            }
            catch (Exception ex) {
                // 捕获异常
                Console.WriteLine("接口调用异常");
                throw;
            } 
        }
        /// <summary>
        /// 抖音事件方法
        /// </summary>
        /// <param name="url"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static string HttpGet(string url, Dictionary<string, string> query)
        {
            // Performs a signed GET. The current Unix time is signed through GenerateSign with no
            // body and sent with the client key and token as headers; query parameters are not
            // part of the signature.
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                long timestamp = GetTimestamp(DateTime.Now);
                string sign = GenerateSign(timestamp, "");
                UriBuilder builder = new UriBuilder(url);
                if (query != null && query.Count > 0)
                {
                    // Query replaces any query already in url; with a null or empty dictionary,
                    // url is used as given.
                    builder.Query = httpBuildQuery(query); 
                }
                // 创建GET请求
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(builder.ToString()));
                request.ContentType = "application/json";
                request.Method = "Get";
                request.Timeout = 20000;
                // These headers read the static fields, so GetAppToken must have set accessToken,
                // AppKey and AppSecret first.
                request.Headers.Add("access-token", accessToken);
                request.Headers.Add("x-life-clientkey", AppKey);
                request.Headers.Add("x-life-sign", sign);
                request.Headers.Add("x-life-timestamp", timestamp.ToString());
                // 获取响应结果
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                string result = sr.ReadToEnd();
                response.Close();
                sr.Close();

                request.Abort();
                response.Close();
                return result;
            }
            catch (Exception ex)
            {
                // 捕获异常
                Console.WriteLine("抖音接口调用异常");
                throw;
            }
        }


        /// <summary>
        /// Object-valued twin of the string overload, used by GetOrderInfo so page numbers and
        /// timestamps can be passed as numbers. Values are formatted with ToString.
        /// </summary>
        public static string HttpGet(string url, Dictionary<string, object> query)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                long timestamp = GetTimestamp(DateTime.Now);
                string sign = GenerateSign(timestamp, "");
                UriBuilder builder = new UriBuilder(url);
                if (query != null && query.Count > 0)
                {
                    builder.Query = httpBuildQuery(query);
                }
                // 创建GET请求
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(builder.ToString()));
                request.ContentType = "application/json";
                request.Method = "Get";
                request.Timeout = 20000;
                request.Headers.Add("access-token", accessToken);
                request.Headers.Add("x-life-clientkey", AppKey);
                request.Headers.Add("x-life-sign", sign);
                request.Headers.Add("x-life-timestamp", timestamp.ToString());
                // 获取响应结果
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                string result = sr.ReadToEnd();
                response.Close();
                sr.Close();

                request.Abort();
                response.Close();
                return result;
            }
            catch (Exception ex)
            {
                // 捕获异常
                Console.WriteLine("抖音接口调用异常");
                throw;
            }
        }

        /// <summary>
        /// Requests the short link, follows redirects, and returns the fifth segment of the final
        /// address with its trailing slash removed. Example: a final path /a/b/c/d/ gives segments
        /// "/", "a/", "b/", "c/", "d/", so the result is "d". Fewer than five segments returns an
        /// empty string, on success or failure.
        /// </summary>
        public static string GetUrl(string shortLinkUrl)
        {
          
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(shortLinkUrl);
            request.Method = "GET";

            try
            {
                // Address tracks the URI reached after automatic redirects, which is why it is
                // read after GetResponse instead of being taken from shortLinkUrl.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
               
                response.Close();
            }
            catch (WebException)
            {
                // 发生异常表示请求失败，即无法获取实际地址
                if(request.Address.Segments.Length>= 5)
                return request.Address.Segments[4].TrimEnd('/');
               //获取失败
                return "";
            }
            return request.Address.Segments.Length >= 5 ? request.Address.Segments[4].TrimEnd('/') : "";
          
        }


        /// <summary>
        /// Joins pairs as key=value with '&amp;' in enumeration order, URL-encoding only the
        /// values, with spaces becoming '+'. Example: {a:"x y", b:"1"} yields "a=x+y&amp;b=1", and
        /// an empty dictionary yields an empty string.
        /// </summary>
        public static string httpBuildQuery(Dictionary<string, string> query)
        {
            StringBuilder queryString = new StringBuilder();
            bool isFirst = true;

            foreach (KeyValuePair<string, string> pair in query)
            {
                if (!isFirst)
                {
                    queryString.Append("&");
                }
                else
                {
                    isFirst = false;
                }

                queryString.Append(pair.Key).Append("=").Append(WebUtility.UrlEncode(pair.Value));
            }

            return queryString.ToString();
        }
        /// <summary>
        /// QueryString
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static string httpBuildQuery(Dictionary<string, object> query)
        {
            StringBuilder queryString = new StringBuilder();
            bool isFirst = true;

            foreach (KeyValuePair<string, object> pair in query)
            {
                if (!isFirst)
                {
                    queryString.Append("&");
                }
                else
                {
                    isFirst = false;
                }

                // A null value throws NullReferenceException at ToString; a long timestamp prints
                // as plain digits.
                queryString.Append(pair.Key).Append("=").Append(WebUtility.UrlEncode(pair.Value.ToString()));
            }

            return queryString.ToString();
        }
        #endregion


    }
}
