/*
 * Drives the shop's payment flow end to end over HTTP against a running site and checks the
 * resulting database rows. Api posts JSON to a handler for a fixed company and member. Order and
 * Query build the order-add and order-query requests on top of it. Pay triggers a payment or
 * notification on the local payment service, and Db reads single values back. Tests run against
 * shared seeded rows, so each creates its own orders and reads back only those.
 */
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Xunit;

namespace Enterprise.Tests.WscPay
{
    /// <summary>
    /// The mini-shop's payments through the started site (wscapi.ashx, posapi.ashx) with the WeChat Pay and Allinpay
    /// stand-ins: sample company 2 (appid wxsample0002), store 201 on WeChat Pay, 202 on Allinpay, 203 without a channel.
    /// </summary>
    public class WscPayTests
    {
        /// <summary>
        /// Base address of the running site that serves the wscapi and posapi handlers, taken from
        /// app settings.
        /// </summary>
        private static readonly string Site = ConfigurationManager.AppSettings["POSTURL"];
        /// <summary>
        /// Local payment service; the first path segment Pay sends picks which provider's behaviour
        /// it plays.
        /// </summary>
        private const string StandIn = "http://127.0.0.1:18301";
        /// <summary>
        /// Shared connection used both to seed rows and to check what the handlers wrote.
        /// </summary>
        private static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);

