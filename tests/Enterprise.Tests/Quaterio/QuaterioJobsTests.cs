/*
 * Runs the copy jobs of AutoTXUpData, both as scheduled jobs through Program.RunJob and directly
 * on a window instance. It checks their returned counts and the rows they leave in the MIDDATA
 * Postgres database. Mirror is the only access to that database, and each test clears or renames
 * the target tables first. The date-range overloads show how the window's from/to dates pick rows.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;
using almerenQUATERIO;
using Normetro.Frame.WinUI;
using Npgsql;
using Xunit;

namespace Enterprise.Tests.Quaterio
{
    /// <summary>005's window and scheduled jobs, through the WinUI start, into MIDDATA.</summary>
    public class QuaterioJobsTests
    {
        /// <summary>
        /// The static constructor signs in once for the ERP side of the jobs.
        /// </summary>
        static QuaterioJobsTests() => Program.SignIn();

        /// <summary>
        /// Runs one SQL text, which may hold several statements, on a new MIDDATA connection and
        /// returns the first column as a long. A statement with no result set gives 0.
        /// </summary>
        private static long Mirror(string sql)
        {
            using (var con = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["MIDDATA"].ConnectionString))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand(sql, con))
                    return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
        }

        [Fact]
        public void AutoUpData_copies_todays_barcodes_of_the_company_and_a_rerun_updates()
        {
            Mirror("delete from MIS_Article");
            // RunJob runs the job method for today and company 1 and returns its count, three
            // barcodes.
            Assert.Equal(3, Program.RunJob(typeof(AutoTXUpData), "AutoUpData", DateTime.Today, 1));
            // Every row is marked so the rerun's changes can be seen.
            Mirror("update MIS_Article set 款式名称='x'");
            Assert.Equal(3, Program.RunJob(typeof(AutoTXUpData), "AutoUpData", DateTime.Today, 1));
            // All three company-40 rows lost the mark, so the rerun rewrote the existing rows.
            Assert.Equal(3, Mirror("select count(*) from MIS_Article where CorpID=40 and 款式名称<>'x'"));
            // These two barcodes stay out of the copy.
            Assert.Equal(0, Mirror("select count(*) from MIS_Article where 条码 in ('6901000000042','6902000000010')"));
        }

        [Fact]
        public void AutoBusBox_copies_the_submitted_boxes_of_supplier_629()
        {
            Mirror("delete from STK_Case");
            // The job reports 2 for the submitted boxes of supplier 629.
            Assert.Equal(2, Program.RunJob(typeof(AutoTXUpData), "AutoBusBox", DateTime.Today, 1));
            // The copied quantities of box BOX0001 add up to 15 under the remark 秋季到货.
            Assert.Equal(15, Mirror("select sum(数量) from STK_Case where 箱贴条码='BOX0001' and 备注='秋季到货'"));
        }

        [Fact]
        public void Window_opens_with_its_buttons_and_its_copies_run_over_a_date_range()
        {
            Mirror("delete from MIS_Article; delete from STK_Case");
            // Opened through the start, and disposed by the using block once the button texts have
            // been read.
            using (FormBase form = Program.Open(typeof(AutoTXUpData)))
            {
                var buttons = form.Controls.OfType<Button>().Select(b => b.Text).ToList();
                Assert.Contains("插商品条码", buttons);
                Assert.Contains("插入装箱明细", buttons);
            }
            var window = new AutoTXUpData();
            // Yesterday to today gives 3 barcodes, and a 400-day range gives 4, so one barcode is
            // older than yesterday.
            Assert.Equal(3, window.TXUpData(DateTime.Today.AddDays(-1), DateTime.Today));
            Assert.Equal(4, window.TXUpData(DateTime.Today.AddDays(-400), DateTime.Today));
            Assert.Equal(3, window.TXUpDataBusBox(DateTime.Today, DateTime.Today));
            // A range ending yesterday finds no submitted boxes.
            Assert.Equal(0, window.TXUpDataBusBox(DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-1)));
        }

        [Fact]
        public void A_mirror_error_reaches_the_window_instead_of_a_count()
        {
            // Renaming both tables makes every copy statement fail. The finally block renames them
            // back so the other tests still find them.
            Mirror("alter table MIS_Article rename to mis_x; alter table STK_Case rename to stk_x");
            try
            {
                var window = new AutoTXUpData();
                // The Npgsql PostgresException comes out of the method itself instead of a count.
                Assert.Throws<PostgresException>(() => window.TXUpData(DateTime.Today, DateTime.Today));
                Assert.Throws<PostgresException>(() => window.TXUpDataBusBox(DateTime.Today, DateTime.Today));
            }
            finally
            {
                Mirror("alter table mis_x rename to MIS_Article; alter table stk_x rename to STK_Case");
            }
        }

        [Fact]
        public void VspQuery_runs_and_does_nothing()
        {
            // The job's result is null.
            Assert.Null(Program.RunJob(typeof(AutoVspQuery), "VspQuery", DateTime.Today, 1));
        }
    }
}
