using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using LitJson;
using Newtonsoft.Json;
using Normetro.Frame.WinUI;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// Scan-to-pay by the customer's barcode. A paid order answers success with its transaction id, a pending one success
    /// with scale "Timer" (the client then queries), a refused one success false with the reason.
    /// </summary>
    public static partial class APIFunc
    {
        /// <summary>
        /// query "channel.action" for the store's Allinpay merchant (wsc_payconfig), rsts the operator:
        /// 通联支付.Micropay (masterid, amount in yuan, barcode, subject, storeid), 通联分账.Pay (amount, masterid, barcode, subject,
        /// storeid; split by the rule of the token's company, else of the store's, sysparm 4271), and their .Query (masterid, storeid).
        /// </summary>
        public static JsonOut EPAY(JsonIn jsin)
        {
            bool split = jsin.query == "通联分账.Pay";
            switch (jsin.query)
            {
                case "通联支付.Micropay":
                case "通联分账.Pay":
                    string masterid = Arg(jsin, split ? 1 : 0), amount = Arg(jsin, split ? 0 : 1);
                    var cfg = new VspPayConfig(DB, Arg(jsin, 4).ConvertInt(), false, false);
                    var f = new Dictionary<string, string> { ["trxamt"] = ((long)Math.Round(amount.ConvertMoney() * 100)).ToString(), ["reqsn"] = masterid,
                        ["authcode"] = Arg(jsin, 2), ["body"] = Arg(jsin, 3), ["remark"] = jsin.rsts.ToString() };
                    if (split) f["asinfo"] = Parm(jsin.token.IsNull() ? DB.ExecuteScalarStr("select cid from wscpay where storeid=:1", Arg(jsin, 4)).ConvertInt() : TokenCid(jsin), 4271);
                    return VspState(Vsp(cfg, "/unitorder/scanqrpay", f));
                case "通联支付.Query":
                case "通联分账.Query":
                    JsonOut state = VspState(Vsp(new VspPayConfig(DB, Arg(jsin, 1).ConvertInt(), false, false), "/tranx/query",
                        new Dictionary<string, string> { ["reqsn"] = Arg(jsin, 0) }));
                    // a query succeeds only once paid: webapi's apos_query posts the sale on success
                    return state.scale == "Timer" ? new JsonOut { error = "交易处理中" } : state;
            }
            Func.ThrowExp("不支持的支付方式：" + jsin.query);
            return null;
        }

        private static JsonOut VspState(Dictionary<string, string> rs)
        {
            string st = rs.TryGetValue("trxstatus", out string s) ? s : "";
            if (st == "0000") return new JsonOut(rs["trxid"]);
            if (st == "2000" || st == "2008") return new JsonOut("Timer");
            return new JsonOut { error = rs.TryGetValue("errmsg", out s) ? s : "支付失败 " + st };
        }

        private static Dictionary<string, string> Vsp(VspPayConfig cfg, string path, Dictionary<string, string> f)
        {
            f["cusid"] = cfg.CUSID;
            f["appid"] = cfg.APPID;
            f["version"] = "11";
            f["randomstr"] = Guid.NewGuid().ToString("N");
            f["signtype"] = "MD5";
            f["sign"] = GenerateSign(string.Join("&", f.Where(kv => !string.IsNullOrEmpty(kv.Value)).Concat(new[] { new KeyValuePair<string, string>("key", cfg.KEY) })
                .OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)));
            string body = string.Join("&", f.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Key + "=" + HttpUtility.UrlEncode(kv.Value)));
            var rs = JsonConvert.DeserializeObject<Dictionary<string, string>>(APITest.PostHttpJS(body, VspPayConfig.Url + path, "application/x-www-form-urlencoded"));
            if (rs["retcode"] != "SUCCESS") Func.ThrowExp(rs["retmsg"]);
            return rs;
        }

        /// <summary>
        /// The auto-debit through 收钱吧 (setting SqbApiUrl) with the company's terminal (sysparm 4261 sn, 4262 key):
        /// query Pay (masterid, amount in yuan, barcode, subject) or Query (masterid).
        /// </summary>
        public static JsonOut PAYSQB(JsonIn jsin)
        {
            int cid = TokenCid(jsin);
            var req = new JsonData();
            req["terminal_sn"] = Parm(cid, 4261);
            req["client_sn"] = Arg(jsin, 0);
            if (jsin.query == "Pay")
            {
                req["total_amount"] = ((long)Math.Round(Arg(jsin, 1).ConvertMoney() * 100)).ToString();
                req["dynamic_id"] = Arg(jsin, 2);
                req["subject"] = Arg(jsin, 3);
                req["operator"] = jsin.rsts.ToString();
            }
            else if (jsin.query != "Query") Func.ThrowExp("不支持的收钱吧操作：" + jsin.query);
            string body = req.ToJson();
            JsonData r = PostJson(Setting("SqbApiUrl", "https://vsi-api.shouqianba.com") + "/upay/v2/" + jsin.query.ToLower(), body,
                new WebHeaderCollection { [HttpRequestHeader.Authorization] = req["terminal_sn"] + " " + Md5(body + Parm(cid, 4262)) });
            if (r["result_code"].ToString() != "200") Func.ThrowExp("收钱吧：" + r["error_message"]);
            JsonData biz = r["biz_response"];
            string status = ((System.Collections.IDictionary)biz).Contains("data") ? biz["data"]["order_status"].ToString() : "";
            if (status == "PAID") return new JsonOut(biz["data"]["sn"].ToString());
            if (status == "CREATED" || biz["result_code"].ToString().EndsWith("IN_PROGRESS")) return new JsonOut("Timer");
            return new JsonOut { error = "收钱吧：" + (((System.Collections.IDictionary)biz).Contains("error_message") ? biz["error_message"].ToString() : biz["result_code"].ToString()) };
        }
    }
}
