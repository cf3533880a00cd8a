/*
 * Calls the group-buy libraries against the local outside-API server that StandIn starts on first
 * use, and checks the database or the parsed JSON answers. The Douyin order sync is run twice to
 * show that orders are stored only once. The Douyin and Kuaishou voucher wrappers go through
 * prepare, verify, cancel and prepare-again, feeding each call's answer into the next. The
 * collection name puts these tests in the same group as the card tests that swap the message box
 * hook.
 */
using System;
using System.Collections.Generic;
using AlmerenGroupBuyHelper;
using DYGroupBuyApi;
using Newtonsoft.Json.Linq;
using Xunit;
using static Enterprise.Tests.GroupBuy.StandIn;

namespace Enterprise.Tests.GroupBuy
{
    /// <summary>The library calls: the Douyin order sync and the Douyin/Kuaishou voucher wrappers.</summary>
    [Collection("Message boxes")]
    public class GroupBuyApiTests
    {
        /// <summary>
        /// Counts company 1's stored orders whose id matches the pattern, which is passed as the
        /// first argument.
        /// </summary>
        private const string Orders = "select count(*) from dyorders where cid=1 and order_id like :1";

        [Fact]
        public void Order_sync_stores_yesterdays_orders_of_every_account_of_5102_once()
        {
            // Clears the orders of accounts 7001 and 7002 so the counts below start from zero.
            Exec("delete from dyorders where cid=1 and (order_id like '7001-%' or order_id like '7002-%')");
            new GetOrderInfo().GetAllOrder();
            // 7001 has two pages; 7002 (after it) is read from its first page; orders of other days stay out
            Assert.Equal(("25", "3"), (Scalar(Orders, "7001-%"), Scalar(Orders, "7002-%")));
            // No order ending in -0099 may be stored.
            Assert.Equal("0", Scalar(Orders, "%-0099"));
            // concat_ws joins amount, contact name and phone with '|' for one stored order.
            Assert.Equal("158.00|顾客2|13800000002", Scalar("select concat_ws('|', pay_amount, contact_name, contact_phone) from dyorders where cid=1 and order_id='7002-0002'"));
            new GetOrderInfo().GetAllOrder();
            // 25 + 3 = 28 after a second sync, so the rerun adds no duplicate orders.
            Assert.Equal("28", Scalar("select count(*) from dyorders where cid=1 and (order_id like '7001-%' or order_id like '7002-%')"));
            // the window is yesterday in local time
            var midnight = DateTime.Today.AddDays(-1);
            // new DateTimeOffset(DateTime) applies the local offset, so both helpers must give
            // Unix seconds of local midnight, not UTC midnight.
            Assert.Equal(new DateTimeOffset(midnight).ToUnixTimeSeconds(), DouyinHttpHelper.GetTimestamp(midnight));
            Assert.Equal(new DateTimeOffset(midnight).ToUnixTimeSeconds(), KSHttpHelper.GetTimestamp(midnight));
            // a query answered with an error status raises that error
            Assert.Throws<System.Net.WebException>(() => DouyinHttpHelper.HttpGet(Url + "/open.douyin.com/none/", new Dictionary<string, object>()));
        }

        [Fact]
        public void Douyin_wrapper_prepares_verifies_and_cancels_a_voucher()
        {
            // Reading Url runs StandIn's static constructor, which signs in and starts the server.
            Assert.NotNull(Url);
            // Prepare takes the voucher code and the store's POI id; the price check reads 10000
            // from market_price.
            JObject prepared = JObject.Parse(DYVerify.parpareVerify(new Dictionary<string, string> { { "code", "DY0002" }, { "poi_id", "POI7001" } }));
            Assert.Equal(10000, (int)prepared["data"]["certificates"][0]["sku"]["market_price"]);
            // Verify needs the token and the encrypted code from the prepare answer, not the plain
            // code.
            var verify = new Dictionary<string, object>
            {
                { "verify_token", (string)prepared["data"]["verify_token"] }, { "poi_id", "POI7001" },
                { "encrypted_codes", new List<string> { (string)prepared["data"]["certificates"][0]["encrypted_code"] } },
            };
            JObject result = JObject.Parse(DYVerify.GetVerify(verify))["data"]["verify_results"][0] as JObject;
            Assert.Equal("DY0002", (string)result["origin_code"]);
            // Preparing the same code after verifying it now answers with the already-redeemed
            // description.
            Assert.Equal("券码已核销", (string)JObject.Parse(DYVerify.parpareVerify(new Dictionary<string, string> { { "code", "DY0002" }, { "poi_id", "POI7001" } }))["data"]["description"]);

            var cancel = new Dictionary<string, string> { { "verify_id", (string)result["verify_id"] }, { "certificate_id", (string)result["certificate_id"] } };
            // The first cancel succeeds with error_code 0, and the repeat cancel of the same
            // verify answers 1.
            Assert.Equal(0, (int)JObject.Parse(DYVerify.VerifyRefund(cancel))["data"]["error_code"]);
            Assert.Equal(1, (int)JObject.Parse(DYVerify.VerifyRefund(cancel))["data"]["error_code"]);
            // After the cancel, the code can be prepared again with error_code 0.
            Assert.Equal(0, (int)JObject.Parse(DYVerify.parpareVerify(new Dictionary<string, string> { { "code", "DY0002" }, { "poi_id", "POI7001" } }))["data"]["error_code"]);
        }

        [Fact]
        public void Kuaishou_wrapper_prepares_verifies_and_cancels_a_voucher()
        {
            Assert.NotNull(Url);
            JObject prepared = JObject.Parse(KSVerify.parpareVerify(new Dictionary<string, string> { { "code", "KS0004" }, { "poi_id", "POI7001" } }))["data"] as JObject;
            // Unlike Douyin, the Kuaishou verify also carries the order_id from the prepare
            // answer.
            var verify = new Dictionary<string, object>
            {
                { "verify_token", (string)prepared["verify_token"] }, { "poi_id", "POI7001" },
                { "encrypted_codes", new List<string> { (string)prepared["certificates"][0]["encrypted_code"] } },
                { "order_id", (string)prepared["order_id"] },
            };
            JObject result = JObject.Parse(KSVerify.GetVerify(verify))["data"]["verify_results"][0] as JObject;
            // Verifying the same token a second time answers error_code "1". Kuaishou codes are
            // compared as strings here, and Douyin codes as ints.
            Assert.Equal("1", (string)JObject.Parse(KSVerify.GetVerify(verify))["data"]["error_code"]);
            var cancel = new Dictionary<string, string> { { "certificate_id", (string)result["certificate_id"] }, { "verify_id", (string)result["verify_id"] } };
            Assert.Equal("0", (string)JObject.Parse(KSVerify.VerifyRefund(cancel))["data"]["error_code"]);
            // GetUrl resolves a short link to the voucher's encrypted code.
            Assert.Equal("ENC-KS0004", KSHttpHelper.GetUrl(Url + "/v.douyin.com/KS0004"));
        }
    }
}
