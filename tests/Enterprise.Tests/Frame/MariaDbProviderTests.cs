/*
 * Runs SQL through the signed-in ERP provider and checks how placeholders bind, how result sets
 * map to DataSet tables, empty results, signalled errors, and Oracle-style functions and dates.
 */
using System;
using System.Data;
using Normetro.Frame.Common;
using Normetro.Frame.WinUI;
using Xunit;

namespace Enterprise.Tests.Frame
{
    /// <summary>The binding, result-set and error rules of the ERP provider.</summary>
    public class MariaDbProviderTests
    {
        /// <summary>
        /// The static constructor signs in once, before the first test touches DB.
        /// </summary>
        static MariaDbProviderTests() => Program.SignIn();

        private static IDataProvider DB => FormBase.LoginDB;

        [Fact]
        public void Numbered_placeholders_repeat_and_bind_out_of_order_but_not_inside_literals()
        {
            // Trace: :2 binds "two" in a and again in c, and :1 binds "one" in b. The ':1' and
            // ':p1' inside quotes stay literal text. The bare :p1 binds the first argument, "one".
            DataRow row = DB.ExecuteDataRowStr("select :2 a, :1 b, :2||':1' c, ':p1' d, :p1 e from dual", "one", "two");
            Assert.Equal(new object[] { "two", "one", "two:1", ":p1", "one" }, row.ItemArray);
        }

        [Fact]
        public void Each_result_set_is_one_table_and_an_empty_one_gives_no_row()
        {
            // The count argument is 2. The second statement returns no rows but still gets its own
            // table, named by the DataSet defaults Table and Table1.
            DataSet ds = DB.ExecuteDataSetStrMT("select 1 a from dual; select 2 b from dual where 1=0", 2);
            Assert.Equal(new[] { "Table", "Table1" }, new[] { ds.Tables[0].TableName, ds.Tables[1].TableName });
            // No sysparm row has cid -1, so the row call gives null and the scalar call gives an
            // empty string, not null.
            Assert.Null(DB.ExecuteDataRowStr("select parmvalue from sysparm where cid=:1", -1));
            Assert.Equal("", DB.ExecuteScalarStr("select parmvalue from sysparm where cid=:1", -1));
        }

        [Fact]
        public void A_signalled_error_reaches_the_caller_as_its_message()
        {
            // SQLSTATE 45000 is MySQL's user-defined error, raised here with the given message
            // text.
            var ex = Assert.ThrowsAny<Exception>(() =>
                DB.ExecuteNonQueryStr("SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '无效：VIP不存在！'"));
            // GetErrMsg yields only the MESSAGE_TEXT, with no provider prefix.
            Assert.Equal("无效：VIP不存在！", ex.GetErrMsg());
        }

        [Fact]
        public void Oracle_text_runs_as_written_and_dates_read_back()
        {
            // With :1 = 1, decode gives 'a', and nvl(null,'x') gives 'x', so the concatenation
            // checked below is "xa".
            DataRow row = DB.ExecuteDataRowStr("select to_date('2024-01-02 03:04:05','SYYYY-MM-DD HH24:MI:SS') d, nvl(null,'x') n, decode(:1,1,'a','b') c from dual", 1);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), row["d"].ConvertDate());
            Assert.Equal("xa", row["n"].ConvertStr() + row["c"]);
        }
    }
}
