// Stand-in for the Youzan open API that 003's YZHelper calls (base URL setting YZURL): the token for a shop's
// authorisation code, goods list and detail with SKUs, sold trades, customers (search, get, points), carriers,
// shipment confirm, and the signed retail entry (stores, stock update). Replies carry the envelopes the callers read:
// {code, success, message, data} on /api/, {error_response{code, msg}} on /api/entry/. Items, trades, customers and
// stock live in memory. /download/items.csv hands the goods out as a file download (for the browser stand-in's example).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class Youzan
    {
        public const string AppId = "yz-app-1", AppSecret = "yz-secret-1";
        private static readonly object Lock = new object();
        private static readonly string Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        public static readonly HashSet<string> Tokens = new HashSet<string> { "yz-token-1" };

        public static readonly JArray Items = JArray.Parse(@"[
            {item_id:1001, item_no:'S2401', title:'羊毛大衣', skus:[{sku_id:100101, item_no:'6901000000011'}, {sku_id:100102, item_no:'6901000000028'}]},
            {item_id:1002, item_no:'S2402', title:'针织衫', skus:[{sku_id:100201, item_no:'6901000000035'}]}]");

        public static readonly JArray Trades = JArray.Parse(@"[
            {full_order_info:{order_info:{tid:'E20261201000001', status_str:'待发货', express_type:0},
              address_info:{receiver_name:'张三', receiver_tel:'13800000001', delivery_province:'浙江省', delivery_city:'杭州市', delivery_district:'西湖区', delivery_address:'文三路1号', delivery_postal_code:'310000'},
              remark_info:{buyer_message:'尽快发货'}, buyer_info:{buyer_phone:'13800000001', fans_nickname:'张三'},
              pay_info:{post_fee:'0.00', total_fee:'1798.00', payment:'1798.00'},
              orders:[{oid:'O1', outer_sku_id:'6901000000011', outer_item_id:'S2401', title:'羊毛大衣', num:2, price:'899.00', payment:'1798.00'}]}},
            {full_order_info:{order_info:{tid:'E20261201000002', status_str:'待发货', express_type:0},
              address_info:{receiver_name:'李四', receiver_tel:'13800000002', delivery_province:'上海市', delivery_city:'上海市', delivery_district:'徐汇区', delivery_address:'漕溪路2号', delivery_postal_code:'200000'},
              remark_info:{buyer_message:''}, buyer_info:{buyer_phone:'13800000002', fans_nickname:'李四'},
              pay_info:{post_fee:'10.00', total_fee:'309.00', payment:'309.00'},
              orders:[{oid:'O2', outer_sku_id:'6901000000035', outer_item_id:'S2402', title:'针织衫', num:1, price:'299.00', payment:'299.00'}]}}]");

        public static readonly JArray Customers = JArray.Parse(@"[
            {mobile:'13800000001', name:'张三', gender:1, birthday:'1990-05-01', remark:'', is_member:true, out_user_id:'U1', points:0,
             contact_address:{area_code:330106, province:'浙江省', city:'杭州市', county:'西湖区', address:'文三路1号'}},
            {mobile:'13800000002', name:'李四', gender:2, birthday:'', remark:'老客户', is_member:false, out_user_id:'U2', points:0}]");

        private static readonly JArray Express = JArray.Parse("[{id:1, name:'顺丰速运', display:1}, {id:2, name:'中通快递', display:1}, {id:3, name:'圆通速递', display:0}]");
        private static readonly JArray Stores = JArray.Parse("[{storeId:501, storeName:'旗舰店', extCode:'S01'}, {storeId:502, storeName:'西湖店', extCode:'S02'}]");

        /// <summary>Stock by store id and SKU code ("501/6901000000011").</summary>
        public static readonly Dictionary<string, int> Stock = new Dictionary<string, int>();

        static Youzan()
        {
            foreach (JToken t in Items) { t["created_time"] = Now; t["update_time"] = Now; foreach (JToken s in t["skus"]) s["modified"] = Now; }
            foreach (JToken t in Trades) { t["full_order_info"]["order_info"]["pay_time"] = Now; t["full_order_info"]["order_info"]["update_time"] = Now; }
            foreach (JToken t in Customers) t["created_at"] = Now;
        }

        [Route("/auth/token")]
        static void Token(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            if ((string)q["client_id"] != AppId || (string)q["client_secret"] != AppSecret)
                Reply(ctx, 4001, "client_id或client_secret错误", null);
            else if (string.IsNullOrWhiteSpace((string)q["code"]))
                Reply(ctx, 4002, "授权码code无效", null);
            else
            {
                // Any non-blank code is accepted, and the token is never removed, so the expires
                // time in the reply is never enforced; real Youzan checks the code it issued, and
                // its tokens lapse.
                string token = "yz-token-" + Guid.NewGuid().ToString("N");
                lock (Lock) Tokens.Add(token);
                Reply(ctx, 200, "successful", new JObject
                {
                    ["expires"] = DateTimeOffset.Now.AddDays(7).ToUnixTimeMilliseconds(), ["scope"] = "multi_store shop item trade user",
                    ["access_token"] = token, ["authority_id"] = "kdt-" + (string)q["code"], ["refresh_token"] = Guid.NewGuid().ToString("N")
                });
            }
        }

        [Route("/api/")]
        static void Api(HttpListenerContext ctx)
        {
            // Only the api name is read from the path, so the version segment that Youzan's
            // /api/{name}/{version} path carries is ignored and any version gets the same answer.
            string api = ctx.Request.Url.AbsolutePath.Split('/')[2];
            JObject q = JObject.Parse(Program.Body(ctx));
            lock (Lock)
            {
                if (!Tokens.Contains(ctx.Request.QueryString["access_token"] ?? ""))
                    Reply(ctx, 4201, "access_token无效或已过期", null);
                else if (api == "youzan.items.onsale.get")
                {
                    var all = Items.Where(i => q["q"] != null ? (string)i["item_no"] == (string)q["q"] || ((string)i["title"]).Contains((string)q["q"]) : InRange(i["update_time"], q, "update_time_start", "update_time_end")).ToList();
                    Reply(ctx, 200, "successful", new JObject { ["count"] = all.Count, ["items"] = Page(all, q, i => new JObject(((JObject)i).Properties().Where(p => p.Name != "skus"))) });
                }
                else if (api == "youzan.item.get")
                {
                    JToken item = Items.FirstOrDefault(i => (long)i["item_id"] == (long)q["item_id"]);
                    if (item == null) Reply(ctx, 141500200, "商品不存在", null);
                    else
                    {
                        var copy = (JObject)item.DeepClone();
                        foreach (JToken s in copy["skus"]) s["quantity"] = Stock.Where(k => k.Key.EndsWith("/" + s["item_no"])).Sum(k => k.Value);
                        Reply(ctx, 200, "successful", new JObject { ["item"] = copy });
                    }
                }
                else if (api == "youzan.trades.sold.get")
                {
                    var all = Trades.Where(t => q["tid"] != null ? (string)t["full_order_info"]["order_info"]["tid"] == (string)q["tid"] : InRange(t["full_order_info"]["order_info"]["update_time"], q, "start_update", "end_update")).ToList();
                    Reply(ctx, 200, "successful", new JObject { ["full_order_info_list"] = Page(all, q, t => t), ["total_results"] = all.Count });
                }
                else if (api == "youzan.scrm.customer.search")
                {
                    var all = Customers.Where(c => InRange(c["created_at"], q, "created_at_start", "created_at_end")).ToList();
                    Reply(ctx, 200, "successful", new JObject { ["record_list"] = Page(all, q, c => new JObject { ["gender"] = c["gender"], ["name"] = c["name"], ["mobile"] = c["mobile"] }) });
                }
                else if (api == "youzan.scrm.customer.get" || api == "youzan.crm.customer.points.sync")
                {
                    JToken account = q["account"] ?? q["user"];
                    JToken c = (string)account?["account_type"] == "Mobile" ? Customers.FirstOrDefault(x => (string)x["mobile"] == (string)account["account_id"]) : null;
                    if (c == null) Reply(ctx, 141500101, "用户不存在", null);
                    else if (api == "youzan.scrm.customer.get") Reply(ctx, 200, "successful", c);
                    else
                    {
                        c["points"] = (int)q["points"];
                        Reply(ctx, 200, "successful", new JObject { ["is_success"] = true });
                    }
                }
                else if (api == "youzan.logistics.express.get")
                    Reply(ctx, 200, "successful", new JObject { ["allExpress"] = Express });
                else if (api == "youzan.logistics.online.confirm")
                {
                    JToken t = Trades.Select(x => x["full_order_info"]["order_info"]).FirstOrDefault(x => (string)x["tid"] == (string)q["tid"]);
                    if (t == null) Reply(ctx, 141500300, "订单不存在", null);
                    else if (!Express.Any(e => (string)e["id"] == (string)q["out_stype"]) || string.IsNullOrEmpty((string)q["out_sid"]))
                        Reply(ctx, 141500301, "物流公司或运单号无效", null);
                    else
                    {
                        t["status_str"] = "已发货";
                        t["out_stype"] = q["out_stype"];
                        t["out_sid"] = q["out_sid"];
                        t["update_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        Reply(ctx, 200, "successful", new JObject { ["is_success"] = true });
                    }
                }
                else
                    Reply(ctx, 4004, "接口不存在：" + api, null);
            }
        }

        /// <summary>The signed entry: sign = md5(secret + app_id.. method.. timestamp.. v.. + body + secret).</summary>
        [Route("/api/entry/")]
        static void Entry(HttpListenerContext ctx)
        {
            string[] path = ctx.Request.Url.AbsolutePath.Split('/');
            string api = path[3], version = path[4], body = Program.Body(ctx);
            var qs = ctx.Request.QueryString;
            string expect = Md5(AppSecret + "app_id" + qs["app_id"] + "method" + api + "timestamp" + qs["timestamp"] + "v" + version + body + AppSecret);
            lock (Lock)
            {
                if (qs["app_id"] != AppId || qs["sign"] != expect)
                    Error(ctx, 40002, "签名错误");
                else if (api == "youzan.retail.open.store.query")
                    Program.Reply(ctx, new JObject { ["storeList"] = Stores }.ToString());
                else if (api == "youzan.retail.open.stock.update")
                {
                    var list = JObject.Parse(body)["stockSkuList"] ?? new JArray();
                    JToken bad = list.FirstOrDefault(s => !Stores.Any(x => (string)x["storeId"] == (string)s["storeId"])
                        || !Items.SelectMany(i => i["skus"]).Any(x => (string)x["item_no"] == (string)s["shapeCode"]));
                    if (bad != null)
                        Error(ctx, 50001, "门店或商品条码不存在：" + bad["storeId"] + "/" + bad["shapeCode"]);
                    else
                    {
                        foreach (JToken s in list) Stock[s["storeId"] + "/" + s["shapeCode"]] = int.Parse((string)s["skuCount"]);
                        Program.Reply(ctx, "{\"response\":{\"is_success\":true}}");
                    }
                }
                else
                    Error(ctx, 40004, "接口不存在：" + api);
            }
        }

        /// <summary>The goods as a CSV file download.</summary>
        [Route("/download/")]
        static void Download(HttpListenerContext ctx)
        {
            string csv;
            lock (Lock) csv = "item_no,title,sku\n" + string.Join("\n", Items.SelectMany(i => i["skus"].Select(s => i["item_no"] + "," + i["title"] + "," + s["item_no"])));
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename=items.csv");
            Program.Reply(ctx, Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray(), 200, "text/csv");
        }

        private static bool InRange(JToken time, JObject q, string from, string to) =>
            string.CompareOrdinal((string)time, (string)q[from] ?? "") >= 0 && string.CompareOrdinal((string)time, (string)q[to] ?? "9") <= 0;

        private static JArray Page(List<JToken> all, JObject q, Func<JToken, JToken> shape)
        {
            int no = (int?)q["page_no"] ?? 1, size = (int?)q["page_size"] ?? 20;
            return new JArray(all.Skip((no - 1) * size).Take(size).Select(shape));
        }

        private static void Reply(HttpListenerContext ctx, int code, string message, JToken data) =>
            Program.Reply(ctx, new JObject { ["code"] = code, ["success"] = code == 200, ["message"] = message, ["data"] = data }.ToString());

        private static void Error(HttpListenerContext ctx, int code, string msg) =>
            Program.Reply(ctx, new JObject { ["error_response"] = new JObject { ["code"] = code, ["msg"] = msg } }.ToString());

        private static string Md5(string s) =>
            string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
    }
}
