/*
 * Sends HTTP requests to the started site through one cookie container per instance, so calls on
 * the same Browser share a session while a new Browser starts signed out. Bytes does every request
 * and keeps any redirect target in Location instead of following it, and Get, Act and WeChatSignIn
 * build on it. The config-read Site and DB, and the seq counter, are static and shared by every
 * instance. NewVip writes a member straight into the database and then signs in as that member, so
 * later calls on the instance act for that member. ReadCaptcha recovers the captcha digits by
 * redrawing candidate digits and comparing pixels.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Normetro.Frame.Common;

namespace Enterprise.Tests.Vip
{
    /// <summary>A browser on the started site: keeps its session cookie, does not follow redirects (Location holds them).</summary>
    public class Browser
    {
        /// <summary>
        /// Relative urls are appended to this, and WeChatSignIn adds "/" after it, so the setting
        /// is expected to have no trailing slash.
        /// </summary>
        public static readonly string Site = ConfigurationManager.AppSettings["POSTURL"];
        public const string StandIn = "http://127.0.0.1:18301";
        public static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        /// <summary>
        /// Seeded from the clock: Ticks / 10000 is milliseconds, the last seven digits are kept and
        /// then multiplied by ten. For example, 1234567 ms becomes 12345670, so the first NewVip
        /// gets mobile 13912345671. Runs started at different moments mostly get different numbers.
        /// </summary>
        private static long seq = DateTime.Now.Ticks / 10000 % 10000000 * 10;
        private readonly CookieContainer jar = new CookieContainer();
        /// <summary>
        /// Reset after every request, to null when the response has no Location header.
        /// </summary>
        public Uri Location;
        /// <summary>The mobile of the member NewVip made.</summary>
        public string Mobil;

        /// <summary>
        /// The request is a POST when body is given and a GET otherwise. Urls that start with
        /// "http" are used as they are; any other url is appended to Site.
        /// </summary>
        public byte[] Bytes(string url, string body = null, string type = "application/x-www-form-urlencoded")
        {
            var req = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : Site + url);
            req.CookieContainer = jar;
            req.AllowAutoRedirect = false;
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = type;
                // The length is the UTF-8 byte count and not the character count, so Chinese field
                // values are written in full.
                using (Stream s = req.GetRequestStream()) s.Write(Encoding.UTF8.GetBytes(body), 0, Encoding.UTF8.GetByteCount(body));
            }
            HttpWebResponse resp;
            // Error statuses that carry a response return their body instead of throwing. Failures
            // with no response, such as a refused connection, still throw.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var ms = new MemoryStream())
            {
                // The header is resolved against the request's address. For example,
                // "Vip/VipIndex.aspx" returned from Site + "/WXAuth.aspx" becomes Site +
                // "/Vip/VipIndex.aspx".
                Location = resp.Headers["Location"] == null ? null : new Uri(req.RequestUri, resp.Headers["Location"]);
                resp.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        public string Get(string url, string body = null, string type = "application/x-www-form-urlencoded") => Encoding.UTF8.GetString(Bytes(url, body, type));

        /// <summary>A VipHandle action with its fields posted as the pages' script posts them; its JSON answer.</summary>
        public string Act(string action, params string[] fields) => Get("/Vip/VipHandle.ashx?action=" + action,
            string.Join("&", fields.Select((f, i) => i % 2 == 0 ? f + "=" + Uri.EscapeDataString(fields[i + 1]) : null).Where(f => f != null)));

        public const string Ok = "{\"ret\":\"s\"}";
        /// <summary>
        /// The message is concatenated into the JSON without escaping, so it must contain no quote
        /// or backslash.
        /// </summary>
        public static string Err(string msg) => "{\"ret\":\"e\",\"msg\":\"" + msg + "\"}";

        /// <summary>WXAuth for the company and deep link, through the stand-in's OAuth page as the WeChat user.</summary>
        public void WeChatSignIn(string openid, string reurl)
        {
            Get("/WXAuth.aspx?cid=1&reurl=" + reurl);
            // Drops any fragment and appends the WeChat user that the StandIn page returns. Its
            // answer redirects back to WXAuth.
            Get(Location.GetLeftPart(UriPartial.Query) + "&openid=" + openid + "&nickname=nick");
            Get(Location.ToString().Replace("http://127.0.0.1/", Site + "/"));  // WXAuth leaves the port out of its return address
        }

        /// <summary>A new member of company 1 (password 123456) signed in by mobile.</summary>
        public int NewVip(int score = 0, string openid = null)
        {
            // Mobil is set here so that tests can sign in again or fill forms with the same
            // number.
            string mobil = Mobil = Mobile(Interlocked.Increment(ref seq));
            // The new id is max(id) + 1, computed in the same statement. :1 fills both vipno and
            // mobil, and openid stays null unless it is given.
            DB.ExecuteNonQueryStr("insert into defvip (id, cid, vipno, vipname, mobil, vippswd, score, amount, openid) select max(id) + 1, 1, :1, '测试', :1, :2, :3, 0, :4 from defvip",
                mobil, "123456".Encrypt(), score, openid);
            // Signing in stores the member's session in this instance's cookie container.
            Act("VipLogin", "cid", "1", "mobil", mobil, "vippswd", "123456");
            return int.Parse(DB.ExecuteScalarStr("select id from defvip where mobil=:1", mobil));
        }

        /// <summary>
        /// Keeps the last eight digits, zero-padded. For example, n = 5 gives 13900000005.
        /// </summary>
        public static string Mobile(long n) => "139" + (n % 100000000).ToString("D8");

        /// <summary>Reads GetCCode's four digits: each digit is the one whose glyph, drawn as GetCCode draws it, matches the picture best.</summary>
        public static string ReadCaptcha(Bitmap img)
        {
            // Builds the code one digit at a time, so each new digit is judged against a drawing
            // of the digits already found.
            string code = "";
            using (var font = new Font("Arial", 24, FontStyle.Bold | FontStyle.Italic))
                for (int k = 0; k < 4; k++)
                {
                    // Pixels that differ between prev and a candidate are exactly the pixels the
                    // candidate's new digit changes.
                    Bitmap prev = Draw(code, font);
                    code += Enumerable.Range(0, 10).OrderByDescending(d =>
                    {
                        // The score is the share of changed pixels that equal the captcha's own
                        // pixel. Math.Max avoids a zero divisor, and on a tie the stable sort
                        // keeps the lower digit.
                        Bitmap cand = Draw(code + d, font);
                        int n = 0, hit = 0;
                        // img must be at most 100 × 40 pixels, because cand and prev are read at
                        // each of its pixels.
                        for (int x = 0; x < img.Width; x++)
                            for (int y = 0; y < img.Height; y++)
                                if (cand.GetPixel(x, y) != prev.GetPixel(x, y)) { n++; if (cand.GetPixel(x, y) == img.GetPixel(x, y)) hit++; }
                        return (double)hit / Math.Max(n, 1);
                    }).First();
                }
            return code;
        }

        /// <summary>
        /// Exact pixel equality only holds while the size, brush, font and origin used here are the
        /// ones GetCCode uses.
        /// </summary>
        private static Bitmap Draw(string s, Font font)
        {
            var b = new Bitmap(100, 40);
            using (Graphics g = Graphics.FromImage(b))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 100, 40), Color.Blue, Color.Purple, 1.2f, true))
            {
                g.Clear(Color.White);
                g.DrawString(s, font, brush, 2, 2);
            }
            return b;
        }
    }
}
