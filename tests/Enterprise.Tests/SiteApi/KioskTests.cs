/*
 * Tests of the self-checkout kiosk API, reusing ApiHandlerTests' helpers through using static.
 * Each call through Kiosk carries the kiosk1 token, which is fetched once and cached for the
 * class. Payment tests seed their own open sale with NewSale and pay it, then check the sale row
 * through Status and the payment order through Order and MarkPaid, which call Stub directly. A
 * barcode payment stays pending until MarkPaid settles it, and only then does apos_query post the
 * sale.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Xunit;
using static Enterprise.Tests.SiteApi.ApiHandlerTests;

namespace Enterprise.Tests.SiteApi
{
    /// <summary>webapi.ashx, the self-checkout kiosk of company 1 (运众 shop YZ001): account, gift cards, member, payment.</summary>
    public class KioskTests
    {
        private static string token;

        /// <summary>
        /// If the sign-in throws or returns no token, token stays null and the next access tries
        /// again.
        /// </summary>
        private static string Token => token ?? (token = (string)Post("webapi.ashx", new { api = "checklogin", ccode = CCode, usercode = "kiosk1", pass = "123456", ip = "10.0.0.2", type = "APOS" })["token"]);

        private static JObject Kiosk(object body)
        {
            // Converted to a JObject so the token can be added to any anonymous request.
            JObject req = JObject.FromObject(body);
            req["token"] = Token;
            return Post("webapi.ashx", req.ToString());
        }

        /// <summary>A new open sale of the store (1 通联支付, 2 通联分账; company 12's store 1201: 通联分账; company 2's store 203: none) for the amount; its id.</summary>
        internal static string NewSale(int store, decimal amount, int cid = 1)
        {
            string id = DB.ExecuteScalarStr("select max(id)+1 from tmpretail");
            // masterid is K plus Run plus the id, the reference that Order, MarkPaid and apos_yz
            // use.
            DB.ExecuteNonQueryStr("insert into tmpretail (id, cid, masterid, famount, storeid, createid, fqty) values (:1, :5, :2, :3, :4, 12, 3)",
                id, "K" + Run + id, amount, store, cid);
            return id;
        }

        /// <summary>The Allinpay stand-in's order of the sale at the merchant, by the test's own signed query (trxamt in fen, trxid, trxstatus).</summary>
        private static JObject Order(string masterid, string cusid = "990581007426001", string key = "vspsamplekey01")
        {
            string form = "cusid=" + cusid + "&reqsn=" + masterid;
            // The signature covers cusid, key and reqsn in name order, but the form sends only
            // cusid, reqsn and sign, never the key.
            string sign = APIFunc.GenerateSign("cusid=" + cusid + "&key=" + key + "&reqsn=" + masterid);
            using (var web = new WebClient())
                return JObject.Parse(web.UploadString(Stub + "/vsp.allinpay.com/apiweb/tranx/query", form + "&sign=" + sign));
        }

        private static JObject MarkPaid(string masterid) => JObject.Parse(Get(Stub + "/vsp.allinpay.com/stand-in/scan-paid?reqsn=" + masterid));

        /// <summary>
        /// Returns status/payno, for example 1/0 for a sale posted without a payment number.
        /// </summary>
        private static string Status(string id) => DB.ExecuteScalarStr("select concat(status, '/', payno) from tmpretail where id=:1", id);

        [Fact]
        public void Kiosk_signs_in_changes_its_password_encrypts_and_uploads()
        {
            JObject login = Kiosk(new { api = "checklogin", ccode = CCode, usercode = "kiosk1", pass = "123456", ip = "10.0.0.2", type = "APOS" });
            Assert.Equal(("200", 12, 1, 1, CCode), ((string)login["code"], (int)login["userid"], (int)login["storeid"], (int)login["buyerid"], (string)login["ccode"]));

            string user = NewUser("k");
            // A fresh user signs in without ip; changepswd finds the user through the token.
            string t = (string)Post("webapi.ashx", new { api = "checklogin", ccode = CCode, usercode = "k" + Run, pass = "123456", type = "APOS" })["token"];
            Assert.Equal("旧密码输入错误！ ", (string)Post("webapi.ashx", new { api = "changepswd", token = t, old = "bad", @new = "1" })["msg"]);
            Assert.Equal("200", (string)Post("webapi.ashx", new { api = "changepswd", token = t, old = "123456", @new = "abc" })["code"]);
            Assert.Equal(Func.Encrypt("abc"), DB.ExecuteScalarStr("select loginpswd from sysuser where id=:1", user));

            string secret = (string)Kiosk(new { api = "encrypt", data = "卡号" + Run })["data"];
            // decrypt returns the original text, and the cipher equals Func.EncryptImp of it.
            Assert.Equal(("卡号" + Run, Func.EncryptImp("卡号" + Run)), ((string)Kiosk(new { api = "decrypt", data = secret })["data"], secret));

            string url = (string)Kiosk(new { api = "upload", ccode = CCode, folder = "kiosk", ext = "txt", data = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Run)) })["data"];
            Assert.Equal(Run, Get(url));
            // A path of .. is refused, and so is an aspx extension.
            Assert.Equal("上传路径无效", (string)Kiosk(new { api = "upload", ccode = "..", folder = "..", data = "AA==" })["msg"]);
            Assert.Equal("上传文件类型无效", (string)Kiosk(new { api = "upload", ccode = CCode, folder = "kiosk", ext = "aspx", data = "AA==" })["msg"]);
        }

        [Fact]
        public void Kiosk_checks_gifts_with_yunzhong_and_posts_a_sale_paid_without_a_barcode()
        {
            string id = NewSale(1, 120m);
            JObject gift = Kiosk(new { api = "apos_checkgift", id, no = "CP2001", type = "coupon" });
            Assert.Equal(("200", 20m), ((string)gift["code"], (decimal)gift["data"]["amount"]));
            Assert.Equal("券类型不符：GC1001", (string)Kiosk(new { api = "apos_checkgift", id, no = "GC1001", type = "coupon" })["msg"]);
            // Takes several comma-separated numbers and stores each against the sale in
            // tmpretailgift.
            Assert.Equal("200", (string)Kiosk(new { api = "apos_checkgifts", id, nos = "CP2001,GC1001" })["code"]);
            Assert.Equal("CP2001,GC1001", DB.ExecuteScalarStr("select group_concat(no order by no) from tmpretailgift where retailid=:1", id));

            JObject vip = Kiosk(new { api = "apos_getvip", id, vipno = "13800000001" });
            Assert.Equal(("V000001", "张三", "3", "120.00"), ((string)vip["vipno"], (string)vip["vipname"], (string)vip["totlecount"], (string)vip["totleamount"]));
            Assert.Equal("会员不存在", (string)Kiosk(new { api = "apos_getvip", id, vipno = "nobody" })["msg"]);

            // Without a paycode the sale is posted at once with status 1 and payno 0, and a second
            // payment is refused.
            Assert.Equal("200", (string)Kiosk(new { api = "apos_pay", id })["code"]);
            Assert.Equal("1/0", Status(id));
            Assert.Equal("单据已结算", (string)Kiosk(new { api = "apos_pay", id })["msg"]);

            // the posted sale through the kiosk's own forwarding to 运众, and its gifts spent
            JObject sale = Kiosk(new { api = "apos_yz", method = "sale.get", masterid = "K" + Run + id });
            Assert.Equal(("200", "V000001", 2), ((string)sale["code"], (string)sale["data"]["vipno"], ((JArray)sale["data"]["gifts"]).Count));
            // CP2001 was spent by that sale, so checking it against a new sale is refused.
            Assert.Equal("券已使用：CP2001", (string)Kiosk(new { api = "apos_checkgift", id = NewSale(1, 1m), no = "CP2001" })["msg"]);
            JObject unknown = Kiosk(new { api = "apos_yz", method = "nosuch" });
            Assert.Equal(("-1", "方法不存在：nosuch"), ((string)unknown["code"], (string)unknown["msg"]));
        }
    
        [Fact]
        public void Kiosk_pays_the_amount_less_card_and_gifts_by_barcode_pending_until_paid_then_posted()
        {
            string id = NewSale(1, 120m), masterid = "K" + Run + id;
            Assert.Equal("200", (string)Kiosk(new { api = "apos_checkgift", id, no = "CP2002" })["code"]);
            // 120 less card 50 less gifts 20 and 10 leaves 40, which is ordered as 4000 fen; Timer
            // means the payment is pending.
            JObject pay = Kiosk(new { api = "apos_pay", id, paycode = "134567890123", cardamt = "50", giftamt = "20,10" });
            Assert.Equal(("200", "Timer"), ((string)pay["code"], (string)pay["msg"]));
            Assert.Equal(("4000", "2008"), ((string)Order(masterid)["trxamt"], (string)Order(masterid)["trxstatus"]));

            // Before the order is settled, apos_query reports processing and the sale stays at
            // status 0.
            Assert.Equal("交易处理中", (string)Kiosk(new { api = "apos_query", id })["msg"]);
            Assert.Equal("0", DB.ExecuteScalarStr("select status from tmpretail where id=:1", id));

            MarkPaid(masterid);
            Assert.Equal("200", (string)Kiosk(new { api = "apos_query", id })["code"]);
            string trxid = (string)Order(masterid)["trxid"];
            // Once the order is settled, the sale is posted with the order's trxid as payno.
            Assert.Equal("1/" + trxid, Status(id));
            JObject sale = Kiosk(new { api = "apos_yz", method = "sale.get", masterid });
            Assert.Equal((trxid, "CP2002"), ((string)sale["data"]["payno"], (string)sale["data"]["gifts"][0]["no"]));
        }

        [Fact]
        public void Kiosk_pays_through_its_stores_channel_and_refuses_none_or_nothing_to_pay()
        {
            string split = NewSale(2, 60m);
            // Store 2's whole 60 is ordered as 6000 fen, and settling reports asinfo
            // 990581007426001:30.
            Assert.Equal("Timer", (string)Kiosk(new { api = "apos_pay", id = split, paycode = "134567890124" })["msg"]);
            Assert.Equal("6000", (string)Order("K" + Run + split)["trxamt"]);
            Assert.Equal("990581007426001:30", (string)MarkPaid("K" + Run + split)["asinfo"]);
            Assert.Equal("200", (string)Kiosk(new { api = "apos_query", id = split })["code"]);
            Assert.StartsWith("1/2613", Status(split));

            string none = NewSale(203, 30m, 2), zero = NewSale(1, 30m);
            Assert.Equal("未设置店铺的自助收银支付方式", (string)Kiosk(new { api = "apos_pay", id = none, paycode = "134567890125" })["msg"]);
            // 30 less card 25 and gifts 10 gives -5, so the amount is refused; store 203 has no
            // kiosk payment method.
            Assert.Equal("金额或付款码无效", (string)Kiosk(new { api = "apos_pay", id = zero, paycode = "134567890126", cardamt = "25", giftamt = "10" })["msg"]);
            // Both refused sales remain at status 0.
            Assert.Equal("0/0", DB.ExecuteScalarStr("select concat(min(status), '/', max(status)) from tmpretail where id in (:1, :2)", none, zero));
        }

        [Fact]
        public void Kiosk_pays_another_companys_store_with_that_companys_merchant_and_split_rule()
        {
            string id = NewSale(1201, 30m, 12), masterid = "K" + Run + id;
            Assert.Equal("Timer", (string)Kiosk(new { api = "apos_pay", id, paycode = "134567890127" })["msg"]);
            // The order is found at company 12's merchant with key 12 at 3000 fen, and it is also
            // queried at company 1's merchant, which answers trxstatus 1001.
            Assert.Equal(("3000", "1001"), ((string)Order(masterid, "990581007426012", "vspsamplekey12")["trxamt"], (string)Order(masterid)["trxstatus"]));
            Assert.Equal("990581007426012:20", (string)MarkPaid(masterid)["asinfo"]);
            Assert.Equal("200", (string)Kiosk(new { api = "apos_query", id })["code"]);
            Assert.StartsWith("1/2613", Status(id));
        }
    }
}
