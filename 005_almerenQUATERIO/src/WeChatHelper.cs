/*
 * Posts JSON to an HTTP endpoint and returns the reply text, and declares the item type of one
 * wxSendExpress shipping entry.
 */
using System.IO;
using System.Net;
using System.Text;

namespace almerenQUATERIO
{
    public static class WeChatHelper
    {
        /// <summary>POSTs the body as UTF-8 JSON and returns the reply; an HTTP error throws.</summary>
        public static string HttpPost(string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json;charset=UTF-8";
            // A null body is posted as zero bytes.
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            // GetResponse throws a WebException on a non-success status, so only a successful
            // reply is read, decoded as UTF-8 whatever charset the server names.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }

    namespace wxSendExpress
    {
        public class Shipping_listItem
        {
            /// <summary>
            /// Lower-case, underscored property names let a serialiser write them as the JSON field
            /// names unchanged.
            /// </summary>
            public string tracking_no { get; set; }
            public string express_company { get; set; }
            public string item_desc { get; set; }
            public Contact contact { get; set; }
        }
    }
}
