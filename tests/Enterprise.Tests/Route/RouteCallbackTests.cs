/*
 * Drives the site's WeChat Open Platform and WeCom callbacks end to end. Local server endpoints
 * are asked to push encrypted, signed messages to routewx.ashx or routeback.ashx. The tests then
 * check Redis, the ERP tables, or the messages the server recorded as sent. Authorise and Install
 * must run first in most tests because they leave the component, account and suite tokens the
 * later pushes rely on. Redirect reads a Location header without following it, so each hop between
 * the site and the server is checked and replayed by hand.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Normetro.Frame.WebUI;
using OpenApiServer;
using Xunit;

namespace Enterprise.Tests.Route
{
    /// <summary>
    /// The WeChat Open Platform and WeCom callbacks through the started site: the stand-in pushes (encrypted and signed)
    /// to routewx.ashx and routeback.ashx, and the sign-in pages redirect between the site and the stand-in.
    /// Company 160101 (cid 1): official account wxa0000000000001, corp wwsample0001, guide 11 (WeCom user wang).
    /// </summary>
    public class RouteCallbackTests
    {
        /// <summary>
        /// Stub is the local server the pushes and sign-in pages go through, and App is the
        /// official account bound to company 160101.
        /// </summary>
        private const string Stub = "http://127.0.0.1:18301", App = "wxa0000000000001";
        private static readonly string Site = ConfigurationManager.AppSettings["POSTURL"];
        /// <summary>
        /// A provider of its own on the ERP connection string, used without signing in.
        /// </summary>
        private static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);

        /// <summary>
        /// GETs when body is null and otherwise POSTs the body, which may be empty, reading the
        /// answer as UTF-8.
        /// </summary>
        private static string Send(string url, string body = null)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return body == null ? web.DownloadString(url) : web.UploadString(url, body);
        }

        /// <summary>The Location of a redirect (without following it), or else the page.</summary>
        private static string Redirect(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Without this, the 302 would be followed and its Location lost.
            req.AllowAutoRedirect = false;
            using (var resp = (HttpWebResponse)req.GetResponse())
                return resp.Headers["Location"] ?? new System.IO.StreamReader(resp.GetResponseStream()).ReadToEnd();
        }

        private static string E(string s) => Uri.EscapeDataString(s);

        /// <summary>
        /// Splits the query after '?' and before '#' into pairs, leaving values escaped.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Query(string url) =>
            url.Split('#')[0].Split('?')[1].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

        /// <summary>
        /// Asks the server to push to the site page given as url. The empty body makes it a POST.
        /// </summary>
        private static string Push(string path, string query, string target = "/routeback.ashx") => Send(Stub + path + "?url=" + E(Site + target) + query, "");

        /// <summary>Pushes a verify ticket and lets the account's admin authorise it for the company; answers the site's redirect.</summary>
        private static string Authorise(string appid = App)
        {
            // The verify ticket must arrive first, because the site needs it for the component
            // token.
            Push("/stub/wxopen/ticket", "", "/routewx.ashx");
            // The login page answers with a redirect to the site's routewx.ashx carrying company
            // 160101 and the chosen account.
            string back = Redirect(Stub + "/open.weixin.qq.com/cgi-bin/componentloginpage?component_appid=" + WeChatOpen.ComponentAppId
                + "&redirect_uri=" + E(Site + "/routewx.ashx?ccode=160101") + "&authorizer=" + appid);
            // The site's own answer is its redirect Location, or an error page when the account
            // does not match.
            return Redirect(back);
        }

        /// <summary>
        /// Posts a subscribe or unsubscribe event for the fan, with the scene key as the event key.
        /// </summary>
        private static string Event(string ev, string openid, string key = "") =>
            Push("/stub/wxopen/event", "&appid=" + App + "&openid=" + openid + "&event=" + ev + "&eventkey=" + key, "/routewx.ashx?appid=/$APPID$");

        /// <summary>Pushes a suite ticket and installs the suite through routeback.ashx's redirect.</summary>
        private static void Install()
        {
            Push("/stub/wecom/ticket", "");
            string back = Redirect(Stub + "/open.work.weixin.qq.com/3rdapp/install?suite_id=" + WeCom.SuiteId + "&redirect_uri=" + E(Site + "/routeback.ashx"));
            // A finished install ends on the WeCom admin apps page.
            Assert.Equal("https://work.weixin.qq.com/wework_admin/frame#apps", Redirect(back));
        }

        /// <summary>
        /// Trace: guide 11, no shop, live, nickname 粉丝an_1 give "11//0/粉丝an_1". The ifnull calls
        /// make a missing id an empty field.
        /// </summary>
        private static string Fan(string openid) =>
            DB.ExecuteScalarStr("select concat(ifnull(empid,''), '/', ifnull(shopid,''), '/', isdel, '/', nickname) from crmfans where cid=1 and openid=:1", openid);

        [Fact]
        public void Routewx_keeps_the_component_token_and_the_authorised_accounts_token_and_checks_the_company()
        {
            // A successful authorise lands on the site root.
            Assert.Equal(Site + "/", Authorise());
            Assert.StartsWith("ctoken-", RedisHelper.GetStr("Sopen_" + WeChatOpen.ComponentAppId + "_Token"));
            Assert.StartsWith("atoken-", RedisHelper.GetStr(App + "_App2Token"));
            Assert.Equal("160101", RedisHelper.GetStr(App + "_App2Code"));
            // The refresh token kept in Redis is also written to the company's row.
            Assert.Equal(RedisHelper.GetStr(App + "_App2Fresh"), DB.ExecuteScalarStr("select appfresh from SYSCOMPANYAll where companycode='160101'"));

            // Choosing a different account answers with an error naming both the expected and the
            // chosen appid.
            Assert.Equal("账套 160101 绑定的 APPID 应该是 " + App + "，您选择了 wxa0000000000002，请重新选择", Authorise("wxa0000000000002"));
        }

        [Fact]
        public void Routewx_subscribe_through_a_guides_scene_flags_the_member_sends_the_guides_card_and_stores_the_fan_and_unsubscribe_undoes_it()
        {
            Authorise();
            // The scene qrscene_EMP11 links the fan to guide 11. An empty answer means the site
            // replies nothing to the push.
            Assert.Equal("", Event("subscribe", "o_fan_1", "qrscene_EMP11"));
            Assert.Equal("1", DB.ExecuteScalarStr("select iswx from defvip where id=11"));
            Assert.Equal("11//0/粉丝an_1", Fan("o_fan_1"));
            // The last message the server recorded for the fan is the guide's card.
            JObject news = (JObject)JArray.Parse(Send(Stub + "/stub/wxopen/sent?touser=o_fan_1")).Last;
            Assert.Equal(("请添加您专属导购王导购的企业微信", Stub + "/img.example/qr/E11.png"),
                ((string)news["news"]["articles"][0]["title"], (string)news["news"]["articles"][0]["picurl"]));

            Assert.Equal("", Event("unsubscribe", "o_fan_1"));
            // Unsubscribing clears iswx and marks the fan deleted, but keeps guide 11.
            Assert.Equal(("0", "11//1/粉丝an_1"), (DB.ExecuteScalarStr("select iswx from defvip where id=11"), Fan("o_fan_1")));
        }

        [Fact]
        public void Routewx_store_and_unknown_scenes_store_the_fan_without_a_guide_or_a_message()
        {
            Authorise();
            // Ticks make the openids new on every run.
            string sto = "o_sto_" + DateTime.Now.Ticks, other = "o_oth_" + DateTime.Now.Ticks;
            Event("subscribe", sto, "qrscene_STO5");
            Event("subscribe", other, "qrscene_XYZ1");
            // STO5 stores shop -5 with no guide, giving "/-5/0/". The unknown XYZ1 stores neither,
            // giving "//0/".
            Assert.Equal(("/-5/0/", "//0/"), (Fan(sto).Substring(0, 6), Fan(other).Substring(0, 4)));
            // No message was sent to the fan with the unknown scene. Whitespace is stripped so
            // only an empty JSON array matches.
            Assert.Equal("[]", Send(Stub + "/stub/wxopen/sent?touser=" + other).Replace("\n", "").Replace(" ", ""));
        }

        [Fact]
        public void Expired_component_and_account_tokens_are_renewed()
        {
            Authorise();
            string component = RedisHelper.GetStr("Sopen_" + WeChatOpen.ComponentAppId + "_Token"), account = RedisHelper.GetStr(App + "_App2Token");
            Push("/stub/wxopen/ticket", "", "/routewx.ashx");
            // A ticket arriving while the token is still valid keeps the same token.
            Assert.Equal(component, RedisHelper.GetStr("Sopen_" + WeChatOpen.ComponentAppId + "_Token"));
            // Moving the expiry time into the past makes the next ticket renew the component
            // token.
            RedisHelper.Add("Sopen_" + WeChatOpen.ComponentAppId + "_Time", DateTime.Now.AddSeconds(-1));
            Push("/stub/wxopen/ticket", "", "/routewx.ashx");
            Assert.NotEqual(component, RedisHelper.GetStr("Sopen_" + WeChatOpen.ComponentAppId + "_Token"));

            // With the account token gone, the next event has to fetch a new one and still stores
            // the fan (STR3 gives shop 3).
            RedisHelper.Remove(App + "_App2Token");
            string fan = "o_str_" + DateTime.Now.Ticks;
            Event("subscribe", fan, "qrscene_STR3");
            Assert.StartsWith("/3/0/", Fan(fan));
            Assert.NotEqual(account, RedisHelper.GetStr(App + "_App2Token"));
        }

        [Fact]
        public void A_push_with_a_bad_signature_is_refused()
        {
            // The body is validly encrypted, so only the bad msg_signature can cause the refusal.
            var (body, _) = WeChatOpen.Encrypt(WeChatOpen.Token, WeChatOpen.AesKey, WeChatOpen.ComponentAppId, "x", "<xml><InfoType>component_verify_ticket</InfoType></xml>", "1", "2");
            Assert.Equal("-40001", Send(Site + "/routewx.ashx?timestamp=1&nonce=2&msg_signature=bad", body));
            Assert.Equal("-40001", Send(Site + "/routeback.ashx?timestamp=1&nonce=2&msg_signature=bad", body));
        }

        [Fact]
        public void Routeback_answers_the_url_check_and_keeps_the_install_until_it_is_cancelled()
        {
            JObject check = JObject.Parse(Send(Stub + "/stub/wecom/verify?url=" + E(Site + "/routeback.ashx")));
            // The URL check passes when the site echoes back the server's echo string.
            Assert.Equal((string)check["echo"], (string)check["reply"]);

            Install();
            Assert.StartsWith("stoken-", RedisHelper.GetStr("Suite_" + WeCom.SuiteId + "_Token"));
            // The install writes the agent id and the permanent code into company 1's CRMCONFIG
            // row.
            Assert.Equal("1000005", DB.ExecuteScalarStr("select agentid from CRMCONFIG where cid=1"));
            Assert.Equal(RedisHelper.GetStr(WeCom.CorpId + "_Corp2PCode"), DB.ExecuteScalarStr("select pcode from CRMCONFIG where cid=1"));

            Assert.Equal("success", Push("/stub/wecom/auth", "&change=cancel_auth"));
            // cancel_auth clears the permanent code and removes the corp token from Redis.
            Assert.Equal(("", false), (DB.ExecuteScalarStr("select pcode from CRMCONFIG where cid=1"), RedisHelper.Exists(WeCom.CorpId + "_Corp2Token")));
            // create_auth writes a new permanent code.
            Assert.Equal("success", Push("/stub/wecom/auth", "&change=create_auth"));
            Assert.StartsWith("pcode-", DB.ExecuteScalarStr("select pcode from CRMCONFIG where cid=1"));
        }

        [Fact]
        public void Routeback_follows_the_guides_status_and_customers_with_a_welcome_card()
        {
            Install();
            // {emp} in the welcome text is replaced by the guide's name, and the inner quotes must
            // survive.
            DB.ExecuteNonQueryStr("update crmwelcome set sendmsg='您好，我是您的\"专属导购\"{emp}' where cid=1");
            string name = "客户" + DateTime.Now.Ticks % 100000;
            Push("/stub/wecom/contact", "&change=add_external_contact&userid=wang&name=" + E(name));
            // The newest friend row for guide 11 with this name must be flagged as welcomed.
            string id = DB.ExecuteScalarStr("select max(id) from crmfriend where empid=11 and name=:1 and iswelcome=1", name);
            string external = DB.ExecuteScalarStr("select external_userid from crmfriend where id=:1", id);
            // The last welcome the server received is checked for text and mini-program card.
            JObject welcome = (JObject)JObject.Parse(Send(Stub + "/stub/wecom/state"))["welcome"].Last;
            Assert.Equal((external, "您好，我是您的\"专属导购\"王导购", "会员中心"),
                ((string)welcome["external_userid"], (string)welcome["text"]["content"], (string)welcome["miniprogram"]["title"]));
            Assert.StartsWith("media-", (string)welcome["miniprogram"]["pic_media_id"]);

            Push("/stub/wecom/contact", "&change=edit_external_contact&userid=wang&external=" + external + "&name=" + E(name + "改"));
            Assert.Equal(name + "改", DB.ExecuteScalarStr("select name from crmfriend where id=:1", id));
            // del_follow_user marks the friend deleted and logs the event with isdelete 0.
            Push("/stub/wecom/contact", "&change=del_follow_user&userid=wang&external=" + external);
            Assert.Equal("1", DB.ExecuteScalarStr("select isdel from crmfriend where id=:1", id));
            Assert.Equal("1", DB.ExecuteScalarStr("select count(1) from crmfriendlog where isdelete=0 and xml like :1", "%" + external + "%"));
            // del_external_contact is logged with isdelete 1.
            Push("/stub/wecom/contact", "&change=del_external_contact&userid=wang&external=" + external);
            Assert.Equal("1", DB.ExecuteScalarStr("select count(1) from crmfriendlog where isdelete=1 and xml like :1", "%" + external + "%"));
            JObject update = (JObject)JObject.Parse(Send(Stub + "/stub/wecom/state"))["updates"].Last;
            // The guide's last status update sent out disables wang.
            Assert.Equal(("wang", 0), ((string)update["userid"], (int)update["enable"]));
        }

        [Fact]
        public void Downloading_the_card_picture_for_three_new_customers_leaves_the_sites_outgoing_calls_answering()
        {
            Install();
            for (int i = 0; i < 3; i++)
            {
                // Removing the cached picture id forces a fresh upload for each new customer.
                RedisHelper.Remove(WeCom.CorpId + "_Corp2Media");
                Push("/stub/wecom/contact", "&change=add_external_contact&userid=wang&name=" + E("图片客户" + i));
                Assert.StartsWith("media-", RedisHelper.GetStr(WeCom.CorpId + "_Corp2Media"));
            }
            // After three uploads, the site's other outgoing calls, such as the rate lookup, still
            // answer.
            Assert.Equal("7.1045", Send(Site + "/rateapi.ashx?from=USD"));
        }

        [Fact]
        public void Routewdg_signs_the_guide_in_through_wecom_and_lands_on_the_home_page_with_a_token()
        {
            Install();
            string auth = Redirect(Site + "/routewdg.aspx?reurl=abc");
            // The authorise URL uses the suite id as appid.
            Assert.StartsWith(Stub + "/open.weixin.qq.com/connect/oauth2/authorize?appid=" + WeCom.SuiteId + "&redirect_uri=", auth);
            Assert.Equal("http://127.0.0.1/routewdg.aspx?reurl=abc", Uri.UnescapeDataString(Query(auth)["redirect_uri"]));
            // The fragment is dropped and openid=wang appended, so the authorise page signs in as
            // wang.
            string back = Redirect(auth.Split('#')[0] + "&openid=wang");
            string home = Redirect(back.Replace("http://127.0.0.1/", Site + "/"));
            Assert.StartsWith("http://127.0.0.1/wdg/home.html?code=160101&clientid=160101", home);
            var q = Query(home);
            Assert.Equal(("11", WeCom.OpenUserId("wang")), (q["empid"], q["UserId"]));
            // clientid is "160101" followed by the token, so Substring(6) leaves the token, which
            // must be a WDG login of user 11.
            Assert.Equal("11", DB.ExecuteScalarStr("select userid from syslogin where token=:1 and type='WDG'", q["clientid"].Substring(6)));
            Assert.Contains("微导购", Send(Site + "/wdg/home.html"));
        }

        [Fact]
        public void A_guide_following_wecom_is_flagged_for_the_plain_or_encrypted_corp_id_and_not_for_an_unknown_corp()
        {
            Install();
            // An unknown corp leaves qystatus 0. Both the plain and the encrypted corp id set it
            // to 1.
            foreach (var (corp, status) in new[] { ("wpunknown", "0"), (WeCom.CorpId, "1"), (WeCom.OpenCorpId, "1") })
            {
                // Reset before each push so each corp id is judged on its own.
                DB.ExecuteNonQueryStr("update defemp set qystatus=0 where id=11");
                Assert.Equal("success", Push("/stub/wecom/user", "&userid=wang&status=1&corpid=" + corp));
                Assert.Equal(status, DB.ExecuteScalarStr("select qystatus from defemp where id=11"));
            }
            // The guide's WeCom open user id is stored as well.
            Assert.Equal(WeCom.OpenUserId("wang"), DB.ExecuteScalarStr("select qyopenid from defemp where id=11"));
        }
    }
}
