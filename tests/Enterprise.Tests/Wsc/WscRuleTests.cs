/*
 * Runs the generic API's request parsing and result shaping in process, and the WeChat shipping
 * upload job against the started site. The static constructor signs in through Program.SignIn
 * before any test, so FormBase.LoginDB and the job runner are ready.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Xml;
using almerenQUATERIO;
using LitJson;
using Normetro.Frame.Common;
using Normetro.Frame.WinUI;
using Xunit;

namespace Enterprise.Tests.Wsc
{
    /// <summary>The generic API's rules in-process, and 005's shipping upload through the WinUI start against the started site.</summary>
    public class WscRuleTests
    {
        static WscRuleTests() => Program.SignIn();

        [Fact]
        public void Request_makes_one_element_per_field_repeats_arrays_lowers_names_and_answers_only_registered_apis()
        {
            // With true, names are lowered, each array item becomes its own element, nested
            // objects nest, and Item3 is true for an API that is not registered.
            var r = APIFunc.Request(JsonMapper.ToObject("{\"API\":\"wsc_none\",\"cid\":\"1\",\"Id\":[3,4],\"Vip\":{\"Name\":\"张\",\"ok\":true}}"), true);
            Assert.Equal("<root><api>wsc_none</api><cid>1</cid><id>3</id><id>4</id><vip><name>张</name><ok>true</ok></vip></root>", r.Item1.OuterXml);
            Assert.Equal(("{\"code\":\"200\",\"msg\":\"success\"}", true), (r.Item2.ToJson(), r.Item3));
            // With false, element names keep their case.
            Assert.Equal("Id", APIFunc.Request(JsonMapper.ToObject("{\"Id\":1}"), false).Item1.LastChild.FirstChild.Name);

            var generic = APIFunc.Request(JsonMapper.ToObject("{\"api\":\"wsc_storeList\",\"ccode\":\"160101\"}"), false);
            Assert.False(generic.Item3);
            Assert.Equal(2, generic.Item2["store"].Count);
            // An unknown company code also sets Item3.
            Assert.True(APIFunc.Request(JsonMapper.ToObject("{\"api\":\"wsc_storeList\",\"ccode\":\"999999\"}"), false).Item3);
        }

        [Fact]
        public void DataSetJson_names_lists_by_their_first_column_and_nests_dotted_ones_under_the_parent_row_of_that_id()
        {
            var ds = new DataSet();
            Func<string[], object[][], DataTable> table = (cols, rows) =>
            {
                var t = ds.Tables.Add();
                foreach (string c in cols) t.Columns.Add(c);
                foreach (object[] row in rows) t.Rows.Add(row);
                return t;
            };
            // Only the first table's first row becomes data, so the row with ID "8" is not shown.
            table(new[] { "ID", "NAME" }, new[] { new object[] { "9", "x9" }, new object[] { "8", "x" } });
            table(new[] { "color", "ID" }, new[] { new object[] { "", "1" }, new object[] { "", "2" } });
            // Each row's first column names its parent's ID, so 11 and 12 go under colour 1 and
            // the row naming 7, which has no parent, is dropped.
            table(new[] { "color.SIZEDETAIL", "ID" }, new[] { new object[] { "1", "11" }, new object[] { "1", "12" }, new object[] { "7", "71" } });
            table(new[] { "color.SIZEDETAIL.BAR", "CODE" }, new[] { new object[] { "12", "690" } });
            // A table with no rows still appears, as an empty list.
            table(new[] { "pic", "URL" }, new object[0][]);
            Assert.Equal("{\"code\":\"200\",\"msg\":\"success\",\"data\":{\"ID\":\"9\",\"NAME\":\"x9\"},\"color\":[{\"ID\":\"1\",\"SIZEDETAIL\":"
                + "[{\"ID\":\"11\",\"BAR\":[]},{\"ID\":\"12\",\"BAR\":[{\"CODE\":\"690\"}]}]},{\"ID\":\"2\",\"SIZEDETAIL\":[]}],\"pic\":[]}",
                APIFunc.DataSetJson(ds).ToJson());
        }

        [Fact]
        public void Send_uploads_the_pending_orders_top_ups_and_gift_cards_and_marks_them_and_the_carrier_list_is_fetched()
        {
            IDataProvider db = FormBase.LoginDB;
            foreach (string t in new[] { "wsorder", "busamountadj", "wsgiftsaledt" })
                db.ExecuteNonQueryStr("update " + t + " set wxsendstatus=null, wxsenderrmsg=null where cid=1");
            // RunJob returns null when the job runs without error.
            Assert.Null(Program.RunJob(typeof(WeChatSendExpressAPI), "Send", DateTime.Today, 1));
            // Order 1 is sent, order 2 is skipped, and order 3 fails with its message.
            Assert.Equal("1:4:ok,2::,3:2:payer.openid 为空", db.ExecuteScalarStr(
                "select group_concat(concat(id, ':', ifnull(wxsendstatus, ''), ':', ifnull(wxsenderrmsg, '')) order by id) from wsorder where cid=1"));
            Assert.Equal("4/4", db.ExecuteScalarStr("select concat((select max(wxsendstatus) from busamountadj), '/', (select max(wxsendstatus) from wsgiftsaledt))"));

            string msg = "";
            Assert.Contains("\"delivery_id\"", WeChatSendExpressAPI.GetExpressList(ref msg));
        }
    }
}
