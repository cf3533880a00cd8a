using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// A store's Allinpay (收银宝) merchant (table wscpay, procedure wsc_payconfig) and its unified-order calls: form
    /// posts signed with MD5 over the sorted fields and the key, JSON replies signed the same way. The base URL is
    /// the setting VspPayUrl. All state is public so that the handlers can cache it as JSON.
    /// </summary>
    public class VspPayConfig
    {
        public const string DefaultUrl = "https://vsp.allinpay.com/apiweb";
        public static string Url => ConfigurationManager.AppSettings["VspPayUrl"] ?? DefaultUrl;

        public string CUSID { get; set; }
        public string APPID { get; set; }
        public string KEY { get; set; }
        /// <summary>The mini-program's appid (sub_appid) under which the member pays.</summary>
        public string SUB_APPID { get; set; }
        public string NOTIFY_URL { get; set; }

        public VspPayConfig() { }

        /// <summary>Loads the store's merchant. The mini-shop passes applet true and sandbox false, which select nothing more here.</summary>
        public VspPayConfig(IDataProvider db, int storeid, bool applet, bool sandbox)
        {
            DataRow dr = db.ExecuteDataRow("wsc_payconfig", storeid);
            if (dr == null) Func.ThrowExp("店铺没有定义支付参数");
            CUSID = dr["mchid"].ConvertStr();
            APPID = dr["appid"].ConvertStr();
            KEY = dr["paykey"].ConvertStr();
            SUB_APPID = dr["sub_appid"].ConvertStr();
        }

        /// <summary>A mini-program payment (W06) of trxamt fen by the member acct (openid); the reply holds payinfo, or errmsg.</summary>
        public Dictionary<string, string> pay(long trxamt, string reqsn, string remark, string acct)
        {
            var rs = Call("/unitorder/pay", new Dictionary<string, string>
            {
                ["trxamt"] = trxamt.ToString(), ["reqsn"] = reqsn, ["paytype"] = "W06", ["body"] = "商品", ["remark"] = remark,
                ["acct"] = acct, ["sub_appid"] = SUB_APPID, ["notify_url"] = NOTIFY_URL,
            });
            if (rs.TryGetValue("trxstatus", out string st) && st != "0000" && !rs.ContainsKey("errmsg"))
                rs["errmsg"] = "trxstatus " + st;
            return rs;
        }

        /// <summary>The state of the order reqsn: trxstatus always, with errmsg unless it is 0000.</summary>
        public Dictionary<string, string> query(string reqsn)
        {
            var rs = Call("/unitorder/query", new Dictionary<string, string> { ["reqsn"] = reqsn });
            if (!rs.ContainsKey("trxstatus")) rs["trxstatus"] = "";
            if (rs["trxstatus"] != "0000" && !rs.ContainsKey("errmsg")) rs["errmsg"] = "trxstatus " + rs["trxstatus"];
            return rs;
        }

        /// <summary>MD5 of k1=v1&amp;k2=v2... over the fields with a value and key=KEY, sorted by name.</summary>
        internal static string Sign(IDictionary<string, string> fields, string key)
        {
            var all = fields.Where(kv => kv.Key != "sign" && !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
            all["key"] = key;
            return APIFunc.GenerateSign(string.Join("&", all.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)));
        }

        private Dictionary<string, string> Call(string path, Dictionary<string, string> fields)
        {
            fields["cusid"] = CUSID;
            fields["appid"] = APPID;
            fields["version"] = "11";
            fields["randomstr"] = WxPayConfig.GenerateNonceStr();
            fields["signtype"] = "MD5";
            fields["sign"] = Sign(fields, KEY);
            string body = string.Join("&", fields.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Key + "=" + HttpUtility.UrlEncode(kv.Value)));
            var rs = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                WxPayConfig.Post(Url + path, body, "application/x-www-form-urlencoded", 10, null));
            if (rs.TryGetValue("retcode", out string code) && code != "SUCCESS")
            {
                rs["errmsg"] = rs.TryGetValue("retmsg", out string msg) ? msg : code;
                return rs;
            }
            if (!rs.TryGetValue("sign", out string sign) || sign != Sign(rs, KEY))
                Func.ThrowExp("通联支付应答签名错误");
            return rs;
        }
    }
}
