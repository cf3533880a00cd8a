using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// A company's SMS gateway: POST mobile and content (form) to its URL, answered {"code":0,"msg":...}. The setting
    /// SmsGateway, when set, takes the place of the URL's scheme and host (the stand-in).
    /// </summary>
    public static class Sms_API
    {
        /// <summary>Sends the text; "" when the gateway took it, otherwise its message.</summary>
        public static string SendSMS(string url, string mobile, string text)
        {
            if (string.IsNullOrEmpty(url)) return "无效：没有设置短信网关！";
            string gateway = ConfigurationManager.AppSettings["SmsGateway"];
            if (!string.IsNullOrEmpty(gateway)) url = gateway + new System.Uri(url).PathAndQuery;
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                JObject ret = JObject.Parse(Encoding.UTF8.GetString(web.UploadValues(url, new NameValueCollection { ["mobile"] = mobile, ["content"] = text })));
                return (int?)ret["code"] == 0 ? "" : (string)ret["msg"];
            }
        }
    }
}
