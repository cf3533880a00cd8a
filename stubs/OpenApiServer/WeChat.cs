// Stands in for WeChat's open API (https://api.weixin.qq.com, setting WeChatApi → <stand-in>/api.weixin.qq.com):
// access tokens (cgi-bin/token, cgi-bin/stable_token), the mini-program login (wx.login below issues a code for an
// openid; sns/jscode2session takes it once), the mini-program code picture (wxa/getwxacodeunlimit), live rooms
// (wxa/business/getliveinfo), the shipping upload (wxa/sec/order/upload_shipping_info, kept in memory) and the carriers
// (cgi-bin/express/delivery/open_msg/get_delivery_list). Calls with a token it did not issue answer errcode 40001.
// /img.example/<path> answers a PNG drawn from the path (pictures for the share poster).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class WeChat
    {
        private static readonly object Lock = new object();
        /// <summary>Issued tokens → appid.</summary>
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        /// <summary>Issued login codes → (appid, openid).</summary>
        public static readonly Dictionary<string, (string appid, string openid)> Codes = new Dictionary<string, (string, string)>();
        /// <summary>Uploaded shipments by out_trade_no.</summary>
        public static readonly Dictionary<string, JObject> Shipments = new Dictionary<string, JObject>();
        private static int counter;

        private static string Err(int code, string msg) => new JObject { ["errcode"] = code, ["errmsg"] = msg }.ToString();

        private static string Token(string appid, string secret)
        {
            if (string.IsNullOrEmpty(appid) || string.IsNullOrEmpty(secret)) return Err(40125, "invalid appsecret");
            lock (Lock)
            {
                string token = "TOKEN_" + appid + "_" + (++counter);
                Tokens[token] = appid;
                return new JObject { ["access_token"] = token, ["expires_in"] = 7200 }.ToString();
            }
        }

        /// <summary>The appid of the request's access_token, or null after answering 40001.</summary>
        public static string App(HttpListenerContext ctx)
        {
            lock (Lock)
                if (Tokens.TryGetValue(ctx.Request.QueryString["access_token"] ?? "", out string appid)) return appid;
            Program.Reply(ctx, Err(40001, "invalid credential, access_token is invalid or not latest"));
            return null;
        }

        [Route("/api.weixin.qq.com/cgi-bin/token")]
        static void GetToken(HttpListenerContext ctx) =>
            Program.Reply(ctx, Token(ctx.Request.QueryString["appid"], ctx.Request.QueryString["secret"]));

        [Route("/api.weixin.qq.com/cgi-bin/stable_token")]
        static void StableToken(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            Program.Reply(ctx, Token((string)q["appid"], (string)q["secret"]));
        }

        /// <summary>The phone's wx.login: a new code for the openid in the mini-program appid.</summary>
        [Route("/api.weixin.qq.com/wx.login")]
        static void Login(HttpListenerContext ctx)
        {
            lock (Lock)
            {
                string code = "CODE" + (++counter);
                Codes[code] = (ctx.Request.QueryString["appid"], ctx.Request.QueryString["openid"]);
                Program.Reply(ctx, new JObject { ["code"] = code }.ToString());
            }
        }

        /// <summary>Takes a code issued for the appid (any appid when null): its openid, or null.</summary>
        public static string TakeCode(string code, string appid)
        {
            lock (Lock)
            {
                if (code == null || !Codes.TryGetValue(code, out var c) || (appid != null && c.appid != appid)) return null;
                Codes.Remove(code);
                return c.openid;
            }
        }

        /// <summary>The jscode2session reply for the openid: its unionid and a session key of 16 bytes.</summary>
        public static string Session(string openid) =>
            openid == null ? Err(40029, "invalid code") : new JObject
            {
                ["openid"] = openid, ["unionid"] = "U" + openid,
                ["session_key"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
            }.ToString();

        [Route("/api.weixin.qq.com/sns/jscode2session")]
        static void JsCode2Session(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            Program.Reply(ctx, string.IsNullOrEmpty(q["secret"]) ? Err(40125, "invalid appsecret") : Session(TakeCode(q["js_code"], q["appid"])));
        }

        [Route("/api.weixin.qq.com/wxa/getwxacodeunlimit")]
        static void WxaCode(HttpListenerContext ctx)
        {
            if (App(ctx) == null) return;
            string scene = (string)JObject.Parse(Program.Body(ctx))["scene"];
            if (string.IsNullOrEmpty(scene)) Program.Reply(ctx, Err(41030, "invalid scene"));
            else Program.Reply(ctx, Picture("wxacode:" + scene, 280), 200, "image/png");
        }

        /// <summary>One live room of the mini-program with four goods (prices in fen).</summary>
        [Route("/api.weixin.qq.com/wxa/business/getliveinfo")]
        static void LiveInfo(HttpListenerContext ctx)
        {
            string appid = App(ctx);
            if (appid == null) return;
            var goods = new JArray();
            for (int i = 1; i <= 4; i++)
                goods.Add(new JObject { ["cover_img"] = "http://img.example/g" + i + ".png", ["url"] = "pages/goods?id=" + i, ["name"] = "商品" + i,
                    ["price"] = i * 1000, ["price2"] = 0, ["price_type"] = 1 });
            var room = new JObject { ["name"] = appid + " 直播间", ["roomid"] = 1, ["cover_img"] = "http://img.example/cover.png",
                ["share_img"] = "http://img.example/share.png", ["live_status"] = 101, ["start_time"] = 1765000000, ["end_time"] = 1765003600,
                ["anchor_name"] = "主播", ["goods"] = goods };
            Program.Reply(ctx, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["room_info"] = new JArray(room), ["total"] = 1 }.ToString());
        }

        /// <summary>
        /// Keeps a shipment: the order key, the payer and a shipping list are needed, a tracking number and carrier for
        /// logistics_type 1, and an upload_time within ten minutes of now.
        /// </summary>
        [Route("/api.weixin.qq.com/wxa/sec/order/upload_shipping_info")]
        static void UploadShipping(HttpListenerContext ctx)
        {
            if (App(ctx) == null) return;
            JObject q = JObject.Parse(Program.Body(ctx));
            string order = (string)q["order_key"]?["out_trade_no"];
            JToken item = q["shipping_list"]?.First;
            string error = string.IsNullOrEmpty(order) || string.IsNullOrEmpty((string)q["order_key"]["mchid"]) ? "order_key 无效"
                : string.IsNullOrEmpty((string)q["payer"]?["openid"]) ? "payer.openid 为空"
                : item == null ? "shipping_list 为空"
                : (int?)q["logistics_type"] == 1 && (string.IsNullOrEmpty((string)item["tracking_no"]) || string.IsNullOrEmpty((string)item["express_company"])) ? "缺少运单号或快递公司"
                : !DateTimeOffset.TryParse((string)q["upload_time"], out DateTimeOffset at) || Math.Abs((at - DateTimeOffset.Now).TotalMinutes) > 10 ? "upload_time 无效"
                : null;
            if (error != null) { Program.Reply(ctx, Err(10060001, error)); return; }
            lock (Lock) Shipments[order] = q;
            Program.Reply(ctx, Err(0, "ok"));
        }

        [Route("/api.weixin.qq.com/cgi-bin/express/delivery/open_msg/get_delivery_list")]
        static void DeliveryList(HttpListenerContext ctx)
        {
            if (App(ctx) == null) return;
            var list = new JArray(new JObject { ["delivery_id"] = "SF", ["delivery_name"] = "顺丰速运" },
                new JObject { ["delivery_id"] = "ZTO", ["delivery_name"] = "中通快递" });
            Program.Reply(ctx, new JObject { ["errcode"] = 0, ["delivery_list"] = list, ["count"] = list.Count }.ToString());
        }

        [Route("/img.example/")]
        static void Image(HttpListenerContext ctx) => Program.Reply(ctx, Picture(ctx.Request.Url.AbsolutePath, 400), 200, "image/png");

        /// <summary>A square PNG in a colour taken from the text.</summary>
        public static byte[] Picture(string text, int size)
        {
            int hash = 17;
            foreach (char c in text) hash = hash * 31 + c;
            using (var bmp = new Bitmap(size, size))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(255, 64 + (hash & 0x7F), 64 + ((hash >> 8) & 0x7F), 64 + ((hash >> 16) & 0x7F)));
                var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
