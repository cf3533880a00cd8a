// Stands in for 收钱吧's terminal API (vsi-api.shouqianba.com, under /vsi-api.shouqianba.com): upay/v2/pay (by the
// customer's barcode, dynamic_id) and upay/v2/query, authorised by "terminal_sn md5(body + terminal_key)". An order
// stays CREATED (PAY_IN_PROGRESS) until a test calls /vsi-api.shouqianba.com/stand-in/paid?client_sn=X.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class Shouqianba
    {
        /// <summary>
        /// Only this one terminal and key can sign requests; nothing here activates or checks in
        /// terminals.
        /// </summary>
        private static readonly Dictionary<string, string> terminals = new Dictionary<string, string> { ["sqb-terminal-1"] = "sqb-key-1" };
        private static readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();

        private static void Serve(HttpListenerContext ctx, bool pay)
        {
            string body = Program.Body(ctx);
            string[] auth = (ctx.Request.Headers["Authorization"] ?? "").Split(' ');
            if (auth.Length != 2 || !terminals.TryGetValue(auth[0], out string key) || auth[1] != WeChatPay.Md5(body + key).ToLower())
            { Program.Reply(ctx, JsonConvert.SerializeObject(new { result_code = "400", error_message = "ILLEGAL_SIGN" })); return; }
            JObject q = JObject.Parse(body);
            string sn = auth[0] + "/" + q["client_sn"];
            object biz;
            lock (orders)
                if (!pay) biz = orders.TryGetValue(sn, out JObject o) ? Biz(o) : new { result_code = "FAIL", error_message = "ORDER_NOT_EXISTS" };
                else if (orders.ContainsKey(sn) || !long.TryParse((string)q["total_amount"], out long amt) || amt <= 0 || ((string)q["dynamic_id"] ?? "").Length < 10)
                    biz = new { result_code = "PAY_FAIL", error_message = "订单号重复或金额、付款码无效" };
                else
                {
                    // The first order gets sn 7810000001 and the second 7810000002; the count runs
                    // across all terminals.
                    orders[sn] = new JObject { ["sn"] = "78" + (orders.Count + 10000001), ["client_sn"] = q["client_sn"], ["total_amount"] = q["total_amount"], ["order_status"] = "CREATED" };
                    biz = Biz(orders[sn]);
                }
            Program.Reply(ctx, JsonConvert.SerializeObject(new { result_code = "200", biz_response = biz }));
        }

        private static object Biz(JObject o) => new
        {
            result_code = (string)o["order_status"] == "PAID" ? "PAY_SUCCESS" : "PAY_IN_PROGRESS",
            data = o
        };

        [Route("/vsi-api.shouqianba.com/upay/v2/pay")]
        static void Pay(HttpListenerContext ctx) => Serve(ctx, true);

        [Route("/vsi-api.shouqianba.com/upay/v2/query")]
        static void Query(HttpListenerContext ctx) => Serve(ctx, false);

        [Route("/vsi-api.shouqianba.com/stand-in/paid")]
        static void MarkPaid(HttpListenerContext ctx)
        {
            lock (orders)
            {
                // Matches on client_sn alone, across all terminals, and marks the first order
                // found as PAID.
                var o = orders.Values.FirstOrDefault(x => (string)x["client_sn"] == ctx.Request.QueryString["client_sn"]);
                if (o == null) { Program.Reply(ctx, "{\"error\":\"no order\"}", 404); return; }
                o["order_status"] = "PAID";
                Program.Reply(ctx, o.ToString());
            }
        }
    }
}
