using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;

namespace Enterprise.Tests.Api
{
    /// <summary>The clients' data API of the started site: through the program's own client (HttpProvider) and as raw posts.</summary>
    public static class Api
    {
        public static readonly string Url = ConfigurationManager.AppSettings["POSTURL"];
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string Server = Path.Combine(Root, "004_NormetroFrameWebUI/src/Server");
        public static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        private static HttpProvider site;

        /// <summary>Signed in as the sample user admin of company 160101.</summary>
        public static HttpProvider Client
        {
            get
            {
                if (site != null) return site;
                var p = new HttpProvider(Url);
                p.ExecuteDataRow("CheckLogin", "160101", "admin", Func.Encrypt("123456"), "test", "POS");
                return site = p;
            }
        }

        public static JsonOut Call(string type, string query, params object[] args) => Client.Post(type, query, 0, args);

        /// <summary>A raw post of {type, query, args, token} to the handler; gzip framing both ways unless plain.</summary>
        public static JObject Raw(string handler, string type, string query, object[] args, string token, bool gzip = true)
        {
            string json = JsonConvert.SerializeObject(new { type, query, args, rsts = 0, token });
            using (var web = new WebClient())
            {
                byte[] reply = web.UploadData(Url + "/" + handler, gzip ? HttpProvider.Compress(json) : Encoding.UTF8.GetBytes(json));
                return JObject.Parse(gzip ? HttpProvider.Decompress(new MemoryStream(reply)) : Encoding.UTF8.GetString(reply));
            }
        }

        public static string Get(string url)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) return web.DownloadString(url);
        }

        /// <summary>Puts a file under the site's Server/ through the Upload case; answers its path there.</summary>
        public static string Upload(byte[] data, string folder, string sub, string ext)
        {
            string url = Call("Upload", Convert.ToBase64String(data), folder, sub, ext).scale;
            return url.Substring(url.IndexOf("/Server/") + 8);
        }
    }
}
