// Stands in for WeChat's web OAuth (the member site's sign-in): open.weixin.qq.com/connect/oauth2/authorize (setting
// WeChatOpen → <stand-in>/open.weixin.qq.com) shows a sign-in form (openid, nickname) and then redirects to
// redirect_uri with a one-time code; api.weixin.qq.com (setting WeChatApi) sns/oauth2/access_token trades the code for
// a token and the openid, sns/userinfo answers the user for the token. Unknown codes and tokens answer an errcode.
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class WeChatOAuth
    {
        internal static readonly Dictionary<string, (string appid, string openid, string nickname)> Codes = new Dictionary<string, (string, string, string)>();
        private static readonly Dictionary<string, (string openid, string nickname)> Tokens = new Dictionary<string, (string, string)>();

        private static string Q(HttpListenerContext ctx, string key) => ctx.Request.QueryString[key] ?? "";
        private static string Err(int code, string msg) => new JObject { ["errcode"] = code, ["errmsg"] = msg }.ToString();

        [Route("/open.weixin.qq.com/connect/oauth2/authorize")]
        static void Authorize(HttpListenerContext ctx)
        {
            string uri = Q(ctx, "redirect_uri");
            // Checks only that appid is given and that redirect_uri starts with http; WeChat also
            // checks the redirect_uri's domain against the account's settings.
            if (Q(ctx, "appid") == "" || !uri.StartsWith("http")) { Program.Reply(ctx, "redirect_uri 参数错误", 400, "text/plain;charset=utf-8"); return; }
            if (Q(ctx, "openid") == "")
            {
                string hidden = "";
                foreach (string k in ctx.Request.QueryString.AllKeys)
                    hidden += "<input type=hidden name=\"" + WebUtility.HtmlEncode(k) + "\" value=\"" + WebUtility.HtmlEncode(Q(ctx, k)) + "\">";
                Program.Reply(ctx, "<html><body><form method=get>" + hidden + "openid <input name=openid> 昵称 <input name=nickname> <button>授权登录</button></form></body></html>",
                    200, "text/html;charset=utf-8");
                return;
            }
            string code = Guid.NewGuid().ToString("N");
            lock (Codes) Codes[code] = (Q(ctx, "appid"), Q(ctx, "openid"), Q(ctx, "nickname"));
            ctx.Response.Redirect(uri + (uri.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + WebUtility.UrlEncode(Q(ctx, "state")));
            ctx.Response.Close();
        }

        [Route("/api.weixin.qq.com/sns/oauth2/access_token")]
        static void AccessToken(HttpListenerContext ctx)
        {
            (string appid, string openid, string nickname) user;
            lock (Codes)
            {
                // Any non-empty secret passes, where WeChat checks it against the appid.
                if (!Codes.TryGetValue(Q(ctx, "code"), out user) || user.appid != Q(ctx, "appid") || Q(ctx, "secret") == "")
                {
                    Program.Reply(ctx, Err(40029, "invalid code"));
                    return;
                }
                Codes.Remove(Q(ctx, "code"));
            }
            string token = Guid.NewGuid().ToString("N");
            // Tokens are kept forever, whatever expires_in says, and no endpoint here accepts the
            // refresh_token.
            lock (Tokens) Tokens[token] = (user.openid, user.nickname);
            Program.Reply(ctx, new JObject { ["access_token"] = token, ["expires_in"] = 7200, ["refresh_token"] = "r" + token,
                ["openid"] = user.openid, ["scope"] = "snsapi_userinfo" }.ToString());
        }

        [Route("/api.weixin.qq.com/sns/userinfo")]
        static void UserInfo(HttpListenerContext ctx)
        {
            (string openid, string nickname) user;
            bool known;
            lock (Tokens) known = Tokens.TryGetValue(Q(ctx, "access_token"), out user);
            Program.Reply(ctx, !known || user.openid != Q(ctx, "openid") ? Err(40001, "invalid credential, access_token is invalid")
                : new JObject { ["openid"] = user.openid, ["nickname"] = user.nickname, ["sex"] = 0, ["headimgurl"] = "" }.ToString());
        }
    }
}
