/*
 * Checks the rules around the three handlers with raw posts that choose the handler, token and
 * framing: which calls pass without a token, how refusals and server errors come back, and how
 * gzip framing is handled. Error answers null on success, so Assert.Null means the call went
 * through.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Xunit;
using static Enterprise.Tests.Api.Api;

namespace Enterprise.Tests.Api
{
    /// <summary>The data API's rules: the token check and each handler's exemptions, the framing, errors and refusals.</summary>
    public class ApiRuleTests
    {
        /// <summary>
        /// Reads the error field only when success is false.
        /// </summary>
        private static string Error(JObject o) => (bool)o["success"] ? null : (string)o["error"];

        [Fact]
        public void A_missing_or_unknown_token_is_refused_with_the_procedures_message()
        {
            // No token at all is refused on API.ashx.
            Assert.Equal("NoToken：令牌无效，请重新登录", Error(Raw("API.ashx", "ExecuteScalarStr", "select 1 from dual", null, null)));
            // appapi refuses a wrong token even for CheckToken.
            Assert.Equal("NoToken：令牌无效，请重新登录", Error(Raw("appapi.ashx", "ExecuteDataSet", "CheckToken", new object[] { "x" }, "wrong")));
            // appleapi is posted without gzip and refuses in the same way.
            Assert.Equal("NoToken：令牌无效，请重新登录", Error(Raw("appleapi.ashx", "SmsSend", "13800000001", null, "wrong", false)));
        }

        [Fact]
        public void Each_handler_exempts_its_own_calls_from_the_token_check()
        {
            // Encrypt passes API.ashx without a token.
            Assert.Null(Error(Raw("API.ashx", "Encrypt", "x", null, null)));
            // The exemption depends on both type and query. CheckLogin under a pass-through type,
            // or followed by extra text, is refused; so are names that only resemble an exempt
            // procedure.
            Assert.Contains("NoToken", Error(Raw("API.ashx", "ExecuteScalarStr", "CheckLogin", null, null)));
            Assert.Contains("NoToken", Error(Raw("API.ashx", "ExecuteScalar", "CheckLogin;x", null, null)));
            Assert.Contains("NoToken", Error(Raw("appapi.ashx", "ExecuteScalarSql", "CheckLog", null, null)));
            Assert.Contains("NoToken", Error(Raw("appapi.ashx", "Decrypt", "CheckLogX", null, null)));
            Assert.Contains("NoToken", Error(Raw("appleapi.ashx", "Decrypt", "CheckLogX", null, null, false)));
            // appleapi lets CheckLogWdg through with no token, so the procedure itself answers
            // about the unknown company.
            Assert.Equal("公司不存在", Error(Raw("appleapi.ashx", "ExecuteScalar", "CheckLogWdg", new object[] { "no", "" }, null, false)));
        }

        [Fact]
        public void Appleapi_encrypts_the_password_it_receives_and_answers_plain_json()
        {
            // appleapi takes the plain password and encrypts it itself before checking the card
            // login.
            JObject login = Raw("appleapi.ashx", "ExecuteDataSet", "PosCardChk", new object[] { "160101", "K0001", "123456" }, Client.TOKEN, false);
            Assert.Equal("admin", (string)login["data"]["Table"][0]["usercode"]);
            // An already encrypted password is encrypted again by appleapi, so the login fails.
            Assert.Equal("账号或密码错误", Error(Raw("appleapi.ashx", "ExecuteScalar", "CheckLogin",
                new object[] { "160101", "admin", Func.Encrypt("123456"), "", "IOS" }, null, false)));
        }

        [Fact]
        public void Requests_and_replies_are_gzip_framed_and_a_plain_request_is_an_error()
        {
            using (var web = new WebClient())
            {
                // A plain JSON body sent to API.ashx still gets a gzip reply, starting with bytes
                // 1f 8b, with success false.
                byte[] reply = web.UploadData(Url + "/API.ashx", Encoding.UTF8.GetBytes("{\"type\":\"Encrypt\",\"query\":\"x\"}"));
                Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { reply[0], reply[1] });
                Assert.False((bool)JObject.Parse(HttpProvider.Decompress(new MemoryStream(reply)))["success"]);
            }
            // appapi's Encrypt answers what Func.EncryptImp produces.
            Assert.Equal(Func.EncryptImp("x"), (string)Raw("appapi.ashx", "Encrypt", "x", null, null)["scale"]);
        }

        [Fact]
        public void A_procedures_error_and_an_unknown_type_reach_the_client_as_its_error()
        {
            // An error raised in the procedure reaches the client as the exception's message.
            var e = Assert.Throws<Exception>(() => new HttpProvider(Url).ExecuteScalar("CheckLogin", "160101", "admin", Func.Encrypt("bad"), "", "POS"));
            Assert.Equal("账号或密码错误", e.Message);
            Assert.Equal("缺少查询类型 Nope", Assert.Throws<Exception>(() => Call("Nope", "x")).Message);
            Assert.Equal("不支持的支付方式：银联.Pay", Assert.Throws<Exception>(() => Call("EPAY", "银联.Pay")).Message);
        }

        [Fact]
        public void GetNewVer_answers_the_highest_numbered_package()
        {
            // Ticks make the folder name unique to this run.
            string dir = Path.Combine(Server, "VER" + DateTime.Now.Ticks);
            Directory.CreateDirectory(dir);
            foreach (string f in new[] { "9.zip", "12.zip", "100.txt", "3.apk", "15.apk" }) File.WriteAllText(Path.Combine(dir, f), "");
            // API.ashx counts only .zip packages and compares numbers, so 12 beats 9 and 100.txt
            // is ignored.
            Assert.Equal("12", Call("GetNewVer", Path.GetFileName(dir)).scale);
            // appapi looks at .apk files instead, so the answer is 15.
            Assert.Equal("15", (string)Raw("appapi.ashx", "GetNewVer", Path.GetFileName(dir), null, Client.TOKEN)["scale"]);
            // A folder that does not exist answers "0".
            Assert.Equal("0", Call("GetNewVer", "none").scale);
        }

        [Fact]
        public void The_licence_cases_refuse_without_a_registration()
        {
            // The machine code is four groups of four uppercase hex digits joined by hyphens.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", Call("MacCodeGet", null).scale);
            Assert.Equal("未注册：没有注册公钥", Assert.Throws<Exception>(() => Call("SYSCOMPANY_REGCODE", "160101", "QUJD")).Message);
            Assert.Equal("未注册：没有注册公钥", Assert.Throws<Exception>(() => Call("MacCodeReset", "160101", "QUJD")).Message);
            // The refused registration leaves regcode empty.
            Assert.Equal("", DB.ExecuteScalarStr("select regcode from syscompany where id=1"));
        }
    }
}
