/*
 * Drives the Kuaishou voucher card the way the POS does. Card builds or clears PosMain.Instance,
 * opens the card through the start and types a code. Get, Click and Record then read private
 * controls, press buttons while collecting message box texts, and read the newest dyverifyrecord
 * row. A positive amount redeems and a negative one refuses the voucher back.
 * PosMain.Instance.Submitted then plays the POS saving the sale, or failing to.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using DYGroupBuyApi;
using Normetro.Frame.Common;
using Normetro.Frame.WinUI;
using Xunit;
using static Enterprise.Tests.GroupBuy.StandIn;

namespace Enterprise.Tests.GroupBuy
{
    /// <summary>The Kuaishou voucher card as the POS uses it: opened by the start on the running POS.</summary>
    [Collection("Message boxes")]
    public class GroupBuyCardTests
    {
        /// <summary>
        /// The pay type id that marks a Kuaishou voucher payment line.
        /// </summary>
        private const int KsPayType = 31;

        /// <summary>
        /// Opens the card (through the start) on a sale of the amount at the store, with the code typed; without
        /// an amount, on the POS of the start's config.
        /// </summary>
        private static KSVerification Card(string code, decimal? amount, int store = 1, string master = "T-SALE")
        {
            // Cleared first so that, without an amount, the card opens on the POS the start builds
            // from its config, not on a previous test's instance.
            PosMain.Instance = null;
            if (amount != null)
            {
                PosMain.Instance = new PosMain { StoreId = store, MasterId = master };
                PosMain.Instance.Pay.Amount = amount.Value;
                // The card reads the selected pay type's tag, which is why it carries KsPayType.
                PosMain.Instance.Pay.SelPayType = new Triobject("快手团购券", null, null, KsPayType);
            }
            var card = (KSVerification)Program.Open(typeof(KSVerification));
            card.Show();
            // The code box is filled after Show, the same as typing into the open card.
            Get<TextBox>(card, "txDocNo").Text = code;
            return card;
        }

        /// <summary>
        /// Reads a non-public field declared on PosCard by reflection, so it only finds controls
        /// held by the base card class.
        /// </summary>
        private static T Get<T>(PosCard card, string name) =>
            (T)typeof(PosCard).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(card);

        /// <summary>
        /// An empty array means the click showed no message box.
        /// </summary>
        private static string[] Click(PosCard card, string button) => Boxes(() => Get<Button>(card, button).PerformClick()).ToArray();

        /// <summary>Forgets the redemptions of earlier runs (the stand-in starts afresh each run).</summary>
        private static void Fresh(string code) =>
            Exec("delete from dyverifyrecord where cid=1 and origin_code=:1", code);

        /// <summary>
        /// The newest record for the code wins, so repeated redemptions of one code read their
        /// latest state.
        /// </summary>
        private static string Record(string code, string column) =>
            Scalar("select " + column + " from dyverifyrecord where cid=1 and origin_code=:1 order by id desc limit 1", code);

        [Fact]
        public void Check_shows_the_face_value_of_a_code_or_a_short_link_capped_at_the_amount_due()
        {
            KSVerification card = Card("KS0001", null);
            // Opened without an amount, the config POS is store 1, sale S20261214-0001, 100 due,
            // with the Kuaishou pay type selected.
            Assert.Equal((1, "S20261214-0001", 100m, (object)KsPayType), (PosMain.Instance.StoreId, PosMain.Instance.MasterId, PosMain.Instance.Pay.NeedPay, PosMain.Instance.Pay.SelPayType.Tag));
            Assert.Equal("核销", Get<Button>(card, "btChk").Text);
            Assert.Empty(Click(card, "btChk"));
            // KS0001's face value is 29.90, which is below the 100 due, so it is shown uncapped.
            Assert.Equal(29.90m, Get<NumericUpDown>(card, "nPrice").Value);
            Assert.Contains("29.9", Get<Label>(card, "lbRst").Text);
            Assert.True(Get<Button>(card, "btOK").Visible);
            card.Close();

            // The code is given as a short link. Trace: face value 50, 40 due, so the card warns
            // and caps nPrice at 40, while the label still shows 50.
            card = Card(Url + "/v.douyin.com/KS0002", 40m);
            Assert.Equal(new[] { "代金券的金额大于实际支付金额！使用后核销代金券金额" }, Click(card, "btChk"));
            Assert.Equal(40m, Get<NumericUpDown>(card, "nPrice").Value);
            Assert.Contains("50", Get<Label>(card, "lbRst").Text);
            card.Close();
        }

        [Fact]
        public void OK_redeems_the_voucher_records_it_and_posts_the_payment()
        {
            // Op log rows of type 531 for this code are counted before the redemption.
            string logs = Scalar("select count(*) from sysoplog where cid=1 and logcode=531 and detail like 'KS0003-%'");
            // Redemptions from earlier runs are deleted so this one is fresh.
            Fresh("KS0003");
            KSVerification card = Card("KS0003", 150m, master: "T-REDEEM");
            Assert.Empty(Click(card, "btChk"));
            Assert.Empty(Click(card, "btOK"));
            Assert.Equal(DialogResult.OK, card.DialogResult);

            // 100 is below the 150 due, so the payment line carries the full face value.
            var line = (Triobject)Assert.Single(PosMain.Instance.Pay.ArPayed);
            Assert.Equal((100m, "KS0003", KsPayType), ((decimal)line.First, line.Second, (int)line.Tag));
            // statue 0 means redeemed. pay_amount 88 plus coupon_pay_amount 12 makes the market
            // price of 100.
            Assert.Equal("0|KS0003|CERT-KS0003|100.00|88.00|12.00|快手100元代金券|T-REDEEM|KS",
                Record("KS0003", "concat_ws('|', statue, platform_code, certificate_id, market_price, pay_amount, coupon_pay_amount, title, masterid, platform)"));
            Assert.NotEqual("", Record("KS0003", "verify_id"));
            Assert.Equal(logs.ConvertInt() + 1, Scalar("select count(*) from sysoplog where cid=1 and logcode=531 and detail like 'KS0003-%'").ConvertInt());
            // A successful save leaves the redemption as it is.
            Assert.True(PosMain.Instance.Submitted(true));
            Assert.Equal("0", Record("KS0003", "statue"));

            // a redeemed voucher cannot be redeemed again
            card = Card("KS0003", 150m);
            // The platform refuses a code it has already redeemed, and that refusal shows as a
            // box.
            Assert.Equal(new[] { "核销失败券码已核销" }, Click(card, "btChk"));
            card.Close();
        }

        [Fact]
        public void A_refund_or_a_failed_save_reverses_the_redemption_and_frees_the_voucher()
        {
            // KS0001 is used here with 30 due against a face value of 29.90.
            Fresh("KS0001");
            KSVerification card = Card("KS0001", 30m, master: "T-REFUND");
            Click(card, "btChk");
            Assert.Empty(Click(card, "btOK"));
            Assert.Equal("0", Record("KS0001", "statue"));

            // A negative amount refunds: OK is already visible with no check first, and it
            // reverses the earlier redemption to statue 1.
            card = Card("KS0001", -29.90m);
            Assert.True(Get<Button>(card, "btOK").Visible);
            Assert.Empty(Click(card, "btOK"));
            Assert.Equal(DialogResult.OK, card.DialogResult);
            Assert.Equal("1", Record("KS0001", "statue"));
            // The posted payment line is negative, matching the refund.
            Assert.Equal(-29.90m, (decimal)((Triobject)Assert.Single(PosMain.Instance.Pay.ArPayed)).First);

            // redeemed again, and the POS fails to save the sale: the failed-save hook reverses it
            card = Card("KS0001", 30m, master: "T-FAILED");
            // Redeems KS0001 again for the sale whose save will fail.
            Click(card, "btChk");
            Assert.Empty(Click(card, "btOK"));
            Assert.Equal("0", Record("KS0001", "statue"));
            // Submitted(false) plays a failed save, and the card's hook must reverse the
            // redemption made for it.
            Assert.True(PosMain.Instance.Submitted(false));
            Assert.Equal("1", Record("KS0001", "statue"));
            // No record of KS0001 is left redeemed, so the voucher is free again.
            Assert.Equal("0", Scalar("select count(*) from dyverifyrecord where cid=1 and origin_code='KS0001' and statue=0"));

            // nothing left to reverse
            card = Card("KS0001", -29.90m);
            // With nothing redeemed, a refund shows this box and leaves DialogResult unset, so the
            // card stays open.
            Assert.Equal(new[] { "没有查询到可退的代金券" }, Click(card, "btOK"));
            Assert.Equal(DialogResult.None, card.DialogResult);
            card.Close();
        }

        [Fact]
        public void The_card_refuses_a_second_voucher_a_code_used_in_the_sale_and_a_store_without_POI_id()
        {
            KSVerification card = Card("KS0001", 100m);
            // Any existing line with the Kuaishou pay type blocks a second voucher, whatever its
            // code.
            PosMain.Instance.Pay.ArPayed.Add(new Triobject(20m, "KS0002", null, KsPayType));
            Assert.Equal(new[] { "一单只能使用一张快手团购券" }, Click(card, "btChk"));
            Assert.False(Get<Button>(card, "btOK").Visible);
            card.Close();

            card = Card("KS0001", 100m);
            // The same code already in the sale is refused even under another pay type (1).
            PosMain.Instance.Pay.ArPayed.Add(new Triobject(20m, "KS0001", null, 1));
            Assert.Equal(new[] { "本单快手团购券已用" }, Click(card, "btChk"));
            card.Close();

            // Store 2 has no POI id configured, and the check stops there.
            card = Card("KS0001", 100m, store: 2);
            Assert.Equal(new[] { "请先到店仓维护中配置抖音门店Id" }, Click(card, "btChk"));
            // GetVerify called directly also shows the box and returns false.
            Assert.Equal(new[] { "请先到店仓维护中配置抖音门店Id" }, Boxes(() => Assert.False(card.GetVerify(29.90m, "KS0001"))));
            card.Close();

            card = Card("NOSUCHCODE", 100m);
            Assert.Equal(new[] { "核销失败券码不存在" }, Click(card, "btChk"));
            card.Close();
        }

        [Fact]
        public void A_verify_the_platform_refuses_records_nothing_and_keeps_the_card_open()
        {
            // Records for KS0009 are counted before the refused verify.
            string before = Scalar("select count(*) from dyverifyrecord where cid=1 and origin_code='KS0009'");
            KSVerification card = Card("KS0009", 100m);
            Assert.Empty(Click(card, "btChk"));
            // The check succeeds and shows a face value of 20. The refusal comes only at verify
            // time.
            Assert.Equal(20m, Get<NumericUpDown>(card, "nPrice").Value);
            // The platform's refusal shows as a box, with nothing posted to the sale and no record
            // stored.
            Assert.Equal(new[] { "快手验券失败:该券不适用于本门店" }, Click(card, "btOK"));
            Assert.Equal(DialogResult.None, card.DialogResult);
            Assert.Empty(PosMain.Instance.Pay.ArPayed);
            Assert.Equal(before, Scalar("select count(*) from dyverifyrecord where cid=1 and origin_code='KS0009'"));
            // The refusal is still written to the op log under title 快手验券失败.
            Assert.Contains("该券不适用于本门店", Scalar("select detail from sysoplog where cid=1 and logcode=531 and title='快手验券失败' order by id desc limit 1"));
            card.Close();
        }
    }
}
