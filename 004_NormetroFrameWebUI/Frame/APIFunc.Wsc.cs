using System;
using System.Data;
using System.IO;
using System.Web;
using LitJson;
using Normetro.Frame.WebUI;
using Normetro.Frame.WinUI;

namespace Normetro.Frame.Common
{
    /// <summary>The mini-shop's WeChat token and uploads.</summary>
    public static partial class APIFunc
    {
        /// <summary>The company's mini-program access_token (see GetWscTokenJson).</summary>
        public static string GetWscToken(string ccode) => GetWscTokenJson(ccode)["access_token"].ToString();

        /// <summary>
        /// {access_token, expires_in, token_expires} of the company's mini-program: WeChat's stable token for the appid and
        /// secret of wsc_app, cached under {ccode}_WscToken until five minutes before it expires.
        /// </summary>
        public static JsonData GetWscTokenJson(string ccode)
        {
            string key = ccode + "_WscToken";
            return JsonMapper.ToObject(RedisHelper.Exists(key) ? RedisHelper.GetStr(key) : NewWscToken(ccode));
        }

        private static string NewWscToken(string ccode)
        {
            DataRow app = DB.ExecuteDataRowStr("select a.appid, a.secret from wsc_app a join syscompany b on b.id=a.cid where b.companycode=:1 order by a.appid", ccode);
            if (app == null) Func.ThrowExp("公司没有小程序：" + ccode);
            var req = new JsonData();
            req["grant_type"] = "client_credential";
            req["appid"] = app["appid"].ToString();
            req["secret"] = app["secret"].ToString();
            JsonData js = JsonMapper.ToObject(APITest.PostHttpJS(req.ToJson(), WXHelper.WeChatApi + "/cgi-bin/stable_token", "application/json"));
            if (!Func.QySuccess(js) || GetJsonVal(js, "access_token") == "") Func.ThrowExp(GetJsonVal(js, "errmsg"));
            int minutes = Math.Max(1, Func.ConvertInt(GetJsonVal(js, "expires_in")) / 60 - 5);
            js["token_expires"] = DateTime.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss");
            RedisHelper.Add(ccode + "_WscToken", js.ToJson(), minutes);
            return js.ToJson();
        }

        /// <summary>
        /// Saves the files of a multipart POST under Server/upload/yyyyMMdd/ of the site (new names, their extensions kept)
        /// and answers {code,msg,data:the URL of the first}.
        /// </summary>
        public static JsonData Upload(HttpContext context, IHttpHandler handler)
        {
            HttpRequest req = context.Request;
            if (req.Files.Count == 0) Func.ThrowExp("没有上传文件");
            string url = null;
            for (int i = 0; i < req.Files.Count; i++)
            {
                HttpPostedFile f = req.Files[i];
                string rel = "Server/upload/" + DateTime.Now.ToString("yyyyMMdd") + "/" + Guid.NewGuid().ToString("N") + Path.GetExtension(f.FileName);
                string file = Path.Combine(Func.RootDir, rel);
                Func.CreateDir(file);
                f.SaveAs(file);
                if (url == null) url = req.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.AppendTrailingSlash(req.ApplicationPath) + rel;
            }
            return returnData(url);
        }
    }
}
