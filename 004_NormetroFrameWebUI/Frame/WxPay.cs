/*
 * Builds, signs and posts WeChat Pay v2 requests and parses the XML replies. WxPayData keeps its
 * fields in ordinal key order, so ToXml and MakeSign walk them the same way. WxPayConfig adds the
 * merchant's fields, and Call then adds nonce_str and sign last, because MakeSign covers every
 * other field. Unified order and order query replies are checked against the same key, while
 * transfers attach the merchant certificate and skip that check.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;

namespace Normetro.Frame.Common
{
    /// <summary>A WeChat Pay v2 request or reply: fields sorted by name, as XML.</summary>
    public class WxPayData
    {
        /// <summary>
        /// Ordinal comparison orders keys by character code, which is the ascending order the sign
        /// string needs; setting an existing key replaces its value.
        /// </summary>
        private readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>(StringComparer.Ordinal);

        public void SetValue(string key, object value) => values[key] = value;

        public object GetValue(string key) => values.TryGetValue(key, out object v) ? v : null;

        public bool IsSet(string key) => values.ContainsKey(key);

        public decimal GetMoney(string key) => GetValue(key).ConvertMoney();

        /// <summary>return_code and result_code are both SUCCESS.</summary>
        public bool Success => Str("return_code") == "SUCCESS" && Str("result_code") == "SUCCESS";

        /// <summary>
        /// When return_code is not SUCCESS the call itself failed and return_msg explains it;
        /// otherwise a non-empty err_code_des wins, e.g. result_code FAIL with err_code_des set
        /// shows err_code_des.
        /// </summary>
        public string ErrMsg => Str("return_code") != "SUCCESS" || Str("err_code_des").Length == 0 ? Str("return_msg") : Str("err_code_des");

        private string Str(string key) => GetValue(key).ConvertStr();

        public string ToXml()
        {
            var sb = new StringBuilder("<xml>");
            // Null values are skipped with the same test MakeSign uses, so the sent fields and the
            // signed fields match; each value goes inside CDATA as its ToString.
            foreach (var kv in values.Where(kv => !kv.Value.IsNull()))
                sb.Append("<").Append(kv.Key).Append("><![CDATA[").Append(kv.Value).Append("]]></").Append(kv.Key).Append(">");
            return sb.Append("</xml>").ToString();
        }

        internal static WxPayData FromXml(string xml)
        {
            // A null resolver keeps the parser from fetching external DTDs or entities named in
            // the reply.
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            var data = new WxPayData();
            // Only direct child elements of the root become fields, each as its text; a repeated
            // name keeps the last one.
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                if (n is XmlElement) data.SetValue(n.Name, n.InnerText);
            return data;
        }

        /// <summary>The sign of the fields other than sign that have a value: k1=v1&amp;k2=v2&amp;key=KEY.</summary>
        internal string MakeSign(string key)
        {
            // Example: appid=a, mch_id=1, nonce_str=n and sign=s join as
            // appid=a&mch_id=1&nonce_str=n, then &key= and the key are appended; values are not
            // URL-encoded.
            string s = string.Join("&", values.Where(kv => kv.Key != "sign" && !kv.Value.IsNull()).Select(kv => kv.Key + "=" + kv.Value));
            return APIFunc.GenerateSign(s + "&key=" + key);
        }
    }

    /// <summary>
    /// A store's WeChat Pay v2 merchant (table wscpay, procedure wsc_payconfig) and its calls. The base URL is the
    /// setting WxPayUrl. All state is public so that the handlers can cache it as JSON.
    /// </summary>
    public class WxPayConfig
    {
        public const string DefaultUrl = "https://api.mch.weixin.qq.com";
        public static string Url => ConfigurationManager.AppSettings["WxPayUrl"] ?? DefaultUrl;

        public string APPID { get; set; }
        public string MCHID { get; set; }
        public string KEY { get; set; }
        public string NOTIFY_URL { get; set; }
        /// <summary>The merchant certificate (PKCS#12, base64) and its password, for the transfers.</summary>
        public string CERT { get; set; }
        public string CERTPWD { get; set; }

        public WxPayConfig() { }

        /// <summary>Loads the store's merchant; the certificate too when withCert. The mini-shop passes applet true and sandbox false, which select nothing more here.</summary>
        public WxPayConfig(IDataProvider db, int storeid, bool applet, bool withCert, bool sandbox)
        {
            DataRow dr = db.ExecuteDataRow("wsc_payconfig", storeid);
            if (dr == null) Func.ThrowExp("店铺没有定义支付参数");
            APPID = dr["appid"].ConvertStr();
            MCHID = dr["mchid"].ConvertStr();
            KEY = dr["paykey"].ConvertStr();
            // Without withCert, CERT stays null and Transfers cannot decode it; NOTIFY_URL is
            // never loaded here, so callers set it before UnifiedOrder.
            if (withCert)
            {
                CERT = dr["cert"].ConvertStr();
                CERTPWD = dr["certpwd"].ConvertStr();
            }
        }

        public WxPayData UnifiedOrder(WxPayData data, int timeout = 6)
        {
            data.SetValue("appid", APPID);
            data.SetValue("mch_id", MCHID);
            data.SetValue("notify_url", NOTIFY_URL);
            data.SetValue("spbill_create_ip", ClientIp());
            return Call("/pay/unifiedorder", data, timeout, null, true);
        }

        public WxPayData OrderQuery(WxPayData data, int timeout = 6)
        {
            data.SetValue("appid", APPID);
            data.SetValue("mch_id", MCHID);
            return Call("/pay/orderquery", data, timeout, null, true);
        }

        /// <summary>Pays openid the amount (fen) from the merchant's balance, with the merchant certificate.</summary>
        public WxPayData Transfers(WxPayData data)
        {
            data.SetValue("mch_appid", APPID);
            data.SetValue("mchid", MCHID);
            // The merchant id, then the local time as yyyyMMddHHmmss, then a number from 1000 to
            // 9998, since Next excludes its upper bound.
            data.SetValue("partner_trade_no", MCHID + DateTime.Now.ToString("yyyyMMddHHmmss") + new Random().Next(1000, 9999));
            data.SetValue("check_name", "NO_CHECK");
            data.SetValue("spbill_create_ip", ClientIp());
            var cert = new X509Certificate2(Convert.FromBase64String(CERT), CERTPWD);
            // A 10-second timeout, and false so that the reply's sign is not checked.
            return Call("/mmpaymkttransfers/promotion/transfers", data, 10, cert, false);
        }

        /// <summary>
        /// Whole seconds since the Unix epoch, truncated.
        /// </summary>
        public string GenerateTimeStamp() => ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();

        internal static string GenerateNonceStr() => Guid.NewGuid().ToString("N");

        private WxPayData Call(string path, WxPayData data, int timeout, X509Certificate2 cert, bool signedReply)
        {
            // nonce_str goes in before signing so that the sign covers it; any sign already
            // present is overwritten.
            data.SetValue("nonce_str", GenerateNonceStr());
            data.SetValue("sign", data.MakeSign(KEY));
            WxPayData rs = WxPayData.FromXml(Post(Url + path, data.ToXml(), "text/xml", timeout, cert));
            // A reply whose return_code is not SUCCESS is returned unchecked so that ErrMsg can
            // show it; otherwise the reply's fields other than sign are re-signed with KEY and
            // compared.
            if (signedReply && rs.GetValue("return_code").ConvertStr() == "SUCCESS" && rs.GetValue("sign").ConvertStr() != rs.MakeSign(KEY))
                Func.ThrowExp("微信支付应答签名错误");
            return rs;
        }

        /// <summary>
        /// Outside a request HttpContext.Current is null, and the loopback address is sent.
        /// </summary>
        private static string ClientIp() => HttpContext.Current?.Request.UserHostAddress ?? "127.0.0.1";

        internal static string Post(string url, string body, string contentType, int timeout, X509Certificate2 cert)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            // Timeout is in milliseconds, so the default of 6 seconds becomes 6000.
            req.Timeout = timeout * 1000;
            if (cert != null) req.ClientCertificates.Add(cert);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
