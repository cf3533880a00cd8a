/*
 * Drives the YZTest console end to end against the Open API server that the static constructor
 * starts. Message boxes are routed into the shared field `shown`. Each test seeds or clears rows
 * for company 1 through the login database and opens a fresh form through Click. Click fills the
 * date range and code box, raises the button's click and returns the message shown. The test then
 * checks that message, the rows the form wrote, and what the server recorded in Youzan.Stock,
 * Trades and Customers. The last test swaps Func.UI for a recorder to watch where the browser
 * saves a download.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using almeRen.WapUI;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Normetro.Frame.WinUI;
using Xunit;
using Youzan = OpenApiServer.Youzan;

namespace Enterprise.Tests.AlmeRen
{
    /// <summary>003's Youzan console: each button through the window the start opens, against the stand-in (YZURL).</summary>
    [Collection("Message boxes")]
    public class YZTestTests
    {
        /// <summary>
        /// The last message the form displayed, written by the FormBase.Box hook. It is static and
        /// shared by every test, so the tests sit in the "Message boxes" collection, which xUnit
        /// does not run in parallel with itself.
        /// </summary>
        private static string shown;

        /// <summary>
        /// Runs once, before the first test. The database seed comes last and goes through DB,
        /// which is FormBase.LoginDB.
        /// </summary>
        static YZTestTests()
        {
            Program.SignIn();
            OpenApiServer.Program.Start(18201);
            // Only a warning icon gets the "warning: " prefix, so a successful run returns the
            // bare Done text and an error reply returns "warning: " followed by the method and
            // message.
            FormBase.Box = (f, msg, icon) => shown = (icon == MessageBoxIcon.Warning ? "warning: " : "") + msg;
            // Gives company 1 the app secret and token the server accepts. The token and signing
            // tests overwrite these values and put them back afterwards.
            Sql("update yz_basein set appsecret='yz-secret-1', accesstoken='yz-token-1' where cid=1");
        }

        /// <summary>
        /// The same connection the form logs in with, so the tests read exactly the rows the form
        /// wrote.
        /// </summary>
        private static IDataProvider DB => FormBase.LoginDB;

        /// <summary>
        /// Returns the number of affected rows; args fill the statement's placeholders.
        /// </summary>
        private static int Sql(string sql, params object[] args) => DB.ExecuteNonQueryStr(sql, args);

        /// <summary>
        /// Answers as a string, so counts are compared as "0" or "2".
        /// </summary>
        private static string Scalar(string sql, params object[] args) => DB.ExecuteScalarStr(sql, args);

        /// <summary>Opens the console as the start does, sets the range and codes, clicks the button; returns what it showed.</summary>
        private static string Click(string button, string codes = "", DateTime? beg = null, DateTime? end = null)
        {
            // Each click works on a newly opened form, disposed on return, so no field values
            // carry over between clicks.
            using (FormBase form = Program.Open(typeof(YZTest)))
            {
                ((DateTimePicker)form.Controls.Find("dtBeg", true)[0]).Value = beg ?? DateTime.Today;
                // dtEnd keeps whatever value the form opened with unless an end date is given.
                if (end != null) ((DateTimePicker)form.Controls.Find("dtEnd", true)[0]).Value = end.Value;
                // An empty code box is the default, which the VIP test shows makes the button work
                // by date range.
                form.Controls.Find("txCode", true)[0].Text = codes;
                // Cleared so that a click which shows nothing returns null rather than an earlier
                // message.
                shown = null;
                // Control.OnClick is protected, so reflection raises the Click handlers directly
                // with no visible window. The test relies on the handler having shown its message
                // by the time Invoke returns.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form.Controls.Find(button, true)[0], new object[] { EventArgs.Empty });
                return shown;
            }
        }

        /// <summary>
        /// The message every button shows when its run succeeds.
        /// </summary>
        private const string Done = "执行完成，请查看日志！";

        [Fact]
        public void GetStyle_stores_the_goods_changed_in_the_range_with_their_skus()
        {
            // Empties both tables so the counts below start from zero.
            Sql("delete from yz_goods where cid=1; delete from yz_sku where cid=1");
            // A range from two years ago to one year ago holds no changed goods, so nothing is
            // stored.
            Assert.Equal(Done, Click("btGetStyle", "", DateTime.Today.AddYears(-2), DateTime.Today.AddYears(-1)));
            Assert.Equal("0", Scalar("select count(*) from yz_goods where cid=1"));
            // With the default range, starting today, the two goods and their three SKUs are
            // fetched.
            Assert.Equal(Done, Click("btGetStyle"));
            Assert.Equal("2", Scalar("select count(*) from yz_goods where cid=1"));
            Assert.Equal("6901000000011,6901000000028", Scalar("select group_concat(item_no order by sku_id) from yz_sku where cid=1 and item_id=1001"));
            // The newest GetStyle log row holds the counts of this run.
            Assert.Equal("获取商品 2 个，规格 3 个", Scalar("select msg from yz_log where cid=1 and api='GetStyle' order by id desc limit 1"));
        }

        [Fact]
        public void GetRetail_stores_orders_and_lines_and_GetExp_the_carriers()
        {
            // Clears orders, order lines and carriers so each assertion sees only what this test
            // fetched.
            Sql("delete from yz_order where cid=1; delete from yz_orderdt where cid=1; delete from yz_express where cid=1");
            // With an order number in the code box, only that order is fetched, whatever the range
            // holds.
            Assert.Equal(Done, Click("btGetRetail", "E20261201000002"));
            Assert.Equal("E20261201000002", Scalar("select group_concat(tid) from yz_order where cid=1"));
            // With no code, the range brings in the other order too, including its payment,
            // receiver and province fields.
            Assert.Equal(Done, Click("btGetRetail"));
            Assert.Equal("1798.00|张三|浙江省", Scalar("select concat(payment,'|',receiver_name,'|',delivery_province) from yz_order where cid=1 and tid='E20261201000001'"));
            Assert.Equal("2", Scalar("select num from yz_orderdt where cid=1 and oid='O1'"));
            // GetExp fills the carrier table.
            Assert.Equal(Done, Click("btGetExp"));
            Assert.Equal("顺丰速运", Scalar("select name from yz_express where cid=1 and id=1"));
        }

        [Fact]
        public void GetVip_takes_the_range_when_no_code_is_given_else_the_listed_mobiles()
        {
            // Removes the second member so the range fetch has to insert it again.
            Sql("delete from yz_vip where cid=1 and mobile='13800000002'");
            // Blanks the first member's birthday and changes the name. The range fetch restores
            // the name but leaves the birthday empty.
            Sql("update yz_vip set birthday=null, name='x' where cid=1 and mobile='13800000001'");
            Assert.Equal(Done, Click("btGetVip"));
            Assert.Equal("李四|2|", Scalar("select concat(name,'|',gender,'|',nvl(birthday,'')) from yz_vip where cid=1 and mobile='13800000002'"));
            Assert.Equal("张三|", Scalar("select concat(name,'|',nvl(birthday,'')) from yz_vip where cid=1 and mobile='13800000001'"));
            // Fetching by listed mobile fills the fields the range fetch left out: birthday, city
            // and membership flag.
            Assert.Equal(Done, Click("btGetVip", "13800000001"));
            Assert.Equal("1990-05-01|杭州市|1", Scalar("select concat(birthday,'|',city,'|',is_member) from yz_vip where cid=1 and mobile='13800000001'"));
            // An unknown mobile comes back as a warning naming the API method and the server's
            // error code.
            Assert.Equal("warning: youzan.scrm.customer.get：用户不存在（141500101）", Click("btGetVip", "13900000000"));
        }

        [Fact]
        public void SetStock_pushes_the_stock_changed_in_the_range_to_the_mapped_stores()
        {
            // Setting modifytime to now puts this stock row inside today's range, with qty 12.
            Sql("update yz_stock set qty=12, modifytime=now() where cid=1 and skuid=1 and storecode='S01'");
            // Empties the server's record so the counts cover only this push.
            Youzan.Stock.Clear();
            Assert.Equal(Done, Click("btSetStock"));
            // Server keys are store id, a slash, then the barcode.
            Assert.Equal(12, Youzan.Stock["501/6901000000011"]);
            Assert.Equal(7, Youzan.Stock["501/6901000000035"]);
            // Exactly two rows are pushed; the log message also counts the row whose store has no
            // mapping.
            Assert.Equal(2, Youzan.Stock.Count);
            Assert.Equal("上传库存 2 条，门店未对应 1 条", Scalar("select msg from yz_log where cid=1 and api='SetStock' order by id desc limit 1"));
        }

        [Fact]
        public void SetExp_confirms_the_unsent_shipments_once()
        {
            // Marks the shipment unsent and recent so SetExp picks it up.
            Sql("update yz_ship set shipstatus=0, shiptime=now() where cid=1 and tid='E20261201000001'");
            Assert.Equal(Done, Click("btSetExp"));
            // Looks up the order in the trades the server holds to see the status and tracking
            // number it received.
            JToken trade = Youzan.Trades.Select(t => t["full_order_info"]["order_info"]).First(t => (string)t["tid"] == "E20261201000001");
            Assert.Equal("已发货|SF1000000001", trade["status_str"] + "|" + trade["out_sid"]);
            // The confirmed shipment is flagged as sent locally.
            Assert.Equal("1", Scalar("select shipstatus from yz_ship where cid=1 and tid='E20261201000001'"));
            // A second run finds nothing unsent, so it confirms nothing: the newest log message
            // reports zero shipments.
            Assert.Equal(Done, Click("btSetExp"));
            Assert.Equal("上传发货 0 条", Scalar("select msg from yz_log where cid=1 and api='SetExp' order by id desc limit 1"));
        }

        [Fact]
        public void SetCount_pushes_the_points_and_GetMsg_applies_the_points_messages()
        {
            // Recent points change of 150, which SetCount pushes to the server's customer record.
            Sql("update yz_vip set points=150, pointtime=now() where cid=1 and mobile='13800000001'");
            Assert.Equal(Done, Click("btSetCount"));
            Assert.Equal(150, (int)Youzan.Customers.First(c => (string)c["mobile"] == "13800000001")["points"]);

            // Resets every message to status 0 with a current time so GetMsg handles them again.
            Sql("update yz_msg set status=0, createtime=now() where cid=1");
            Assert.Equal(Done, Click("btGetMsg"));
            // Applying the messages takes the points from 150 to 180.
            Assert.Equal("180", Scalar("select points from yz_vip where cid=1 and mobile='13800000001'"));
            // Both messages end in a handled state, ordered by id.
            Assert.Equal("1,2", Scalar("select group_concat(status order by id) from yz_msg where cid=1"));
            // A second run leaves points at 180, so messages already handled are not applied
            // again.
            Assert.Equal(Done, Click("btGetMsg"));
            Assert.Equal("180", Scalar("select points from yz_vip where cid=1 and mobile='13800000001'"));
        }

        [Fact]
        public void Token_by_code_is_kept_and_used_and_an_error_reply_reaches_the_warning()
        {
            // An empty authorisation code is rejected by the server, and that error shows as a
            // warning.
            Assert.Equal("warning: auth/token：授权码code无效（4002）", Click("btToken", ""));
            // A valid code stores a new token: it keeps the yz-token- prefix but differs from the
            // seeded one.
            Assert.Equal(Done, Click("btToken", "AUTHCODE1"));
            string token = Scalar("select accesstoken from yz_basein where cid=1");
            Assert.StartsWith("yz-token-", token);
            Assert.NotEqual("yz-token-1", token);
            // The new token is then used successfully by an ordinary call.
            Assert.Equal(Done, Click("btGetExp"));

            // An expired token makes the call fail. Both the warning and the logged response carry
            // the server's code.
            Sql("update yz_basein set accesstoken='expired' where cid=1");
            Assert.Equal("warning: youzan.logistics.express.get：access_token无效或已过期（4201）", Click("btGetExp"));
            Assert.Contains("4201", Scalar("select response from yz_log where cid=1 and api='youzan.logistics.express.get' order by id desc limit 1"));
            // Puts back the seeded token for the tests that follow.
            Sql("update yz_basein set accesstoken='yz-token-1' where cid=1");
        }

        [Fact]
        public void Signed_calls_carry_the_md5_sign_of_the_app_secret()
        {
            // MD5Util.Hash answers the digest as lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", YZOpenSDK.MD5Util.Hash("abc"));
            Assert.Equal("e10adc3949ba59abbe56e057f20f883e", YZOpenSDK.MD5Util.Hash("123456"));
            // With the wrong secret the server rejects the signature, so SetStock fails at its
            // first signed call.
            Sql("update yz_basein set appsecret='wrong' where cid=1");
            try
            {
                Assert.Equal("warning: youzan.retail.open.store.query：签名错误（40002）", Click("btSetStock"));
            }
            finally
            {
                // Restored in finally so the other tests can still sign their calls.
                Sql("update yz_basein set appsecret='yz-secret-1' where cid=1");
            }
        }
    

        /// <summary>
        /// A FuncUI whose ProcessStart only records the path instead of launching anything.
        /// </summary>
        private class Recorder : FuncUI
        {
            /// <summary>
            /// Null until ProcessStart has been called.
            /// </summary>
            public string Opened;
            public override void ProcessStart(string path) => Opened = path;
        }

        [Fact]
        public void The_browser_saves_a_download_under_Local_with_a_unique_name_then_shows_its_folder()
        {
            var ui = new Recorder();
            // Keeps the current UI so the finally block can restore it for other tests.
            FuncUI old = Func.UI;
            Func.UI = ui;
            try
            {
                using (var browser = WapFunc.ChromiumWeb("http://127.0.0.1:18201/download/items.csv"))
                {
                    // Creates the control and its handle without a form, so the browser starts
                    // loading the URL.
                    browser.CreateControl();
                    // Polls at most 100 times at 50 ms intervals, about 5 seconds, until the
                    // download asks to show its folder.
                    for (int i = 0; i < 100 && ui.Opened == null; i++) System.Threading.Thread.Sleep(50);
                }
                // The folder shown is Func.Local without its trailing separator.
                Assert.Equal(Func.Local.TrimEnd(System.IO.Path.DirectorySeparatorChar), ui.Opened);
                // Max picks the last matching name in ordinal order.
                string file = System.IO.Directory.GetFiles(ui.Opened, "items-*.csv").Max();
                // The saved name is items- followed by at least 17 digits, directly under
                // Func.Local.
                Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(Func.Local) + "items-[0-9]{17,}\\.csv$", file);
                Assert.Contains("S2401,羊毛大衣,6901000000011", System.IO.File.ReadAllText(file));
                // Deleted so files from earlier runs do not pile up in Local.
                System.IO.File.Delete(file);
            }
            finally
            {
                Func.UI = old;
            }
        }
    }
}
