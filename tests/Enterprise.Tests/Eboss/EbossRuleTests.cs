/*
 * Checks the JSON answers of the eboss API and, where storage matters, reads the database
 * directly. Eb, Ok, Post, DB and Run come from EbossJobTests through the static import. Eb sends a
 * method with an optional argument object, and Post sends a raw JSON body. Documents added here
 * build their ids from Run, so the later gets and database queries can pick them out.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Enterprise.Tests.Eboss.EbossJobTests;

namespace Enterprise.Tests.Eboss
{
    /// <summary>The rules of ebossapi.aspx: joins, optional columns, errors, the pass-through's names, the log, the new protocol.</summary>
    public class EbossRuleTests
    {
        [Fact]
        public void A_get_joins_each_headers_lines_and_codes_by_its_id()
        {
            // Adds two retail documents. Each has one line and one code: A sells S241101M with
            // code "CA"+Run, and B sells S241202S with code "CB"+Run.
            foreach (string n in new[] { "A", "B" })
                Ok(Eb("almeren.drp.retail.add", new { masterid = "J" + n + Run, store = "S01", dts = new[] { new { sku = n == "A" ? "S241101M" : "S241202S", qty = 1, rprice = 1 } },
                    ms = new[] { new { sku = "S241101M", mastercode = "C" + n + Run } } }));
            // ToDictionary throws on a repeated masterid, so this also requires the get to return
            // each header only once, however many lines or codes it joins.
            var all = Eb("almeren.drp.retail.get")["retails"].ToDictionary(r => (string)r["masterid"]);
            // Single throws unless each header carries exactly one line and one code, so rows
            // joined across ids would fail here, not just compare unequal.
            Assert.Equal(("S241101M", "CA" + Run), ((string)all["JA" + Run]["dts"].Single()["sku"], (string)all["JA" + Run]["ms"].Single()["mastercode"]));
            Assert.Equal(("S241202S", "CB" + Run), ((string)all["JB" + Run]["dts"].Single()["sku"], (string)all["JB" + Run]["ms"].Single()["mastercode"]));
            // R0001 is a document already in the database with two lines.
            Assert.Equal(2, all["R0001"]["dts"].Count());
        }

        [Fact]
        public void Optional_columns_are_answered_only_when_the_procedure_returns_them()
        {
            // Only the first style matching S2411 is checked.
            JObject style = (JObject)Eb("almeren.drp.style.get", new { style = "S2411" })["styles"][0];
            Assert.Equal(("华纺面料", "外套"), ((string)style["x1"], (string)style["styletypename"]));
            // Columns the procedure does not return must be missing from the object entirely, not
            // present as null or empty.
            Assert.False(style.ContainsKey("x2") || style.ContainsKey("attrib10") || style.ContainsKey("fab1"));
            JObject line = (JObject)Eb("almeren.drp.sale.get", new { masterid = "XS0001" })["sales"][0]["dts"][0];
            Assert.Equal("黑色", (string)line["x1"]);
            Assert.False(line.ContainsKey("x2") || line.ContainsKey("remark"));
        }

        [Fact]
        public void A_procedure_error_answers_success_false_with_its_message_and_stores_nothing()
        {
            // An unknown sku makes the procedure fail, and its message comes back as the error
            // text.
            JObject js = Eb("almeren.drp.retail.add", new { masterid = "E" + Run, store = "S01", dts = new[] { new { sku = "NOPE", qty = 1 } } });
            Assert.Equal((false, "无效的sku: NOPE"), ((bool)js["success"], (string)js["error"]));
            // No drpdoc row exists under the rejected masterid, so the header was not written
            // before the line failed.
            Assert.Equal("0", DB.ExecuteScalarStr("select count(1) from drpdoc where masterid=:1", "E" + Run));
            // An unknown appid is refused with its own message before any procedure runs.
            Assert.Equal("无效的appid", (string)Post("{\"method\":\"almeren.def.dep.get\",\"appid\":\"none\"}")["error"]);
        }

        [Fact]
        public void Default_method_refuses_a_procedure_name_that_is_not_a_word()
        {
            // The hyphen makes the procedure part of the name something other than a word, so the
            // method is refused by name.
            JObject js = Eb("almeren.drp.st-ock.sum");
            Assert.Equal((false, "invalid method almeren.drp.st-ock.sum"), ((bool)js["success"], (string)js["error"]));
            // A word-only method gets through, and the database's error names api_stock_none, the
            // procedure the method was mapped to.
            Assert.Contains("api_stock_none", (string)Eb("x.stock.none")["error"]);
        }

        [Fact]
        public void The_log_keeps_each_request_and_answer_with_the_login_password_blanked()
        {
            // The nonce is only there so that this request's log row can be found again.
            Eb("almeren.sys.login", new { usercode = "admin", password = "123456", nonce = Run });
            // Takes the newest row carrying the nonce whose answer contains true, which is the
            // successful login.
            string req = DB.ExecuteScalarStr("select req from apilog where req like :1 and resp like '%true%' order by id desc", "%\"nonce\":\"" + Run + "\"%");
            Assert.Contains("\"password\":\"\"", req);
            Assert.DoesNotContain("123456", req);
            Eb("almeren.def.feetype.get", new { nonce = "fee" + Run });
            // The answer is logged in full under company 1, and the fee type list contains 返利.
            Assert.Contains("返利", DB.ExecuteScalarStr("select resp from apilog where cid=1 and req like :1", "%fee" + Run + "%"));
        }

        [Fact]
        public void New_protocol_without_an_appid_answers_success_false()
        {
            JObject js = Post("{\"api\":\"drp.stocksum\"}");
            // A body using "api" instead of "method" reaches a dictionary lookup of appid, and the
            // .NET KeyNotFoundException message is passed back as the error.
            Assert.Equal((false, "The given key 'appid' was not present in the dictionary."), ((bool)js["success"], (string)js["error"]));
        }
    }
}