        /// <summary>
        /// Posts a JSON object to handler.ashx and parses the reply. The fixed appid, vipid and
        /// openid come first and the caller's fields follow inside the same braces, so fields must
        /// be comma-led key/value text. The withdrawal test passes vipid or openid again in fields
        /// to act for another member.
        /// </summary>
        private static JObject Api(string handler, string fields)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(web.UploadString(Site + "/" + handler + ".ashx",
                    "{\"appid\":\"wxsample0002\",\"vipid\":201,\"openid\":\"o_pay_201\"," + fields + "}"));
            }
        }

        /// <summary>
        /// Places an order for qty items of one style at a store. The reply's data carries the
        /// order number and, under pay.data, the provider's pay parameters.
        /// </summary>
        private static JObject Order(string handler, int store, int style, int qty) =>
            Api(handler, $"\"api\":\"wsc_orderAdd\",\"storeid\":{store},\"goods\":[{{\"styleid\":{style},\"qty\":{qty}}}]");

        /// <summary>
        /// Sends order_no and storeid to the query procedure named by proc.
        /// </summary>
        private static JObject Query(string handler, string proc, string no, int store) =>
            Api(handler, $"\"api\":\"{proc}\",\"storeid\":{store},\"order_no\":\"{no}\"");

        /// <summary>
        /// GET on the local service. Query flags in the path choose the effect: notify=1 makes it
        /// send the payment notification and return the site's reply in notified, and trade_state
        /// sets the state later queries see.
        /// </summary>
        private static JObject Pay(string path)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return JObject.Parse(web.DownloadString(StandIn + path));
        }

        /// <summary>
        /// Returns the first column of the first row as a string; args bind to :1, :2 and so on.
        /// </summary>
        private static string Db(string sql, params object[] args) => DB.ExecuteScalarStr(sql, args);

        [Fact]
        public void Order_at_the_wechat_store_answers_signed_pay_parameters_stays_unpaid_until_paid_then_is_recorded_and_told_to_the_staff()
        {
            JObject add = Order("wscapi", 201, 201, 2);
            string no = (string)add["data"]["order"];
            JToken p = add["data"]["pay"]["data"];
            // Two items of style 201 at 199.00 each give famount 398.00. total_fee is in cents, so
            // 39800, and out_trade_no is the order number.
            Assert.Equal(("398.00", "39800", no), ((string)add["data"]["famount"], (string)p["total_fee"], (string)p["out_trade_no"]));
            // Rebuilds the client pay signature from the returned fields in key order with the
            // configured key appended, and checks it matches paySign.
            Assert.Equal(APIFunc.GenerateSign($"appId=wxsample0002&nonceStr={p["nonceStr"]}&package={p["package"]}&signType=MD5"
                + $"&timeStamp={p["timeStamp"]}&key=wxpaysamplekey0123456789abcdef01"), (string)p["paySign"]);

            // Before payment the query reports NOTPAY and the order row keeps status 0.
            Assert.Equal("NOTPAY", (string)Query("wscapi", "wsc_orderQuery", no, 201)["data"]["trade_state"]);
            Assert.Equal("0", Db("select status from wsorder where masterid=:1", no));

            Pay("/api.mch.weixin.qq.com/stand-in/pay?out_trade_no=" + no);
            JToken q = Query("wscapi", "wsc_orderQuery", no, 201)["data"];
            Assert.Equal(("SUCCESS", "398"), ((string)q["trade_state"], (string)q["total_fee"]));
            // After payment the row holds status 1, the paid amount, the provider's transaction id
            // and a noticed flag of 1.
            Assert.Equal("1/398.00/" + q["transaction_id"] + "/1", Db("select concat(status,'/',payamount,'/',transaction_id,'/',noticed) from wsorder where masterid=:1", no));
        }

        [Fact]
        public void Order_at_the_allinpay_store_through_posapi_answers_its_payinfo_and_is_recorded_once_paid()
        {
            JObject add = Order("posapi", 202, 201, 1);
            string no = (string)add["data"]["order"];
            JToken p = add["data"]["pay"]["data"];
            // For style 201 with qty 1, the posapi reply carries the appid and 19900 cents.
            Assert.Equal(("wxsample0002", "19900"), ((string)p["appId"], (string)p["total_fee"]));
            Assert.StartsWith("prepay_id=", (string)p["package"]);

            JToken q = Query("posapi", "wsc_orderQuery", no, 202)["data"];
            // An unpaid order at this store is reported as USERPAYING with this provider's text.
            Assert.Equal(("USERPAYING", "交易处理中,请查询交易"), ((string)q["trade_state"], (string)q["trade_state_desc"]));

            Pay("/vsp.allinpay.com/stand-in/pay?reqsn=" + no);
            q = Query("posapi", "wsc_orderQuery", no, 202)["data"];
            Assert.Equal(("SUCCESS", "199"), ((string)q["trade_state"], (string)q["total_fee"]));
            // The stored transaction id is the queried one with VSP put in front.
            Assert.Equal("1/199.00/VSP" + q["transaction_id"], Db("select concat(status,'/',payamount,'/',transaction_id) from wsorder where masterid=:1", no));
        }

        [Fact]
        public void A_notification_alone_records_a_wechat_top_up_and_an_allinpay_order_placed_for_the_member()
        {
            // A top-up of 50 is answered with 5000 cents. Paying with notify=1 must make the site
            // answer the XML success reply, and the busamountadj row records the amount with
            // submiter 1.
            JObject topup = Api("wscapi", "\"api\":\"wsc_wxpay\",\"storeid\":201,\"amount\":\"50\"");
            string cz = (string)topup["data"]["order"];
            Assert.Equal("5000", (string)topup["data"]["pay"]["data"]["total_fee"]);
            Assert.Contains("<return_code><![CDATA[SUCCESS]]></return_code><return_msg><![CDATA[OK]]>",
                (string)Pay("/api.mch.weixin.qq.com/stand-in/pay?notify=1&out_trade_no=" + cz)["notified"]);
            Assert.Equal("1/50.00", Db("select concat(submiter,'/',payamount) from busamountadj where masterid=:1", cz));

            // Ticks keep the order number unique across runs. The row is inserted directly with
            // store 202 and famount 12.5, so no order-add call is involved.
            string ws = "WSP" + System.DateTime.Now.Ticks;
            DB.ExecuteNonQueryStr("insert into wsorder (id, cid, vipid, storeid, status, masterid, famount, createtime) select max(id)+1, 2, 201, 202, 0, :1, 12.5, now() from wsorder", ws);
            // wsc_immediatePay is called with storeid 201, yet the reply gives 1250 cents for the
            // 12.50 order. After the notification alone sets status 1, a second call answers a
            // message rather than pay parameters.
            JToken p = Api("wscapi", $"\"api\":\"wsc_immediatePay\",\"storeid\":201,\"order_no\":\"{ws}\"")["data"];
            Assert.Equal(("1250", ws), ((string)p["total_fee"], (string)p["out_trade_no"]));
            Assert.Equal("success", (string)Pay("/vsp.allinpay.com/stand-in/pay?notify=1&reqsn=" + ws)["notified"]);
            Assert.Equal("1/12.50", Db("select concat(status,'/',payamount) from wsorder where masterid=:1", ws));
            Assert.Equal("订单已支付", (string)Api("wscapi", $"\"api\":\"wsc_immediatePay\",\"storeid\":201,\"order_no\":\"{ws}\"")["msg"]);
        }

        [Fact]
        public void Withdrawal_pays_the_rebate_out_and_refuses_more_than_the_balance_and_an_allinpay_store()
        {
            // The withdrawable balance is mdin minus mdout. An amount of 100 is in cents, so a
            // successful withdrawal lowers it by exactly 1.
            decimal before = decimal.Parse(Db("select mdin-mdout from defvip where id=201"));
            JObject ok = Api("wscapi", "\"api\":\"wsc_wxtransfer\",\"storeid\":201,\"amount\":\"100\"");
            Assert.Equal("200", (string)ok["code"]);
            Assert.Equal(before - 1, decimal.Parse(Db("select mdin-mdout from defvip where id=201")));
            // The newest paid-out transfer number begins with the same merchant number the sign
            // test configures.
            Assert.StartsWith("1900000101", Db("select masterid from wsctransfer where vipid=201 and payment_no is not null order by id desc limit 1"));

            // One cent over the balance: for a balance of 3.50 this gives 351.
            string above = ((int)(before * 100) + 1).ToString();
            Assert.Equal("可提现金额不足", (string)Api("wscapi", $"\"api\":\"wsc_wxtransfer\",\"storeid\":201,\"amount\":\"{above}\"")["msg"]);
            Assert.Equal("通联支付没有提现接口", (string)Api("posapi", "\"api\":\"wsc_wxtransfer\",\"storeid\":202,\"amount\":\"100\"")["msg"]);
            // An openid that does not belong to vipid 201 is answered with the same refusal
            // message through both handlers.
            string other = "\"api\":\"wsc_wxtransfer\",\"storeid\":201,\"amount\":\"100\",\"openid\":\"o_x\"";
            Assert.Equal(("可提现金额不足", "可提现金额不足"), ((string)Api("wscapi", other)["msg"], (string)Api("posapi", other)["msg"]));

            // Seeds a fresh member with a balance of 1.00 and openid o plus its id, so the
            // concurrent test starts from known money.
            string id = Db("select max(id)+1 from defvip");
            DB.ExecuteNonQueryStr("insert into defvip (id, cid, vipno, applet_openid, mdin, mdout) values (:1, 2, :1, :2, 1, 0)", id, "o" + id);
            // Two withdrawals of 60 cents run at once through both handlers. Only one may succeed,
            // so the codes are -1 and 200 and 0.40 remains.
            var both = new[] { "wscapi", "posapi" }.Select(h => Task.Run(() => (string)Api(h, $"\"api\":\"wsc_wxtransfer\",\"storeid\":201,\"amount\":\"60\",\"vipid\":{id},\"openid\":\"o{id}\"")["code"])).ToArray();
            Assert.Equal(("-1", "200", "0.40"), (both.Min(t => t.Result), both.Max(t => t.Result), Db("select mdin-mdout from defvip where id=:1", id)));
        }

        [Fact]
        public void Nothing_to_pay_needs_no_payment_and_a_store_without_a_channel_is_refused()
        {
            // Style 202 gives an order with nothing to pay. pay.data is null and the query reports
            // SUCCESS with 0.00 straight away.
            JObject add = Order("wscapi", 201, 202, 1);
            Assert.Equal(JTokenType.Null, add["data"]["pay"]["data"].Type);
            JToken q = Query("wscapi", "wsc_orderQuery", (string)add["data"]["order"], 201)["data"];
            Assert.Equal(("SUCCESS", "0.00"), ((string)q["trade_state"], (string)q["total_fee"]));

            // Store 203 has no payment channel, and both handlers refuse the order.
            Assert.Equal(("-1", "店铺没有定义支付方式"), ((string)Order("wscapi", 203, 201, 1)["code"], (string)Order("posapi", 203, 201, 1)["msg"]));
        }

        [Fact]
        public void A_failed_query_and_an_unknown_state_answer_errors_and_leave_the_order_unpaid()
        {
            // An order number that does not exist returns code -1 with a message.
            JObject unknown = Query("wscapi", "wsc_orderQuery", "WS-NONE", 201);
            Assert.Equal(("-1", "订单不存在"), ((string)unknown["code"], (string)unknown["msg"]));

            string no = (string)Order("wscapi", 201, 201, 1)["data"]["order"];
            // A CLOSED state from the provider is not mapped. The query answers code -1 and the
            // order stays at status 0.
            Pay("/api.mch.weixin.qq.com/stand-in/pay?trade_state=CLOSED&out_trade_no=" + no);
            JObject closed = Query("wscapi", "wsc_orderQuery", no, 201);
            Assert.Equal(("-1", "未知错误"), ((string)closed["code"], (string)closed["msg"]));
            Assert.Equal("0", Db("select status from wsorder where masterid=:1", no));
        }

        [Fact]
        public void Sign_is_md5_upper_of_the_text_and_both_services_refuse_a_request_signed_with_another_key()
        {
            // GenerateSign is checked against a fixed expected digest for a fixed input.
            Assert.Equal("9A0A8659F005D6984697E2CA0A9CF3B7", APIFunc.GenerateSign(
                "appid=wxd930ea5d5a258f4f&body=test&device_info=1000&mch_id=10000100&nonce_str=ibuaiVcKdpRxkhJA&key=192006250b4c09247ec02edce69f6a2d"));

            var data = new WxPayData();
            data.SetValue("out_trade_no", "WS-ANY");
            // Queries signed with the wrong key come back as failures carrying the provider's
            // signature-error message. The first path reports Success false, and the second leaves
            // trxstatus empty and sets errmsg.
            WxPayData wx = new WxPayConfig { APPID = "wxsample0002", MCHID = "1900000101", KEY = "another" }.OrderQuery(data);
            Assert.Equal((false, "签名错误"), (wx.Success, wx.ErrMsg));
            var vsp = new VspPayConfig { CUSID = "990581007426001", APPID = "00000051", KEY = "another" }.query("WS-ANY");
            Assert.Equal(("", "签名错误"), (vsp["trxstatus"], vsp["errmsg"]));
        }
    }
}
