using LitJson;
using Normetro.Frame.WinUI;

namespace Normetro.Frame.Common
{
    /// <summary>The site's WeChat/WeCom calls.</summary>
    public static partial class route
    {
        /// <summary>POSTs the JSON body to url?access_token=... (a WeChat host through WXHelper.Url) and parses the reply.</summary>
        public static JsonData Post(string url, string access_token, string body) =>
            JsonMapper.ToObject(APITest.PostHttpJS(body, WXHelper.Url(url) + (url.Contains("?") ? "&" : "?") + "access_token=" + access_token, "application/json"));

        public static string GetJsonVal(JsonData js, string key) => APIFunc.GetJsonVal(js, key);

        public static bool QySuccess(JsonData js) => Func.QySuccess(js);
    }
}
