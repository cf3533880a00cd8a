// Stands in for the picture server named by CubeViewer's serverAddr: /servlets/binserv/DownPdtimg answers a PNG
// drawn from the style code (pdtno), and /servlets/binserv/Getimagelookkey the permission check ("Y"/"N").
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace OpenApiServer
{
    public class PictureServer : IHandler
    {
        /// <summary>Reports whose pictures are refused; set by ...Getimagelookkey?cxtab=NAME&amp;set=N (set=Y allows again).</summary>
        private readonly HashSet<string> denied = new HashSet<string>();

        public string[] Prefixes => new[] { "/servlets/binserv/" };

        public void Handle(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            string path = context.Request.Url.AbsolutePath;
            if (path.EndsWith("/Getimagelookkey", StringComparison.OrdinalIgnoreCase))
            {
                string cxtab = q["cxtab"] ?? "";
                lock (denied)
                {
                    if (q["set"] == "N") denied.Add(cxtab);
                    if (q["set"] == "Y") denied.Remove(cxtab);
                    Program.Reply(context, 200, "text/plain", Encoding.UTF8.GetBytes(denied.Contains(cxtab) ? "N" : "Y"));
                }
            }
            else if (path.EndsWith("/DownPdtimg", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(q["pdtno"]))
            {
                Program.Reply(context, 200, "image/png", Picture(q["pdtno"], q["thum"] == "Y"));
            }
            else
            {
                Program.Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("no picture"));
            }
        }

        /// <summary>A picture in a colour taken from the style code, with the code written on it; thumbnails are smaller.</summary>
        private static byte[] Picture(string pdtno, bool thumbnail)
        {
            int size = thumbnail ? 120 : 400, hash = 17;
            foreach (char c in pdtno) hash = hash * 31 + c;
            using (var bmp = new Bitmap(size, size))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, size / 10f))
            {
                g.Clear(Color.FromArgb(255, 64 + (hash & 0x7F), 64 + ((hash >> 8) & 0x7F), 64 + ((hash >> 16) & 0x7F)));
                g.DrawString(pdtno, font, Brushes.White, 4, size / 2f);
                var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
