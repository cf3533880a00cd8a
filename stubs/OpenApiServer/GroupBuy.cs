// Stand-in for the group-buy ("life service") open APIs that 002_DYGroupBuyApi calls: Douyin's voucher
// (certificate) prepare/verify/cancel and trade order query, Kuaishou's voucher prepare/verify/cancel, the
// maker's token relay (token.example/Service/GetToken.ashx) and Douyin's short coupon links. Written from how
// the code calls them. Each host is served under a path named after it (e.g. /open.douyin.com/goodlife/...),
// so a base-URL setting such as DouyinOpenApi=http://127.0.0.1:18180/open.douyin.com points the code here.
// A GET (prepare, order query) must be signed: x-life-sign is the SHA-256 of "<secret>&client_key=<key>&timestamp=<ts>"
// (the key and the Unix time of the x-life-clientkey and x-life-timestamp headers), the time within 10 minutes of now.
// Vouchers and orders live in memory: a known code prepares to its certificate and price, a verified code
// cannot be verified again until it is cancelled; orders page by account over the requested update window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class GroupBuy
    {
        private class Voucher
        {
            public string Platform, Code, Title, SkuId, AccountId, Poi, VerifyId;
            public int Price, PayAmount;
            public bool Verified;
            public string CertificateId => "CERT-" + Code;
            public string Encrypted => "ENC-" + Code;
            public string OrderId => "ORD-" + Code;
        }

        private static readonly object gate = new object();
        private static readonly List<Voucher> vouchers = new List<Voucher>();
        private static readonly Dictionary<string, Voucher> verifyTokens = new Dictionary<string, Voucher>();
        private static readonly HashSet<string> accessTokens = new HashSet<string>();
        private static readonly List<(string Account, long Updated, JObject Order)> orders = new List<(string, long, JObject)>();
        private static int serial;

        static GroupBuy()
        {
            void Add(string platform, string code, string title, int price, int pay, string poi = null) =>
                vouchers.Add(new Voucher { Platform = platform, Code = code, Title = title, Price = price, PayAmount = pay,
                    SkuId = "SKU-" + price, AccountId = platform == "KS" ? "KS-ACC-1" : "7001", Poi = poi });
            Add("KS", "KS0001", "快手30元代金券", 2990, 2500);
            Add("KS", "KS0002", "快手50元代金券", 5000, 4500);
            Add("KS", "KS0003", "快手100元代金券", 10000, 8800);
            Add("KS", "KS0004", "快手10元代金券", 1000, 900);
            Add("KS", "KS0009", "快手20元代金券(仅限北门店)", 2000, 1800, "POI9999");
            Add("DY", "DY0001", "抖音30元代金券", 3000, 2600);
            Add("DY", "DY0002", "抖音100元代金券", 10000, 8900);
            // account 7001: 25 orders updated yesterday (two pages of 20); 7002: three; each also one outside the day
            DateTime yesterday = DateTime.Today.AddDays(-1);
            for (int i = 0; i < 25; i++) AddOrder("7001", i + 1, yesterday.AddMinutes(30 + 30 * i));
            AddOrder("7001", 99, yesterday.AddDays(-1).AddHours(12));
            for (int i = 0; i < 3; i++) AddOrder("7002", i + 1, yesterday.AddHours(21 + i).AddMinutes(30));
            AddOrder("7002", 99, DateTime.Today.AddHours(0.5));
        }

        private static void AddOrder(string account, int n, DateTime updated)
        {
            long t = new DateTimeOffset(updated).ToUnixTimeSeconds();
            string id = account + "-" + n.ToString("0000");
            var order = JObject.FromObject(new
            {
                order_id = id, order_status = 1, order_type = 0, sku_id = "SKU-" + account, third_sku_id = "",
                sku_name = "双人套餐", count = 1, original_amount = 19900, pay_amount = 15800, receipt_amount = 15000,
                discount_amount = 4100, intention_poi_id = "POI" + account, open_id = "open-" + id,
                pay_time = t - 60, create_order_time = t - 120, update_order_time = t,
                products = new[] { new { num = 1, product_id = "P-" + account, product_name = "双人套餐", sku_id = "SKU-" + account,
                    snapshot_product = new { tag_info_list = "", product_attr = new { show_channel = 1 } } } },
                certificate = new[] { new { certificate_id = "CERT-" + id, item_status = 1, order_item_id = id + "-1" } },
                contacts = new[] { new { name = "顾客" + n, phone = "1380000" + n.ToString("0000") } },
                sub_order_amount_infos = new[] { new { sub_order_id = id + "-1", pay_amount = 15800, origin_amount = 19900 } },
            });
            orders.Add((account, t, order));
        }

        private static string Reply(object data) => JsonConvert.SerializeObject(new
        {
            data,
            extra = new { error_code = 0, description = "success", logid = "stand-in", now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
        });

        private static string Fail(int code, string description) => Reply(new { error_code = code, description });

        /// <summary>Douyin's calls need a token the relay issued; Kuaishou's any token.</summary>
        private static bool Authorized(HttpListenerContext ctx, string platform)
        {
            string token = ctx.Request.Headers["access-token"];
            // For Kuaishou, any non-empty token passes here, while the real platform accepts only
            // tokens it issued.
            lock (gate)
                return platform == "KS" ? !string.IsNullOrEmpty(token) : token != null && accessTokens.Contains(token);
        }

        /// <summary>The signature of a GET, recomputed from its headers and the app secret of the app key.</summary>
        private static bool Signed(HttpListenerContext ctx)
        {
            var h = ctx.Request.Headers;
            // Only the one fixed client key and its fixed secret pass here, whereas the real open
            // platform checks the key and secret of each app registered with it.
            if (h["x-life-clientkey"] != "YOUR_APP_KEY" || !long.TryParse(h["x-life-timestamp"], out long ts)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 600)
                return false;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return h["x-life-sign"] == string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    "YOUR_APP_SECRET&client_key=" + h["x-life-clientkey"] + "&timestamp=" + ts)).Select(b => b.ToString("x2")));
        }

        [Route("/token.example/Service/GetToken.ashx")]
        static void Token(HttpListenerContext ctx)
        {
            string token;
            lock (gate) accessTokens.Add(token = "stand-in-token-" + ++serial);
            Program.Reply(ctx, Reply(new { access_token = token, description = "", error_code = 0, expires_in = 7200 }));
        }

        [Route("/open.douyin.com/goodlife/v1/fulfilment/certificate/prepare")]
        static void DyPrepare(HttpListenerContext ctx) => Prepare(ctx, "DY");

        [Route("/lbs-open.kuaishou.com/goodlife/v1/fulfilment/certificate/prepare")]
        static void KsPrepare(HttpListenerContext ctx) => Prepare(ctx, "KS");

        [Route("/open.douyin.com/goodlife/v1/fulfilment/certificate/verify")]
        static void DyVerify(HttpListenerContext ctx) => Verify(ctx, "DY");

        [Route("/lbs-open.kuaishou.com/goodlife/v1/fulfilment/certificate/verify")]
        static void KsVerify(HttpListenerContext ctx) => Verify(ctx, "KS");

        [Route("/open.douyin.com/goodlife/v1/fulfilment/certificate/cancel")]
        static void DyCancel(HttpListenerContext ctx) => Cancel(ctx, "DY");

        [Route("/lbs-open.kuaishou.com/goodlife/v1/fulfilment/certificate/cancel")]
        static void KsCancel(HttpListenerContext ctx) => Cancel(ctx, "KS");

        private static void Prepare(HttpListenerContext ctx, string platform)
        {
            if (!Authorized(ctx, platform)) { Program.Reply(ctx, Fail(2190008, "access_token无效")); return; }
            if (!Signed(ctx)) { Program.Reply(ctx, Fail(1, "签名校验失败")); return; }
            var q = ctx.Request.QueryString;
            string code = q["code"], encrypted = q["encrypted_data"], poi = q["poi_id"];
            if (string.IsNullOrEmpty(poi)) { Program.Reply(ctx, Fail(2, "poi_id不能为空")); return; }
            lock (gate)
            {
                Voucher v = vouchers.FirstOrDefault(x => x.Platform == platform && (code != null ? x.Code == code : x.Encrypted == encrypted));
                if (v == null) { Program.Reply(ctx, Fail(1, "券码不存在")); return; }
                if (v.Verified) { Program.Reply(ctx, Fail(1, "券码已核销")); return; }
                string token = "VT-" + ++serial;
                verifyTokens[token] = v;
                Program.Reply(ctx, Reply(new
                {
                    error_code = 0, description = "success", verify_token = token, order_id = v.OrderId,
                    certificates = new[] { new {
                        encrypted_code = v.Encrypted, expire_time = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
                        sku = new { groupon_type = 3, title = v.Title, account_id = v.AccountId, market_price = v.Price, sku_id = v.SkuId },
                        amount = new { original_amount = v.Price, pay_amount = v.PayAmount, merchant_ticket_amount = 0,
                            payment_discount_amount = 0, coupon_pay_amount = v.Price - v.PayAmount, platform_discount_amount = 0 } } },
                }));
            }
        }

        private static void Verify(HttpListenerContext ctx, string platform)
        {
            if (!Authorized(ctx, platform)) { Program.Reply(ctx, Fail(2190008, "access_token无效")); return; }
            JObject body = JObject.Parse(Program.Body(ctx));
            string token = (string)body["verify_token"], poi = (string)body["poi_id"];
            var codes = body["encrypted_codes"]?.Values<string>().ToList() ?? new List<string>();
            lock (gate)
            {
                if (token == null || !verifyTokens.TryGetValue(token, out Voucher v) || v.Platform != platform || !codes.Contains(v.Encrypted))
                { Program.Reply(ctx, Fail(1, "verify_token无效")); return; }
                if (v.Verified) { Program.Reply(ctx, Fail(1, "券码已核销")); return; }
                if (v.Poi != null && v.Poi != poi) { Program.Reply(ctx, Fail(1, "该券不适用于本门店")); return; }
                verifyTokens.Remove(token);
                v.Verified = true;
                v.VerifyId = "VER-" + ++serial;
                Program.Reply(ctx, Reply(new
                {
                    error_code = 0, description = "success",
                    verify_results = new[] { new { result = 0, msg = "", code = v.Code, origin_code = v.Code, certificate_id = v.CertificateId,
                        verify_id = v.VerifyId, account_id = v.AccountId, order_id = v.OrderId } },
                }));
            }
        }

        private static void Cancel(HttpListenerContext ctx, string platform)
        {
            if (!Authorized(ctx, platform)) { Program.Reply(ctx, Fail(2190008, "access_token无效")); return; }
            JObject body = JObject.Parse(Program.Body(ctx));
            string certificate = (string)body["certificate_id"], verifyId = (string)body["verify_id"];
            lock (gate)
            {
                Voucher v = vouchers.FirstOrDefault(x => x.Platform == platform && x.CertificateId == certificate);
                if (v == null || !v.Verified || v.VerifyId != verifyId) { Program.Reply(ctx, Fail(1, "核销记录不存在或已撤销")); return; }
                v.Verified = false;
                v.VerifyId = null;
                Program.Reply(ctx, Reply(new { error_code = 0, description = "success" }));
            }
        }

        [Route("/open.douyin.com/goodlife/v1/trade/order/query")]
        static void OrderQuery(HttpListenerContext ctx)
        {
            if (!Authorized(ctx, "DY")) { Program.Reply(ctx, Fail(2190008, "access_token无效")); return; }
            if (!Signed(ctx)) { Program.Reply(ctx, Fail(1, "签名校验失败")); return; }
            var q = ctx.Request.QueryString;
            int num = Math.Max(1, int.Parse(q["page_num"] ?? "1")), size = Math.Max(1, int.Parse(q["page_size"] ?? "20"));
            long from = long.Parse(q["update_order_start_time"] ?? "0"), to = long.Parse(q["update_order_end_time"] ?? long.MaxValue.ToString());
            List<JObject> found;
            lock (gate)
                found = orders.Where(o => o.Account == q["account_id"] && o.Updated >= from && o.Updated <= to)
                    .OrderBy(o => o.Updated).Select(o => o.Order).ToList();
            Program.Reply(ctx, Reply(new
            {
                error_code = 0, description = "success",
                orders = found.Skip((num - 1) * size).Take(size),
                page = new { page_num = num, page_size = size, total = found.Count },
            }));
        }

        /// <summary>A short coupon link: redirects to the coupon page, whose path holds the encrypted code.</summary>
        [Route("/v.douyin.com/")]
        static void ShortLink(HttpListenerContext ctx)
        {
            string code = ctx.Request.Url.AbsolutePath.Substring("/v.douyin.com/".Length).Trim('/');
            ctx.Response.Redirect(ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/share/commerce/coupon/ENC-" + code + "/?from=stand-in");
            ctx.Response.Close();
        }

        /// <summary>The coupon page: a web page asking to open the coupon in the app.</summary>
        [Route("/share/commerce/coupon/")]
        static void CouponPage(HttpListenerContext ctx) => Program.Reply(ctx, "<html><body>请在抖音中打开</body></html>", 200, "text/html;charset=utf-8");
    }
}
