// Stands in for Allinpay 收银宝's scan payment by the customer's barcode (vsp.allinpay.com/apiweb, under
// /vsp.allinpay.com/apiweb): unitorder/scanqrpay (authcode; asinfo, the split rule, for 通联分账) and tranx/query,
// signed as in Allinpay.cs (its merchants, sign and form check). An order stays 2008 (processing) until a test calls
// /vsp.allinpay.com/stand-in/scan-paid?reqsn=X[&trxstatus=S], which sets its status (default 0000).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace OpenApiServer
{
    public static class AllinpayScan
    {
        private static readonly Dictionary<string, Dictionary<string, string>> orders = new Dictionary<string, Dictionary<string, string>>();
        private static int serial;

        private static void Serve(HttpListenerContext ctx, Func<Dictionary<string, string>, Dictionary<string, string>> answer)
        {
            var f = Allinpay.Read(ctx, out string key);
            if (f == null) return;
            Dictionary<string, string> r;
            lock (orders) r = answer(f);
            r["retcode"] = "SUCCESS";
            r["cusid"] = f["cusid"];
            r["sign"] = Allinpay.Sign(r, key);
            Program.Reply(ctx, JsonConvert.SerializeObject(r));
        }

        private static Dictionary<string, string> State(Dictionary<string, string> o) => new Dictionary<string, string> { ["trxid"] = o["trxid"],
            ["reqsn"] = o["reqsn"], ["trxamt"] = o["trxamt"], ["trxstatus"] = o["trxstatus"], ["errmsg"] = o["trxstatus"] == "2008" ? "交易处理中" : "" };

        [Route("/vsp.allinpay.com/apiweb/unitorder/scanqrpay")]
        static void Pay(HttpListenerContext ctx) => Serve(ctx, f =>
        {
            string id = f["cusid"] + "/" + f["reqsn"];
            if (orders.ContainsKey(id)) return new Dictionary<string, string> { ["trxstatus"] = "3999", ["errmsg"] = "订单号重复" };
            // Any authcode of ten or more characters is accepted here, while the real service has
            // the customer's wallet check the scanned code.
            if (!long.TryParse(f["trxamt"], out long amt) || amt <= 0 || f["authcode"].Length < 10)
                return new Dictionary<string, string> { ["trxstatus"] = "3999", ["errmsg"] = "金额或付款码无效" };
            orders[id] = new Dictionary<string, string>(f) { ["trxid"] = "2613" + (++serial).ToString("00000000"), ["trxstatus"] = "2008" };
            return State(orders[id]);
        });

        [Route("/vsp.allinpay.com/apiweb/tranx/query")]
        static void Query(HttpListenerContext ctx) => Serve(ctx, f =>
            orders.TryGetValue(f["cusid"] + "/" + f["reqsn"], out var o) ? State(o) : new Dictionary<string, string> { ["trxstatus"] = "1001", ["errmsg"] = "交易不存在" });

        [Route("/vsp.allinpay.com/stand-in/scan-paid")]
        static void MarkPaid(HttpListenerContext ctx)
        {
            lock (orders)
            {
                var o = orders.Values.FirstOrDefault(x => x["reqsn"] == ctx.Request.QueryString["reqsn"]);
                if (o == null) { Program.Reply(ctx, "{\"error\":\"no order\"}", 404); return; }
                o["trxstatus"] = ctx.Request.QueryString["trxstatus"] ?? "0000";
                Program.Reply(ctx, JsonConvert.SerializeObject(new { trxstatus = o["trxstatus"], asinfo = o.TryGetValue("asinfo", out string a) ? a : "" }));
            }
        }
    }
}
