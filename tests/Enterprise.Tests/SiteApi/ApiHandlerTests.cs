/*
 * Integration tests for the JSON API handlers, which post to the running site and check the reply
 * and the ERP rows it changes. The helpers and shared values are internal so KioskTests can reuse
 * them. NewUser creates a fresh login for company 1, and tests that change its password read the
 * stored hash back through Pswd and compare it with Func.Encrypt. Stub is a local HTTP service the
 * tests also call directly, for example to get sign-in codes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Xunit;

namespace Enterprise.Tests.SiteApi
{
    /// <summary>
    /// b2bapi, webapi (the self-checkout kiosk), wxapi and omsapi over HTTP through the started site (POSTURL), with the
    /// ERP database and the outside-API stand-in (WeChat, 运众, Allinpay) behind them.
    /// </summary>
    public class ApiHandlerTests
    {
        private static readonly string Site = ConfigurationManager.AppSettings["POSTURL"];
        internal const string Stub = "http://127.0.0.1:18301";
        internal static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        /// <summary>
        /// Milliseconds modulo 10^8, so at most eight digits. For example, 638400000012345678 ticks
        /// give 63840000001234 ms and Run 1234, since leading zeros drop.
        /// </summary>
        internal static readonly string Run = (DateTime.Now.Ticks / 10000 % 100000000).ToString();
        /// <summary>
        /// Company 1's code, read once at class load; sign-in requests name the company by it.
        /// </summary>
        internal static readonly string CCode = DB.ExecuteScalarStr("select companycode from syscompany where id=1");

        /// <summary>
        /// A string body is sent unchanged and any other object is serialised to JSON; a reply that
        /// is not a JSON object makes parsing throw.
        /// </summary>
        internal static JObject Post(string path, object body, string type = "application/json")
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = type;
                return JObject.Parse(web.UploadString(Site + "/" + path, body is string s ? s : JObject.FromObject(body).ToString()));
            }
        }

        /// <summary>
        /// Takes a full URL, so it serves both the site and Stub.
        /// </summary>
        internal static string Get(string url)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.DownloadString(url);
        }

        /// <summary>A new user of company 1 with the password 123456.</summary>
        internal static string NewUser(string code)
        {
            // The next free id becomes the user; usercode and username are both code plus Run,
            // with store 1 and buyer 1.
            string id = DB.ExecuteScalarStr("select max(id)+1 from sysuser");
            DB.ExecuteNonQueryStr("insert into sysuser (id, cid, usercode, username, loginpswd, storeid, buyerid) values (:1, 1, :2, :2, :3, 1, 1)",
                id, code + Run, Func.Encrypt("123456"));
            return id;
        }

        private static string Pswd(string id) => DB.ExecuteScalarStr("select loginpswd from sysuser where id=:1", id);

        [Fact]
        public void B2b_signs_in_and_changes_the_password_answering_ReturnCode_Msg_and_Data()
        {
            string id = NewUser("b2b");
            JObject login = Post("b2bapi.ashx", new { api = "checklogin", ccode = CCode, usercode = "b2b" + Run, pass = "123456", ip = "10.0.0.1" });
            // The whole compact reply is compared, so an extra property or a change of order
            // fails.
            Assert.Equal("{\"empId\":" + id + ",\"ReturnCode\":\"200\",\"Msg\":\"\"}", login.ToString(Newtonsoft.Json.Formatting.None));

            Assert.Equal("200", (string)Post("b2bapi.ashx", new { api = "changepswd", empid = id, old = "123456", @new = "654321" })["ReturnCode"]);
            Assert.Equal(Func.Encrypt("654321"), Pswd(id));
            // A wrong old password gets -1 and the message, trailing space included, with no
            // lowercase code, and the stored hash stays unchanged.
            JObject wrong = Post("b2bapi.ashx", new { api = "changepswd", empid = id, old = "123456", @new = "x" });
            Assert.Equal(("-1", "旧密码输入错误！ ", null), ((string)wrong["ReturnCode"], (string)wrong["Msg"], wrong["code"]));
            Assert.Equal(Func.Encrypt("654321"), Pswd(id));

            // an API the company registered is answered by the generic front end: its data comes back as Data
            JObject stores = Post("b2bapi.ashx", new { api = "wsc_storeList", cid = 1 });
            Assert.True((int)stores["Data"]["COUNT"] > 0);
            Assert.Null(stores["data"]);
        }

        [Fact]
        public void Wxapi_signs_a_mini_program_user_in_by_the_wechat_code_once_registered()
        {
            string id = NewUser("wx"), openid = "o" + Run;
            // Each call fetches a new code for the same openid from Stub, so every wx request
            // below gets its own code.
            Func<string> code = () => (string)JObject.Parse(Get(Stub + "/api.weixin.qq.com/wx.login?appid=wxmini0012&openid=" + openid))["code"];
            var app = new { appid = "wxmini0012", sysid = "WXAPP" };

            JObject first = Post("wxapi.ashx", new { app.appid, app.sysid, api = "wx_login", js_code = code() });
            // Before wx_reg binds this openid, sign-in answers 201 with an empty token.
            Assert.Equal(("201", "未登录", ""), ((string)first["code"], (string)first["msg"], (string)first["data"]["token"]));

            JObject reg = Post("wxapi.ashx", new { app.appid, app.sysid, api = "wx_reg", js_code = code(), usercode = "wx" + Run, pass = "123456" });
            Assert.Equal(("200", id, CCode), ((string)reg["code"], (string)reg["data"]["userid"], (string)reg["data"]["company"]));

            JObject again = Post("wxapi.ashx", new { app.appid, app.sysid, api = "wx_login", js_code = code() });
            Assert.Equal(("200", id), ((string)again["code"], (string)again["data"]["userid"]));
            // The issued token is recorded in syslogin against the user with type WXAPP.
            Assert.Equal("1", DB.ExecuteScalarStr("select count(1) from syslogin where token=:1 and userid=:2 and type='WXAPP'", (string)again["data"]["token"], id));

            JObject wrong = Post("wxapi.ashx", new { app.appid, app.sysid, api = "changepswd", userid = id, old = "bad", @new = "1" });
            Assert.Equal(("-1", "旧密码输入错误！ "), ((string)wrong["code"], (string)wrong["msg"]));
            Assert.Equal("200", (string)Post("wxapi.ashx", new { app.appid, app.sysid, api = "changepswd", userid = id, old = "123456", @new = "1" })["code"]);
            Assert.Equal(Func.Encrypt("1"), Pswd(id));

            JObject unknown = Post("wxapi.ashx", new { appid = "wxnosuch", app.sysid, api = "wx_login", js_code = code() });
            Assert.Equal(("-1", "小程序未注册"), ((string)unknown["code"], (string)unknown["msg"]));
        }

        [Fact]
        public void Wxapi_upload_keeps_the_posted_file_and_answers_its_url()
        {
            using (var web = new WebClient())
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "picture " + Run);
                // UploadFile posts the temporary file as multipart form data; the reply's data is
                // a URL that serves the same content back.
                JObject res = JObject.Parse(Encoding.UTF8.GetString(web.UploadFile(Site + "/wxapi.ashx?api=upload", file)));
                Assert.Equal("picture " + Run, Get((string)res["data"]));
            }
        }
    
        [Fact]
        public void Omsapi_door_call_keeps_the_report_of_a_company_with_a_text_code()
        {
            Assert.Equal("{\"code\":0,\"result\":true}", Post("omsapi.ashx?api=door&ccode=BJ01", "{\"door\":\"D" + Run + "\",\"epc\":[\"E1\"]}").ToString(Newtonsoft.Json.Formatting.None));
            // The text company code BJ01 stores the report under cid 12.
            Assert.Equal("12", DB.ExecuteScalarStr("select max(cid) from rfiddoor where door=:1", "D" + Run));
            JObject unknown = Post("omsapi.ashx?api=door&ccode=NO" + Run, "{\"door\":\"D1\"}");
            Assert.Equal((false, "公司不存在"), ((bool)unknown["result"], (string)unknown["msg"]));
        }

        [Fact]
        public void Omsapi_locks_a_document_once_and_hands_only_oms_and_wbm_notice_on_to_the_push_queue()
        {
            // posted as curl -d does (a form content type), which Mono reads as a form
            Func<string, JObject> oms = type => Post("omsapi.ashx?ccode=" + CCode, new { method = "lock", data = new { doc_type = type, doc_code = "D" + Run } }, "application/x-www-form-urlencoded");
            Func<string, string> queued = type => DB.ExecuteScalarStr("select count(1) from omsqueue where doctype=:1 and doccode=:2", type, "D" + Run);
            foreach (string type in new[] { "oms", "wbm_notice", "wbm_return" })
            {
                JObject locked = oms(type);
                // The first lock answers code 0 and uses the new omsdoc id as msg.
                Assert.Equal(("0", DB.ExecuteScalarStr("select id from omsdoc where doctype=:1 and doccode=:2", type, "D" + Run)), ((string)locked["code"], (string)locked["msg"]));
                Assert.Equal(type == "wbm_return" ? "0" : "1", queued(type));
                // Locking the same document again answers msg 0 and adds no queue row; wbm_return
                // is never queued.
                Assert.Equal("0", (string)oms(type)["msg"]);
                Assert.Equal(type == "wbm_return" ? "0" : "1", queued(type));
            }
            JObject bad = Post("omsapi.ashx?ccode=NO" + Run, new { data = new { doc_type = "oms", doc_code = "X" } });
            // An unknown company code gets code 999 as a number and a message.
            Assert.Equal((999, "公司不存在"), ((int)bad["code"], (string)bad["msg"]));
        }
    }
}
