// Stands in for three systems a company runs itself, whose addresses are its sysparm rows: the 研哲 stock system
// (/yanzhe.example/<path>?timestamp&sign=md5(appkey + timestamp + body)), answering the stock it keeps for the
// posted skus; 易之然 maintenance (/ezr.example/<path>), answering the path and the body it got; and the 趣盟 push
// server (/qumeng.example/<method>, header sign = md5(body + key)), keeping the pushes.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class CompanyBridges
    {
        private static readonly Dictionary<string, int> stock = new Dictionary<string, int> { ["6901000000011"] = 12, ["6901000000028"] = 3 };
        private static readonly List<JObject> pushes = new List<JObject>();

        [Route("/yanzhe.example/")]
        static void YanZhe(HttpListenerContext ctx)
        {
            string body = Program.Body(ctx), ts = ctx.Request.QueryString["timestamp"];
            if (ctx.Request.QueryString["sign"] != WeChatPay.Md5("yz-key-1" + ts + body).ToLower())
            { Program.Reply(ctx, JsonConvert.SerializeObject(new { code = 401, msg = "签名错误" })); return; }
            var skus = (JObject.Parse(body)["skus"] as JArray)?.Select(s => (string)s) ?? stock.Keys;
            Program.Reply(ctx, JsonConvert.SerializeObject(new { code = 0, path = ctx.Request.Url.AbsolutePath.Substring(15),
                data = skus.Select(s => new { sku = s, qty = stock.TryGetValue(s, out int n) ? n : 0 }) }));
        }

        [Route("/ezr.example/")]
        static void Ezr(HttpListenerContext ctx) => Program.Reply(ctx, JsonConvert.SerializeObject(new
            { code = 0, method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath.Substring(12), body = Program.Body(ctx) }));

        [Route("/qumeng.example/")]
        static void QuMeng(HttpListenerContext ctx)
        {
            string body = Program.Body(ctx);
            if (ctx.Request.Headers["sign"] != WeChatPay.Md5(body + "qm-key-1").ToLower())
            { Program.Reply(ctx, JsonConvert.SerializeObject(new { code = 401, msg = "签名错误" })); return; }
            lock (pushes)
            {
                pushes.Add(JObject.Parse(body));
                Program.Reply(ctx, JsonConvert.SerializeObject(new { code = 0, msg = "ok", method = ctx.Request.Url.AbsolutePath.Substring(16), seq = pushes.Count }));
            }
        }
    }
}
