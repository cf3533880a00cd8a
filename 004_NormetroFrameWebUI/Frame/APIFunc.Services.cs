using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using LitJson;
using Normetro.Frame.WebUI;
using Normetro.Frame.WinUI;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The data API's service cases: licence, messages, tokens, bridges, caches and code printing. A company's accounts at
    /// the outside services are its sysparm rows (see the site's README); base URLs are settings defaulting to the services' own.
    /// </summary>
    public static partial class APIFunc
    {
        private static string Setting(string key, string def) => ConfigurationManager.AppSettings[key] ?? def;

        private static int CompanyId(string ccode) => DB.ExecuteScalarStr("select id from syscompany where companycode=:1", ccode).ConvertInt();

        private static string Parm(int cid, int code)
        {
            string v = DB.GetSysVar(code, cid);
            if (v.IsNull()) Func.ThrowExp("公司没有设置参数" + code);
            return v;
        }

        private static string Md5(string s) => GenerateSign(s).ToLower();

        private static JsonData PostJson(string url, object body, WebHeaderCollection headers = null)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (headers != null) web.Headers.Add(headers);
                web.Headers[HttpRequestHeader.ContentType] = "application/json;charset=utf-8";
                return JsonMapper.ToObject(web.UploadString(url, body as string ?? JsonMapper.ToJson(body)));
            }
        }

        #region licence: registration and machine codes (the maker's key is not had here: both refuse)

        /// <summary>This server's machine code: MD5 of its host name and network addresses, as XXXX-XXXX-XXXX-XXXX.</summary>
        public static string MacCodeGet()
        {
            string macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).OrderBy(m => m));
            string h = Md5(Environment.MachineName + "|" + macs).ToUpper();
            return string.Join("-", Enumerable.Range(0, 4).Select(i => h.Substring(i * 4, 4)));
        }

        /// <summary>Stores the company's (query) registration code (args[0]) once it verifies for the company and this machine.</summary>
        public static void SYSCOMPANY_REGCODE(JsonIn jsin)
        {
            string code = Arg(jsin, 0);
            if (!Licensed(jsin.query + "|" + MacCodeGet(), code)) Func.ThrowExp("注册码无效");
            DB.ExecuteNonQueryStr("update syscompany set regcode=:1, maccode=:2 where companycode=:3", code, MacCodeGet(), jsin.query);
        }

        /// <summary>Moves the company's (query) registration to this machine with the maker's reset code (args[0]); answers the new machine code.</summary>
        public static string MacCodeReset(JsonIn jsin)
        {
            if (!Licensed(jsin.query + "|RESET|" + MacCodeGet(), Arg(jsin, 0))) Func.ThrowExp("重置码无效");
            DB.ExecuteNonQueryStr("update syscompany set maccode=:1 where companycode=:2", MacCodeGet(), jsin.query);
            return MacCodeGet();
        }

        // The maker's registration key is not had here: no code verifies, so registration always refuses.
        private static bool Licensed(string text, string code)
        {
            Func.ThrowExp("未注册：没有注册公钥");
            return false;
        }
        #endregion

        #region messages: SMS through the company's gateway (Sms_API, sysparm 3602) and XG push (4211 access id, 4212 secret)

        /// <summary>A text (args[0]) to the mobile (query) through the company's SMS gateway; answers 1, or throws the gateway's message.</summary>
        public static object SmsSend(JsonIn jsin) => Sms(TokenCid(jsin), jsin.query, Arg(jsin, 0));

        /// <summary>A text (args[0]) to each mobile of the comma list (query); answers how many were sent, or throws at the first refused.</summary>
        public static object SmsSends(JsonIn jsin)
        {
            int cid = TokenCid(jsin);
            return jsin.query.Split(',').Where(m => m.Trim().Length > 0).Sum(m => Sms(cid, m.Trim(), Arg(jsin, 0)));
        }

        private static int Sms(int cid, string mobile, string text)
        {
            string msg = Sms_API.SendSMS(WXHelper.GetSmsUrl(cid), mobile, text);
            if (msg != "") Func.ThrowExp("短信发送失败：" + mobile + " " + msg);
            return 1;
        }

        /// <summary>A notification (title args[0], text args[1]) to the app account (query) through XG push v3 (setting XgApiUrl); answers the push id.</summary>
        public static object XgSend(JsonIn jsin)
        {
            int cid = TokenCid(jsin);
            var auth = new WebHeaderCollection { [HttpRequestHeader.Authorization] = "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Parm(cid, 4211) + ":" + Parm(cid, 4212))) };
            var req = new JsonData();
            req["audience_type"] = "account";
            req["account_list"] = new JsonData();
            req["account_list"].Add(jsin.query);
            req["message_type"] = "notify";
            req["message"] = new JsonData();
            req["message"]["title"] = Arg(jsin, 0);
            req["message"]["content"] = Arg(jsin, 1);
            JsonData r = PostJson(Setting("XgApiUrl", "https://openapi.xg.qq.com") + "/v3/push/app", req.ToJson(), auth);
            if (r["ret_code"].ToString() != "0") Func.ThrowExp("推送失败：" + r["err_msg"]);
            return r["push_id"].ToString();
        }
        #endregion

        #region tokens and mini-programs

        /// <summary>A token for a company's (query) outside app that brings the company's app secret (args[0], sysparm 4221).</summary>
        public static string GetAppToken(JsonIn jsin) => DB.ExecuteScalar("app_token", jsin.query, Arg(jsin, 0));

        /// <summary>
        /// The company's (ccode) WeCom access token: type 1 with the app's secret (sysparm 4302), 2 with the customer-contact
        /// secret (4303), corp id 4301; from gettoken (setting WeComApi), cached until five minutes before it expires.
        /// </summary>
        public static string GetQyToken(string ccode, int type)
        {
            string key = ccode + "_QyToken" + type;
            if (RedisHelper.Exists(key)) return RedisHelper.GetStr(key);
            int cid = CompanyId(ccode);
            if (type != 1 && type != 2) Func.ThrowExp("企业微信令牌类型无效：" + type);
            string url = route.QyApi + "/cgi-bin/gettoken?corpid=" + Uri.EscapeDataString(Parm(cid, 4301))
                + "&corpsecret=" + Uri.EscapeDataString(Parm(cid, type == 1 ? 4302 : 4303));
            JsonData r;
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) r = JsonMapper.ToObject(web.DownloadString(url));
            if (!Func.QySuccess(r)) Func.ThrowExp("企业微信令牌：" + r["errmsg"]);
            RedisHelper.Add(key, r["access_token"].ToString(), Math.Max(1, (int)r["expires_in"] / 60 - 5));
            return r["access_token"].ToString();
        }

        /// <summary>The mini-shop's (query) mini-program code for the scene args[0], saved under local/; answers its path under the site.</summary>
        public static JsonOut GetWscACode(JsonIn jsin)
        {
            string file = Func.getwxacode(GetWscToken(jsin.query), Arg(jsin, 0), jsin.query + "_" + Const.NOWEXT + ".jpg");
            return new JsonOut("local/" + System.IO.Path.GetFileName(file));
        }

        /// <summary>Registers a mini-program (appid args[0], secret args[1]) for the company (query) once WeChat accepts its secret.</summary>
        public static void CreateMini(JsonIn jsin)
        {
            int cid = CompanyId(jsin.query);
            if (cid == 0) Func.ThrowExp("公司不存在：" + jsin.query);
            var req = new JsonData();
            req["grant_type"] = "client_credential";
            req["appid"] = Arg(jsin, 0);
            req["secret"] = Arg(jsin, 1);
            JsonData r = PostJson(WXHelper.WeChatApi + "/cgi-bin/stable_token", req.ToJson());
            if (!Func.QySuccess(r)) Func.ThrowExp("小程序密钥无效：" + r["errmsg"]);
            DB.ExecuteNonQueryStr("insert into wsc_app (appid, cid, secret) values (:1, :2, :3) on duplicate key update cid=:2, secret=:3", Arg(jsin, 0), cid, Arg(jsin, 1));
        }
        #endregion

        #region bridges: 研哲 stock (sysparm 4231 URL, 4232 app key), 易之然 maintenance (4241 URL), 趣盟 (4251 URL, 4252 key), 运众 (YZAPI)

        /// <summary>POST of args[0] (JSON) to the path (query) of the company's 研哲 stock system, signed with its app key; answers the reply.</summary>
        public static string YZHttp(JsonIn jsin)
        {
            int cid = TokenCid(jsin);
            string ts = DateTime.Now.ToString("yyyyMMddHHmmss"), body = Arg(jsin, 0).IsNull() ? "{}" : Arg(jsin, 0);
            return APITest.PostHttpJS(body, Parm(cid, 4231) + "/" + jsin.query + "?timestamp=" + ts + "&sign=" + Md5(Parm(cid, 4232) + ts + body), "application/json");
        }

        /// <summary>The company's 易之然 maintenance call at the path (query): POST of args[0], or GET without it; answers the reply.</summary>
        public static string EZRHttp(JsonIn jsin)
        {
            string url = Parm(TokenCid(jsin), 4241) + "/" + jsin.query;
            return Arg(jsin, 0).IsNull() ? Func.YBSGetHttp(url) : Func.YBSPostHttp(url, Arg(jsin, 0));
        }

        /// <summary>A push of args[0] (JSON) to the method (query) of the company's 趣盟 server: success and its reply, or its message.</summary>
        public static JsonOut PostQM(JsonIn jsin)
        {
            int cid = TokenCid(jsin);
            string body = Arg(jsin, 0).IsNull() ? "{}" : Arg(jsin, 0);
            JsonData r = PostJson(Parm(cid, 4251) + "/" + jsin.query, body, new WebHeaderCollection { ["sign"] = Md5(body + Parm(cid, 4252)) });
            bool ok = r["code"].ToString() == "0";
            return new JsonOut { success = ok, scale = ok ? r.ToJson() : null, error = ok ? null : r["msg"].ToString() };
        }

        /// <summary>A push of args[0] (JSON) to the 运众 method (query) for the caller's shop.</summary>
        public static JsonOut PostYZ(JsonIn jsin)
        {
            JsonData r = YZAPI.PostYZ(DB, Arg(jsin, 0).IsNull() ? "{}" : Arg(jsin, 0), jsin.query, jsin.token);
            bool ok = (bool)r["success"];
            return new JsonOut { success = ok, scale = ok ? r.ToJson() : null, error = ok ? null : r["message"].ToString() };
        }
        #endregion

        /// <summary>Removes the cached keys that match the pattern (query, e.g. 160101_*).</summary>
        public static void CLEAR_REDIS(JsonIn jsin)
        {
            if (jsin.query.IsNull()) Func.ThrowExp("缺少缓存键");
            RedisHelper.Remove(RedisHelper.SearchKeys(jsin.query));
        }

        /// <summary>Code printing (印码): args[0] new codes for the barcode (query), kept as a print batch of the company (procedure YMPrint).</summary>
        public static void YMPrint(JsonIn jsin) => DB.ExecuteNonQuery("YMPrint", TokenCid(jsin), jsin.query, Arg(jsin, 0).ConvertInt());
    }
}
