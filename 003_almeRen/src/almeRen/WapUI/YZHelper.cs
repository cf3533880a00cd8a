using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Normetro.Frame.Common;
using YZOpenSDK;

namespace almeRen.WapUI
{
    /// <summary>
    /// The Youzan console's work. Pulls goods and SKUs, orders, members and carriers from Youzan into the ERP's yz_
    /// tables, applies the stored push messages, pushes the ERP's stock, shipments and points to Youzan, and takes the
    /// shop token for an authorisation code. Every call and every run's result goes to the log table yz_log.
    /// Credentials and the token are the company's yz_basein row; the base URL is the YZURL setting.
    /// </summary>
    public class YZHelper
    {
        private const string TimeFmt = "yyyy-MM-dd HH:mm:ss";
        private const int PageSize = 50;
        private readonly int CID;
        private readonly IDataProvider DB;
        private readonly yz_basein basein;
        private readonly string url = (ConfigurationManager.AppSettings["YZURL"] ?? "https://open.youzanyun.com").TrimEnd('/');

        public YZHelper(int CID, IDataProvider DB)
        {
            this.CID = CID;
            this.DB = DB;
            DataRow r = DB.ExecuteDataRowStr("select appid, appsecret, accesstoken from yz_basein where cid=:1", CID);
            if (r == null) Func.ThrowExp("本公司未设置有赞接口（yz_basein）！");
            basein = new yz_basein { appId = r["appid"].ConvertStr(), appSecret = r["appsecret"].ConvertStr(), accessToken = r["accesstoken"].ConvertStr() };
        }

        #region 调用
        /// <summary>POSTs the JSON request, logs the call, and throws the reply's error (check gives its text, null when none).</summary>
        private T Call<T>(string api, string address, string req, Converter<T, string> check, string logged = null)
        {
            string resp = null, msg = null;
            try
            {
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json;charset=utf-8";
                    resp = wc.UploadString(address, req);
                }
                T r = JsonConvert.DeserializeObject<T>(resp);
                msg = check(r);
                if (msg != null) throw new YZException(api + "：" + msg);
                return r;
            }
            catch (Exception x)
            {
                msg = msg ?? x.Message;
                throw;
            }
            finally
            {
                Log(api, logged ?? req, resp, msg ?? "成功");
            }
        }

        /// <summary>A Youzan Cloud API call with the shop's token; the reply envelope is {code, success, message, data}.</summary>
        private T Cloud<T>(string api, string version, object body) where T : yz_baseout2 =>
            Call<T>(api, url + "/api/" + api + "/" + version + "?access_token=" + Uri.EscapeDataString(basein.accessToken), JsonConvert.SerializeObject(body),
                r => r.success ? null : r.message + "（" + r.code + "）");

        /// <summary>
        /// A signed call of the retail entry: sign = md5(secret + app_id.. method.. timestamp.. v.. (by name) + body + secret);
        /// the reply envelope is {error_response{code, msg}}.
        /// </summary>
        private T Signed<T>(string api, string version, object body) where T : yz_baseout
        {
            Auth auth = new Sign(basein.appId, basein.appSecret);
            string req = JsonConvert.SerializeObject(body), ts = DateTime.Now.ToString(TimeFmt);
            string sign = MD5Util.Hash(auth.getAppSecret() + "app_id" + auth.getAppId() + "method" + api + "timestamp" + ts + "v" + version + req + auth.getAppSecret());
            return Call<T>(api, url + "/api/entry/" + api + "/" + version + "?app_id=" + Uri.EscapeDataString(auth.getAppId())
                + "&timestamp=" + Uri.EscapeDataString(ts) + "&sign_method=md5&sign=" + sign, req,
                r => r.error_response == null ? null : r.error_response.msg + "（" + r.error_response.code + "）");
        }

        /// <summary>Calls get(page_no) from page 1 until a page is short.</summary>
        private static void Pages(Func<int, int> get)
        {
            for (int page = 1; get(page) >= PageSize; page++) { }
        }

        private void Log(string api, string req, string resp, string msg) =>
            DB.ExecuteNonQueryStr("insert into yz_log(cid, api, request, response, msg, createtime) values(:1, :2, :3, :4, :5, now())", CID, api, req, resp, msg);

