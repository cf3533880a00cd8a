/*
 * Runs each job of the ebossapi.aspx endpoint over HTTP and checks the JSON replies. Eb builds a
 * request from a method name and anonymous fields, adds the company's appid and passes the text to
 * Post, which sends it and parses the reply. Some tests also read the database through DB to check
 * rows directly. Values a test adds carry the Run suffix so they cannot collide with rows left by
 * earlier runs, while reads of fixed codes such as S01 or S2411 rely on rows already in the
 * database. DB, Run and AppId are static and computed once when the class is first used.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Xunit;

namespace Enterprise.Tests.Eboss
{
    /// <summary>Each job of ebossapi.aspx (the DRP data exchange) over HTTP through the started site, company 1.</summary>
    public class EbossJobTests
    {
        /// <summary>
        /// Serves two purposes: reading AppId and checking tables directly where a reply alone
        /// would not prove the effect.
        /// </summary>
        internal static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        /// <summary>
        /// Ticks divided by 10000 is milliseconds, and the modulo keeps the last eight digits; for
        /// example, a count ending in 12345678 gives "12345678". Leading zeros are dropped, so the
        /// string can be shorter, and it always fits an int, which the stock test relies on.
        /// </summary>
        internal static readonly string Run = (DateTime.Now.Ticks / 10000 % 100000000).ToString();
        /// <summary>
        /// Static initializers run in textual order, so DB must stay declared above this line or
        /// this query would run on a null provider.
        /// </summary>
        private static readonly string AppId = DB.ExecuteScalarStr("select companycode from syscompany where id=1");

        /// <summary>
        /// Sends raw JSON, so the new-protocol test can post a body that Eb would not build;
        /// UploadString posts by default and throws on an HTTP error status, and a non-JSON reply
        /// fails in JObject.Parse.
        /// </summary>
        internal static JObject Post(string json)
        {
            // UTF-8 is needed in both directions because requests and replies carry Chinese names.
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // POSTURL is the site's base address; the endpoint path is appended here.
                return JObject.Parse(web.UploadString(ConfigurationManager.AppSettings["POSTURL"] + "/ebossapi.aspx", json));
            }
        }

        /// <summary>An old-protocol call of company 1: method and the request's own fields.</summary>
        internal static JObject Eb(string method, object fields = null)
        {
            // Anonymous-type property names become the JSON keys exactly as written, so they must
            // match the server's field names; no fields gives an empty object.
            JObject js = fields == null ? new JObject() : JObject.FromObject(fields);
            // Set after serialising, so method and appid override any field of the same name.
            js["method"] = method;
            js["appid"] = AppId;
            // Indented formatting from ToString is harmless since the server parses the JSON.
            return Post(js.ToString());
        }

        /// <summary>
        /// The whole reply is the failure message, so a failed call shows the server's error text.
        /// </summary>
        internal static void Ok(JObject js) => Assert.True((bool)js["success"], js.ToString());

        /// <summary>
        /// Keeps array order, so assertions on Col also check the order the server lists items in.
        /// </summary>
        private static string[] Col(JToken list, string key) => list.Select(t => (string)t[key]).ToArray();

        [Fact]
        public void Catalogue_gets_styles_with_their_skus_and_adds_a_style_and_a_sku()
        {
            JObject style = Eb("almeren.drp.style.get", new { style = "S2411" });
            Assert.Equal(("羊毛大衣", 899m, "华纺面料"), ((string)style["styles"][0]["stylename"], (decimal)style["styles"][0]["dprice"], (string)style["styles"][0]["x1"]));
            Assert.Equal(new[] { "S241101M", "S241101L" }, Col(style["styles"][0]["skus"], "sku"));

            // The style is created with one SKU inline, then sku.add adds a second to the existing
            // style; the read-back expects both colours in that order.
            Ok(Eb("almeren.drp.style.add", new { style = "N" + Run, stylename = "新款", provide = "P01", dprice = 199, skus = new[] { new { sku = "N" + Run + "A", clrname = "红" } } }));
            Ok(Eb("almeren.drp.sku.add", new { style = "N" + Run, skus = new[] { new { sku = "N" + Run + "B", clrname = "蓝" } } }));
            JToken added = Eb("almeren.drp.style.get", new { style = "N" + Run })["styles"][0];
            Assert.Equal(("新款", 199m), ((string)added["stylename"], (decimal)added["dprice"]));
            Assert.Equal(new[] { "红", "蓝" }, Col(added["skus"], "clrname"));
        }

        [Fact]
        public void Update_changes_the_entity_its_method_names_and_logs_a_member_type_change()
        {
            // The Run suffix makes the new value unique to this run, so the following list checks
            // cannot pass on an old value.
            Ok(Eb("almeren.def.dep.update", new { dep = "D02", depname = "零售部" + Run }));
            Ok(Eb("almeren.def.store.update", new { store = "S02", address = "浦东大道" + Run }));
            Assert.Contains("零售部" + Run, Col(Eb("almeren.def.dep.get")["deps"], "depname"));
            Assert.Contains("浦东大道" + Run, Col(Eb("almeren.def.store.get")["stores"], "address"));

            Ok(Eb("almeren.drp.vip.add", new { vipno = "U" + Run, vipname = "孙", viptype = "V1" }));
            Ok(Eb("almeren.drp.vip.update", new { vipno = "U" + Run, viptype = "V2" }));
            // Last picks the newest log row for this member; the type change V1 to V2 should
            // appear as origin and destination.
            JToken log = Eb("almeren.vip.adjlog.get")["viplogs"].Last(l => (string)l["vipno"] == "U" + Run);
            Assert.Equal(("V1", "V2"), ((string)log["origviptype"], (string)log["destviptype"]));
        }

        [Fact]
        public void Update_writes_each_field_sent_to_the_calling_companys_row_only()
        {
            // Concatenates every store row of other companies into one string; comparing it before
            // and after the update shows no other company's row changed.
            const string others = "select group_concat(concat_ws('|', id, name, address, linkman) order by id) from defstore where cid<>1";
            string other = DB.ExecuteScalarStr(others);
            Ok(Eb("almeren.def.store.update", new { store = "S01", storename = "旗舰店", linkman = "林" + Run }));
            Assert.Equal("林" + Run, (string)Eb("almeren.def.store.get")["stores"].First(s => (string)s["store"] == "S01")["linkman"]);
            Assert.Equal(other, DB.ExecuteScalarStr(others));

            Ok(Eb("almeren.drp.style.add", new { style = "U" + Run, stylename = "改款", dprice = 199, dprice2 = 179, unit = "件" }));
            // Only dprice2 and unit are sent; the assertion below also checks that dprice and
            // stylename keep their values from the add.
            Ok(Eb("almeren.drp.style.update", new { style = "U" + Run, dprice2 = 159, unit = "套" }));
            JToken style = Eb("almeren.drp.style.get", new { style = "U" + Run })["styles"][0];
            Assert.Equal((159m, "套", 199m, "改款"), ((decimal)style["dprice2"], (string)style["unit"], (decimal)style["dprice"], (string)style["stylename"]));
        }

        [Fact]
        public void Organisation_master_data_answers_each_list()
        {
            JToken dep = Eb("almeren.def.dep.get")["deps"].First(d => (string)d["dep"] == "D02");
            Assert.Equal(("D01", "王经理", "李店员"), ((string)dep["pdep"], (string)dep["empname"], (string)dep["assname"]));
            JToken emp = Eb("almeren.def.emp.get")["emps"].First(e => (string)e["emp"] == "E02");
            Assert.Equal(("D02", "S01", "1995-08-08", true), ((string)emp["dep"], (string)emp["store"], (string)emp["birthday"], (bool)emp["issaler"]));
            JToken buyer = Eb("almeren.def.buyer.get")["buyers"].First(b => (string)b["buyer"] == "B01");
            Assert.Equal("加盟商", (string)buyer["buyertypename"]);
            Assert.Equal("面料", (string)Eb("almeren.def.provide.get")["provides"].First(b => (string)b["provide"] == "P01")["providetypename"]);
            JToken store = Eb("almeren.def.store.get")["stores"].First(s => (string)s["store"] == "S01");
            // Only the first three characters of depname are compared, so the name still matches
            // after the update test has appended Run to a department name.
            Assert.Equal(("旗舰店", "直营", "黄浦区", "零售部"), ((string)store["storename"], (string)store["storeflagname"], (string)store["districtname"], ((string)store["depname"]).Substring(0, 3)));
            Assert.Equal(new[] { "01", "02" }, Col(Eb("almeren.def.paytype.get")["paytypes"], "paytype"));
            Assert.Equal(new[] { true, false }, Eb("almeren.def.feetype.get")["feetypes"].Select(f => (bool)f["isadd"]).ToArray());
        }

        [Fact]
        public void Members_are_added_with_points_and_vouchers()
        {
            Ok(Eb("almeren.drp.vip.add", new { vipno = "M" + Run, vipname = "周", mobil = "139" + Run, store = "S01", canretail = true }));
            Ok(Eb("almeren.drp.count.add", new { vipno = "M" + Run, masterid = "JF" + Run, fcount = 30, counttype = "赠送" }));
            JToken vip = Eb("almeren.drp.vip.get", new { vipno = "M" + Run })["vips"][0];
            Assert.Equal(("周", "旗舰店", 30m, 1m, true), ((string)vip["vipname"], (string)vip["storename"], (decimal)vip["totlecount"], (decimal)vip["discount"], (bool)vip["canretail"]));
            Assert.Equal("M" + Run, (string)Eb("almeren.drp.count.get")["counts"].First(c => (string)c["masterid"] == "JF" + Run)["vipno"]);

            // Reads the first gift's remaining count before issuing a voucher; the check after
            // expects exactly one fewer, which assumes G0001 is listed first.
            int lefts = (int)Eb("almeren.def.gift.get")["defgifts"][0]["lefts"];
            Ok(Eb("almeren.def.giftdt.add", new { masterid = "G0001", docno = "GD" + Run, vipno = "M" + Run }));
            Assert.Equal(lefts - 1, (int)Eb("almeren.def.gift.get")["defgifts"][0]["lefts"]);
            JToken gift = Eb("almeren.def.giftdt.get")["defgiftdts"].First(g => (string)g["docno"] == "GD" + Run);
            Assert.Equal(("G0001", "M" + Run, 50m), ((string)gift["masterid"], (string)gift["vipno"], (decimal)gift["amount"]));
        }

        [Fact]
        public void Stock_is_queried_synced_counted_and_adjusted()
        {
            JToken stock = Eb("almeren.drp.stock.get", new { store = "S01" })["stocks"];
            Assert.Equal(("S241101M", "S2411", 50, 2), ((string)stock[0]["sku"], (string)stock[0]["style"], (int)stock[0]["qty"], (int)stock[0]["qtyout"]));
            // Derived from Run so each run writes a different quantity: Run 12345678 gives 678,
            // which is then read straight from stockext.
            int qty = int.Parse(Run) % 1000;
            Ok(Eb("almeren.drp.stockext.sync", new { stocks = new[] { new { store = "S01", sku = "S241202S", qty } } }));
            Assert.Equal(qty.ToString(), DB.ExecuteScalarStr("select qty from stockext where cid=1 and store='S01' and sku='S241202S'"));

            JToken pand = Eb("almeren.drp.pand.get")["pands"][0];
            // The line's qty is the count difference: 6 counted minus 7 on record gives -1.
            Assert.Equal(("全盘", 7, 6, -1), ((string)pand["pandtype"], (int)pand["dts"][0]["qtydoc"], (int)pand["dts"][0]["qtypand"], (int)pand["dts"][0]["qty"]));
            Ok(Eb("almeren.drp.adj.add", new { masterid = "TZ" + Run, store = "S01", adjtype = "报溢", dts = new[] { new { sku = "S241101L", qty = 2, dprice = 899 } } }));
            JToken adj = Eb("almeren.drp.adj.get", new { masterid = "TZ" + Run })["adjs"][0];
            // Line amount is qty times price: 2 × 899 = 1798.
            Assert.Equal(("报溢", "S01", 2, 1798m), ((string)adj["adjtype"], (string)adj["store"], (int)adj["qty"], (decimal)adj["dts"][0]["amount"]));
        }

        [Fact]
        public void Retail_receipt_is_added_and_read_back_with_lines_payments_codes_and_staff()
        {
            // Two sale lines, two payments, one member code and one staff entry, so the read-back
            // can check each sub-list.
            Ok(Eb("almeren.drp.retail.add", new
            {
                masterid = "R" + Run, store = "S01", vipno = "V130001", emps = "李店员",
                dts = new[] { new { sku = "S241101M", qty = 1, rprice = 899, fprice = 800 }, new { sku = "S241202S", qty = 2, rprice = 299, fprice = 250 } },
                pays = new[] { new { paytype = "01", amount = 300m, docno = (string)null }, new { paytype = "02", amount = 1000m, docno = "WX" + Run } },
                ms = new[] { new { sku = "S241101M", mastercode = "MC" + Run } },
                empx = new[] { new { emp = "E02", discount = 0.9 } }
            }));
            JToken r = Eb("almeren.drp.retail.get", new { masterid = "R" + Run })["retails"].Single();
            // Totals come from the lines: qty 1 + 2 = 3, ramount 899 + 2 × 299 = 1497, famount 800
            // + 2 × 250 = 1300, which also equals the payments 300 + 1000.
            Assert.Equal(("旗舰店", "赵敏", "13800001301", 3, 1497m, 1300m), ((string)r["storename"], (string)r["vipname"], (string)r["mobil"], (int)r["qty"], (decimal)r["ramount"], (decimal)r["famount"]));
            Assert.Equal(new[] { "S241101M", "S241202S" }, Col(r["dts"], "sku"));
            // Per-line retail amount: 2 × 299 = 598.
            Assert.Equal(598m, (decimal)r["dts"][1]["ramount"]);
            Assert.Equal(new[] { "现金", "微信" }, Col(r["pays"], "paytypename"));
            Assert.Equal("WX" + Run, (string)r["pays"][1]["docno"]);
            Assert.Equal("MC" + Run, (string)r["ms"].Single()["mastercode"]);
            // Only the staff code E02 was sent, so the name in the reply is looked up by the
            // server.
            Assert.Equal(("李店员", 0.9m), ((string)r["empx"].Single()["empname"], (decimal)r["empx"][0]["discount"]));
        }

        [Fact]
        public void Wholesale_and_returns_are_added_and_read_from_each_side()
        {
            Ok(Eb("almeren.drp.sale.add", new { masterid = "XS" + Run, orig = "S01", dest = "S02", saletype = "补货", dts = new[] { new { sku = "S241101L", qty = 3, dprice = 899, fprice = 520 } } }));
            JToken sale = Eb("almeren.drp.sale.get", new { masterid = "XS" + Run, store = "S01" })["sales"].Single();
            // famount is 3 × 520 = 1560, using fprice, not the list price dprice.
            Assert.Equal(("补货", "东门店", 3, 1560m), ((string)sale["saletype"], (string)sale["destname"], (int)sale["qty"], (decimal)sale["famount"]));
            // The same sale read as incoming is found by the receiving store S02 and not by the
            // sending store S01.
            Assert.Single(Eb("almeren.drp.salein.get", new { masterid = "XS" + Run, store = "S02" })["sales"]);
            Assert.Empty(Eb("almeren.drp.salein.get", new { masterid = "XS" + Run, store = "S01" })["sales"]);

            Ok(Eb("almeren.drp.salret.add", new { masterid = "TH" + Run, orig = "S02", dest = "S01", salrettype = "质量", dts = new[] { new { sku = "S241101L", qty = 1, dprice = 899, fprice = 520 } } }));
            JToken ret = Eb("almeren.drp.salret.get", new { masterid = "TH" + Run, store = "S01" })["salrets"].Single();
            // origname is the returning store S02's name; 1 × 520 = 520.
            Assert.Equal(("质量", "东门店", 520m), ((string)ret["salrettype"], (string)ret["origname"], (decimal)ret["dts"][0]["famount"]));
            Assert.Single(Eb("almeren.drp.salretout.get", new { masterid = "TH" + Run, store = "S02" })["salrets"]);
        }

        [Fact]
        public void Transfer_is_added_and_read_as_sent_and_as_received()
        {
            Ok(Eb("almeren.drp.tran.add", new { masterid = "DB" + Run, orig = "S01", dest = "S02", trantype = "补货", dts = new[] { new { sku = "S241202S", qty = 4, dprice = 299 } } }));
            JToken tran = Eb("almeren.drp.tran.get", new { masterid = "DB" + Run, store = "S01" })["trans"].Single();
            // Transfer amount uses dprice: 4 × 299 = 1196.
            Assert.Equal(("补货", "旗舰店", "东门店", 1196m), ((string)tran["trantype"], (string)tran["origname"], (string)tran["destname"], (decimal)tran["amount"]));
            Assert.Single(Eb("almeren.drp.tranin.get", new { masterid = "DB" + Run, store = "S02" })["trans"]);
        }

        [Fact]
        public void Out_and_in_notices_record_what_was_shipped_and_received()
        {
            Ok(Eb("almeren.drp.out.update", new { masterid = "CK0001", trafficno = "SF" + Run, outdts = new[] { new { sku = "S241101M", qtyout = 1 } } }));
            JToken o = Eb("almeren.drp.out.get", new { masterid = "CK0001" })["outs"].Single();
            // Only the first line was shipped, so the second line's qtyout stays 0; header status
            // and qtyout come back as strings.
            Assert.Equal(("sale", "SF" + Run, "1", "1", 1, 0), ((string)o["doctype"], (string)o["trafficno"], (string)o["status"], (string)o["qtyout"],
                (int)o["outdts"][0]["qtyout"], (int)o["outdts"][1]["qtyout"]));

            Ok(Eb("almeren.drp.in.update", new { masterid = "RK0001", indts = new[] { new { sku = "S241101L", qtyin = 1 } } }));
            JToken i = Eb("almeren.drp.in.get", new { masterid = "RK0001" })["ins"].Single();
            // amountin is quantity received times price: 1 × 899.
            Assert.Equal(("1", 899m), ((string)i["qtyin"], (decimal)i["indts"][0]["amountin"]));
            Assert.NotNull((string)i["datein"]);
        }

        [Fact]
        public void Purchases_and_their_returns_are_read()
        {
            JToken pur = Eb("almeren.drp.pur.get")["purs"].Single();
            Assert.Equal(("首单", "华纺面料", "2024-09-05", 100), ((string)pur["purtype"], (string)pur["providename"], (string)pur["datein"], (int)pur["dts"][0]["qty"]));
            JToken ret = Eb("almeren.drp.purret.get")["purrets"].Single();
            Assert.Equal(("次品", "2024-09-20", 600m), ((string)ret["purrettype"], (string)ret["dateout"], (decimal)ret["dts"][0]["famount"]));
        }

        [Fact]
        public void Accounts_of_customers_and_suppliers_and_customer_prices_are_read()
        {
            JToken add = Eb("almeren.acc.buyeradd.get")["buyers"].Single();
            Assert.Equal(("浦东加盟商", "货款", "微信", 1040m), ((string)add["buyername"], (string)add["feetypename"], (string)add["paytypename"], (decimal)add["orderamount"]));
            Assert.Equal("返利", (string)Eb("almeren.acc.buyermin.get")["buyers"].Single()["feetypename"]);
            Assert.Equal(30000m, (decimal)Eb("almeren.acc.provideadd.get")["provides"].Single()["amount"]);
            Assert.Equal("KK0001", (string)Eb("almeren.acc.providemin.get")["provides"].Single()["masterid"]);
            JToken fob = Eb("almeren.acc.fob.get", new { buyer = "B01" })["fobs"].Single();
            Assert.Equal(("S2411", 520m), ((string)fob["style"], (decimal)fob["fob"]));
        }

        [Fact]
        public void System_signs_in_submits_a_document_gives_the_token_and_encrypts()
        {
            Ok(Eb("almeren.sys.login", new { usercode = "admin", password = "123456" }));
            JObject wrong = Eb("almeren.sys.login", new { usercode = "admin", password = "x" });
            Assert.Equal((false, "用户名或密码错误"), ((bool)wrong["success"], (string)wrong["error"]));

            // A transfer with no lines is enough to test submission, which is checked in drpdoc
            // and then repeated to show a second submit is refused.
            Ok(Eb("almeren.drp.tran.add", new { masterid = "DX" + Run, orig = "S01", dest = "S02" }));
            Ok(Eb("almeren.sys.execute", new { billtype = "tran", masterid = "DX" + Run, submiter = "E01" }));
            // ":1" is the placeholder bound to the document number passed after it.
            Assert.Equal("E01", DB.ExecuteScalarStr("select submiter from drpdoc where masterid=:1 and submitdate is not null", "DX" + Run));
            Assert.Equal("单据不存在或已提交", (string)Eb("almeren.sys.execute", new { billtype = "tran", masterid = "DX" + Run })["error"]);

            Assert.StartsWith("TOKEN_wx-sample-app1_", (string)Eb("almeren.sys.wxtoken")["msg"]);
            string secret = (string)Eb("almeren.sys.encrypt", new { code = "明文" + Run })["msg"];
            // The server's encryption must equal Func.EncryptImp on the same text, and decrypting
            // that result must return the plain text.
            Assert.Equal(Func.EncryptImp("明文" + Run), secret);
            Assert.Equal("明文" + Run, (string)Eb("almeren.sys.decrypt", new { code = secret })["msg"]);
        }

        [Fact]
        public void Default_method_runs_the_procedure_its_last_two_parts_name_with_the_request_as_xml()
        {
            // No handler named stock.sum exists in these tests; the reply's docs list is compared
            // as exact compact JSON, so key order and the 90.0 number format matter.
            JObject js = Eb("almeren.drp.stock.sum", new { store = "S01" });
            Assert.Equal("[{\"style\":\"S2411\",\"stylename\":\"羊毛大衣\",\"qty\":90.0},{\"style\":\"S2412\",\"stylename\":\"针织衫\",\"qty\":30.0}]",
                js["docs"].ToString(Newtonsoft.Json.Formatting.None));
            // Checked after the content so that a failure shows the data mismatch first.
            Ok(js);
        }

        [Fact]
        public void New_protocol_answers_a_registered_api_through_the_generic_api()
        {
            // The new protocol uses an api key instead of method, so the body is built by hand;
            // the reply has a data object, a styles array with upper-case keys, and no code or
            // msg.
            JObject js = Post("{\"api\":\"drp.stocksum\",\"appid\":\"" + AppId + "\",\"store\":\"S01\"}");
            Assert.Equal((true, "旗舰店", null, null), ((bool)js["success"], (string)js["data"]["STORENAME"], js["code"], js["msg"]));
            Assert.Equal(new[] { "S2411:90", "S2412:30" }, js["styles"].Select(t => (string)t["STYLE"] + ":" + (string)t["QTY"]).ToArray());
            // An api name that is not registered gives success false and an error that names it.
            JObject unknown = Post("{\"api\":\"drp.none\",\"appid\":\"" + AppId + "\"}");
            Assert.Equal((false, "缺少查询类型 drp.none"), ((bool)unknown["success"], (string)unknown["error"]));
        }
    }
}
