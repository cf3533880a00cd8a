// Stands in for WeCom's third-party suite (qyapi.weixin.qq.com/cgi-bin/ under /qyapi.weixin.qq.com/ here): the suite
// token for the last pushed suite ticket, get_permanent_code for the auth codes of an install, get_corp_token,
// getuserinfo3rd for the suite's codes of the sign-in page, batch/userid_to_openuserid, externalcontact/get,
// externalcontact/send_welcome_msg (a welcome code once), user/update and media/upload with a corp's token.
// One corp, wwsample0001, whose encrypted (open) corp id and user ids are what a third party is sent.
// Pushes (encrypted, signed, as WeChatOpen.Push) to the url given: /stub/wecom/ticket, /stub/wecom/auth?change=
// create_auth|cancel_auth, /stub/wecom/user?userid=&status=[&corpid=] (change_contact update_user), /stub/wecom/contact?
// change=add_external_contact&userid=&name= (a new customer with a welcome code) or =edit_external_contact|
// del_follow_user|del_external_contact&external=; /stub/wecom/verify sends the URL check and answers
// {echo, reply}. /open.work.weixin.qq.com/3rdapp/install?redirect_uri= stands for an admin installing: it redirects with
// an auth_code. getuserinfo3rd takes the codes of WeChatOAuth's sign-in page for the suite (its openid: the user id).
// /stub/wecom/state lists the welcome messages, user updates and uploads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class WeCom
    {
        public const string SuiteId = "wwsuite000000001", SuiteSecret = "suite-secret-1", ProviderCorpId = "wwprovider000001",
            Token = "suite-token-1", AesKey = "ZYXWVUTSRQPONMLKJIHGFEDCBA9876543210zyxwvut", CorpId = "wwsample0001";
        public static readonly string OpenCorpId = "wp" + Hash(CorpId);
        private static readonly object gate = new object();
        private static string ticket;
        private static int serial;
        private static readonly HashSet<string> suiteTokens = new HashSet<string>();
        private static readonly HashSet<string> codes = new HashSet<string>();    // auth codes of installs
        private static readonly HashSet<string> corpTokens = new HashSet<string>();
        private static string permanentCode;
        private static readonly Dictionary<string, JObject> contacts = new Dictionary<string, JObject>(); // external_userid → contact
        private static readonly Dictionary<string, string> welcomeCodes = new Dictionary<string, string>();
        private static readonly JArray welcomes = new JArray(), updates = new JArray(), media = new JArray();

        private static string Hash(string s)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        /// <summary>The user id a third party is sent for a member of the corp.</summary>
        public static string OpenUserId(string userid) => "wo" + Hash(CorpId + "/" + userid);

        private static string Push(HttpListenerContext ctx, string receiveId, string xml) =>
            WeChatOpen.Push(ctx.Request.QueryString["url"], Token, AesKey, receiveId, receiveId, "<xml>" + xml + "<TimeStamp>" + WeChatOpen.Now + "</TimeStamp></xml>");

        private static string Cdata(string name, string value) => "<" + name + "><![CDATA[" + value + "]]></" + name + ">";

        [Route("/stub/wecom/ticket")]
        static void PushTicket(HttpListenerContext ctx)
        {
            lock (gate) ticket = "suiteticket-" + Guid.NewGuid().ToString("N");
            Program.Reply(ctx, Push(ctx, SuiteId, Cdata("SuiteId", SuiteId) + Cdata("InfoType", "suite_ticket") + Cdata("SuiteTicket", ticket)), 200, "text/plain");
        }

        [Route("/stub/wecom/auth")]
        static void PushAuth(HttpListenerContext ctx)
        {
            string change = ctx.Request.QueryString["change"], code = NewCode();
            Program.Reply(ctx, Push(ctx, SuiteId, Cdata("SuiteId", SuiteId) + Cdata("InfoType", change)
                + (change == "create_auth" ? Cdata("AuthCode", code) : Cdata("AuthCorpId", OpenCorpId))), 200, "text/plain");
        }

        [Route("/stub/wecom/user")]
        static void PushUser(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            Program.Reply(ctx, Push(ctx, SuiteId, Cdata("SuiteId", SuiteId) + Cdata("AuthCorpId", q["corpid"] ?? OpenCorpId) + Cdata("InfoType", "change_contact")
                + Cdata("ChangeType", "update_user") + Cdata("UserID", OpenUserId(q["userid"])) + Cdata("OpenUserID", OpenUserId(q["userid"])) + "<Status>" + q["status"] + "</Status>"), 200, "text/plain");
        }

        [Route("/stub/wecom/contact")]
        static void PushContact(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string change = q["change"], external = q["external"], welcome = "";
            lock (gate)
            {
                if (change == "add_external_contact")
                {
                    external = "wm" + Hash("contact" + DateTime.Now.Ticks + "." + ++serial);
                    welcome = "welcome-" + serial;
                    welcomeCodes[welcome] = external;
                    contacts[external] = new JObject { ["external_contact"] = new JObject { ["external_userid"] = external, ["name"] = q["name"], ["type"] = 1,
                        ["gender"] = 1, ["unionid"] = "union-" + external }, ["follow_user"] = new JArray(new JObject { ["userid"] = OpenUserId(q["userid"]),
                        ["remark"] = "", ["createtime"] = WeChatOpen.Now, ["state"] = q["state"] ?? "" }) };
                }
                else if (change == "edit_external_contact") contacts[external]["external_contact"]["name"] = q["name"];
                else contacts.Remove(external);
            }
            Program.Reply(ctx, Push(ctx, OpenCorpId, Cdata("SuiteId", SuiteId) + Cdata("AuthCorpId", OpenCorpId) + Cdata("InfoType", "change_external_contact")
                + Cdata("ChangeType", change) + Cdata("UserID", OpenUserId(q["userid"])) + Cdata("ExternalUserID", external)
                + (welcome == "" ? "" : Cdata("WelcomeCode", welcome))), 200, "text/plain");
        }

        [Route("/stub/wecom/verify")]
        static void Verify(HttpListenerContext ctx)
        {
            string echo = "echo-" + Guid.NewGuid().ToString("N"), ts = WeChatOpen.Now.ToString(), nonce = "n" + ts;
            var (body, signature) = WeChatOpen.Encrypt(Token, AesKey, ProviderCorpId, "", echo, ts, nonce);
            string cipher = body.Split(new[] { "<Encrypt><![CDATA[" }, StringSplitOptions.None)[1].Split(']')[0];
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                Program.Reply(ctx, new JObject { ["echo"] = echo, ["reply"] = web.DownloadString(ctx.Request.QueryString["url"] + "?msg_signature=" + signature
                    + "&timestamp=" + ts + "&nonce=" + nonce + "&echostr=" + Uri.EscapeDataString(cipher)) }.ToString());
        }

        private static string NewCode()
        {
            string code = "authcode-" + Guid.NewGuid().ToString("N");
            lock (gate) codes.Add(code);
            return code;
        }

        private static string AddParam(string url, string query) => url.Split('#')[0] + (url.Contains("?") ? "&" : "?") + query;

        [Route("/open.work.weixin.qq.com/3rdapp/install")]
        static void Install(HttpListenerContext ctx)
        {
            ctx.Response.Redirect(AddParam(ctx.Request.QueryString["redirect_uri"], "auth_code=" + NewCode() + "&state=" + ctx.Request.QueryString["state"]));
            ctx.Response.Close();
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/service/get_suite_token")]
        static void SuiteToken(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            lock (gate)
                if ((string)q["suite_id"] != SuiteId || (string)q["suite_secret"] != SuiteSecret) WeChatOpen.Error(ctx, 40013, "invalid suite_id or suite_secret");
                else if (ticket == null || (string)q["suite_ticket"] != ticket) WeChatOpen.Error(ctx, 40085, "invalid suite ticket");
                else
                {
                    // Suite tokens never lapse here despite expires_in 7200, while real ones
                    // expire after that time.
                    string token = "stoken-" + ++serial;
                    suiteTokens.Add(token);
                    Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["suite_access_token"] = token, ["expires_in"] = 7200 }.ToString());
                }
        }

        private static bool Suite(HttpListenerContext ctx)
        {
            lock (gate)
                if (suiteTokens.Contains(ctx.Request.QueryString["suite_access_token"] ?? "")) return true;
            WeChatOpen.Error(ctx, 42009, "suite_access_token expired");
            return false;
        }

        private static string CorpToken()
        {
            string token = "qtoken-" + ++serial;
            corpTokens.Add(token);
            return token;
        }

        /// <summary>Takes a token that WeComToken issued for the corp.</summary>
        public static void Issued(string token)
        {
            lock (gate) corpTokens.Add(token);
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/service/get_permanent_code")]
        static void PermanentCode(HttpListenerContext ctx)
        {
            string code = (string)JObject.Parse(Program.Body(ctx))["auth_code"] ?? "";
            if (!Suite(ctx)) return;
            lock (gate)
            {
                // Auth codes here can be used once but never lapse, while real ones expire ten
                // minutes after the install.
                if (!codes.Remove(code)) { WeChatOpen.Error(ctx, 40029, "invalid code"); return; }
                permanentCode = "pcode-" + ++serial;
                Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["access_token"] = CorpToken(), ["expires_in"] = 7200,
                    ["permanent_code"] = permanentCode, ["auth_corp_info"] = new JObject { ["corpid"] = OpenCorpId, ["corp_name"] = "样例企业" },
                    ["auth_info"] = new JObject { ["agent"] = new JArray(new JObject { ["agentid"] = 1000005, ["name"] = "微导购" }) } }.ToString());
            }
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/service/get_corp_token")]
        static void CorpTokenApi(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            if (!Suite(ctx)) return;
            lock (gate)
                if ((string)q["auth_corpid"] != OpenCorpId && (string)q["auth_corpid"] != CorpId || permanentCode == null || (string)q["permanent_code"] != permanentCode)
                    WeChatOpen.Error(ctx, 40084, "invalid permanent_code");
                else Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["access_token"] = CorpToken(), ["expires_in"] = 7200 }.ToString());
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/service/getuserinfo3rd")]
        static void UserInfo3rd(HttpListenerContext ctx)
        {
            if (!Suite(ctx)) return;
            lock (gate)
            {
                string code = ctx.Request.QueryString["code"] ?? "", user;
                lock (WeChatOAuth.Codes)
                    if (WeChatOAuth.Codes.TryGetValue(code, out var signin) && signin.appid == SuiteId && WeChatOAuth.Codes.Remove(code)) user = signin.openid;
                    else { WeChatOpen.Error(ctx, 40029, "invalid code"); return; }
                Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["CorpId"] = OpenCorpId, ["UserId"] = OpenUserId(user),
                    ["DeviceId"] = "", ["open_userid"] = OpenUserId(user) }.ToString());
            }
        }

        /// <summary>Answers false (and the error) unless the request carries a token issued for the corp (by the suite or WeComToken).</summary>
        private static bool Corp(HttpListenerContext ctx)
        {
            // Corp tokens never lapse here, and any issued token passes for any call, while real
            // tokens expire after expires_in seconds.
            string token = ctx.Request.QueryString["access_token"] ?? "";
            lock (gate)
                if (corpTokens.Contains(token)) return true;
            WeChatOpen.Error(ctx, 40014, "invalid access_token");
            return false;
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/batch/userid_to_openuserid")]
        static void ToOpenUserId(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            if (!Corp(ctx)) return;
            // Every user id sent is converted and invalid_userid_list is always empty, while WeCom
            // lists there the ids it does not know.
            Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["open_userid_list"] = new JArray(q["userid_list"].Select(u =>
                new JObject { ["userid"] = u, ["open_userid"] = OpenUserId((string)u) })), ["invalid_userid_list"] = new JArray() }.ToString());
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/externalcontact/get")]
        static void ContactGet(HttpListenerContext ctx)
        {
            if (!Corp(ctx)) return;
            lock (gate)
                if (contacts.TryGetValue(ctx.Request.QueryString["external_userid"] ?? "", out JObject c))
                    Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["external_contact"] = c["external_contact"], ["follow_user"] = c["follow_user"] }.ToString());
                else WeChatOpen.Error(ctx, 84061, "not external contact");
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/externalcontact/send_welcome_msg")]
        static void SendWelcome(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            if (!Corp(ctx)) return;
            lock (gate)
            {
                // A welcome code here stays usable until it is spent, while WeCom's lapses twenty
                // seconds after the add_external_contact event.
                if (!welcomeCodes.TryGetValue((string)q["welcome_code"] ?? "", out string external)) { WeChatOpen.Error(ctx, 41051, "invalid welcome_code"); return; }
                welcomeCodes.Remove((string)q["welcome_code"]);
                if (q["miniprogram"] != null && !media.Any(m => (string)m["media_id"] == (string)q["miniprogram"]["pic_media_id"])) { WeChatOpen.Error(ctx, 40007, "invalid media_id"); return; }
                q["external_userid"] = external;
                welcomes.Add(q);
            }
            WeChatOpen.Error(ctx, 0, "ok");
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/user/update")]
        static void UserUpdate(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            if (!Corp(ctx)) return;
            // The update is recorded without checking its userid or fields, while WeCom rejects a
            // user that does not exist.
            lock (gate) updates.Add(q);
            WeChatOpen.Error(ctx, 0, "updated");
        }

        [Route("/qyapi.weixin.qq.com/cgi-bin/media/upload")]
        static void Upload(HttpListenerContext ctx)
        {
            byte[] body;
            using (var ms = new System.IO.MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            if (!Corp(ctx)) return;
            // Only image uploads are accepted here, while WeCom also takes voice, video and file.
            // WeCom keeps temporary media for three days, while this list keeps them for good.
            if (ctx.Request.QueryString["type"] != "image" || body.Length == 0) { WeChatOpen.Error(ctx, 40004, "invalid media type"); return; }
            var m = new JObject { ["errcode"] = 0, ["errmsg"] = "", ["type"] = "image", ["media_id"] = "media-" + Hash(Convert.ToBase64String(body)), ["created_at"] = WeChatOpen.Now.ToString() };
            lock (gate) media.Add(m);
            Program.Reply(ctx, m.ToString());
        }

        [Route("/stub/wecom/state")]
        static void State(HttpListenerContext ctx)
        {
            lock (gate) Program.Reply(ctx, new JObject { ["welcome"] = welcomes, ["updates"] = updates, ["media"] = media }.ToString());
        }
    }
}