        /// <summary>Inserts or updates a row of the company: the properties of row are the columns (the key among them).</summary>
        private void Save(string table, object row)
        {
            var ps = row.GetType().GetProperties();
            string cols = string.Join(", ", ps.Select(p => p.Name)), vals = string.Join(", ", ps.Select((p, i) => ":" + (i + 2)));
            string upd = string.Join(", ", ps.Select((p, i) => p.Name + "=:" + (i + 2)));
            DB.ExecuteNonQueryStr("insert into " + table + "(cid, " + cols + ") values(:1, " + vals + ") on duplicate key update " + upd,
                new object[] { CID }.Concat(ps.Select(p => p.GetValue(row))).ToArray());
        }

        private static string[] Split(string codes) =>
            (codes ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();

        /// <summary>The ERP rows to push: those of the listed codes (key column in the list), else those whose time is in the range.</summary>
        private DataTable Rows(string sql, string key, string time, DateTime beg, DateTime end, string codes) =>
            Split(codes).Length > 0
                ? DB.ExecuteDataTableStr(sql + " and find_in_set(" + key + ", :2)>0", CID, string.Join(",", Split(codes)))
                : DB.ExecuteDataTableStr(sql + " and " + time + " between :2 and :3", CID, beg, end);
        #endregion

        #region 获取
        /// <summary>Goods changed in the range (or whose item_no is listed), each with its SKUs, into yz_goods and yz_sku.</summary>
        public void GetStyle(DateTime beg, DateTime end, string codes)
        {
            var items = new List<yz_styleitem>();
            string[] list = Split(codes);
            foreach (string q in list.Length > 0 ? list : new string[] { null })
                Pages(page =>
                {
                    var r = Cloud<yz_style>("youzan.items.onsale.get", "3.0.0", q != null
                        ? (object)new { page_no = page, page_size = PageSize, q }
                        : new { page_no = page, page_size = PageSize, update_time_start = beg.ToString(TimeFmt), update_time_end = end.ToString(TimeFmt) });
                    yz_styleitem[] got = r.data?.items ?? new yz_styleitem[0];
                    items.AddRange(got.Where(i => q == null || i.item_no == q));
                    return got.Length;
                });
            int skus = 0;
            foreach (yz_styleitem i in items)
            {
                Save("yz_goods", new { i.item_id, i.item_no, i.title, i.created_time, i.update_time });
                yz_skuitem item = Cloud<yz_sku>("youzan.item.get", "3.0.0", new { i.item_id }).data.item;
                foreach (yz_skus s in item.skus ?? new yz_skus[0])
                    Save("yz_sku", new { s.sku_id, i.item_id, s.item_no, s.modified });
                skus += item.skus?.Length ?? 0;
            }
            Log("GetStyle", codes, null, "获取商品 " + items.Count + " 个，规格 " + skus + " 个");
        }

        /// <summary>Orders updated in the range (or the listed tids) with their lines, into yz_order and yz_orderdt.</summary>
        public void GetRetail(DateTime beg, DateTime end, string codes)
        {
            var orders = new List<yz_order>();
            string[] list = Split(codes);
            foreach (string tid in list.Length > 0 ? list : new string[] { null })
                Pages(page =>
                {
                    var r = Cloud<yz_retail>("youzan.trades.sold.get", "4.0.0", tid != null
                        ? (object)new { tid }
                        : new { page_no = page, page_size = PageSize, start_update = beg.ToString(TimeFmt), end_update = end.ToString(TimeFmt) });
                    var got = r.data?.full_order_info_list ?? new yz_order_full[0];
                    orders.AddRange(got.Select(o => o.full_order_info));
                    return tid != null ? 0 : got.Length;
                });
            foreach (yz_order o in orders)
            {
                yz_order_info i = o.order_info;
                yz_address_info a = o.address_info ?? new yz_address_info();
                Save("yz_order", new
                {
                    i.tid, i.status_str, i.pay_time, i.update_time, i.express_type,
                    a.receiver_name, a.receiver_tel, a.delivery_province, a.delivery_city, a.delivery_district, a.delivery_address, a.delivery_postal_code,
                    buyer_phone = o.buyer_info?.buyer_phone, fans_nickname = o.buyer_info?.fans_nickname, buyer_message = o.remark_info?.buyer_message,
                    post_fee = o.pay_info?.post_fee.ConvertMoney(), total_fee = o.pay_info?.total_fee.ConvertMoney(), payment = o.pay_info?.payment.ConvertMoney()
                });
                foreach (yz_order_item d in o.orders ?? new yz_order_item[0])
                    Save("yz_orderdt", new { d.oid, i.tid, d.outer_sku_id, d.outer_item_id, d.title, d.num, price = d.price.ConvertMoney(), payment = d.payment.ConvertMoney() });
            }
            Log("GetRetail", codes, null, "获取订单 " + orders.Count + " 个");
        }

        /// <summary>Members who joined in the range, into yz_vip (name, gender).</summary>
        public void GetVip(DateTime beg, DateTime end, string codes)
        {
            int n = 0;
            Pages(page =>
            {
                var r = Cloud<yz_vip>("youzan.scrm.customer.search", "3.1.2",
                    new { page_no = page, page_size = PageSize, created_at_start = beg.ToString(TimeFmt), created_at_end = end.ToString(TimeFmt) });
                yz_vips[] got = r.data?.record_list ?? new yz_vips[0];
                foreach (yz_vips v in got)
                    Save("yz_vip", new { v.mobile, v.name, v.gender });
                n += got.Length;
                return got.Length;
            });
            Log("GetVip", beg.ToString(TimeFmt) + " - " + end.ToString(TimeFmt), null, "获取会员 " + n + " 个");
        }

        /// <summary>The members of the listed mobiles, with their details, into yz_vip.</summary>
        public void GetVip(string codes)
        {
            foreach (string mobile in Split(codes))
            {
                yz_vip1_info v = Cloud<yz_vip1>("youzan.scrm.customer.get", "3.1.0",
                    new { account = new yz_vip1_in { account_id = mobile, account_type = "Mobile" } }).data;
                yz_vip1_address a = v.contact_address ?? new yz_vip1_address();
                Save("yz_vip", new
                {
                    mobile, v.name, v.gender, v.birthday, v.remark, is_member = v.is_member ? 1 : 0, v.out_user_id,
                    a.province, a.city, a.county, a.address
                });
            }
            Log("GetVip", codes, null, "获取会员 " + Split(codes).Length + " 个");
        }

        /// <summary>The carriers Youzan knows, into yz_express (the whole list: range and codes do not apply).</summary>
        public void GetExp(DateTime beg, DateTime end, string codes)
        {
            yz_exps[] list = Cloud<yz_exp>("youzan.logistics.express.get", "3.0.0", new { }).data?.allExpress ?? new yz_exps[0];
            foreach (yz_exps e in list)
                Save("yz_express", new { e.id, e.name, e.display });
            Log("GetExp", null, null, "获取快递公司 " + list.Length + " 个");
        }

        /// <summary>
        /// Applies the stored points messages (yz_msg, not yet done) received in the range or listed by id: the member's
        /// points change by the amount; the message is marked done (1) or its member not found (2).
        /// </summary>
        public void GetMsg(DateTime beg, DateTime end, string codes)
        {
            DataTable dt = Rows("select id, content from yz_msg where cid=:1 and status=0", "id", "createtime", beg, end, codes);
            int done = 0;
            foreach (DataRow r in dt.Rows)
            {
                FansEntity f = JsonConvert.DeserializeObject<FansEntity>(r["content"].ConvertStr());
                int n = DB.ExecuteNonQueryStr("update yz_vip set points=nvl(points,0)+:3 where cid=:1 and mobile=:2", CID, f.mobile, f.amount);
                DB.ExecuteNonQueryStr("update yz_msg set status=:3, result=:4 where cid=:1 and id=:2", CID, r["id"], n > 0 ? 1 : 2,
                    n > 0 ? "积分" + (f.amount >= 0 ? "+" : "") + f.amount + "（" + f.description + "）" : "会员不存在：" + f.mobile);
                done += n > 0 ? 1 : 0;
            }
            Log("GetMsg", codes, null, "处理推送消息 " + dt.Rows.Count + " 条，成功 " + done + " 条");
        }

        /// <summary>Exchanges a shop's authorisation code for its token, kept in yz_basein.</summary>
        public void GetTokenByCode(string code)
        {
            var r = Call<yz_token>("auth/token", url + "/auth/token", JsonConvert.SerializeObject(new
            {
                client_id = basein.appId, client_secret = basein.appSecret, authorize_type = "authorization_code", code
            }), t => t.success ? null : t.message + "（" + t.code + "）", "code=" + code);
            DB.ExecuteNonQueryStr("update yz_basein set accesstoken=:2, refreshtoken=:3, expires=:4, authority_id=:5 where cid=:1", CID,
                r.data.access_token, r.data.refresh_token, DateTimeOffset.FromUnixTimeMilliseconds(r.data.expires).LocalDateTime, r.data.authority_id);
            basein.accessToken = r.data.access_token;
            Log("GetTokenByCode", "code=" + code, null, "店铺 " + r.data.authority_id + " 授权成功，有效期至 "
                + DateTimeOffset.FromUnixTimeMilliseconds(r.data.expires).LocalDateTime.ToString(TimeFmt));
        }
        #endregion

        #region 上传
        /// <summary>
        /// The ERP stock (yz_stock, by article and store) changed in the range, to Youzan's stores whose extCode is the ERP
        /// store code, in batches of PageSize.
        /// </summary>
        public void SetStock(DateTime beg, DateTime end)
        {
            var stores = (Signed<yz_store>("youzan.retail.open.store.query", "3.0.0", new { }).storeList ?? new yz_storeList[0])
                .ToDictionary(s => s.extCode ?? "", s => s.storeId);
            DataTable dt = DB.ExecuteDataTableStr("select d.sku, s.storecode, s.qty, s.price from yz_stock s join defskuview d on d.id=s.skuid and d.cid=s.cid"
                + " where s.cid=:1 and s.modifytime between :2 and :3", CID, beg, end);
            var list = dt.Rows.Cast<DataRow>().Where(r => stores.ContainsKey(r["storecode"].ConvertStr())).Select(r => new yz_stockinSku
            {
                shapeCode = r["sku"].ConvertStr(), skuCount = r["qty"].ConvertInt().ToString(), skuPrice = r["price"].ConvertMoney().ToString("0.00"),
                storeId = stores[r["storecode"].ConvertStr()].ToString()
            }).ToList();
            for (int i = 0; i < list.Count; i += PageSize)
                Signed<yz_baseout>("youzan.retail.open.stock.update", "3.0.0", new yz_stockin { stockSkuList = list.Skip(i).Take(PageSize).ToArray() });
            Log("SetStock", beg.ToString(TimeFmt) + " - " + end.ToString(TimeFmt), null,
                "上传库存 " + list.Count + " 条" + (dt.Rows.Count > list.Count ? "，门店未对应 " + (dt.Rows.Count - list.Count) + " 条" : ""));
        }

        /// <summary>The ERP's shipments of Youzan orders (yz_ship: carrier and tracking number) shipped in the range and not yet sent, or of the listed tids.</summary>
        public void SetExp(DateTime beg, DateTime end, string codes)
        {
            DataTable dt = Rows("select tid, trafficid, trafficno from yz_ship where cid=:1" + (Split(codes).Length > 0 ? "" : " and shipstatus=0"),
                "tid", "shiptime", beg, end, codes);
            foreach (DataRow r in dt.Rows)
            {
                Cloud<yz_baseout2>("youzan.logistics.online.confirm", "3.0.0",
                    new { tid = r["tid"].ConvertStr(), out_stype = r["trafficid"].ConvertStr(), out_sid = r["trafficno"].ConvertStr() });
                DB.ExecuteNonQueryStr("update yz_ship set shipstatus=1 where cid=:1 and tid=:2", CID, r["tid"]);
            }
            Log("SetExp", codes, null, "上传发货 " + dt.Rows.Count + " 条");
        }

        /// <summary>The ERP points of the members whose points changed in the range (or of the listed mobiles), to Youzan.</summary>
        public void SetCount(DateTime beg, DateTime end, string codes)
        {
            DataTable dt = Rows("select mobile, points from yz_vip where cid=:1", "mobile", "pointtime", beg, end, codes);
            foreach (DataRow r in dt.Rows)
                Cloud<yz_baseout2>("youzan.crm.customer.points.sync", "4.0.0", new
                {
                    user = new yz_vip1_in { account_id = r["mobile"].ConvertStr(), account_type = "Mobile" }, points = r["points"].ConvertInt(), reason = "ERP积分同步"
                });
            Log("SetCount", codes, null, "上传积分 " + dt.Rows.Count + " 个会员");
        }
        #endregion
    }
}
