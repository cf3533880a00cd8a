using System;
using System.Net;
using System.Text;
using LitJson;
using Normetro.Frame.WebUI;

namespace Normetro.Frame.Common
{
    public static partial class APIFunc
    {
        /// <summary>
        /// The company's official-account access_token (sysparm 3600 APPID, 3601 secret) from cgi-bin/token (setting
        /// WeChatApi), cached until five minutes before it expires; "" when the company has no official account.
        /// </summary>
        public static string GetAppToken(int cid)
        {
            string key = cid + "_AppToken";
            if (RedisHelper.Exists(key)) return RedisHelper.GetStr(key);
            string appid = DB.GetSysVar(3600, cid);
            if (appid.IsNull()) return "";
            string url = WXHelper.WeChatApi + "/cgi-bin/token?grant_type=client_credential&appid=" + Uri.EscapeDataString(appid)
                + "&secret=" + Uri.EscapeDataString(DB.GetSysVar(3601, cid));
            JsonData js;
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) js = JsonMapper.ToObject(web.DownloadString(url));
            if (GetJsonVal(js, "access_token") == "") Func.ThrowExp("公众号令牌：" + GetJsonVal(js, "errmsg"));
            RedisHelper.Add(key, js["access_token"].ToString(), Math.Max(1, Func.ConvertInt(GetJsonVal(js, "expires_in")) / 60 - 5));
            return js["access_token"].ToString();
        }
    }
}
