// Stands in for Tencent XG push v3 (openapi.xg.qq.com, served under /openapi.xg.qq.com): POST /v3/push/app with
// Basic access-id:secret, pushing a notification to accounts; the pushes stay in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class XgPush
    {
        private static readonly Dictionary<string, string> apps = new Dictionary<string, string> { ["xg-access-1"] = "xg-secret-1" };
        private static readonly List<JObject> pushes = new List<JObject>();

        [Route("/openapi.xg.qq.com/v3/push/app")]
        static void Push(HttpListenerContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string[] pair = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':') : new string[0];
            if (pair.Length != 2 || !apps.TryGetValue(pair[0], out string secret) || secret != pair[1])
            { Program.Reply(ctx, JsonConvert.SerializeObject(new { ret_code = 10100, err_msg = "鉴权失败" })); return; }
            JObject q = JObject.Parse(Program.Body(ctx));
            // Only account_list and message.content are checked here, while XG v3 also requires
            // fields such as audience_type and message_type and rejects a push without them.
            if (!(q["account_list"] is JArray a) || a.Count == 0 || string.IsNullOrEmpty((string)q["message"]?["content"]))
            { Program.Reply(ctx, JsonConvert.SerializeObject(new { ret_code = 1008001, err_msg = "参数错误" })); return; }
            lock (pushes)
            {
                pushes.Add(q);
                Program.Reply(ctx, JsonConvert.SerializeObject(new { ret_code = 0, seq = 0, push_id = (pushes.Count + 1000).ToString() }));
            }
        }
    }
}
