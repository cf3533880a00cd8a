using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using LitJson;
using Normetro.Frame.WebUI;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The WeChat Open Platform and WeCom side of the callbacks: the central list of companies (YUN), the API calls,
    /// and the component, suite, account and corp tokens, which the pushes keep in Redis.
    /// </summary>
    public static partial class route
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(route));
        public const string QyHost = "https://qyapi.weixin.qq.com";

        /// <summary>WeCom's API host (setting WeComApi, default https://qyapi.weixin.qq.com).</summary>
        public static string QyApi => ConfigurationManager.AppSettings["WeComApi"] ?? QyHost;

        /// <summary>WeChat's sign-in pages (setting WeChatOpen, default https://open.weixin.qq.com).</summary>
        public static string OpenWeb => ConfigurationManager.AppSettings["WeChatOpen"] ?? "https://open.weixin.qq.com";

        private static IDataProvider yun;
        private static readonly Dictionary<string, HttpProvider> dbs = new Dictionary<string, HttpProvider>();

        /// <summary>The central database of the companies (SYSCOMPANYAll), connection string "YUN".</summary>
        public static IDataProvider YUN => yun ?? (yun = new MariaDbProvider(ConfigurationManager.ConnectionStrings["YUN"].ConnectionString));

        /// <summary>WeChat's cgi-bin/api, with access_token=token when given; a body (JsonData or JSON text) is POSTed, otherwise a GET.</summary>
        public static JsonData PostWx(string api, string token, object body) => Send(WXHelper.WeChatApi + "/cgi-bin/" + api, token, body);

        /// <summary>The same against WeCom's cgi-bin.</summary>
        public static JsonData PostQy(string api, string token = null, object body = null) => Send(QyApi + "/cgi-bin/" + api, token, body);

        private static JsonData Send(string url, string token, object body)
        {
            if (!token.IsNull()) url += (url.Contains("?") ? "&" : "?") + "access_token=" + token;
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (body == null) return JsonMapper.ToObject(web.DownloadString(url));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JsonMapper.ToObject(web.UploadString(url, body is JsonData js ? js.ToJson() : body.ToString()));
            }
        }

        /// <summary>The component_access_token that the last component_verify_ticket push gave.</summary>
        public static string GetOpenToken() => RedisHelper.GetStr("Sopen_" + routewx.sAppID + "_Token");

        /// <summary>The suite_access_token that the last suite_ticket push gave.</summary>
        public static string GetSuiteToken() => RedisHelper.GetStr("Suite_" + routeback.sSuiteID + "_Token");

        /// <summary>The authorised official account's token; past its time, a new one for its refresh token.</summary>
        public static string GetTokenByApp(string appid)
        {
            string key = appid + "_App2Token";
            if (!RedisHelper.Exists(key))
            {
                string fresh = RedisHelper.GetStr(appid + "_App2Fresh");
                if (fresh.IsNull()) fresh = YUN.ExecuteScalarStr("select appfresh from SYSCOMPANYAll where appid=:1", appid);
                JsonData js = PostWx("component/api_authorizer_token?component_access_token=" + GetOpenToken(), null,
                    "{\"component_appid\":\"" + routewx.sAppID + "\",\"authorizer_appid\":\"" + appid + "\",\"authorizer_refresh_token\":\"" + fresh + "\"}");
                if (!Func.HasJsonVal(js, "authorizer_access_token")) Func.ThrowExp("api_authorizer_token " + appid + ": " + js.ToJson());
                RedisHelper.Add(key, js["authorizer_access_token"].ToString(), Func.ConvertInt(js["expires_in"].ToString()) / 60);
                RedisHelper.Add(appid + "_App2Fresh", js["authorizer_refresh_token"].ToString());
                YUN.ExecuteNonQueryStr("update SYSCOMPANYAll set appfresh=:1 where appid=:2", js["authorizer_refresh_token"].ToString(), appid);
            }
            return RedisHelper.GetStr(key);
        }

        /// <summary>The corp's token for the suite; past its time, a new one for the corp's permanent code.</summary>
        public static string GetTokenByCorp(string corpid)
        {
            string key = corpid + "_Corp2Token";
            if (!RedisHelper.Exists(key))
            {
                JsonData js = PostQy("service/get_corp_token?suite_access_token=" + GetSuiteToken(), null,
                    "{\"auth_corpid\":\"" + corpid + "\",\"permanent_code\":\"" + RedisHelper.GetStr(corpid + "_Corp2PCode") + "\"}");
                if (!QySuccess(js) || !Func.HasJsonVal(js, "access_token")) Func.ThrowExp("get_corp_token " + corpid + ": " + js.ToJson());
                RedisHelper.Add(key, js["access_token"].ToString(), Func.ConvertInt(js["expires_in"].ToString()) / 60);
            }
            return RedisHelper.GetStr(key);
        }

        /// <summary>
        /// A WeCom token for the company: for customer contact (type 2) the suite's token of the company's corp,
        /// otherwise the one the company's server issues with its own secret.
        /// </summary>
        public static string GetQyToken(HttpProvider p, string ccode, int type) =>
            type == 2 ? GetTokenByCorp(YUN.ExecuteScalarStr("select corpid from SYSCOMPANYAll where companycode=:1", ccode)) : Func.GetQyToken(p, ccode, type);

        /// <summary>{company code, company id} of an official account ("" both when no company has it).</summary>
        public static string[] GetCodeByApp(string appid) => Code("appid", appid);

        /// <summary>{company code, company id} of a WeCom corp.</summary>
        public static string[] GetCodeByCorp(string corpid) => Code("corpid", corpid);

        private static string[] Code(string column, string id)
        {
            DataRow row = YUN.ExecuteDataRowStr("select companycode, cid from SYSCOMPANYAll where " + column + "=:1", id);
            return row == null ? new[] { "", "" } : new[] { row[0].ToString(), row[1].ToString() };
        }

        /// <summary>The plain corp id of a corp id as WeCom sends it to a third party (encrypted or plain); an unknown one is logged with the push.</summary>
        public static string GetCorpId(string corpid, string tag, object payload)
        {
            string id = YUN.ExecuteScalarStr("select corpid from SYSCOMPANYAll where corpid=:1 or opencorpid=:1", corpid);
            if (!id.IsNull()) return id;
            log.Warn(tag + " 企业微信没有绑定账套：" + corpid + "\r\n" + (payload is XmlDocument xml ? xml.OuterXml : payload is JsonData js ? js.ToJson() : payload.ConvertStr()));
            return corpid;
        }

        /// <summary>The company's data API (its server's POSTURL), one per company, its TOKEN kept.</summary>
        public static HttpProvider GetDB(string ccode)
        {
            lock (dbs)
            {
                if (!dbs.TryGetValue(ccode, out HttpProvider p))
                {
                    string url = YUN.ExecuteScalarStr("select posturl from SYSCOMPANYAll where companycode=:1", ccode);
                    if (url.IsNull()) Func.ThrowExp("账套 " + ccode + " 不存在");
                    dbs[ccode] = p = new HttpProvider(url);
                }
                return p;
            }
        }

        /// <summary>Runs the procedure with WeCom's answer as XML and answers its scalar.</summary>
        public static string ExecuteScalarQyOut(HttpProvider p, string proc, JsonData data) => p.ExecuteScalar(proc, Func.JSON2XML(data));

        /// <summary>The site's root URL (the folder of the handler's URL), with path appended.</summary>
        public static string GetRootUri(IHttpHandler h, string path)
        {
            string url = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path);
            return url.Substring(0, url.LastIndexOf('/') + 1) + path;
        }

        /// <summary>The site's folder, with path appended.</summary>
        public static string GetRootPath(string path) => HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\') + path;
    }
}
