using System.IO;
using System.Net;
using System.Text;

namespace Normetro.Frame.Common
{
    /// <summary>Files of a folder, writing a stream to a file, and the plain HTTP calls of the bridges.</summary>
    public static partial class Func
    {
        /// <summary>Timeout of the YBS calls (ms): the client's heartbeat gives up after it.</summary>
        public const int YBSTimeout = 15000;

        public static string[] GetFiles(string dir, string pattern) => Directory.GetFiles(dir, pattern);

        /// <summary>Writes the stream to the file, making its folder first.</summary>
        public static void WriteStream(Stream stream, string path)
        {
            CreateDir(path);
            using (var fs = File.Create(path))
                stream.CopyTo(fs);
        }

        public static string YBSPostHttp(string url, string body) => YBSHttp(url, body);

        public static string YBSGetHttp(string url) => YBSHttp(url, null);

        private static string YBSHttp(string url, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = req.ReadWriteTimeout = YBSTimeout;
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                req.Method = "POST";
                req.ContentType = "application/json;charset=utf-8";
                using (Stream s = req.GetRequestStream())
                    s.Write(b, 0, b.Length);
            }
            using (var resp = req.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return rd.ReadToEnd();
        }
    }
}
