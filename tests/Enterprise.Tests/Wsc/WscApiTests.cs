/*
 * Calls the mini-shop JSON handlers wscapi.ashx and posapi.ashx over HTTP and checks their
 * replies, then the database, Redis or the files they produce. Api adds the appid wxsample0001 to
 * every request body before posting it. Code fetches a login code for an openid from the StandIn
 * host, and Crm reads back the calls the site made to the crm path there. Run, the clock ticks at
 * class load, makes openids, mobiles, card ids, cache keys and file names new on each run.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Normetro.Frame.WebUI;
using Xunit;

namespace Enterprise.Tests.Wsc
{
    /// <summary>The mini-shop API (wscapi.ashx, posapi.ashx) over HTTP through the started site and its stand-ins.</summary>
    public class WscApiTests
    {
        /// <summary>
        /// No trailing slash here, so every path below adds "/".
        /// </summary>
        private static readonly string Site = ConfigurationManager.AppSettings["POSTURL"];
        private const string StandIn = "http://127.0.0.1:18301";
        private static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        private static readonly string Run = DateTime.Now.Ticks.ToString();

        private static WebClient Web() => new WebClient { Encoding = Encoding.UTF8 };

        /// <summary>
        /// Internal so other test classes in the assembly can call the API the same way.
        /// </summary>
        internal static JObject Api(string json, string handler = "wscapi.ashx")
        {
            using (var web = Web())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Drops the leading '{' and puts the appid field in front, so {"api":"x"} becomes
                // {"appid":"wxsample0001","api":"x"}. The body must start with '{'. A body that
                // already has an appid ends up with two; the unregistered-appid check relies on
                // the server reading the later one.
                return JObject.Parse(web.UploadString(Site + "/" + handler, "{\"appid\":\"wxsample0001\"," + json.TrimStart('{')));
            }
        }

        /// <summary>
        /// The returned code can be used only once; the userInfo test shows a second use answering
        /// wxcode 40029.
        /// </summary>
        private static string Code(string openid)
        {
            using (var web = Web())
                return (string)JObject.Parse(web.DownloadString(StandIn + "/api.weixin.qq.com/wx.login?appid=wxsample0001&openid=" + openid))["code"];
        }

        private static JArray Crm()
        {
            // Lists the requests the crm path has received for company 160101, which the tests
            // search for the call they expect.
            using (var web = Web()) return JArray.Parse(web.DownloadString(StandIn + "/crm.example/kept?ccode=160101"));
        }

        [Fact]
        public void UserInfo_logs_in_with_a_code_finds_the_member_answers_from_the_cache_and_reports_an_unknown_or_used_code()
        {
            string req = "{\"api\":\"wsc_userInfo\",\"cache\":5,\"js_code\":\"" + Code("o_sample_1") + "\"}";
            JObject found = Api(req);
            Assert.Equal(("200", "1", "13800000001", "Uo_sample_1", "160101_userInfo_1"), ((string)found["code"], (string)found["data"]["VIPID"],
                (string)found["data"]["mobile"], (string)found["data"]["unionid"], (string)found["data"]["uid"]));
            // The same, now used, js_code through posapi.ashx still answers the same session_key,
            // so this reply comes from the cache.
            JObject cached = Api(req, "posapi.ashx");
            Assert.Equal((string)found["data"]["session_key"], (string)cached["data"]["session_key"]);
            string other = "{\"api\":\"wsc_userInfo\",\"cache\":5,\"uid\":\"160101_userInfo_1\",\"js_code\":\"none\"}";
            Assert.Equal(("101", "101"), ((string)Api(other)["code"], (string)Api(other, "posapi.ashx")["code"]));

            // Run makes the openid new, so no member exists for it yet.
            string code = Code("o_nobody" + Run);
            JObject unknown = Api("{\"api\":\"wsc_userInfo\",\"iswork\":\"1\",\"js_code\":\"" + code + "\"}");
            Assert.Equal(("error,暂无该VIP", "", "o_nobody" + Run), ((string)unknown["msg"], (string)unknown["data"]["VIPID"], (string)unknown["data"]["openid"]));
            // Reusing the code from the previous call fails with code 101 and wxcode 40029.
            JObject used = Api("{\"api\":\"wsc_userInfo\",\"js_code\":\"" + code + "\"}");
            Assert.Equal(("101", "40029"), ((string)used["code"], (string)used["wxcode"]));
        }

        [Fact]
        public void UserAdd_registers_the_member_binds_the_crm_customer_and_tells_the_guide()
        {
            // "139" plus the last 8 digits of Run gives an 11-digit mobile that is new on each
            // run.
            string mobile = "139" + Run.Substring(Run.Length - 8);
            JObject added = Api("{\"api\":\"wsc_userAdd\",\"openid\":\"o" + Run + "\",\"unionid\":\"u" + Run + "\",\"mobile\":\"" + mobile + "\",\"empid\":\"1\"}");
            string vipid = (string)added["data"]["VIPID"];
            Assert.Equal("wmu" + Run, DB.ExecuteScalarStr("select external_userid from defvip where id=:1 and applet_openid=:2", vipid, "o" + Run));
            // Registration also makes one crm call whose remark carries the mobile and whose
            // agentid is 1000002.
            Assert.Contains(Crm(), k => (string)k["remark"] == "新会员注册：" + mobile && (int)k["agentid"] == 1000002);
            Assert.Equal("缺少手机号或openid", (string)Api("{\"api\":\"wsc_userAdd\",\"openid\":\"o1\"}")["msg"]);
        }

        [Fact]
        public void Goods_answers_colours_sizes_and_stock_and_the_favourite_flag_follows_add_and_delete()
        {
            // Removing vip 2's favourites first makes IS_COLLECT start absent.
            DB.ExecuteNonQueryStr("delete from wscollect where vipid=2");
            Func<JObject> goods = () => Api("{\"api\":\"wsc_goods\",\"storeid\":\"1\",\"viptypeid\":\"1\",\"vipid\":\"2\",\"styleid\":\"1\",\"seckill\":\"0\"}", "posapi.ashx");
            JObject js = goods();
            Assert.Equal(("羊毛大衣", 2, "黑色"), ((string)js["data"]["WSNAME"], ((JArray)js["color"]).Count, (string)js["color"][0]["CLRNAME"]));
            // Each size is written as name:QTYCAN:QTYEXG, sizes are joined by ',' and colours by
            // '|'. The first colour has M 5/1 and L 0/0, the second has M 2/2.
            Assert.Equal("M:5:1,L:0:0|M:2:2", string.Join("|", js["color"].Select(c => string.Join(",",
                c["SIZEDETAIL"].Select(s => s["SIZENAME"] + ":" + s["QTYCAN"] + ":" + s["QTYEXG"])))));
            Assert.Null(js["data"]["IS_COLLECT"]);

            JObject added = Api("{\"api\":\"wsc_collectAdd\",\"vipid\":\"2\",\"styleid\":\"1\"}");
            Assert.Equal((string)added["data"]["ID"], (string)goods()["data"]["IS_COLLECT"]["ID"]);
            // collectid is sent as an array of ids.
            Api("{\"api\":\"wsc_collectDel\",\"vipid\":\"2\",\"collectid\":[\"" + added["data"]["ID"] + "\"]}");
            Assert.Null(goods()["data"]["IS_COLLECT"]);
        }

        [Fact]
        public void Generic_api_answers_its_result_sets_and_an_unknown_appid_or_api_is_refused()
        {
            JObject stores = Api("{\"api\":\"wsc_storeList\"}");
            Assert.Equal(("200", "2", "旗舰店"), ((string)stores["code"], (string)stores["data"]["COUNT"], (string)stores["store"][0]["NAME"]));
            // An appid made from Run is unknown to the site.
            Assert.Equal("小程序未注册", (string)Api("{\"appid\":\"wx" + Run + "\",\"api\":\"wsc_storeList\"}")["msg"]);
            Assert.Equal("缺少查询类型 wsc_none", (string)Api("{\"api\":\"wsc_none\"}")["msg"]);
        }

        [Fact]
        public void Token_is_the_one_getStableAccessToken_answers_and_the_code_picture_and_live_rooms_use_it()
        {
            string token = (string)Api("{\"api\":\"wsc_token\"}")["data"];
            using (var web = Web())
            {
                JObject stable = JObject.Parse(web.DownloadString(Site + "/getStableAccessToken.ashx?cid=1"));
                Assert.Equal(token, (string)stable["access_token"]);
                // The expiry must lie in the future and expires_in must be positive.
                Assert.True(DateTime.Parse((string)stable["token_expires"]) > DateTime.Now && (int)stable["expires_in"] > 0);
                // A company id with no setup answers errcode -1.
                Assert.Equal(-1, (int)JObject.Parse(web.DownloadString(Site + "/getStableAccessToken.ashx?cid=999"))["errcode"]);

                // The picture is saved as a[Run].png and served under /local/ of the url given.
                string url = (string)Api("{\"api\":\"wsc_acode\",\"param\":\"vip=1\",\"file\":\"a" + Run + ".png\",\"url\":\"" + Site + "/\"}")["data"];
                Assert.Equal(Site + "/local/a" + Run + ".png", url);
                using (var img = Image.FromStream(new MemoryStream(web.DownloadData(url)))) Assert.Equal(280, img.Width);
            }
            JObject room = (JObject)Api("{\"api\":\"wsc_liveroom\"}")["LiveInfo"][0];
            Assert.Equal(("wxsample0001 直播间", "10", "30"), ((string)room["NAME"], (string)room["GOOD_1_PRICE"], (string)room["GOOD_3_PRICE"]));
            // The room has goods 1 to 3 only, so the field for a fourth good is absent.
            Assert.Null(room["GOOD_4_NAME"]);
        }

        [Fact]
        public void Encrypt_and_decryptData_answer_the_framework_cipher_and_the_mini_programs_user_data()
        {
            // The returned ciphertext must decrypt back to the input with Func.DecryptImp.
            Assert.Equal("abc", Func.DecryptImp((string)Api("{\"api\":\"wsc_Encrypt\",\"str\":\"abc\"}")["data"]));
            using (var aes = Aes.Create())
            {
                // Setting a 128-bit key size makes a random 16-byte key; the encryptor uses the
                // object's default mode and padding.
                aes.KeySize = 128;
                byte[] plain = Encoding.UTF8.GetBytes("{\"phoneNumber\":\"13800000001\"}");
                // The request is left open after "sessionKey":" so the right key, and later a
                // wrong one, can be appended.
                string req = "{\"api\":\"wsc_decryptData\",\"encryptedData\":\"" + Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length))
                    + "\",\"iv\":\"" + Convert.ToBase64String(aes.IV) + "\",\"sessionKey\":\"";
                Assert.Equal("{\"phoneNumber\":\"13800000001\"}", (string)Api(req + Convert.ToBase64String(aes.Key) + "\"}")["data"]);
                // With a new random key decryption fails, and the API answers code -1 instead of
                // data.
                aes.GenerateKey();
                Assert.Equal("-1", (string)Api(req + Convert.ToBase64String(aes.Key) + "\"}")["code"]);
            }
        }

        [Fact]
        public void Wdgposter_draws_the_guides_poster_only_for_a_guide_and_posapi_refuses_a_path_in_styleid()
        {
            // {0} and {1} are filled with Replace, not string.Format, because the JSON's own
            // braces would break Format.
            string req = "{\"api\":\"wsc_wdgposter\",\"vipid\":\"{0}\",\"styleid\":\"{1}\",\"imgurl\":\"" + StandIn + "/img.example/g.png\",\"fprice\":\"699\",\"url\":\"" + Site + "\"}";
            string url = (string)Api(req.Replace("{0}", "2").Replace("{1}", "1"), "posapi.ashx")["PosterUrl"];
            Assert.Equal(Site + "/Server/160101/WdgPoster/1_1.jpg", url);
            using (var web = Web())
            using (var img = Image.FromStream(new MemoryStream(web.DownloadData(url))))
                Assert.Equal((750, 1200), (img.Width, img.Height));
            // vipid 1 is not a guide, so the poster is refused.
            Assert.Equal("本功能仅对微导购开放", (string)Api(req.Replace("{0}", "1").Replace("{1}", "1"))["msg"]);
            // A styleid containing a path is refused before any file is written.
            Assert.Equal("参数错误 styleid", (string)Api(req.Replace("{0}", "2").Replace("{1}", "1/../../x"), "posapi.ashx")["msg"]);
        }

        [Fact]
        public void GetDelivery_answers_the_trace_and_the_carrier_or_the_express_apis_refusal()
        {
            JObject js = Api("{\"api\":\"wsc_getDelivery\",\"traffic\":\"SFEXPRESS\",\"trafficno\":\"SF1000000001\",\"mobile\":\"13800000001\"}");
            Assert.Equal(("SFEXPRESS", 2, "已揽收"), ((string)js["delivery_code"], ((JArray)js["data"]["list"]).Count, (string)js["data"]["list"][1]["status"]));
            // For SFEXPRESS a request without the receiver's mobile is refused.
            Assert.Equal("顺丰单号需要收件人手机后四位", (string)Api("{\"api\":\"wsc_getDelivery\",\"traffic\":\"SFEXPRESS\",\"trafficno\":\"SF1000000001\"}")["msg"]);
        }

        [Fact]
        public void Addcard_passes_through_the_crm_removeCache_drops_the_key_and_upload_answers_the_files_url()
        {
            JObject card = Api("{\"api\":\"wsc_addcard\",\"cardid\":\"c" + Run + "\",\"url\":\"x\"}");
            Assert.Equal(0, (int)card["errcode"]);
            // The card request reaches the crm path, but its url field is not passed on.
            Assert.Contains(Crm(), k => (string)k["cardid"] == "c" + Run && k["url"] == null);

            // The Redis key carries the company-code prefix, while the API is given the key
            // without it.
            RedisHelper.Add("160101_k" + Run, "v", 5);
            Assert.Equal("200", (string)Api("{\"api\":\"wsc_removeCache\",\"cachekey\":\"k" + Run + "\"}")["code"]);
            Assert.False(RedisHelper.Exists("160101_k" + Run));

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "up" + Run);
            using (var web = Web())
            {
                // The file is sent as a multipart upload, with the api name in the query string.
                string url = (string)JObject.Parse(Encoding.UTF8.GetString(web.UploadFile(Site + "/wscapi.ashx?api=upload", file)))["data"];
                Assert.StartsWith(Site + "/Server/upload/", url);
                Assert.Equal("up" + Run, web.DownloadString(url));
            }
        }
    }
}
