using System.Drawing;
using System.IO;
using System.Net;

namespace CubeViewer.util
{
    public static class ImageUtil
    {
        /// <summary>
        /// Downloads the picture at url. A 404 means the style has no picture and gives null; other
        /// failures throw, and the caller shows the message.
        /// </summary>
        public static Image ReturnPhoto(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 5000;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream s = response.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    if (ms.Length == 0 || !(response.ContentType ?? "").StartsWith("image/"))
                    {
                        return null;
                    }
                    ms.Position = 0;
                    return new Bitmap(Image.FromStream(ms));
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
