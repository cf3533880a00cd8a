// Stand-in for WeChat Pay v2 (api.mch.weixin.qq.com), served under /api.mch.weixin.qq.com: the unified order
// (pay/unifiedorder), the order query (pay/orderquery) and the transfer to a member's balance
// (mmpaymkttransfers/promotion/transfers), XML signed with MD5 and the merchant's key. Orders live in memory and stay
// NOTPAY until a test calls /api.mch.weixin.qq.com/stand-in/pay?out_trade_no=X[&trade_state=S][&notify=1], which
// sets the state (default SUCCESS) and, with notify, posts the payment notification to the order's notify_url.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace OpenApiServer
{
    public static class WeChatPay
    {
        /// <summary>The merchants (mch_id → key) of the sample data.</summary>
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string> { ["1900000101"] = "wxpaysamplekey0123456789abcdef01" };
        private static readonly Dictionary<string, Dictionary<string, string>> orders = new Dictionary<string, Dictionary<string, string>>();
        private static readonly object gate = new object();
        private static int serial;

        public static string Md5(string s) =>
            string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("X2")));

        private static string Sign(Dictionary<string, string> f, string key) =>
            Md5(string.Join("&", f.Where(kv => kv.Key != "sign" && kv.Value != "").OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value)) + "&key=" + key);

        private static string Xml(Dictionary<string, string> f) =>
            new XElement("xml", f.Select(kv => new XElement(kv.Key, new XCData(kv.Value)))).ToString(SaveOptions.DisableFormatting);

        private static string Fail(string msg) => Xml(new Dictionary<string, string> { ["return_code"] = "FAIL", ["return_msg"] = msg });

        /// <summary>Reads and checks the signed request; replies FAIL and returns null when it is not good.</summary>
        private static Dictionary<string, string> Read(HttpListenerContext ctx, string mchField, out string key)
        {
            key = null;
            Dictionary<string, string> f;
            try { f = XElement.Parse(Program.Body(ctx)).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value); }
            catch (Exception) { Program.Reply(ctx, Fail("XML格式错误"), 200, "text/xml"); return null; }
            if (!f.TryGetValue(mchField, out string mch) || !keys.TryGetValue(mch, out key))
                Program.Reply(ctx, Fail("mch_id参数格式错误"), 200, "text/xml");
            else if (!f.TryGetValue("sign", out string sign) || sign != Sign(f, key))
                Program.Reply(ctx, Fail("签名错误"), 200, "text/xml");
            else return f;
            return null;
        }

        private static void Answer(HttpListenerContext ctx, Dictionary<string, string> f, string key, Dictionary<string, string> fields)
        {
            var r = new Dictionary<string, string> { ["return_code"] = "SUCCESS", ["return_msg"] = "OK", ["appid"] = f["appid"],
                ["mch_id"] = f["mch_id"], ["nonce_str"] = Guid.NewGuid().ToString("N") };
            foreach (var kv in fields) r[kv.Key] = kv.Value;
            r["sign"] = Sign(r, key);
            Program.Reply(ctx, Xml(r), 200, "text/xml");
        }

        private static Dictionary<string, string> Error(string code, string des) =>
            new Dictionary<string, string> { ["result_code"] = "FAIL", ["err_code"] = code, ["err_code_des"] = des };

        [Route("/api.mch.weixin.qq.com/pay/unifiedorder")]
        static void UnifiedOrder(HttpListenerContext ctx)
        {
            var f = Read(ctx, "mch_id", out string key);
            if (f == null) return;
            // openid is required here for every trade type, while the real unified order asks for
            // it only when trade_type is JSAPI.
            string missing = new[] { "appid", "body", "out_trade_no", "total_fee", "spbill_create_ip", "notify_url", "trade_type", "openid" }
                .FirstOrDefault(k => !f.ContainsKey(k) || f[k] == "");
            if (missing != null) { Program.Reply(ctx, Fail("缺少参数" + missing), 200, "text/xml"); return; }
            lock (gate)
            {
                string id = f["mch_id"] + "/" + f["out_trade_no"];
                if (orders.TryGetValue(id, out var o) && o["trade_state"] == "SUCCESS")
                    { Answer(ctx, f, key, Error("ORDERPAID", "该订单已支付")); return; }
                // Here, an out_trade_no sent again with a different total_fee replaces the order
                // and gets a new prepay_id. The real service refuses a reused order number that
                // comes with changed parameters.
                if (o == null || o["total_fee"] != f["total_fee"])
                {
                    orders[id] = o = new Dictionary<string, string>(f) { ["trade_state"] = "NOTPAY", ["prepay_id"] = "wx" + DateTime.Now.ToString("yyyyMMddHHmmss") + ++serial };
                    o.Remove("sign");
                }
                // The reply always says trade_type JSAPI and never carries a code_url, whatever
                // trade_type was requested. The real service answers with the requested type, and
                // with a code_url for NATIVE.
                Answer(ctx, f, key, new Dictionary<string, string> { ["result_code"] = "SUCCESS", ["trade_type"] = "JSAPI", ["prepay_id"] = o["prepay_id"] });
            }
        }

        private static readonly Dictionary<string, string> descs = new Dictionary<string, string>
        {
            ["SUCCESS"] = "支付成功", ["NOTPAY"] = "订单未支付", ["USERPAYING"] = "需要用户输入支付密码", ["CLOSED"] = "订单已关闭",
            ["REFUND"] = "转入退款", ["PAYERROR"] = "支付失败",
        };

        private static Dictionary<string, string> State(Dictionary<string, string> o)
        {
            var r = new Dictionary<string, string> { ["result_code"] = "SUCCESS", ["openid"] = o["openid"], ["trade_type"] = o["trade_type"],
                ["trade_state"] = o["trade_state"], ["out_trade_no"] = o["out_trade_no"], ["attach"] = o.TryGetValue("attach", out string a) ? a : "",
                ["trade_state_desc"] = descs.TryGetValue(o["trade_state"], out string d) ? d : o["trade_state"] };
            if (o["trade_state"] == "SUCCESS")
            {
                r["total_fee"] = r["cash_fee"] = o["total_fee"];
                r["transaction_id"] = o["transaction_id"];
                r["time_end"] = o["time_end"];
                r["bank_type"] = "OTHERS";
            }
            return r;
        }

        [Route("/api.mch.weixin.qq.com/pay/orderquery")]
        static void OrderQuery(HttpListenerContext ctx)
        {
            var f = Read(ctx, "mch_id", out string key);
            if (f == null) return;
            lock (gate)
                Answer(ctx, f, key, orders.TryGetValue(f["mch_id"] + "/" + f.ConvertGet("out_trade_no"), out var o) ? State(o) : Error("ORDERNOTEXIST", "订单不存在"));
        }

        private static string ConvertGet(this Dictionary<string, string> f, string k) => f.TryGetValue(k, out string v) ? v : "";

        [Route("/api.mch.weixin.qq.com/mmpaymkttransfers/promotion/transfers")]
        static void Transfers(HttpListenerContext ctx)
        {
            // No client certificate is required here, while the real transfer call needs the
            // merchant's certificate.
            var f = Read(ctx, "mchid", out string key);
            if (f == null) return;
            var r = new Dictionary<string, string> { ["return_code"] = "SUCCESS", ["return_msg"] = "", ["mch_appid"] = f.ConvertGet("mch_appid"),
                ["mchid"] = f["mchid"], ["nonce_str"] = Guid.NewGuid().ToString("N") };
            if (!int.TryParse(f.ConvertGet("amount"), out int amount) || amount < 30 || f.ConvertGet("openid") == "")
                foreach (var kv in Error("PARAM_ERROR", "参数错误")) r[kv.Key] = kv.Value;
            else
            {
                r["result_code"] = "SUCCESS";
                r["partner_trade_no"] = f.ConvertGet("partner_trade_no");
                lock (gate) r["payment_no"] = "1000018301" + DateTime.Now.ToString("yyyyMMdd") + (++serial).ToString("00000000");
                r["payment_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            Program.Reply(ctx, Xml(r), 200, "text/xml");
        }

        /// <summary>The test's own call: sets the order's state and, with notify=1, posts the notification; answers the state and the notify reply.</summary>
        [Route("/api.mch.weixin.qq.com/stand-in/pay")]
        static void Pay(HttpListenerContext ctx)
        {
            string no = ctx.Request.QueryString["out_trade_no"], state = ctx.Request.QueryString["trade_state"] ?? "SUCCESS";
            Dictionary<string, string> o, note = null;
            lock (gate)
            {
                o = orders.Values.FirstOrDefault(x => x["out_trade_no"] == no);
                if (o == null) { Program.Reply(ctx, "{\"error\":\"no order\"}", 404); return; }
                o["trade_state"] = state;
                if (state == "SUCCESS")
                {
                    o["transaction_id"] = "4200" + DateTime.Now.ToString("yyyyMMdd") + (++serial).ToString("0000000000");
                    o["time_end"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                }
                if (ctx.Request.QueryString["notify"] == "1")
                {
                    note = State(o);
                    foreach (var k in new[] { "appid", "mch_id" }) note[k] = o[k];
                    note["return_code"] = "SUCCESS";
                    note["nonce_str"] = Guid.NewGuid().ToString("N");
                    note.Remove("trade_state_desc");
                    note.Remove("trade_state");
                    note["sign"] = Sign(note, keys[o["mch_id"]]);
                }
            }
            string reply = note == null ? null : Notify(o["notify_url"], Xml(note), "text/xml");
            Program.Reply(ctx, JsonConvert.SerializeObject(new { trade_state = state, notified = reply }));
        }

        public static string Notify(string url, string body, string type)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = type;
                return web.UploadString(url, body);
            }
        }
    }
}
