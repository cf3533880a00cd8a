// Stands in for the picture server named by CubeViewer's serverAddr: /servlets/binserv/DownPdtimg answers a PNG
// drawn from the style code (pdtno), and /servlets/binserv/Getimagelookkey the permission check ("Y"/"N").
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

namespace OpenApiServer
{
    public static class PictureServer
    {
        /// <summary>Reports whose pictures are refused; set by ...Getimagelookkey?cxtab=NAME&amp;set=N (set=Y allows again).</summary>
        private static readonly HashSet<string> denied = new HashSet<string>();

        [Route("/servlets/binserv/")]
        public static void Handle(HttpListenerContext context)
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
                    Program.Reply(context, denied.Contains(cxtab) ? "N" : "Y", 200, "text/plain");
                }
            }
            else if (path.EndsWith("/DownPdtimg", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(q["pdtno"]))
            {
                Program.Reply(context, Picture(q["pdtno"], q["thum"] == "Y"), 200, "image/png");
            }
            else
            {
                Program.Reply(context, "no picture", 404, "text/plain");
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
