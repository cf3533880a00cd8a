// Stands in for a company's SMS gateway (its URL is the company's sysparm 4201): POST <url>/send {account, mobile,
// content, timestamp, sign = md5(account + timestamp + key)} and <url>/batch (mobile: a comma list), served under
// /sms.example. Sent messages stay in memory; GET /sms.example/sent?mobile=M lists those to M (for the tests).
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class Sms
    {
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string> { ["sample-sms"] = "sms-key-1" };
        private static readonly List<(string id, string mobile, string content)> sent = new List<(string, string, string)>();

        private static void Send(HttpListenerContext ctx, bool batch)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            string account = (string)q["account"], content = (string)q["content"];
            string[] mobiles = ((string)q["mobile"] ?? "").Split(',');
            string error = !keys.TryGetValue(account ?? "", out string key) ? "账号不存在"
                : (string)q["sign"] != WeChatPay.Md5(account + q["timestamp"] + key).ToLower() ? "签名错误"
                : string.IsNullOrEmpty(content) ? "内容为空"
                : mobiles.Any(m => !Regex.IsMatch(m, "^1\\d{10}$")) || (!batch && mobiles.Length > 1) ? "手机号无效" : null;
            if (error != null) { Program.Reply(ctx, JsonConvert.SerializeObject(new { code = 1, msg = error })); return; }
            lock (sent)
            {
                string id = "SMS" + (sent.Count + 1);
                sent.AddRange(mobiles.Select(m => (id, m, content)));
                Program.Reply(ctx, JsonConvert.SerializeObject(new { code = 0, msgid = id, count = mobiles.Length }));
            }
        }

        [Route("/sms.example/send")]
        static void SendOne(HttpListenerContext ctx) => Send(ctx, false);

        [Route("/sms.example/batch")]
        static void SendBatch(HttpListenerContext ctx) => Send(ctx, true);

        [Route("/sms.example/sent")]
        static void Sent(HttpListenerContext ctx)
        {
            lock (sent)
                Program.Reply(ctx, JsonConvert.SerializeObject(sent.Where(s => s.mobile == ctx.Request.QueryString["mobile"])
                    .Select(s => new { s.id, s.content })));
        }
    }
}
