// Stands in for the WeChat Open Platform (third-party platform of official accounts, api.weixin.qq.com/cgi-bin/
// under /api.weixin.qq.com/ here): the component token for the last pushed verify ticket, api_query_auth for the auth
// codes its authorisation page issued, api_authorizer_token, user/info and message/custom/send for the accounts'
// tokens. It pushes the way the platform does (encrypted, signed, see Push): /stub/wxopen/ticket?url= the verify
// ticket, /stub/wxopen/event?url=&appid=&openid=&event=&eventkey= an account's event (the url's $APPID$ replaced).
// /open.weixin.qq.com/cgi-bin/componentloginpage?redirect_uri=&authorizer=APPID stands for the account's admin
// authorising: it redirects with an auth_code. /stub/wxopen/sent?touser= lists the custom messages sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class WeChatOpen
    {
        /// <summary>
        /// Fixed credentials: a receiver must be configured with this component appid, secret,
        /// token and AesKey to accept the pushes and get a component token.
        /// </summary>
        public const string ComponentAppId = "wxcomp0000000001", ComponentSecret = "comp-secret-1",
            Token = "open-token-1", AesKey = "abcdefghijklmnopqrstuvwxyz0123456789ABCDEFG";
        private static readonly object gate = new object();
        private static string ticket;
        private static int serial;
        private static readonly HashSet<string> componentTokens = new HashSet<string>();
        private static readonly Dictionary<string, string> authCodes = new Dictionary<string, string>();   // code → appid
        private static readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(); // refresh → appid
        private static readonly Dictionary<string, string> accountTokens = new Dictionary<string, string>(); // token → appid
        private static readonly List<JObject> sent = new List<JObject>();

        /// <summary>The &lt;xml&gt;&lt;ToUserName/&gt;&lt;Encrypt/&gt;&lt;/xml&gt; body of a push of the plain XML, and its msg_signature.</summary>
        public static (string Body, string Signature) Encrypt(string token, string aesKey, string receiveId, string toUser,
            string plainXml, string timestamp, string nonce)
        {
            byte[] msg = Encoding.UTF8.GetBytes(plainXml), id = Encoding.UTF8.GetBytes(receiveId), random = new byte[16];
            new Random().NextBytes(random);
            var plain = new List<byte>(random) { (byte)(msg.Length >> 24), (byte)(msg.Length >> 16), (byte)(msg.Length >> 8), (byte)msg.Length };
            plain.AddRange(msg);
            plain.AddRange(id);
            int pad = 32 - plain.Count % 32;
            plain.AddRange(Enumerable.Repeat((byte)pad, pad));
            byte[] key = Convert.FromBase64String(aesKey + "=");
            string cipher;
            using (var aes = new RijndaelManaged { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.None, Key = key, IV = key.Take(16).ToArray() })
            using (var enc = aes.CreateEncryptor())
                cipher = Convert.ToBase64String(enc.TransformFinalBlock(plain.ToArray(), 0, plain.Count));
            string joined = string.Concat(new[] { token, timestamp, nonce, cipher }.OrderBy(s => s, StringComparer.Ordinal));
            string signature;
            using (var sha = SHA1.Create())
                signature = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(joined)).Select(b => b.ToString("x2")));
            return ("<xml><ToUserName><![CDATA[" + toUser + "]]></ToUserName><Encrypt><![CDATA[" + cipher + "]]></Encrypt></xml>", signature);
        }

        /// <summary>Posts the encrypted push to the url with timestamp, nonce and msg_signature; answers the reply's text.</summary>
        public static string Push(string url, string token, string aesKey, string receiveId, string toUser, string plainXml)
        {
            string ts = DateTimeOffset.Now.ToUnixTimeSeconds().ToString(), nonce = new Random().Next(100000, 999999).ToString();
            var (body, signature) = Encrypt(token, aesKey, receiveId, toUser, plainXml, ts, nonce);
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.UploadString(url + (url.Contains("?") ? "&" : "?") + "timestamp=" + ts + "&nonce=" + nonce
                    + "&encrypt_type=aes&msg_signature=" + signature, body);
        }

        public static long Now => DateTimeOffset.Now.ToUnixTimeSeconds();

        [Route("/stub/wxopen/ticket")]
        static void PushTicket(HttpListenerContext ctx)
        {
            // The ticket is pushed only when a test asks, unlike WeChat, which pushes it every ten
            // minutes; each push replaces the ticket, so api_component_token then refuses the
            // earlier one with 61006.
            lock (gate) ticket = "ticket@@@" + Guid.NewGuid().ToString("N");
            string xml = "<xml><AppId><![CDATA[" + ComponentAppId + "]]></AppId><CreateTime>" + Now + "</CreateTime><InfoType><![CDATA[component_verify_ticket]]></InfoType>"
                + "<ComponentVerifyTicket><![CDATA[" + ticket + "]]></ComponentVerifyTicket></xml>";
            Program.Reply(ctx, Push(ctx.Request.QueryString["url"], Token, AesKey, ComponentAppId, ComponentAppId, xml), 200, "text/plain");
        }

        [Route("/stub/wxopen/event")]
        static void PushEvent(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string xml = "<xml><ToUserName><![CDATA[gh_" + q["appid"] + "]]></ToUserName><FromUserName><![CDATA[" + q["openid"] + "]]></FromUserName>"
                + "<CreateTime>" + Now + "</CreateTime><MsgType><![CDATA[event]]></MsgType><Event><![CDATA[" + q["event"] + "]]></Event>"
                + "<EventKey><![CDATA[" + q["eventkey"] + "]]></EventKey></xml>";
            Program.Reply(ctx, Push(q["url"].Replace("$APPID$", q["appid"]), Token, AesKey, ComponentAppId, "gh_" + q["appid"], xml), 200, "text/plain");
        }

        [Route("/open.weixin.qq.com/cgi-bin/componentloginpage")]
        static void LoginPage(HttpListenerContext ctx)
        {
            string code = "authcode@@@" + Guid.NewGuid().ToString("N"), url = ctx.Request.QueryString["redirect_uri"];
            lock (gate) authCodes[code] = ctx.Request.QueryString["authorizer"];
            // The auth code stays valid until the first api_query_auth call that names it,
            // whatever expires_in says, and that call uses it up even when it is refused for its
            // component token.
            ctx.Response.Redirect(url + (url.Contains("?") ? "&" : "?") + "auth_code=" + code + "&expires_in=3600");
            ctx.Response.Close();
        }

        [Route("/api.weixin.qq.com/cgi-bin/component/api_component_token")]
        static void ComponentToken(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            lock (gate)
            {
                if ((string)q["component_appid"] != ComponentAppId || (string)q["component_appsecret"] != ComponentSecret)
                    Error(ctx, 40013, "invalid appid or appsecret");
                else if (ticket == null || (string)q["component_verify_ticket"] != ticket)
                    Error(ctx, 61006, "component ticket is expired");
                else
                {
                    // Component, account and refresh tokens never expire here, though expires_in
                    // says 7200.
                    string token = "ctoken-" + ++serial;
                    componentTokens.Add(token);
                    Program.Reply(ctx, new JObject { ["component_access_token"] = token, ["expires_in"] = 7200 }.ToString());
                }
            }
        }

        [Route("/api.weixin.qq.com/cgi-bin/component/api_query_auth")]
        static void QueryAuth(HttpListenerContext ctx) => Authorizer(ctx, q =>
            authCodes.TryGetValue((string)q["authorization_code"] ?? "", out string appid) && authCodes.Remove((string)q["authorization_code"]) ? appid : null,
            (appid, token, fresh) => new JObject { ["authorization_info"] = new JObject {
                ["authorizer_appid"] = appid, ["authorizer_access_token"] = token, ["expires_in"] = 7200, ["authorizer_refresh_token"] = fresh,
                ["func_info"] = new JArray(new JObject { ["funcscope_category"] = new JObject { ["id"] = 1 } }) } });

        [Route("/api.weixin.qq.com/cgi-bin/component/api_authorizer_token")]
        static void AuthorizerToken(HttpListenerContext ctx) => Authorizer(ctx, q =>
            refreshTokens.TryGetValue((string)q["authorizer_refresh_token"] ?? "", out string appid) && appid == (string)q["authorizer_appid"] ? appid : null,
            (appid, token, fresh) => new JObject { ["authorizer_access_token"] = token, ["expires_in"] = 7200, ["authorizer_refresh_token"] = fresh });

        /// <summary>A new token for the account the request names (null: refused with invalid code), with a new refresh token.</summary>
        private static void Authorizer(HttpListenerContext ctx, Func<JObject, string> account, Func<string, string, string, JObject> answer)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            lock (gate)
            {
                string appid = account(q);
                if (!componentTokens.Contains(ctx.Request.QueryString["component_access_token"] ?? "")) Error(ctx, 42001, "component_access_token expired");
                else if ((string)q["component_appid"] != ComponentAppId || appid == null) Error(ctx, 61010, "code is expired or invalid");
                else
                {
                    string token = "atoken-" + ++serial, fresh = "refreshtoken@@@" + serial;
                    foreach (var k in refreshTokens.Where(p => p.Value == appid).Select(p => p.Key).ToList()) refreshTokens.Remove(k);
                    accountTokens[token] = appid;
                    refreshTokens[fresh] = appid;
                    Program.Reply(ctx, answer(appid, token, fresh).ToString());
                }
            }
        }

        [Route("/api.weixin.qq.com/cgi-bin/user/info")]
        static void UserInfo(HttpListenerContext ctx)
        {
            string openid = ctx.Request.QueryString["openid"];
            if (!Account(ctx, out string appid)) return;
            // Every openid is reported as a subscribed follower of whichever account the token
            // names; WeChat answers only for the account's own followers.
            Program.Reply(ctx, new JObject { ["subscribe"] = 1, ["openid"] = openid, ["nickname"] = "粉丝" + openid.Substring(Math.Max(0, openid.Length - 4)),
                ["sex"] = 0, ["language"] = "zh_CN", ["subscribe_time"] = Now, ["unionid"] = "union-" + openid, ["subscribe_scene"] = "ADD_SCENE_QR_CODE" }.ToString());
        }

        [Route("/api.weixin.qq.com/cgi-bin/message/custom/send")]
        static void CustomSend(HttpListenerContext ctx)
        {
            JObject msg = JObject.Parse(Program.Body(ctx));
            if (!Account(ctx, out string appid)) return;
            // The message is kept only for /stub/wxopen/sent; WeChat's limits on customer
            // messages, such as its 48-hour reply window, are not checked.
            msg["appid"] = appid;
            lock (gate) sent.Add(msg);
            Error(ctx, 0, "ok");
        }

        [Route("/stub/wxopen/sent")]
        static void Sent(HttpListenerContext ctx)
        {
            lock (gate) Program.Reply(ctx, new JArray(sent.Where(m => (string)m["touser"] == ctx.Request.QueryString["touser"])).ToString());
        }

        private static bool Account(HttpListenerContext ctx, out string appid)
        {
            lock (gate)
                if (accountTokens.TryGetValue(ctx.Request.QueryString["access_token"] ?? "", out appid)) return true;
            Error(ctx, 40001, "invalid credential, access_token is invalid or not latest");
            return false;
        }

        public static void Error(HttpListenerContext ctx, int code, string msg) =>
            Program.Reply(ctx, new JObject { ["errcode"] = code, ["errmsg"] = msg }.ToString());
    }
}
