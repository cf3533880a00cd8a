/*
 * Calls each job type of the site's handlers over HTTP through the Api helpers. Call goes through
 * the signed-in client, and Raw builds a request by hand for a named handler with a chosen token.
 * Upload places files under Server, and DB reads back what the site wrote. Run, a time-of-day
 * stamp taken once per test run, keys codes, folders and texts so a run does not collide with rows
 * and files from earlier runs. Some results are read from outside effects: the SMS and payment
 * endpoints, Redis keys, the Excel files the site writes, and the output of a child process
 * started through mono.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static Enterprise.Tests.Api.Api;

namespace Enterprise.Tests.Api
{
    /// <summary>Each job of API.ashx (appapi.ashx, appleapi.ashx) as a client reaches it over HTTP.</summary>
    public class ApiJobTests
    {
        /// <summary>
        /// Time of day to the millisecond: 14:05:09.123 gives "140509123".
        /// </summary>
        private static readonly string Run = DateTime.Now.ToString("HHmmssfff");

        [Fact]
        public void Sign_in_gives_a_token_with_which_procedures_and_sql_run_through_the_site()
        {
            // A fresh provider rather than the shared Client, so the token checked below belongs
            // to this sign-in.
            var p = new HttpProvider(Url);
            DataRow user = p.ExecuteDataRow("CheckLogin", "160101", "admin", Func.Encrypt("123456"), "test", "POS");
            // The row's token equals the provider's TOKEN, so the provider keeps the token
            // CheckLogin answered.
            Assert.Equal(("管理员", p.TOKEN), (user["username"].ToString(), user["token"].ToString()));
            // :1 and :2 are filled from the arguments in order.
            Assert.Equal("V000001", p.ExecuteScalarStr("select vipno from defvip where cid=:1 and mobil=:2", 1, "13800000001"));
            Assert.Equal("1", p.ExecuteDataSet("CheckLogWdg", "160101", "").Tables[0].Rows.Count.ToString());
            // The last CheckLogin argument, "POS", is recorded as the login type.
            Assert.Equal("POS", DB.ExecuteScalarStr("select type from syslogin where token=:1", user["token"]));
        }

        [Fact]
        public void Pass_through_types_answer_scalars_counts_and_several_result_sets_and_commit_transactions()
        {
            // The MT variant answers one table per statement; the value comes back as a long.
            DataSet two = Client.ExecuteDataSetStrMT("select 1 a from dual; select 2 b from dual");
            Assert.Equal((2, 2L), (two.Tables.Count, (long)two.Tables[1].Rows[0]["b"]));
            Assert.Equal(1, Client.ExecuteNonQueryStr("update defvip set vipname=vipname where id=:1", 1));
            // The insert is read back through a separate connection, which shows the transaction
            // was committed.
            Client.ExecuteTransSql("insert into ymcode (cid, sku, code, createtime) values (1, 'T', :1, sysdate)", "T" + Run);
            Assert.Equal("1", DB.ExecuteScalarStr("select count(1) from ymcode where code=:1", "T" + Run));
            Assert.Equal("V000001", Client.ExecuteDataSetSql("select vipno from defvip where id=:1", 1).Tables[0].Rows[0][0]);
        }

        [Fact]
        public void SysExport_writes_the_report_as_an_excel_file_under_Server_in_the_reports_order()
        {
            // The query is four parts joined by ###: report code, "1", a where condition and "1".
            // The answer is the file name under Server.
            string name = Call("SysExport", "R001###1###mobil like '138%'###1").scale;
            // Row 0 of the sheet holds the column caption; row 1 holds the first member.
            Assert.Equal(new[] { "vipno", "V000001" }, Column(name).Take(2));
            // insert ignore keeps reruns from failing once R002 exists.
            DB.ExecuteNonQueryStr("insert ignore into sysreport values ('R002', '1', '会员倒序', 'select vipno from defvip where cid=:1 order by vipno desc')");
            // An empty condition exports the same column as 1=1, so an empty filter selects
            // everything.
            Assert.Equal(Column(Call("SysExport", "R002###1######1").scale), Column(Call("SysExport", "R002###1###1=1###1").scale));
        }

        /// <summary>
        /// Reads the first column of the first sheet as strings. LastRowNum is zero-based, hence
        /// the +1.
        /// </summary>
        private static string[] Column(string name)
        {
            using (var fs = File.OpenRead(Path.Combine(Server, name)))
            {
                ISheet sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r).GetCell(0).StringCellValue).ToArray();
            }
        }

        [Fact]
        public void SysImport_imports_the_columns_the_ini_file_maps_and_reports_a_failing_row()
        {
            var wb = new XSSFWorkbook();
            ISheet s = wb.CreateSheet("m");
            string[][] rows = { new[] { "会员号", "姓名", "手机" }, new[] { "VI" + Run, "李四", "13900000009" }, new[] { "", "无号", "1" } };
            // Column A holds a value on every row that the ini file does not map. The member
            // number goes to index 27 (column AB), with name and mobile in B and C. The third row
            // has an empty member number.
            for (int r = 0; r < rows.Length; r++) { IRow row = s.CreateRow(r); row.CreateCell(0).SetCellValue("VW" + Run); for (int c = 0; c < 3; c++) row.CreateCell(c == 0 ? 27 : c).SetCellValue(rows[r][c]); }
            var ms = new MemoryStream();
            wb.Write(ms);
            string xlsx = Upload(ms.ToArray(), "import", Run, "xlsx");
            // Columns maps AB, B and C in order, and FirstRow=2 skips the caption row.
            string ini = Upload(Encoding.UTF8.GetBytes("[Import]\nProc=defvip_import\nColumns=AB,B,C\nFirstRow=2\n"), "import", Run, "ini");
            // Sent raw so the error field can be read. The bad third row is reported while the
            // good row is still imported, as the next assertion shows.
            JObject answer = Raw("API.ashx", "SysImport", ini + "###" + xlsx, null, Client.TOKEN);
            Assert.Equal("第3行：会员号不能为空，已导入1行", (string)answer["error"]);
            Assert.Equal("李四", DB.ExecuteScalarStr("select vipname from defvip where cid=1 and vipno=:1", "VI" + Run));
        }

        [Fact]
        public void DoPosZip_packs_the_version_and_GetNewVer_and_GetFileInfo_answer_it()
        {
            string folder = "POS" + Run;
            // Uploads two versions, 12 and 9, into a folder unique to this run.
            Upload(Encoding.UTF8.GetBytes("new pos"), folder, "12", "dll");
            Upload(Encoding.UTF8.GetBytes("old"), folder, "9", "dll");
            // DoPosZip answers the version it packed.
            Assert.Equal("9", Call("DoPosZip", folder, 9).scale);
            Assert.Equal("12", Call("DoPosZip", folder, 12).scale);
            // Versions are compared as numbers, so 12 wins over 9.
            Assert.Equal("12", Call("GetNewVer", folder).scale);
            JObject info = JObject.Parse(Call("GetFileInfo", folder + "/12.zip").scale);
            // The length GetFileInfo reports matches the zip on disk.
            Assert.Equal(new FileInfo(Path.Combine(Server, folder, "12.zip")).Length, (long)info["length"]);
            // A ".." folder and an aspx extension are refused, and the server's message becomes
            // the exception text.
            Assert.Equal("上传路径无效", Assert.Throws<Exception>(() => Upload(new byte[1], "..", "t" + Run, "txt")).Message);
            Assert.Equal("上传文件类型无效", Assert.Throws<Exception>(() => Upload(new byte[1], folder, "12", "aspx")).Message);
        }

        [Fact]
        public void Sms_and_push_reach_their_stand_ins()
        {
            // SmsSend answers the number of messages sent.
            Assert.Equal("1", Call("SmsSend", "13800000001", "验证码" + Run).scale);
            // The SMS endpoint answers the last text sent to the given mobile.
            Assert.Equal("验证码" + Run, Get("http://127.0.0.1:18301/sms/sent?mobile=13800000001"));
            // Two comma-separated mobiles give a count of 2.
            Assert.Equal("2", Call("SmsSends", "13800000002,13800000003", "通知" + Run).scale);
            Assert.Equal("通知" + Run, Get("http://127.0.0.1:18301/sms/sent?mobile=13800000003"));
            // Only checks that XgSend answers a number above 1000.
            Assert.True(int.Parse(Call("XgSend", "V000001", "标题", "内容").scale) > 1000);
        }

        [Fact]
        public void Ciphers_and_tokens_are_answered()
        {
            // Decrypt returns the exact text that Encrypt produced.
            string secret = Call("Encrypt", "明文" + Run).scale;
            Assert.Equal("明文" + Run, Call("Decrypt", secret).scale);
            // An app token is recorded in syslogin with type APP.
            string app = Call("GetAppToken", "160101", "app-secret-1").scale;
            Assert.Equal("APP", DB.ExecuteScalarStr("select type from syslogin where token=:1", app));
            Assert.StartsWith("TOKEN_wx", Call("GetWscToken", "160101").scale);
            Assert.StartsWith("local/160101_", Call("GetWscACode", "160101", "s=1").scale);
            // Clears the cached tokens first so the next call has to fetch a new one.
            Call("CLEAR_REDIS", "160101_QyToken*");
            string qy = Client.Post("GetQyToken", "160101", 2, null).scale;
            // A second call answers the same token, and its first 17 characters are fixed.
            Assert.Equal((qy, "QY_wwsample0001_1"), (Client.Post("GetQyToken", "160101", 2, null).scale, qy.Substring(0, 17)));
            // appapi's CreateMini registers the mini program for company 1. The row is deleted
            // afterwards so the appid does not stay behind.
            Raw("appapi.ashx", "CreateMini", "160101", new object[] { "wxmini" + Run, "sec" }, Client.TOKEN);
            Assert.Equal("1", DB.ExecuteScalarStr("select cid from wsc_app where appid=:1", "wxmini" + Run));
            DB.ExecuteNonQueryStr("delete from wsc_app where appid=:1", "wxmini" + Run);
        }

        [Fact]
        public void Scan_pay_stays_pending_until_paid_and_the_query_then_answers_the_transaction()
        {
            string sale = "EP" + Run;
            // A scan payment answers "Timer" while it is still pending.
            Assert.Equal("Timer", Call("EPAY", "通联支付.Micropay", sale, 12.5m, "134567890123456789", "自助收银", 1, 0).scale);
            // Before the payment is marked paid, the query raises the pending message as an
            // exception.
            Assert.Equal("交易处理中", Assert.Throws<Exception>(() => Call("EPAY", "通联支付.Query", sale, 1, 0)).Message);
            // Marks the sale paid at the payment endpoint; after that the query answers the
            // transaction.
            Get("http://127.0.0.1:18301/vsp.allinpay.com/stand-in/scan-paid?reqsn=" + sale);
            Assert.StartsWith("2613", Call("EPAY", "通联支付.Query", sale, 1, 0).scale);
            Assert.Equal("Timer", Call("EPAY", "通联分账.Pay", "8.00", "FZ" + Run, "134567890123456789", "自助收银", 1, 0).scale);
            // The split payment's request is checked through the endpoint's reply to the paid
            // call.
            Assert.Contains("990581007426001:30", Get("http://127.0.0.1:18301/vsp.allinpay.com/stand-in/scan-paid?reqsn=FZ" + Run));
            // PAYSQB follows the same order: pay answers Timer, the endpoint marks it paid, then
            // the query answers.
            Assert.Equal("Timer", Call("PAYSQB", "Pay", "SQ" + Run, 3, "134567890123456789", "自动扣款").scale);
            Get("http://127.0.0.1:18301/vsi-api.shouqianba.com/stand-in/paid?client_sn=SQ" + Run);
            Assert.StartsWith("78", Call("PAYSQB", "Query", "SQ" + Run).scale);
        }

        [Fact]
        public void Bridges_and_pushes_answer_what_the_other_systems_answered()
        {
            // Each bridge answers the other system's reply body, which the assertions search for
            // known fields.
            Assert.Contains("\"qty\":12", Call("YZHttp", "stock/query", "{\"skus\":[\"6901000000011\"]}").scale);
            Assert.Contains("\"path\":\"/ping\"", Call("EZRHttp", "ping").scale);
            Assert.Contains("\"method\":\"POST\"", Call("YBSHttp", "http://127.0.0.1:18301/ezr.example/hb", "{}").scale);
            Assert.Contains("\"method\":\"push\"", Call("PostQM", "push", "{\"a\":1}").scale);
            Assert.Contains("\"amount\":100", Call("PostYZ", "gift.check", "{\"no\":\"GC1002\"}").scale);
            // An unknown PostYZ method becomes an exception carrying the site's message.
            Assert.Equal("方法不存在：x", Assert.Throws<Exception>(() => Call("PostYZ", "x")).Message);
            Assert.Contains("QY_wwsample0001_0", Call("PostQy", "gettoken?corpid=wwsample0001&corpsecret=qy-app-secret", "", null).scale);
        }

        [Fact]
        public void Code_printing_and_cache_clearing_do_their_work()
        {
            // Prints three codes for a SKU unique to this run, so exactly three rows match.
            Call("YMPrint", "YM" + Run, 3);
            Assert.Equal("3", DB.ExecuteScalarStr("select count(1) from ymcode where sku=:1", "YM" + Run));
            // A token fetch with 1 as the third argument leaves the key 160101_QyToken1 in Redis.
            Client.Post("GetQyToken", "160101", 1, null);
            Assert.True(RedisExists("160101_QyToken1"));
            // The pattern removes that key; CLEAR_CRMREDIS only has to report success.
            Call("CLEAR_REDIS", "160101_QyToken*");
            Assert.False(RedisExists("160101_QyToken1"));
            Assert.True(Call("CLEAR_CRMREDIS", "160101").success);
        }

        /// <summary>
        /// Reads Redis through the web project's helper, which must reach the same Redis as the
        /// site.
        /// </summary>
        private static bool RedisExists(string key) => Normetro.Frame.WebUI.RedisHelper.Exists(key);

        [Fact]
        public void The_start_without_a_database_connection_runs_a_job_through_the_site()
        {
            // The start program is copied into a per-run temporary folder so it can be given its
            // own config.
            string dir = Path.Combine(Path.GetTempPath(), "start" + Run);
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "Normetro.Frame/Start/bin/Debug/net48"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            // The config holds the site URL and sign-in values plus the MIDDATA connection, but no
            // ERP connection, so the job has to go through the site.
            File.WriteAllText(Path.Combine(dir, "Normetro.Frame.Start.exe.config"), "<configuration><appSettings><add key=\"CID\" value=\"1\"/><add key=\"POSTURL\" value=\"" + Url
                + "\"/><add key=\"CCODE\" value=\"160101\"/><add key=\"USERCODE\" value=\"admin\"/><add key=\"PASSWORD\" value=\"123456\"/></appSettings><connectionStrings>"
                + "<add name=\"MIDDATA\" connectionString=\"" + System.Configuration.ConfigurationManager.ConnectionStrings["MIDDATA"].ConnectionString + "\"/></connectionStrings></configuration>");
            // Runs the two named jobs from the almerenQUATERIO dll for today's date under mono.
            var p = Process.Start(new ProcessStartInfo("mono", "Normetro.Frame.Start.exe " + Path.Combine(Root, "005_almerenQUATERIO/bin/Debug/net48/almerenQUATERIO.dll")
                + " AutoTXUpData AutoUpData " + DateTime.Today.ToString("yyyy-MM-dd")) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // child before it exits.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // The last output line must be "3".
            Assert.Equal("3", output.Trim().Split('\n').Last());
            // A WINUI login within the last minute shows the start signed in through the site.
            Assert.NotEqual("0", DB.ExecuteScalarStr("select count(1) from syslogin where type='WINUI' and logintime > sysdate - interval 1 minute"));
        }
    }
}
