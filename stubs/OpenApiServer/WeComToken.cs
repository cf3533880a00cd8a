// Stands in for WeCom's own-app token (qyapi.weixin.qq.com/cgi-bin/gettoken, under /qyapi.weixin.qq.com): a token
// for a known corp id and one of its secrets, errcode 40001 otherwise.
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace OpenApiServer
{
    public static class WeComToken
    {
        private static readonly Dictionary<string, string[]> corps = new Dictionary<string, string[]> { ["wwsample0001"] = new[] { "qy-app-secret", "qy-contact-secret" } };
        private static int serial;

        [Route("/qyapi.weixin.qq.com/cgi-bin/gettoken")]
        static void GetToken(HttpListenerContext ctx)
        {
            string corp = ctx.Request.QueryString["corpid"] ?? "", secret = ctx.Request.QueryString["corpsecret"];
            int i = corps.TryGetValue(corp, out string[] s) ? System.Array.IndexOf(s, secret) : -1;
            // An unknown corp id also gives 40001 here, while WeCom answers 40013 for it.
            if (i < 0) { Program.Reply(ctx, JsonConvert.SerializeObject(new { errcode = 40001, errmsg = "invalid credential" })); return; }
            string token = "QY_" + corp + "_" + i + "_" + System.Threading.Interlocked.Increment(ref serial);
            WeCom.Issued(token);
            Program.Reply(ctx, JsonConvert.SerializeObject(new { errcode = 0, errmsg = "ok", access_token = token, expires_in = 7200 }));
        }
    }
}
