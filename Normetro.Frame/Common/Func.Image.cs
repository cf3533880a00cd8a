using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace Normetro.Frame.Common
{
    /// <summary>Pictures: WeChat's mini-program code, pictures from URLs and the shop guide's share poster.</summary>
    public static partial class Func
    {
        public static bool ExistsFile(string path) => File.Exists(path);

        /// <summary>
        /// The mini-program code of the scene (WeChat getwxacodeunlimit at setting WeChatApi, default https://api.weixin.qq.com),
        /// saved as local/{file} under the program's folder; answers the file's full path. A WeChat error throws its errmsg.
        /// </summary>
        public static string getwxacode(string access_token, string param, string file)
        {
            string url = (ConfigurationManager.AppSettings["WeChatApi"] ?? "https://api.weixin.qq.com") + "/wxa/getwxacodeunlimit?access_token=" + access_token;
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                byte[] img = web.UploadData(url, Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { scene = param })));
                if (web.ResponseHeaders[HttpResponseHeader.ContentType]?.StartsWith("image") != true)
                    ThrowExp((string)Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(img))["errmsg"]);
                string path = Path.Combine(RootDir, "local", Path.GetFileName(file));
                CreateDir(path);
                File.WriteAllBytes(path, img);
                return path;
            }
        }

        /// <summary>The picture at the URL (or local path).</summary>
        public static Image GetImageUrl(string url)
        {
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return Image.FromFile(url);
            using (var web = new WebClient())
                return Image.FromStream(new MemoryStream(web.DownloadData(url)));
        }

        /// <summary>The picture at the URL (or local path) drawn at width x height.</summary>
        public static Image ReduceImage(string url, int width, int height)
        {
            using (Image src = GetImageUrl(url))
            {
                var bmp = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, width, height);
                }
                return bmp;
            }
        }

        /// <summary>
        /// The shop guide's share poster, 750x1200 JPEG: the goods picture on top, the guide's avatar and name, the style's
        /// name, its list price struck through and the share price, and the guide's QR code; saved to the file (folder made).
        /// </summary>
        public static void DrawWdgPoster(Image goods, Image qr, Image avatar, string empname, string wsname, string dprice, string fprice, string file)
        {
            using (var bmp = new Bitmap(750, 1200))
            using (Graphics g = Graphics.FromImage(bmp))
            using (var big = new Font(FontFamily.GenericSansSerif, 30f, GraphicsUnit.Pixel))
            using (var small = new Font(FontFamily.GenericSansSerif, 24f, FontStyle.Strikeout, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(goods, 0, 0, 750, 750);
                g.DrawImage(avatar, 30, 780, 120, 120);
                g.DrawString(empname, big, Brushes.Black, 170, 820);
                g.DrawString(wsname, big, Brushes.Black, 30, 940);
                g.DrawString("¥" + fprice, big, Brushes.Red, 30, 1000);
                g.DrawString("¥" + dprice, small, Brushes.Gray, 30, 1050);
                g.DrawImage(qr, 520, 960, 200, 200);
                CreateDir(file);
                using (FileStream fs = File.Create(file))
                    bmp.Save(fs, ImageFormat.Jpeg);
            }
        }
    }
}
