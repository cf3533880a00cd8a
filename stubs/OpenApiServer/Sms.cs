// Stands in for a company's SMS gateway (its URL is the company's setting; the site's setting SmsGateway points the
// scheme and host at <stand-in>): POST /sms/send (form mobile, content) answers {"code":0,"msg":"ok"}, or code 1
// for a mobile that is not 11 digits. GET /sms/sent?mobile= answers the last text sent to that mobile.
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class Sms
    {
        private static readonly Dictionary<string, string> Sent = new Dictionary<string, string>();

        [Route("/sms/send")]
        static void Send(HttpListenerContext ctx)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in Program.Body(ctx).Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2) form[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv[1]);
            }
            form.TryGetValue("mobile", out string mobile);
            if (mobile == null || !Regex.IsMatch(mobile, @"^1\d{10}$")) { Program.Reply(ctx, new JObject { ["code"] = 1, ["msg"] = "手机号码错误" }.ToString()); return; }
            lock (Sent) Sent[mobile] = form.TryGetValue("content", out string text) ? text : "";
            Program.Reply(ctx, new JObject { ["code"] = 0, ["msg"] = "ok" }.ToString());
        }

        [Route("/sms/sent")]
        static void Last(HttpListenerContext ctx)
        {
            string text;
            lock (Sent) Sent.TryGetValue(ctx.Request.QueryString["mobile"] ?? "", out text);
            Program.Reply(ctx, text ?? "", text == null ? 404 : 200, "text/plain;charset=utf-8");
        }
    }
}
