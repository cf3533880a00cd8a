/*
 * Runs each job of the member and utility pages through Browser sessions. Tests sign in as the
 * sample member with WeChatSignIn, or create a fresh member with NewVip when they change data. The
 * StandIn address supplies the OAuth return, the sent SMS codes and the parcel data. Results are
 * checked in the returned HTML or JSON and, for stored changes, with direct database queries. The
 * expected texts depend on data already in the database: gifts 1 and 2, stores 1 and 2, booking,
 * exchange and cash offers numbered 1, and document keys.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;
using static Enterprise.Tests.Vip.Browser;

namespace Enterprise.Tests.Vip
{
    /// <summary>
    /// The WeChat member site (Vip/ pages, VipHandle.ashx, WXAuth, WXUrl) and the utility pages, each job through the
    /// started site with a session kept across requests; the stand-in plays WeChat's OAuth, the SMS gateway and the
    /// express API. The sample member (1, 13800000001, WeChat o_sample1) is only read; the other tests make their own.
    /// </summary>
    public class VipSiteTests
    {
        /// <summary>WXUrl signed as WeChat signs: SHA1 of the sorted token (123456), timestamp and nonce.</summary>
        private const string WXUrl = "/WXUrl.aspx?signature=185f850ac25e3e1a3d5bfdf480c4dba66dffeb0e&timestamp=1&nonce=2";

        [Fact]
        public void WeChat_sign_in_keeps_the_deep_link_and_the_home_page_shows_the_card_counters_and_menus()
        {
            var b = new Browser();
            // With no session, the home page answers with a script that sends the parent frame to
            // WXAuth.
            Assert.Contains("window.parent.location.href='../WXAuth.aspx'", b.Get("/Vip/VipIndex.aspx"));
            b.WeChatSignIn("o_sample1", "Vip/VipGift.aspx");
            // A relative deep link is kept as the final redirect.
            Assert.Equal(Browser.Site + "/Vip/VipGift.aspx", b.Location.ToString());
            b.WeChatSignIn("o_sample1", "http://example.com/Vip/VipGift.aspx");
            // A deep link to another host is replaced by the home page.
            Assert.Equal(Browser.Site + "/Vip/VipIndex.aspx", b.Location.ToString());
            string home = b.Get("/Vip/VipIndex.aspx");
            Assert.Contains("<em>&nbsp;</em>13800000001</span>", home);
            // These values are the sample member's stored value, store menu entry and map link.
            Assert.Contains("<p>储值</p><span>300.50</span>", home);
            Assert.Contains("<li><a href=\"VipStore.aspx\"><span>附近门店</span></a></li>", home);
            Assert.Matches("<a [^>]*href=\"https://map.example.com/\\?q=1\"[^>]*>人民路1号</a>", home);
        }

        [Fact]
        public void A_new_WeChat_user_registers_with_the_captcha_and_the_sms_code_and_is_signed_in()
        {
            var b = new Browser();
            // Tick-based values make an openid and a mobile that no member has yet.
            string openid = "o_new" + DateTime.Now.Ticks, mobil = "137" + (DateTime.Now.Ticks % 100000000).ToString("D8");
            b.WeChatSignIn(openid, "Vip/VipIndex.aspx");
            // An unknown openid is sent to registration, carrying cid, openid and the nickname
            // from the OAuth return.
            Assert.Equal("/Vip/VipReg.aspx?cid=1&openid=" + openid + "&nickname=nick", b.Location.PathAndQuery);
            Assert.Contains("value=\"nick\"", b.Get(b.Location.ToString()));
            string code = ReadCaptcha(new Bitmap(new MemoryStream(b.Bytes("/Vip/GetCCode.aspx"))));
            // The captcha read from this same session allows VipVCode to send the SMS code.
            Assert.Equal(Ok, b.Act("VipVCode", "cid", "1", "openid", openid, "mobil", mobil, "checkcode", code));
            // A separate Browser keeps this request's cookies and Location away from the
            // registering session.
            string sms = new Browser().Get(StandIn + "/sms/sent?mobile=" + mobil);
            Assert.Matches("^[0-9]{6}$", sms);
            // Registration answers with the new member's password.
            Assert.Equal("{\"vippswd\":\"123456\",\"ret\":\"s\"}",
                b.Act("VipReg", "cid", "1", "openid", openid, "mobil", mobil, "vipname", "新会员", "birthday", "2000-01-02", "vcode", sms));
            Assert.Contains("<em>&nbsp;</em>" + mobil + "</span>", b.Get("/Vip/VipIndex.aspx"));
            // The openid from sign-in is stored on the new member.
            Assert.Equal(openid + " 新会员", DB.ExecuteScalarStr("select concat(openid, ' ', vipname) from defvip where cid=1 and mobil=:1", mobil));
        }

        [Fact]
        public void Login_by_mobile_profile_change_and_password_change()
        {
            var b = new Browser();
            Assert.Equal(Ok, b.Act("VipLogin", "cid", "1", "mobil", "13800000001", "vippswd", "123456"));
            Assert.Contains("<em>&nbsp;</em>13800000001</span>", b.Get("/Vip/VipIndex.aspx"));
            // NewVip signs in within the same session, replacing the sample member, so the profile
            // page below is the new member's page.
            int id = b.NewVip();
            // The profile shows the name NewVip inserted.
            Assert.Contains("value=\"测试\"", b.Get("/Vip/VipInfo.aspx"));
            Assert.Equal(Ok, b.Act("VipChagneInfo", "vipid", id.ToString(), "vipname", "李四", "birthday", "1991-02-03", "sex", "2", "address", "中山路8号", "cardno", "C9"));
            string info = b.Get("/Vip/VipInfo.aspx");
            Assert.Contains("value=\"李四\"", info);
            Assert.Contains("value=\"1991-02-03\"", info);
            // Sex 2 comes back as the checked option.
            Assert.Contains("value=\"2\" checked='checked'", info);
            Assert.Contains("value=\"中山路8号\"", info);
            Assert.Equal(Ok, b.Act("VipChangePswd", "vipid", id.ToString(), "origpass", "123456", "destpass", "654321"));
            // A fresh session shows the new password works.
            Assert.Equal(Ok, new Browser().Act("VipLogin", "cid", "1", "mobil", b.Mobil, "vippswd", "654321"));
        }

        [Fact]
        public void Messages_linked_cards_and_notes_show_the_members_data()
        {
            var b = new Browser();
            b.WeChatSignIn("o_sample1", "Vip/VipMsg.aspx");
            // The sample member's messages, linked card with its points and stored value, and the
            // points note are all read-only checks.
            Assert.Contains("<span class='title'>积分到账<p>", b.Get("/Vip/VipMsg.aspx"));
            string cards = b.Get("/Vip/VipLink.aspx");
            Assert.Contains(" V000001</span>", cards);
            Assert.Contains("<b>积分：20　储值：10.00</b>", cards);
            Assert.Contains("<h3>积分说明</h3>消费1元积1分。", b.Get("/Vip/VipMemo.aspx"));
        }

        [Fact]
        public void A_coupon_is_claimed_and_then_listed_as_unused()
        {
            var b = new Browser();
            b.NewVip();
            // A new member has not claimed gift 2 yet, so the unused list offers a claim link.
            Assert.Contains("<a href=\"VipGift.aspx?GiftId=2\">立即领取</a>", b.Get("/Vip/VipGift.aspx?IsUse=0"));
            string claimed = b.Get("/Vip/VipGift.aspx?GiftId=2");
            Assert.Contains("领取成功！", claimed);
            // The success page moves on by script after 1500 ms.
            Assert.Contains("setTimeout(\"gourl()\", 1500);", claimed);
            // The claimed coupon is now listed under IsUse=1 as unused.
            Assert.Contains("<span class='title'>生日券<p>有效期 2020-01-01 至 2099-12-31</p><p>未使用</p>", b.Get("/Vip/VipGift.aspx?IsUse=1"));
            Assert.DoesNotContain("GiftId=2", b.Get("/Vip/VipGift.aspx?IsUse=0"));
        }

        [Fact]
        public void The_official_account_url_echoes_the_check_keeps_events_and_answers_a_subscription()
        {
            var b = new Browser();
            // A valid signature gets echostr back as the whole body.
            Assert.Equal("e1", b.Get(WXUrl + "&echostr=e1"));
            // Signature "s" is wrong, so the body is empty.
            Assert.Equal("", b.Get("/WXUrl.aspx?signature=s&timestamp=1&nonce=2&echostr=e1"));
            string openid = "o_ev" + DateTime.Now.Ticks;
            string ev = "<xml><ToUserName>gh_sample1</ToUserName><FromUserName>" + openid
                + "</FromUserName><CreateTime>1</CreateTime><MsgType>event</MsgType><Event>subscribe</Event><EventKey>qrscene_1</EventKey></xml>";
            // An event sent with the wrong signature gets an empty answer.
            Assert.Equal("", b.Get("/WXUrl.aspx?signature=s&timestamp=1&nonce=2", ev, "text/xml"));
            // This test expects no stored event for the openid, read as an empty string.
            Assert.Equal("", DB.ExecuteScalarStr("select event from wxvipevent where openid=:1", openid));
            string reply = b.Get(WXUrl, ev, "text/xml");
            // The reply swaps the addressees: it goes to the sender's openid and comes from the
            // account.
            Assert.Contains("<ToUserName><![CDATA[" + openid + "]]></ToUserName><FromUserName><![CDATA[gh_sample1]]>", reply);
            Assert.Contains("<Content><![CDATA[欢迎关注！]]></Content>", reply);
            // Both the event and its scene key are stored against the openid.
            Assert.Equal("subscribe qrscene_1", DB.ExecuteScalarStr("select concat(event, ' ', eventkey) from wxvipevent where openid=:1", openid));
        }

        [Fact]
        public void Stores_are_listed_nearest_first_from_the_members_last_reported_position()
        {
            var b = new Browser();
            string openid = "o_loc" + DateTime.Now.Ticks;
            // Giving the openid ties the LOCATION events below to this member.
            b.NewVip(0, openid);
            // Two positions are sent, and the distances expected below come from the second one.
            foreach (string pos in new[] { "<Latitude>23.1291</Latitude><Longitude>113.2644</Longitude>", "<Latitude>23.1201</Latitude><Longitude>113.3001</Longitude>" })
                b.Get(WXUrl, "<xml><ToUserName>gh_sample1</ToUserName><FromUserName>" + openid
                    + "</FromUserName><CreateTime>1</CreateTime><MsgType>event</MsgType><Event>LOCATION</Event>" + pos + "</xml>", "text/xml");
            string page = b.Get("/Vip/VipStore.aspx");
            // At the last position, the east store is 0.0 km away and the flagship store 3.8 km
            // away.
            int east = page.IndexOf("<h2>东门店 0.0 公里</h2>"), main = page.IndexOf("<h2>旗舰店 3.8 公里</h2>");
            // A missing heading gives -1, so this check fails whenever either heading is absent.
            // The page is passed as the failure message.
            Assert.True(east >= 0 && east < main, page);
        }

        [Fact]
        public void Daily_sign_in_adds_the_points_once_and_shows_in_the_purchase_statement()
        {
            var b = new Browser();
            int id = b.NewVip();
            Assert.Contains("VipSignAdd", b.Get("/Vip/VipSign.aspx"));
            Assert.Equal(Ok, b.Act("VipSignAdd"));
            // A second sign-in on the same day is refused, and the score stays at 0 + 5.
            Assert.Equal(Err("今天已经签到过了！"), b.Act("VipSignAdd"));
            Assert.Equal("5", DB.ExecuteScalarStr("select score from defvip where id=:1", id));
            // The sign-in points also appear on the purchase statement.
            Assert.Contains("<p>签到积分</p>  <span>5</span>", b.Get("/Vip/VipRetail.aspx"));
        }

        [Fact]
        public void A_booking_is_added_edited_and_deleted()
        {
            var b = new Browser();
            int id = b.NewVip();
            Assert.Contains("<a href='VipOrderAdd.aspx?ID=1&IsUse=0'>", b.Get("/Vip/VipOrder.aspx?IsUse=0"));
            // The store list on the add page includes store 2, which the booking then uses.
            Assert.Contains("<option value=\"2\">东门店</option>", b.Get("/Vip/VipOrderAdd.aspx?ID=1&IsUse=0"));
            Assert.Equal(Ok, b.Act("VipOrderAdd", "MasterId", "1", "vipname", "测试", "mobil", b.Mobil, "billdate", "2099-01-02", "storeid", "2", "remark", "上午"));
            // A new member has exactly one booking, so this query reads its id.
            string ord = DB.ExecuteScalarStr("select id from wxviporder where vipid=:1", id);
            Assert.Contains("<a href='VipOrderEdt.aspx?ID=" + ord + "&IsUse=1'>", b.Get("/Vip/VipOrder.aspx?IsUse=1"));
            Assert.Equal(Ok, b.Act("VipOrderEdt", "OrdId", ord, "remark", "下午"));
            Assert.Contains("<h3>免费量体</h3><textarea id=\"remark\">下午</textarea>", b.Get("/Vip/VipOrderEdt.aspx?ID=" + ord + "&IsUse=1"));
            Assert.Equal(Ok, b.Act("VipOrderDel", "OrdId", ord));
            // After deletion no edit link is left in the booked list.
            Assert.DoesNotContain("VipOrderEdt", b.Get("/Vip/VipOrder.aspx?IsUse=1"));
        }

        [Fact]
        public void A_points_exchange_is_requested_edited_and_withdrawn_with_the_points_given_back()
        {
            var b = new Browser();
            // The member starts with 150 points, and offer 1 costs 100.
            int id = b.NewVip(150);
            Assert.Contains("<a href='VipExgAdd.aspx?ID=1&IsUse=0'>", b.Get("/Vip/VipExg.aspx?IsUse=0"));
            Assert.Contains("<h3>帆布袋（100积分）</h3>", b.Get("/Vip/VipExgAdd.aspx?ID=1"));
            Assert.Equal(Ok, b.Act("VipExgAdd", "MasterId", "1", "vipname", "测试", "mobil", b.Mobil, "address", "北路1号", "remark", "红色"));
            // Only 50 points remain, which is below the price of 100, so a second request is
            // refused.
            Assert.Equal(Err("无效：积分不足！"), b.Act("VipExgAdd", "MasterId", "1", "vipname", "测试", "mobil", b.Mobil, "address", "北路1号", "remark", ""));
            string exg = DB.ExecuteScalarStr("select id from wxvipexg where vipid=:1", id);
            Assert.Equal(Ok, b.Act("VipExgEdt", "OrdId", exg, "Remark", "蓝色", "RemarkTag", "会员留言"));
            // RemarkTag is shown as the label in front of the remark.
            Assert.Contains("会员留言 <textarea id=\"remark\">蓝色</textarea>", b.Get("/Vip/VipExgEdt.aspx?ID=" + exg + "&IsUse=1"));
            Assert.Equal("50", DB.ExecuteScalarStr("select score from defvip where id=:1", id));
            Assert.Equal(Ok, b.Act("VipExgDel", "OrdId", exg));
            // Withdrawing the exchange returns its 100 points: 50 + 100 = 150.
            Assert.Equal("150", DB.ExecuteScalarStr("select score from defvip where id=:1", id));
        }

        [Fact]
        public void Points_become_stored_value_at_the_offers_scale_from_its_minimum()
        {
            var b = new Browser();
            b.NewVip(99);
            // At 99 points the cash offer is listed as invalid.
            Assert.Contains("<li class='dandanb invalid'>", b.Get("/Vip/VipExgCash.aspx?IsUse=0"));
            // A second NewVip in the same session switches it to a member with 250 points.
            int id = b.NewVip(250);
            Assert.Contains("<a href='VipExgCashAdd.aspx?ID=1&IsUse=0'>", b.Get("/Vip/VipExgCash.aspx?IsUse=0"));
            Assert.Contains("可用积分 250，100 积分 = 1 元", b.Get("/Vip/VipExgCashAdd.aspx?ID=1&IsUse=0"));
            // Converting 50 points is below the offer's minimum, so it is refused.
            Assert.Equal(Err("无效：转换积分低于起兑积分！"), b.Act("VipExgCashAdd", "p_MasterId", "1", "p_VipId", id.ToString(), "p_MinCnt", "250", "p_zhjf", "50", "p_dhjf", "0.50"));
            Assert.Equal(Ok, b.Act("VipExgCashAdd", "p_MasterId", "1", "p_VipId", id.ToString(), "p_MinCnt", "250", "p_zhjf", "150", "p_dhjf", "1.50"));
            // Converting 150 points at 100 points to 1 yuan gives 1.50: the points go from 250 to
            // 100, and the stored value from 0 to 1.50.
            Assert.Equal("100 1.50", DB.ExecuteScalarStr("select concat(score, ' ', amount) from defvip where id=:1", id));
            string cash = DB.ExecuteScalarStr("select id from wxvipexgcash where vipid=:1", id);
            Assert.Contains("<a href='VipExgCashEdt.aspx?ID=" + cash + "&IsUse=1'>", b.Get("/Vip/VipExgCash.aspx?IsUse=1"));
            Assert.Contains("<h3>积分转储值：150积分→1.50元</h3>", b.Get("/Vip/VipExgCashEdt.aspx?ID=" + cash + "&IsUse=1"));
        }

        [Fact]
        public void A_member_reaches_only_their_own_bookings_exchanges_profile_and_points()
        {
            var other = new Browser();
            // This member starts with 300 points, and the exchange below costs 100, leaving 200.
            int oid = other.NewVip(300);
            other.Act("VipOrderAdd", "MasterId", "1", "vipname", "测试", "mobil", other.Mobil, "billdate", "2099-01-02", "storeid", "2", "remark", "上午");
            other.Act("VipExgAdd", "MasterId", "1", "vipname", "测试", "mobil", other.Mobil, "address", "北路1号", "remark", "红色");
            string ord = DB.ExecuteScalarStr("select id from wxviporder where vipid=:1", oid), exg = DB.ExecuteScalarStr("select id from wxvipexg where vipid=:1", oid);
            var b = new Browser();
            // From here on, session b belongs to a different member, who tries each change on the
            // other member's ids.
            b.NewVip(250);
            // The other member's remarks must not appear on b's edit pages.
            Assert.DoesNotContain("上午", b.Get("/Vip/VipOrderEdt.aspx?ID=" + ord + "&IsUse=1"));
            Assert.DoesNotContain("红色", b.Get("/Vip/VipExgEdt.aspx?ID=" + exg + "&IsUse=1"));
            b.Act("VipOrderEdt", "OrdId", ord, "remark", "下午");
            b.Act("VipExgEdt", "OrdId", exg, "Remark", "蓝色", "RemarkTag", "会员留言");
            b.Act("VipChagneInfo", "vipid", oid.ToString(), "vipname", "李四", "birthday", "", "sex", "1", "address", "", "cardno", "");
            b.Act("VipChangePswd", "vipid", oid.ToString(), "origpass", "123456", "destpass", "1");
            // The cash conversion for the other member's id is also tried from b.
            b.Act("VipExgCashAdd", "p_MasterId", "1", "p_VipId", oid.ToString(), "p_MinCnt", "200", "p_zhjf", "150", "p_dhjf", "1.50");
            // Remarks, name, score and password are unchanged. The password is still the value
            // NewVip stored, and the score is 200 rather than 50.
            Assert.Equal("上午 红色 测试 200 802ADDB5511E8B4F", DB.ExecuteScalarStr("select concat(o.remark, ' ', x.remark, ' ', v.vipname, ' ', v.score, ' ', v.vippswd) from defvip v"
                + " join wxviporder o on o.vipid = v.id join wxvipexg x on x.vipid = v.id where v.id=:1", oid));
            b.Act("VipOrderDel", "OrdId", ord);
            b.Act("VipExgDel", "OrdId", exg);
            // Both rows still exist after b's delete attempts.
            Assert.Equal("1 1", DB.ExecuteScalarStr("select concat(count(distinct o.id), ' ', count(distinct x.id)) from wxviporder o, wxvipexg x where o.id=:1 and x.id=:2", ord, exg));
        }

        [Fact]
        public void Bus_fund_notices_and_parcel_tracking_need_no_sign_in()
        {
            // A fresh session that never signs in reads the notices and the parcel pages.
            var b = new Browser();
            Assert.Contains("<a href='BusFund.aspx?ID=1&DTID=2'>", b.Get("/Vip/BusFund.aspx?ID=1"));
            Assert.Contains("凭工作证到服务台申领。", b.Get("/Vip/BusFund.aspx?ID=1&DTID=2"));
            string parcel = b.Get("/Vip/GetTraffic.aspx?tableid=1&id=1");
            Assert.Contains("物流公司：顺丰速运<Br/>快递单号：SF1234567890", parcel);
            Assert.Contains("<li class='dandanb'>已揽收<br/>", parcel);
            // The courier's angle brackets come back HTML-encoded.
            Assert.Contains("派送中，派件员：李四&lt;13900000000&gt;<br/>", parcel);
            Assert.Contains("<h3>无效：没有物流信息！</h3>", b.Get("/Vip/GetTraffic.aspx?tableid=1&id=2"));
        }

        [Fact]
        public void Barcode_and_qr_code_pictures_read_back_as_their_text()
        {
            var b = new Browser();
            var reader = new ZXing.BarcodeReader();
            Assert.Equal("V000001", reader.Decode(new Bitmap(new MemoryStream(b.Bytes("/GetBar.aspx?Code=V000001")))).Text);
            var qr = new Bitmap(new MemoryStream(b.Bytes("/GetBarQR.aspx?data=" + Uri.EscapeDataString("会员 V000001"))));
            // The QR picture is 100 × 100.
            Assert.Equal((100, 100), (qr.Width, qr.Height));
            var padded = new Bitmap(140, 140);
            // Adds a 20-pixel white quiet zone around the code before it is decoded.
            using (Graphics g = Graphics.FromImage(padded)) { g.Clear(Color.White); g.DrawImage(qr, 20, 20, 100, 100); }
            Assert.Equal("会员 V000001", reader.Decode(padded).Text);
        }

        [Fact]
        public void The_document_view_shows_lines_matrix_and_pictures_and_refuses_a_wrong_key()
        {
            var b = new Browser();
            // doc-key-3 is the key this test expects to be accepted.
            string sku = b.Get("/GetDoc.aspx?tid=1&id=1&appkey=doc-key-3");
            Assert.Contains("<li><span>单号：PD0001</span></li>", sku);
            Assert.Contains("<td style=\"width:30%\">白色</td> <td style=\"width:30%\">M</td> <td style=\"text-align:right;width:20%;\">99.00</td> <td style=\"text-align:right;width:20%;\">2</td>", sku);
            // The totals are 3 pieces and 297.00, which is 3 × 99.00.
            Assert.Contains("<li><span>合计：3 件 297.00 元</span></li>", sku);
            // The key itself must not appear as page text.
            Assert.DoesNotContain("doc-key-3<", sku);
            Assert.Contains("<tr><td style=\"text-align:center;\">白色</td><td style=\"text-align:center;\">2</td><td style=\"text-align:center;\">1</td><tr>",
                b.Get("/GetDoc.aspx?tid=1&id=1&appkey=doc-key-3&type=GetDocStyle"));
            Assert.Contains("<img src='./Server/100003/DefStyle/st901.jpg' style='width:100%'/>", b.Get("/GetDoc.aspx?tid=327&id=901&appkey=doc-key-3&type=GetDocImg"));
            string wrong = b.Get("/GetDoc.aspx?tid=1&id=1&appkey=doc-key-1");
            // A wrong key gets only the refusal, with none of the document's data.
            Assert.Contains("<li><span>密钥不正确</span></li>", wrong);
            Assert.DoesNotContain("PD0001", wrong);
        }
    }
}
