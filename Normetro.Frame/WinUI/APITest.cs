using System.IO;
using System.Net;
using System.Text;

namespace Normetro.Frame.WinUI
{
    public static class APITest
    {
        /// <summary>POSTs the body (UTF-8) with the content type and returns the reply text; an HTTP error throws.</summary>
        public static string PostHttpJS(string body, string url, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
