// Stands in for the 运众 (YZ) self-checkout service that the site's YZAPI calls (setting YZApiUrl):
// POST {YZApiUrl}/{method} with a JSON body naming the company's shop, answering {success, message, data}.
// Methods: gift.check {no, type} (a gift card or coupon), sale.upload {masterid, famount, payno, gifts[]} (keeps the
// sale and spends its gifts), sale.get {masterid}. Gift cards and posted sales live in memory.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class YunZhong
    {
        private static readonly object Lock = new object();
        private static readonly HashSet<string> Shops = new HashSet<string> { "YZ001" };
        private static readonly Dictionary<string, JObject> Sales = new Dictionary<string, JObject>();
        private static readonly Dictionary<string, JObject> Gifts = JArray.Parse(@"[
            {no:'GC1001', type:'card', amount:50.00}, {no:'GC1002', type:'card', amount:100.00},
            {no:'CP2001', type:'coupon', amount:20.00}, {no:'CP2002', type:'coupon', amount:10.00}, {no:'CP2003', type:'coupon', amount:5.00}]")
            .Cast<JObject>().ToDictionary(g => (string)g["no"], g => { g["used"] = false; return g; });

        [Route("/yz/")]
        static void Api(HttpListenerContext ctx)
        {
            string method = ctx.Request.Url.AbsolutePath.Substring(4);
            JObject q = JObject.Parse(Program.Body(ctx));
            lock (Lock)
            {
                if (!Shops.Contains((string)q["shop"] ?? ""))
                    Reply(ctx, "门店未开通运众：" + q["shop"]);
                else if (method == "gift.check")
                {
                    string err = GiftError((string)q["no"], (string)q["type"]);
                    if (err != null) Reply(ctx, err);
                    else Reply(ctx, null, Gifts[(string)q["no"]]);
                }
                else if (method == "sale.upload")
                {
                    string masterid = (string)q["masterid"], err = null;
                    var nos = (q["gifts"] ?? new JArray()).Select(g => (string)g["no"]).ToList();
                    if (string.IsNullOrEmpty(masterid) || Sales.ContainsKey(masterid)) err = "销售单已上传或单号为空：" + masterid;
                    foreach (string no in nos) err = err ?? GiftError(no, null);
                    if (err != null) Reply(ctx, err);
                    else
                    {
                        foreach (string no in nos) Gifts[no]["used"] = true;
                        Sales[masterid] = q;
                        Reply(ctx, null, new JObject { ["masterid"] = masterid, ["gifts"] = nos.Count });
                    }
                }
                else if (method == "sale.get")
                {
                    if (Sales.TryGetValue((string)q["masterid"] ?? "", out JObject sale)) Reply(ctx, null, sale);
                    else Reply(ctx, "销售单不存在：" + q["masterid"]);
                }
                else
                    Reply(ctx, "方法不存在：" + method);
            }
        }

        private static string GiftError(string no, string type)
        {
            if (no == null || !Gifts.TryGetValue(no, out JObject g)) return "券不存在：" + no;
            if ((bool)g["used"]) return "券已使用：" + no;
            if (!string.IsNullOrEmpty(type) && type != (string)g["type"]) return "券类型不符：" + no;
            return null;
        }

        private static void Reply(HttpListenerContext ctx, string error, JToken data = null) =>
            Program.Reply(ctx, new JObject { ["success"] = error == null, ["message"] = error ?? "", ["data"] = data }.ToString());
    }
}
