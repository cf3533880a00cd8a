/*
 * Checks the member site's refusals and stored results. Each test opens its own Browser session,
 * and most tests create a fresh member with NewVip. Answers are compared as whole JSON strings or
 * as page fragments, and stored values are read straight from the database.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;
using static Enterprise.Tests.Vip.Browser;

namespace Enterprise.Tests.Vip
{
    /// <summary>The member site's rules: the captcha and SMS code, passwords, one claim per coupon, the month totals, the field stripping.</summary>
    public class VipRuleTests
    {
        [Fact]
        public void The_sms_code_needs_the_captcha_which_serves_once_and_registration_needs_the_sms_code()
        {
            var b = new Browser();
            // The 136 prefix keeps this number apart from NewVip's 139 numbers. bad is the captcha
            // error that this test expects three times.
            string mobil = "136" + (DateTime.Now.Ticks % 100000000).ToString("D8"), bad = Err("无效：图片校验码不匹配或已过期。");
            // No captcha has been fetched in this session yet, so any code is refused.
            Assert.Equal(bad, b.Act("VipVCode", "cid", "1", "openid", "o_r", "mobil", mobil, "checkcode", "1234"));
            string code = ReadCaptcha(new Bitmap(new MemoryStream(b.Bytes("/Vip/GetCCode.aspx"))));
            // Raises the first digit by one and wraps 9 to 0. For example, 7305 becomes 8305, so
            // the code is certainly wrong.
            Assert.Equal(bad, b.Act("VipVCode", "cid", "1", "openid", "o_r", "mobil", mobil, "checkcode", (code[0] - '0' + 1) % 10 + code.Substring(1)));
            Assert.Equal(Err("无效：手机号码不正确！"), b.Act("VipVCode", "cid", "1", "openid", "o_r", "mobil", "123", "checkcode", code));
            // The correct code that was just read is now refused, because the earlier attempts
            // used it up.
            Assert.Equal(bad, b.Act("VipVCode", "cid", "1", "openid", "o_r", "mobil", mobil, "checkcode", code));
            // No SMS code was sent to this number, so registering fails.
            Assert.Equal(Err("无效：短信验证码不正确或已过期！"), b.Act("VipReg", "cid", "1", "openid", "o_r", "mobil", mobil, "vipname", "x", "birthday", "", "vcode", "1"));
        }

        [Fact]
        public void Login_and_password_change_refuse_a_wrong_password_and_an_unknown_member()
        {
            var b = new Browser();
            int id = b.NewVip();
            // The password is 12345, one digit short of NewVip's 123456.
            Assert.Equal(Err("无效：密码错误！"), b.Act("VipLogin", "cid", "1", "mobil", b.Mobil, "vippswd", "12345"));
            // This test expects 13000000000 to belong to no member.
            Assert.Equal(Err("无效：VIP不存在！"), b.Act("VipLogin", "cid", "1", "mobil", "13000000000", "vippswd", "123456"));
            // The original password is wrong, so the change is refused.
            Assert.Equal(Err("无效：原密码不正确！"), b.Act("VipChangePswd", "vipid", id.ToString(), "origpass", "12345", "destpass", "1"));
        }

        [Fact]
        public void A_coupon_is_claimed_only_once()
        {
            var b = new Browser();
            b.NewVip();
            Assert.Contains("领取成功！", b.Get("/Vip/VipGift.aspx?GiftId=1"));
            Assert.Contains("无效：您已领取过该优惠券！", b.Get("/Vip/VipGift.aspx?GiftId=1"));
            // This test expects gift 99 not to exist.
            Assert.Contains("无效：优惠券不存在或已过期！", b.Get("/Vip/VipGift.aspx?GiftId=99"));
        }

        [Fact]
        public void The_month_statements_total_the_months_rows_with_their_fractions()
        {
            var b = new Browser();
            // other is next month, so December (12) gives 1, and its rows never fall in the
            // current month.
            int id = b.NewVip(), other = DateTime.Now.Month % 12 + 1;
            DB.ExecuteNonQueryStr("insert into vipamountlog (vipid, billdate, billno, addamt, adjamt, useamt) values (:1, date_format(now(), '%Y-%m-01'), 'A1', 100.50, 0, 0),"
                + " (:1, date_format(now(), '%Y-%m-01'), 'A2', 0, 0.25, 20.75), (:1, str_to_date(concat(year(now()), '-', :2, '-01'), '%Y-%m-%d'), 'A3', 1000, 0, 0)", id, other);
            DB.ExecuteNonQueryStr("insert into vipretail (vipid, billdate, billno, storeid, famount, score) values (:1, date_format(now(), '%Y-%m-01'), 'R1', 1, 50.75, 50),"
                + " (:1, date_format(now(), '%Y-%m-01'), 'R2', 2, 19.90, 19)", id);
            // The current month holds A1 and A2: additions 100.50 + 0, adjustments 0 + 0.25, uses
            // 0 + 20.75. A3 is left out.
            Assert.Contains("<td>合计</td><td></td><td>100.50</td><td>0.25</td><td>20.75</td>", b.Get("/Vip/VipAmount.aspx"));
            // Only A3 falls in month m, and its zero columns still print with two decimals.
            Assert.Contains("<td>合计</td><td></td><td>1000.00</td><td>0.00</td><td>0.00</td>", b.Get("/Vip/VipAmount.aspx?m=" + other));
            // Purchases total 50.75 + 19.90 = 70.65, and points total 50 + 19 = 69.
            Assert.Contains("<td>合计</td><td></td><td></td><td>70.65</td><td>69</td>", b.Get("/Vip/VipRetail.aspx"));
        }

        [Fact]
        public void Fields_lose_their_commas_quotes_and_semicolons()
        {
            var b = new Browser();
            int id = b.NewVip();
            Assert.Equal(Ok, b.Act("VipChagneInfo", "vipid", id.ToString(), "vipname", " 王'五 ", "birthday", "", "sex", "1", "address", "中山路,8号;东", "cardno", ""));
            // Surrounding spaces, the quote, the comma and the semicolon are all gone from the
            // stored values.
            Assert.Equal("王五 中山路8号东", DB.ExecuteScalarStr("select concat(vipname, ' ', address) from defvip where id=:1", id));
        }
    }
}
