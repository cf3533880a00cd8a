/*
 * Asks the express-tracking API for a parcel's trace with a GET that carries an AppCode header,
 * and returns the reply text unparsed; the classes below have fields named after the reply's
 * status, msg, result, expName and list keys.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;

namespace Normetro.Frame.Common
{
    public static partial class AliYun
    {
        /// <summary>The express-tracking API's answer as its JSON text (SF parcels are asked with the mobile's last 4 digits).</summary>
        public static string GetTraffic(string type, string no, string mobil)
        {
            // The mobile's last four digits go after a colon in no, before encoding: no SF123 with
            // mobile 13800001234 gives SF123:1234, and a null or shorter mobile adds nothing.
            string url = (ConfigurationManager.AppSettings["AliyunExpressApi"] ?? "https://wuliu.market.alicloudapi.com/kdi")
                + "?type=" + WebUtility.UrlEncode(type) + "&no=" + WebUtility.UrlEncode(no + (mobil == null || mobil.Length < 4 ? "" : ":" + mobil.Substring(mobil.Length - 4)));
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.Authorization] = "APPCODE " + ConfigurationManager.AppSettings["AliyunAppCode"];
                return web.DownloadString(url);
            }
        }
    }

    public class aliyun_kdi
    {
        public string status;
        public string msg;
        public aliyun_kdi_result result;
    }

    public class aliyun_kdi_result
    {
        public string expName;
        public List<aliyun_kdi_list> list;
    }

    public class aliyun_kdi_list
    {
        public string status;
        public string time;
    }
}
