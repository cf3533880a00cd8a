/*
 * Drives the order-fair pages over HTTP as a signed-in user, then checks the rendered spans and
 * the database rows behind them. SignIn inserts a new sysuser row and logs in through
 * OrdLogin.aspx with a cookie-keeping Browser. OpenSheet creates a sheet with DefOrder_Insert and
 * loads OrdMain.aspx with it. Browser.Post rebuilds the form from the last response and posts it
 * to the last URL, so every Post acts on the page fetched just before it by Get or an earlier
 * Post. Tests that change shared rows (sysparm 4073, ordfair 8) set them back in finally blocks,
 * so a failed assertion does not leak the change into other tests.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Normetro.Frame.Common;
using Xunit;

namespace Enterprise.Tests.WebOrder
{
    /// <summary>
    /// The order-fair pages (WebOrder/*.aspx, ChangePswd.aspx) over HTTP through the started site, each test as its
    /// own new user of company 160101, in a browser session that posts back as the pages' scripts do.
    /// </summary>
    public class WebOrderTests
    {
        /// <summary>
        /// The trailing slash lets callers pass paths such as "WebOrder/OrdLogin.aspx".
        /// </summary>
        private static readonly string Site = ConfigurationManager.AppSettings["POSTURL"] + "/";
        private static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        /// <summary>
        /// Seeds user ids from the clock. Ticks / 10^7 is whole seconds, % 100000 keeps the last
        /// 100000 of them, and * 100 + 1000000 leaves 100 ids per second. For example, a second
        /// count ending in 12345 gives 2234500, so the first user is 2234501. Each SignIn in this
        /// process then takes the next id.
        /// </summary>
        private static int lastUser = (int)(DateTime.Now.Ticks / 10000000 % 100000) * 100 + 1000000;

        /// <summary>A browser: cookies, and a postback sends the form's fields, the event target and argument.</summary>
        private class Browser
        {
            /// <summary>
            /// Holds the session cookie across requests. A Browser without it behaves as a new
            /// visitor, whom the pages send back to the login page with a timeout alert.
            /// </summary>
            private readonly CookieContainer jar = new CookieContainer();
            /// <summary>
            /// Set by Send to the address of the last request. Post sends back to it, as an ASP.NET
            /// postback does.
            /// </summary>
            private string url;
            /// <summary>
            /// Body of the last response. Post, Text and Hidden all read it.
            /// </summary>
            public string Html;

            public string Get(string path) => Send(Site + path, null);

            /// <summary>
            /// target and arg become __EVENTTARGET and __EVENTARGUMENT. Each set entry, written
            /// "name=value", overrides or adds a field after the page's own fields are collected.
            /// </summary>
            public string Post(string target, string arg = "", params string[] set)
            {
                var form = new Dictionary<string, string>();
                // Collects only text, hidden and password inputs whose attributes appear in the
                // order type, name, value, all in double quotes. Checkboxes are not collected,
                // which is why tests pass ckAllSize themselves. Values are HTML-decoded here and
                // escaped again when sent.
                foreach (Match m in Regex.Matches(Html, "<input type=\"(?:text|hidden|password)\"[^>]*?name=\"([^\"]+)\"[^>]*?value=\"([^\"]*)\""))
                    form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
                // Without RegexOptions.Singleline the '.' does not cross newlines, so only a
                // select whose options sit on one line is matched.
                foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>"))
                {
                    // A select with no option written as value="…" selected is left out of the
                    // form unless a set entry supplies it.
                    Match o = Regex.Match(m.Groups[2].Value, "value=\"([^\"]*)\" selected");
                    if (o.Success) form[m.Groups[1].Value] = WebUtility.HtmlDecode(o.Groups[1].Value);
                }
                form["__EVENTTARGET"] = target;
                form["__EVENTARGUMENT"] = arg;
                // Splits at the first '=' only, so "grid1=0,2" sets grid1 to "0,2" and a value may
                // itself contain '='. An entry with no '=' gives IndexOf -1 and Substring throws.
                foreach (string s in set) form[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
                // Only the values are percent-escaped; the keys are sent as they stand.
                return Send(url, string.Join("&", form.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))));
            }

            private string Send(string to, string body)
            {
                // url is assigned before the request is sent, so even a request that throws
                // changes where the next Post goes.
                var req = (HttpWebRequest)WebRequest.Create(url = to);
                req.CookieContainer = jar;
                // A null body means a GET; any body, even an empty one, makes a form POST.
                if (body != null)
                {
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                // GetResponse throws WebException on an error status, failing the test; Html is
                // replaced only when a response is read.
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Html = r.ReadToEnd();
            }

            /// <summary>
            /// Returns the inner text of the span with this id, up to the first closing
            /// &lt;/span&gt;, across line breaks. It returns an empty string when no such span
            /// exists. The id is placed into the pattern unescaped.
            /// </summary>
            public string Text(string id) => Regex.Match(Html, "<span id=\"" + id + "\"[^>]*>(.*?)</span>", RegexOptions.Singleline).Groups[1].Value;

            /// <summary>
            /// Counts a control as hidden only when its id is followed directly by
            /// style="display:none"; any other spacing or attribute order reads as visible.
            /// </summary>
            public bool Hidden(string id) => Html.Contains("id=\"" + id + "\" style=\"display:none\"");
        }

        /// <summary>A new user of company 1 (code 160101), signed in: its id and the browser.</summary>
        private static (int, Browser) SignIn()
        {
            // storeid is set to the user id, so rows keyed by storeid, such as ordfavor, can be
            // found by the user id.
            int id = ++lastUser;
            // The stored password is Func.Encrypt of "pw"+id, while the login form is posted with
            // the plain "pw"+id.
            DB.ExecuteNonQueryStr("insert into sysuser (id, cid, usercode, username, loginpswd, storeid) values (:1, 1, :2, '测试', :3, :1)",
                id, "w" + id, Func.Encrypt("pw" + id));
            var b = new Browser();
            // The GET comes first so that Post has the login page's hidden fields and its URL to
            // post back to.
            b.Get("WebOrder/OrdLogin.aspx");
            b.Post("btLogin", "", "txCid=160101", "txUid=w" + id, "txPwd=pw" + id);
            // A good login is recognised only by the redirect script in the reply.
            Assert.Contains("window.location.href='OrdIndex.aspx'", b.Html);
            return (id, b);
        }

        /// <summary>A new order sheet of the sample fair, opened in the main frame (which makes it the session's sheet).</summary>
        private static int OpenSheet(int user, Browser b)
        {
            // DefOrder_Insert with the user and fair 1 returns the new sheet's id.
            int sheet = DB.ExecuteScalar("DefOrder_Insert", user, 1).ConvertInt();
            b.Get("WebOrder/OrdMain.aspx?OrderId=1&BespeakId=" + sheet);
            return sheet;
        }

        /// <summary>
        /// Reads one size's quantity on a sheet. The tests read an empty string as no quantity
        /// stored for that SKU.
        /// </summary>
        private static string Qty(int sheet, int sku) => DB.ExecuteScalarStr("select qty from busbespeakdt where bespeakid=:1 and skuid=:2", sheet, sku);

        [Fact]
        public void A_new_user_signs_in_adds_a_sheet_types_two_sizes_sees_the_totals_and_submits()
        {
            var (user, b) = SignIn();
            b.Get("WebOrder/OrdIndex.aspx");
            Assert.Contains("OrdBespeak.aspx?OrderId=1", b.Text("lbData"));
            b.Get("WebOrder/OrdBespeak.aspx?OrderId=1");
            Assert.Equal("没有有效的订单，请添加！", b.Text("lbData"));
            // The new sheet's id is not on the page, so it is read back below as the user's
            // highest busbespeak id.
            b.Post("btInsert");
            string sheet = DB.ExecuteScalarStr("select max(id) from busbespeak where userid=:1", user);
            Assert.Contains("OrdMain.aspx?OrderId=1&BespeakId=" + sheet + "'", b.Html);
            b.Get("WebOrder/OrdMain.aspx?OrderId=1&BespeakId=" + sheet);
            Assert.Contains("OrdList.aspx?ListType=IsAll&amp;OrderId=1", b.Html);
            b.Get("WebOrder/OrdList.aspx?ListType=IsAll&OrderId=1");
            Assert.Contains("OrdEdit.aspx?OrderId=1&ID=1", b.Html);

            b.Get("WebOrder/OrdEdit.aspx?OrderId=1&ID=1");
            // Keys go into the selected grid cell: 1 then 2 into cell "0,2" gives 12, and 3 into
            // cell "1,4" gives 3, so the saved style total is 15.
            b.Post("btNum_1", "", "grid1=0,2");
            b.Post("btNum_2", "", "grid1=0,2");
            b.Post("btNum_3", "", "grid1=1,4");
            b.Post("btSave");
            Assert.Equal(("保存本款订货成功。", "15"), (b.Text("lbMsg"), b.Text("lbQty")));

            b.Get("WebOrder/OrdMain.aspx?OrderId=1&BespeakId=" + sheet);
            b.Post("btRefresh");
            // 15 pieces for 2985.00 means 199 each for this style.
            Assert.Equal("单号：" + sheet + "  未提交  款数：1  数量：15  金额：2985.00", b.Text("lbMsg"));
            b.Get("WebOrder/OrdMatrix.aspx?OrderId=1");
            b.Post("btSubmit");
            // bstatus 2 after submitting; unsubmitting in a later test turns it back to 1.
            Assert.Equal("2", DB.ExecuteScalarStr("select bstatus from busbespeak where id=:1", sheet));
            b.Get("WebOrder/OrdMatrix.aspx?OrderId=1");
            // After a reload, the matrix hides btSubmit and shows btUnsubmit.
            Assert.True(b.Hidden("btSubmit") && !b.Hidden("btUnsubmit"));
        }

        [Fact]
        public void Sign_in_by_token_and_log_out_and_the_pages_refuse_a_wrong_password_or_no_login()
        {
            var (user, _) = SignIn();
            // A second Browser has no cookies, so it is not signed in even though the user exists.
            var b = new Browser();
            b.Get("WebOrder/OrdIndex.aspx");
            Assert.Contains("alert('超时');window.location.href='/./WebOrder/OrdLogin.aspx'", b.Html);
            b.Get("WebOrder/OrdLogin.aspx");
            b.Post("btLogin", "", "txCid=160101", "txUid=w" + user, "txPwd=wrong");
            Assert.Contains("账号或密码错误", b.Text("lbMsg"));
            Assert.DoesNotContain("OrdIndex.aspx", b.Html);

            // CheckLogin is called directly with the company code, user code, encrypted password,
            // an address and "APP"; OrdLogin.aspx accepts the token it returns in place of a
            // password.
            string token = DB.ExecuteDataRow("CheckLogin", "160101", "w" + user, Func.Encrypt("pw" + user), "127.0.0.1", "APP")["token"].ToString();
            b.Get("WebOrder/OrdLogin.aspx?TOKEN=" + token);
            Assert.Contains("window.location.href='OrdIndex.aspx'", b.Html);
            b.Get("WebOrder/OrdIndex.aspx");
            Assert.Equal("用户：w" + user, b.Text("lbMsg"));
            b.Post("btLogout");
            Assert.Contains("window.location.href='OrdLogin.aspx'", b.Html);
            b.Get("WebOrder/OrdLogin.aspx");
            // After logout the login page comes back with the user code filled in.
            Assert.Contains("value=\"w" + user + "\"", b.Html);
            b.Get("WebOrder/OrdIndex.aspx");
            Assert.Contains("超时", b.Html);
        }

        [Fact]
        public void Sheet_list_pages_by_fifteen()
        {
            var (user, b) = SignIn();
            // 16 sheets make one full page of 15 and a second page of 1. btPrev is hidden on the
            // first page and btNext on the last; ddlPage=0 goes back to the first page.
            for (int i = 0; i < 16; i++) DB.ExecuteScalar("DefOrder_Insert", user, 1);
            b.Get("WebOrder/OrdBespeak.aspx?OrderId=1");
            Assert.Equal((15, true, false), (Regex.Matches(b.Text("lbData"), "OrdMain.aspx").Count, b.Hidden("btPrev"), b.Hidden("btNext")));
            b.Post("btNext");
            Assert.Equal((1, false, true), (Regex.Matches(b.Text("lbData"), "OrdMain.aspx").Count, b.Hidden("btPrev"), b.Hidden("btNext")));
            b.Post("ddlPage", "", "ddlPage=0");
            Assert.Equal(15, Regex.Matches(b.Text("lbData"), "OrdMain.aspx").Count);
        }

        [Fact]
        public void Main_frame_shows_the_tabs_whose_bit_of_4073_is_set_and_a_tab_change_searches_it()
        {
            var (user, b) = SignIn();
            try
            {
                // The setting is changed only for this check. The finally block sets it back to
                // '3F' even when the assertion fails.
                DB.ExecuteNonQueryStr("update sysparm set parmvalue='05' where cid=1 and parmcode='4073'");
                OpenSheet(user, b);
                // Collects the text of every link in the main frame, in page order.
                string tabs = string.Join(",", Regex.Matches(b.Html, "/>([^<>]+)</a>").Cast<Match>().Select(m => m.Groups[1].Value));
                Assert.Equal("全部(2),必订,停订,订单", tabs);
            }
            finally
            {
                DB.ExecuteNonQueryStr("update sysparm set parmvalue='3F' where cid=1 and parmcode='4073'");
            }
            // Posted after the setting is restored; the tab change with argument "7" answers with
            // a doSearch call for tabBespeak.
            b.Post("tabStrip1", "7");
            Assert.Contains("doSearch('tabBespeak');", b.Html);
        }

        [Fact]
        public void Matrix_searches_shows_all_sizes_unsubmits_deletes_and_submit_is_refused_for_an_empty_sheet()
        {
            var (user, b) = SignIn();
            int sheet = OpenSheet(user, b);
            b.Get("WebOrder/OrdMatrix.aspx?OrderId=1");
            // Submitting a sheet with no quantities is refused with an alert, and no status change
            // is checked here.
            b.Post("btSubmit");
            Assert.Contains("alert('无效：订单没有订货数量，不能提交！');", b.Html);

            DB.ExecuteNonQuery("DefOrder_SaveOne", 1, sheet, 1, 2, 4);
            DB.ExecuteNonQuery("DefOrder_SaveOne", 2, sheet, 1, 1, 6);
            // Searching "T恤" lists S27002 but not S27001 and shows no XL column. An empty search
            // with ckAllSize=1, passed by hand because Post does not collect checkboxes, lists
            // both styles and the XL column.
            b.Post("btSearch", "", "txSearch=T恤");
            Assert.Equal((false, true, false), (b.Text("lbData").Contains("S27001"), b.Text("lbData").Contains("S27002"), b.Text("lbData").Contains(">XL<")));
            b.Post("btSearch", "", "txSearch=", "ckAllSize=1");
            Assert.Equal((true, true, true), (b.Text("lbData").Contains("S27001"), b.Text("lbData").Contains("S27002"), b.Text("lbData").Contains(">XL<")));

            b.Post("btSubmit");
            b.Get("WebOrder/OrdMatrix.aspx?OrderId=1");
            b.Post("btUnsubmit");
            Assert.Equal("1", DB.ExecuteScalarStr("select bstatus from busbespeak where id=:1", sheet));
            // Deleting sets isdel to 1 rather than removing the row, and sends the browser back to
            // the sheet list.
            b.Post("btDel");
            Assert.Contains("OrdBespeak.aspx?OrderId=1", b.Html);
            Assert.Equal("1", DB.ExecuteScalarStr("select isdel from busbespeak where id=:1", sheet));
        }

        [Fact]
        public void Entry_applies_the_ratio_over_the_sizes_and_keys_into_the_selected_size()
        {
            var (user, b) = SignIn();
            int sheet = OpenSheet(user, b);
            b.Get("WebOrder/OrdEdit.aspx?OrderId=1&ID=1");
            // With ratio 1-2-2-1 selected, the key 2 is spread over the four sizes as 2×1, 2×2,
            // 2×2, 2×1, giving SKUs 5 to 8 the values 2, 4, 4, 2.
            b.Post("btNum_2", "", "grid1=1,0", "ddlRatio=1-2-2-1");
            Assert.Equal(("2", "4", "4", "2"), (Qty(sheet, 5), Qty(sheet, 6), Qty(sheet, 7), Qty(sheet, 8)));
            // A further key appends a digit to the entered number: 23 times the ratio gives 23,
            // 46, 46, 23.
            b.Post("btNum_3", "", "grid1=1,0");
            Assert.Equal(("23", "46", "46", "23"), (Qty(sheet, 5), Qty(sheet, 6), Qty(sheet, 7), Qty(sheet, 8)));

            // Keys 3, 7, Back and 4 into cell "0,3" leave "34" on SKU 3, and SKU 2 stays empty.
            b.Post("btNum_3", "", "grid1=0,3");
            b.Post("btNum_7", "", "grid1=0,3");
            b.Post("btNum_Back", "", "grid1=0,3");
            b.Post("btNum_4", "", "grid1=0,3");
            Assert.Equal(("34", ""), (Qty(sheet, 3), Qty(sheet, 2)));
            b.Post("btOften3", "", "grid1=0,1");
            Assert.Equal("5", Qty(sheet, 1));
            // A reloaded page has no selected cell, so a number key only raises the alert.
            b.Get("WebOrder/OrdEdit.aspx?OrderId=1&ID=1");
            b.Post("btNum_1");
            Assert.Contains("alert('请选择要订的颜色尺寸！');", b.Html);
        }

        [Fact]
        public void Entry_keys_into_the_size_of_the_column_when_size_codes_sort_otherwise_than_names()
        {
            var (user, b) = SignIn();
            int sheet = OpenSheet(user, b);
            // insert ignore lets the fixed ids 91 and 92 survive repeated runs. Size code '1' is
            // named 'S' and code '2' is named 'M', so ordering by name would put M first.
            DB.ExecuteNonQueryStr("insert ignore into ordsize values (91, 9, '1', 'S', null), (92, 9, '2', 'M', null)");
            DB.ExecuteNonQueryStr("insert ignore into ordstyle (id, orderid, no, style, stylename, fprice, sizegid) values (91, 9, 1, 'S27091', '裤', 10, 9)");
            DB.ExecuteNonQueryStr("insert ignore into ordsku (id, styleid, clrid, sizeid) values (91, 91, 1, 91), (92, 91, 1, 92)");
            b.Get("WebOrder/OrdEdit.aspx?OrderId=1&ID=91");
            b.Post("btNum_3", "", "grid1=0,1");
            // Cell "0,1" lands on SKU 92 (code '2'), the second size by code, and SKU 91 stays
            // empty.
            Assert.Equal(("", "3"), (Qty(sheet, 91), Qty(sheet, 92)));
        }

        [Fact]
        public void Fair_title_and_picture_path_show_as_text()
        {
            var (_, b) = SignIn();
            // The title and picture path are passed as parameters and contain '<', '>' and an
            // apostrophe; the pages must print them encoded, as &lt;, &gt; and &#39;.
            DB.ExecuteNonQueryStr("insert into ordfair values (8, 1, :1, :2, 1)", "春夏<新品>", "WebOrder/it's.png");
            try
            {
                Assert.Contains("src='../Server/WebOrder/it&#39;s.png'", b.Get("WebOrder/OrdIndex.aspx"));
                Assert.Contains("<td height=40>春夏&lt;新品&gt;</td>", b.Html);
                Assert.Contains("【春夏&lt;新品&gt;】", b.Get("WebOrder/OrdBespeak.aspx?OrderId=8"));
            }
            finally { DB.ExecuteNonQueryStr("delete from ordfair where id=8"); }
        }

        [Fact]
        public void Entry_marks_a_favourite_and_clears_the_style()
        {
            var (user, b) = SignIn();
            int sheet = OpenSheet(user, b);
            // A stored quantity gives btClear something to remove.
            DB.ExecuteNonQuery("DefOrder_SaveOne", 1, sheet, 1, 1, 4);
            b.Get("WebOrder/OrdEdit.aspx?OrderId=1&ID=1");
            b.Post("btFavor");
            Assert.Equal(("收藏本款成功。", true, false), (b.Text("lbMsg"), b.Hidden("btFavor"), b.Hidden("btUnFavor")));
            // storeid in ordfavor matches the user id because SignIn sets storeid equal to id.
            Assert.Equal("1", DB.ExecuteScalarStr("select count(1) from ordfavor where styleid=1 and storeid=:1", user));
            b.Post("btUnFavor");
            Assert.Equal("0", DB.ExecuteScalarStr("select count(1) from ordfavor where styleid=1 and storeid=:1", user));
            b.Post("btClear");
            Assert.Equal(("清空本款订货成功。", "0", ""), (b.Text("lbMsg"), b.Text("lbQty"), Qty(sheet, 1)));
        }

        [Fact]
        public void Password_change_needs_the_old_password_and_a_matching_confirmation()
        {
            var (user, b) = SignIn();
            b.Get("ChangePswd.aspx");
            Assert.Contains("value=\"测试\"", b.Html);
            // A mismatched confirmation is refused even with the correct old password.
            b.Post("btSave", "", "txPass=pw" + user, "txChange=n1", "txConfirm=n2");
            Assert.Contains("alert('登录密码和确认密码不一致，请输入两遍相同密码');", b.Html);
            b.Post("btSave", "", "txPass=wrong", "txChange=n1", "txConfirm=n1");
            Assert.Contains("alert('无效：原密码不正确！');", b.Html);
            b.Post("btSave", "", "txPass=pw" + user, "txChange=n1", "txConfirm=n1");
            // On success the reply closes the dialog frame, and the stored password becomes
            // Func.Encrypt of the new one.
            Assert.Contains("parent.F.hide(frameElement.getAttribute('data-win'),1);", b.Html);
            Assert.Equal(Func.Encrypt("n1"), DB.ExecuteScalarStr("select loginpswd from sysuser where id=:1", user));
        }
    }
}
