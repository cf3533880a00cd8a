// Stand-in for Allinpay's 收银宝 unified order (vsp.allinpay.com/apiweb), served under /vsp.allinpay.com/apiweb:
// unitorder/pay (the mini-program payment W06, answering payinfo) and unitorder/query, form posts signed with MD5
// over the sorted fields and the key, JSON replies signed the same way. Orders live in memory and stay 2008 (交易处理中)
// until a test calls /vsp.allinpay.com/stand-in/pay?reqsn=X[&trxstatus=S][&notify=1], which sets the status
// (default 0000) and, with notify, posts the notification form to the order's notify_url.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace OpenApiServer
{
    public static class Allinpay
    {
        /// <summary>The merchants (cusid → key) of the sample data.</summary>
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string> { ["990581007426001"] = "vspsamplekey01", ["990581007426012"] = "vspsamplekey12" };
        private static readonly Dictionary<string, Dictionary<string, string>> orders = new Dictionary<string, Dictionary<string, string>>();
        private static readonly object gate = new object();
        private static int serial;

        internal static string Sign(Dictionary<string, string> f, string key)
        {
            var all = f.Where(kv => kv.Key != "sign" && kv.Value != "").ToDictionary(kv => kv.Key, kv => kv.Value);
            all["key"] = key;
            return WeChatPay.Md5(string.Join("&", all.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)));
        }

        private static Dictionary<string, string> Form(string body) =>
            body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");

        private static string Get(this Dictionary<string, string> f, string k) => f.TryGetValue(k, out string v) ? v : "";

        /// <summary>Reads and checks the signed form; replies FAIL and returns null when it is not good.</summary>
        internal static Dictionary<string, string> Read(HttpListenerContext ctx, out string key)
        {
            var f = Form(Program.Body(ctx));
            // Only the two merchants in keys are known here, so any other cusid is refused with
            // 商户不存在, whereas the real service accepts every merchant registered with it.
            if (!keys.TryGetValue(f.Get("cusid"), out key))
                Program.Reply(ctx, JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = "商户不存在" }));
            else if (f.Get("sign") != Sign(f, key))
                Program.Reply(ctx, JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = "签名错误" }));
            else return f;
            return null;
        }

        private static void Answer(HttpListenerContext ctx, Dictionary<string, string> f, string key, Dictionary<string, string> fields)
        {
            var r = new Dictionary<string, string> { ["retcode"] = "SUCCESS", ["cusid"] = f["cusid"], ["appid"] = f.Get("appid"),
                ["randomstr"] = Guid.NewGuid().ToString("N").Substring(0, 12) };
            foreach (var kv in fields) r[kv.Key] = kv.Value;
            r["sign"] = Sign(r, key);
            Program.Reply(ctx, JsonConvert.SerializeObject(r));
        }

        private static Dictionary<string, string> State(Dictionary<string, string> o)
        {
            var r = new Dictionary<string, string> { ["trxid"] = o["trxid"], ["reqsn"] = o["reqsn"], ["trxstatus"] = o["trxstatus"],
                ["trxamt"] = o["trxamt"], ["trxcode"] = "VSP501" };
            if (o["trxstatus"] == "0000") r["fintime"] = o["fintime"];
            else r["errmsg"] = o["trxstatus"] == "2008" ? "交易处理中,请查询交易" : "交易失败";
            return r;
        }

        [Route("/vsp.allinpay.com/apiweb/unitorder/pay")]
        static void Pay(HttpListenerContext ctx)
        {
            var f = Read(ctx, out string key);
            if (f == null) return;
            string missing = new[] { "trxamt", "reqsn", "paytype", "acct", "sub_appid" }.FirstOrDefault(k => f.Get(k) == "");
            if (missing != null) { Program.Reply(ctx, JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = missing + "不能为空" })); return; }
            Dictionary<string, string> o;
            lock (gate)
            {
                string id = f["cusid"] + "/" + f["reqsn"];
                if (orders.TryGetValue(id, out o))
                    { Answer(ctx, f, key, new Dictionary<string, string> { ["reqsn"] = f["reqsn"], ["trxstatus"] = "3999", ["errmsg"] = "订单号重复" }); return; }
                orders[id] = o = new Dictionary<string, string>(f) { ["trxid"] = "2612" + (++serial).ToString("00000000"), ["trxstatus"] = "2008" };
            }
            string prepay = "prepay_id=wx" + DateTime.Now.ToString("yyyyMMddHHmmss") + o["trxid"];
            var info = new Dictionary<string, string> { ["appId"] = f["sub_appid"], ["timeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["nonceStr"] = Guid.NewGuid().ToString("N"), ["package"] = prepay, ["signType"] = "MD5" };
            info["paySign"] = WeChatPay.Md5(string.Join("&", info.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)) + "&key=" + key);
            Answer(ctx, f, key, new Dictionary<string, string> { ["trxid"] = o["trxid"], ["reqsn"] = o["reqsn"], ["trxstatus"] = "0000",
                ["payinfo"] = JsonConvert.SerializeObject(info) });
        }

        [Route("/vsp.allinpay.com/apiweb/unitorder/query")]
        static void Query(HttpListenerContext ctx)
        {
            var f = Read(ctx, out string key);
            if (f == null) return;
            lock (gate)
                Answer(ctx, f, key, orders.TryGetValue(f["cusid"] + "/" + f.Get("reqsn"), out var o) ? State(o)
                    : new Dictionary<string, string> { ["trxstatus"] = "1001", ["errmsg"] = "交易不存在" });
        }

        /// <summary>The test's own call: sets the order's status and, with notify=1, posts the notification; answers the status and the notify reply.</summary>
        [Route("/vsp.allinpay.com/stand-in/pay")]
        static void MarkPaid(HttpListenerContext ctx)
        {
            string reqsn = ctx.Request.QueryString["reqsn"], status = ctx.Request.QueryString["trxstatus"] ?? "0000";
            Dictionary<string, string> o, note = null;
            lock (gate)
            {
                o = orders.Values.FirstOrDefault(x => x["reqsn"] == reqsn);
                if (o == null) { Program.Reply(ctx, "{\"error\":\"no order\"}", 404); return; }
                o["trxstatus"] = status;
                o["fintime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                if (ctx.Request.QueryString["notify"] == "1")
                {
                    note = new Dictionary<string, string> { ["appid"] = o["appid"], ["cusid"] = o["cusid"], ["trxcode"] = "VSP501",
                        ["trxid"] = o["trxid"], ["trxamt"] = o["trxamt"], ["cusorderid"] = reqsn, ["trxstatus"] = status,
                        ["trxreserved"] = o.Get("remark"), ["acct"] = o["acct"], ["paytime"] = o["fintime"], ["signtype"] = "MD5" };
                    note["sign"] = Sign(note, keys[o["cusid"]]);
                }
            }
            string reply = note == null ? null : WeChatPay.Notify(o["notify_url"],
                string.Join("&", note.Select(kv => kv.Key + "=" + WebUtility.UrlEncode(kv.Value))), "application/x-www-form-urlencoded");
            Program.Reply(ctx, JsonConvert.SerializeObject(new { trxstatus = status, notified = reply }));
        }
    }
}
