/*
 * Integration tests that send real requests to the running site at POSTURL and check both the
 * replies and the rows the handlers leave in the ERP database. All HTTP traffic goes through Get,
 * Post and Soap, and each call opens its own WebClient, so no cookies or other state carry from
 * one call to the next. Rows the tests insert or look up are keyed with Run, so repeated runs
 * against the same database do not collide.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Normetro.Frame.Common;
using Normetro.Frame.WebUI;
using Xunit;

namespace Enterprise.Tests.Site
{
    /// <summary>
    /// The site's handlers as their callers reach them: over HTTP through nginx and fastcgi-mono-server4 started by
    /// scripts/site.sh (POSTURL), with the ERP database and the outside-API stand-in behind them.
    /// </summary>
    public class SiteHandlerTests
    {
        /// <summary>
        /// Get and Post append their path directly, so those paths carry their own leading slash;
        /// Soap inserts the slash itself.
        /// </summary>
        private static readonly string Site = ConfigurationManager.AppSettings["POSTURL"];
        private static readonly IDataProvider DB = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString);
        /// <summary>
        /// Tick count taken at class load and used as a suffix that makes order numbers, ids and
        /// client ids unique to this run.
        /// </summary>
        private static readonly string Run = DateTime.Now.Ticks.ToString();

        private static string Get(string path)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.DownloadString(Site + path);
        }

        /// <summary>
        /// Text bodies are sent as UTF-8 bytes, with JSON as the default content type.
        /// </summary>
        private static string Post(string path, string body, string contentType = "application/json") => Post(path, Encoding.UTF8.GetBytes(body), contentType);

        private static string Post(string path, byte[] body, string contentType)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = contentType;
                // UploadData returns raw bytes, decoded here as UTF-8; a non-success status throws
                // WebException and fails the test.
                return Encoding.UTF8.GetString(web.UploadData(Site + path, body));
            }
        }

        [Fact]
        public void Query_finds_a_member_by_mobile_and_reports_a_non_member()
        {
            // A member's mobile number yields status 00000, result 1 and that member's card
            // number.
            JObject member = JObject.Parse(Get("/query.ashx?keyword=13800000001"));
            Assert.Equal(("00000", 1, "V000001"), ((string)member["status"], (int)member["data"]["result"], (string)member["data"]["cardNo"]));
            JObject other = JObject.Parse(Get("/query.ashx?keyword=13900000000"));
            // A number with no member yields result 2 and a message; a missing cardNo token casts
            // to null.
            Assert.Equal((2, "非会员", null), ((int)other["data"]["result"], (string)other["message"], (string)other["data"]["cardNo"]));
        }

        [Fact]
        public void Rateapi_answers_the_rate_or_the_services_reason_and_nothing_without_a_currency()
        {
            Assert.Equal("7.1045", Get("/rateapi.ashx?from=USD"));
            Assert.Equal("不支持的货币", Get("/rateapi.ashx?from=XYZ"));
            // With no from parameter the reply is an empty body, and it is not an error status,
            // since Get would throw on one.
            Assert.Equal("", Get("/rateapi.ashx"));
        }

        [Fact]
        public void Ums_query_answers_the_amount_signed_with_the_company_key_and_the_notification_marks_the_sale()
        {
            string order = "ZT" + Run;
            // Seeds an open sale of company 1 worth 12.34 under the next free id; the ums calls
            // below find it by masterid.
            DB.ExecuteNonQueryStr("insert into tmpretail (id, cid, masterid, famount, storeid, createid) select max(id)+1, 1, :1, 12.34, 1, 1 from tmpretail", order);
            string plain = "{\"VerInfo\":{\"VerInter\":\"1.0\"},\"TxnNo\":\"N1\",\"TxnInfo\":{\"TxnDate\":\"20240102\",\"TxnTime\":\"101010\",\"TxnID\":\"TX" + Run + "\"},"
                + "\"PayeeInfo\":{\"MerInfo\":{\"MerID\":\"898000000000001\"},\"TermInfo\":{\"TermID\":\"T01\"}},\"OrderInfo\":{\"OrderID\":\"" + order + "\"}}";
            var signed = Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(plain);
            signed.CreateSignature("ums-sample-key-1");
            // Substring(1) drops the opening brace, so Signature becomes the first member of the
            // otherwise identical object.
            string req = "{\"Signature\":\"" + signed.Signature + "\"," + plain.Substring(1);
            // Without a signature the query is refused with code 01 and no amount.
            var unsigned = Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(Post("/umsapi.ashx", plain));
            Assert.Equal(("01", "签名错误", null), (unsigned.RespInfo.RespCode, unsigned.RespInfo.RespMsg, unsigned.PayInfo.PayAmt));

            var answer = Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(Post("/umsapi.ashx", req));
            // famount 12.34 comes back as PayAmt 1234, the amount in hundredths with no decimal
            // point, and the transaction and merchant ids are echoed.
            Assert.Equal(("1234", "00", "TX" + Run, "898000000000001"), (answer.PayInfo.PayAmt, answer.RespInfo.RespCode, answer.TxnInfo.TxnID, answer.PayeeInfo.MerInfo.MerID));
            Assert.Contains("12.34", answer.OrderInfo.Query.QueryDisplay);
            string signature = answer.Signature;
            // CreateSignature overwrites Signature, so the saved copy is compared with a fresh
            // signature made with the same key, showing that the reply is signed with the company
            // key.
            answer.CreateSignature("ums-sample-key-1");
            Assert.Equal(answer.Signature, signature);

            var notified = Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(Post("/umsapi2.ashx", req));
            Assert.Equal(("00", order), (notified.RespInfo.RespCode, notified.OrderInfo.OrderID));
            // An unsigned notification, here also carrying another terminal id, is refused; the
            // next assertion shows the stored terminal is still T01.
            Assert.Equal("签名错误", Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(Post("/umsapi2.ashx", plain.Replace("T01", "T02"))).RespInfo.RespMsg);
            Assert.Equal("TX" + Run + "/T01", DB.ExecuteScalarStr("select concat(umstxnid, '/', umstermid) from tmpretail where masterid=:1", order));
            // Only the two signed requests with body req, the query and the notification, match;
            // the unsigned bodies differ from req and are not counted.
            Assert.Equal("2", DB.ExecuteScalarStr("select count(1) from apilog where cid=1 and req=:1", req));

            var unknown = Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(Post("/umsapi.ashx", req.Replace(order, "NO" + Run)));
            Assert.Equal(("01", "订单不存在", null), (unknown.RespInfo.RespCode, unknown.RespInfo.RespMsg, unknown.PayInfo.PayAmt));
            // Even a refusal carries a signature.
            Assert.NotNull(unknown.Signature);
        }

        [Fact]
        public void Ytzapi_stores_the_carriers_GBK_form_push_and_answers_a_refused_one_with_its_reason()
        {
            string xml = "<UpdateInfo><txLogisticID>LP" + Run + "</txLogisticID><mailNo>YT" + Run + "</mailNo><infoType>SIGNED</infoType>"
                + "<infoContent>已签收</infoContent><remark>本人签收 & 放门卫</remark></UpdateInfo>";
            // The lambda escapes the bare ampersand for XML, URL-encodes the XML as GBK bytes, and
            // sends a form whose content type names GBK. The encoded form is pure ASCII, so
            // Encoding.ASCII keeps it byte for byte. data_digest is a fixed value.
            Func<string, string> push = x => Post("/ytzapi.ashx", Encoding.ASCII.GetBytes("logistics_interface="
                + HttpUtility.UrlEncode(x.Replace("& ", "&amp; "), Encoding.GetEncoding("GBK")) + "&data_digest=" + HttpUtility.UrlEncode("c2lnbg==")),
                "application/x-www-form-urlencoded; charset=GBK");

            XElement ok = XElement.Parse(push(xml));
            Assert.Equal(("Response", "true"), (ok.Name.LocalName, (string)ok.Element("success")));
            // The stored remark has the entity decoded back to a plain ampersand, and the Chinese
            // text survived the GBK round trip.
            Assert.Equal("323|YT" + Run + "|已签收|本人签收 & 放门卫", DB.ExecuteScalarStr(
                "select concat(cid, '|', mailno, '|', infocontent, '|', remark) from ytzlog where txlogisticid=:1", "LP" + Run));

            // XML with no txLogisticID is refused with success false and a reason.
            XElement refused = XElement.Parse(push("<UpdateInfo><mailNo>YT0</mailNo></UpdateInfo>"));
            Assert.Equal(("false", "缺少物流单号"), ((string)refused.Element("success"), (string)refused.Element("reason")));
            // A body that is not XML is still answered with parseable XML whose success is false.
            Assert.Equal("false", (string)XElement.Parse(push("not xml")).Element("success"));
        }

        [Fact]
        public void Yzmsg_stores_a_push_skips_a_test_push_refuses_an_empty_one_and_keeps_an_authorisation_code()
        {
            // Registers an app for a new company with client id cl plus Run and secret k; each
            // push's sign is checked against this row.
            DB.ExecuteNonQueryStr("insert into yz_basein (cid, appid, appsecret) select max(cid) + 1, :1, 'k' from yz_basein", "cl" + Run);
            string sign = APIFunc.GenerateSign("cl" + Run + "%7B%7Dk").ToLower();  // Youzan's sign: MD5 of client id, msg and secret
            // The id field is the test flag's text, True or False, so the stored msgid shows which
            // push was kept.
            Func<bool, string, string> push = (test, sg) => Post("/yzmsg.ashx", "{\"msg\":\"%7B%7D\",\"client_id\":\"cl" + Run + "\",\"type\":\"TRADE_CREATE\",\"id\":\"" + test
                + "\",\"kdt_id\":42,\"test\":" + test.ToString().ToLower() + ",\"sendCount\":1,\"mode\":1,\"version\":1,\"sign\":\"" + sg + "\"}");
            // A wrong sign gets code -1, and the following count shows nothing was stored.
            Assert.Equal("{\"code\":-1,\"msg\":\"error\"}", push(false, "bad"));
            Assert.Equal("0", DB.ExecuteScalarStr("select count(1) from yzmsg where client_id=:1", "cl" + Run));
            Assert.Equal("{\"code\":0,\"msg\":\"success\"}", push(false, sign));
            Assert.Equal("{\"code\":0,\"msg\":\"success\"}", push(true, sign));
            // A group_concat of msgid equal to False alone shows that only the non-test push was
            // stored, with its msg still URL-encoded.
            Assert.Equal("False|TRADE_CREATE|42|%7B%7D", DB.ExecuteScalarStr(
                "select concat(group_concat(msgid), '|', max(type), '|', max(kdt_id), '|', max(msg)) from yzmsg where client_id=:1", "cl" + Run));
            Assert.Equal("{\"code\":-1,\"msg\":\"argument empty or null\"}", Post("/yzmsg.ashx", ""));

            // A GET with code and state stores the state under that code; the reply itself is not
            // checked.
            Get("/yzmsg.ashx?code=cd" + Run + "&state=st1");
            Assert.Equal("st1", DB.ExecuteScalarStr("select state from yzcode where code=:1", "cd" + Run));
        }

        /// <summary>
        /// Posts a SOAP 1.1 call and returns the first element inside the reply's Body, which is
        /// either the method's response element or a Fault.
        /// </summary>
        private static XElement Soap(string service, string ns, string method, params (string Name, object Value)[] args)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", x = ns;
            // Byte arrays are written as base64 text; other values use XElement's own formatting.
            var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(x + method, args.Select(a => new XElement(x + a.Name, a.Value is byte[] b ? Convert.ToBase64String(b) : a.Value)))));
            string reply;
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                web.Headers["SOAPAction"] = "\"" + ns.TrimEnd('/') + "/" + method + "\"";
                // A SOAP fault arrives with an HTTP error status, which WebClient throws. The
                // filter keeps the fault body as the reply, while a failure with no response still
                // throws.
                try { reply = web.UploadString(Site + "/" + service, envelope.ToString()); }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (var r = new System.IO.StreamReader(ex.Response.GetResponseStream())) reply = r.ReadToEnd();
                }
            }
            return XElement.Parse(reply).Element(soap + "Body").Elements().First();
        }

        private const string MtomNs = "http://www.codeproject.com/soap/MTOMWebServices.asp";

        /// <summary>
        /// Value of the first child of a response element, which is the method's result element.
        /// </summary>
        private static string Result(XElement answer) => answer.Elements().First().Value;

        [Fact]
        public void Mtom_upload_in_two_chunks_downloads_back_with_the_same_hash_and_refuses_names_outside_its_folder()
        {
            string name = "t" + Run + ".bin";
            // Holds 5000 bytes of i*7 truncated to a byte. The content is not uniform, so a
            // misplaced chunk would change the bytes and the hash.
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            // The first call sends 3000 bytes at offset 0 and the next sends the remaining 2000 at
            // offset 3000; the size check confirms they joined into 5000 bytes.
            Soap("MTOM.asmx", MtomNs, "AppendChunk", ("FileName", name), ("buffer", data.Take(3000).ToArray()), ("Offset", 0));
            Soap("MTOM.asmx", MtomNs, "AppendChunk", ("FileName", name), ("buffer", data.Skip(3000).ToArray()), ("Offset", 3000));

            Assert.Equal("5000", Result(Soap("MTOM.asmx", MtomNs, "GetFileSize", ("FileName", name))));
            Assert.Contains(name, Soap("MTOM.asmx", MtomNs, "GetFilesList").Descendants().Select(e => e.Value));
            // The first 4096-byte download returns bytes 0 to 4095 and the second the last 904
            // from offset 4096; together they must equal the upload.
            byte[] back = Convert.FromBase64String(Result(Soap("MTOM.asmx", MtomNs, "DownloadChunk", ("FileName", name), ("Offset", 0), ("BufferSize", 4096))))
                .Concat(Convert.FromBase64String(Result(Soap("MTOM.asmx", MtomNs, "DownloadChunk", ("FileName", name), ("Offset", 4096), ("BufferSize", 4096))))).ToArray();
            Assert.Equal(data, back);
            // BitConverter.ToString gives upper-case hex pairs joined by dashes, the form the
            // service's hash must match.
            using (var md5 = MD5.Create())
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(data)), Result(Soap("MTOM.asmx", MtomNs, "CheckFileHash", ("FileName", name))));

            // A name that climbs out of the folder is answered with a SOAP fault carrying the
            // invalid-name message.
            XElement outside = Soap("MTOM.asmx", MtomNs, "AppendChunk", ("FileName", "..\\" + name), ("buffer", data), ("Offset", 0));
            Assert.Equal("Fault", outside.Name.LocalName);
            Assert.Contains("文件名无效", outside.Element("faultstring").Value);
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(Api.Api.Server, "..", name)));
            // GetFileSize and DownloadChunk refuse such names too, even the .\ form; the fault
            // element's Value includes its faultstring.
            Assert.Contains("文件名无效", Soap("MTOM.asmx", MtomNs, "GetFileSize", ("FileName", "..\\MTOM.asmx")).Value);
            Assert.Contains("文件名无效", Soap("MTOM.asmx", MtomNs, "DownloadChunk", ("FileName", ".\\MTOM.asmx"), ("Offset", 0), ("BufferSize", 9)).Value);

            Assert.Equal("102400", Result(Soap("MTOM.asmx", MtomNs, "GetMaxRequestLength")));
            // Test answers with text that parses as a date and time.
            Assert.True(DateTime.TryParse(Result(Soap("MTOM.asmx", MtomNs, "Test")), out _));
        }

        [Fact]
        public void WSTest_says_hello_and_processdata_answers_success()
        {
            Assert.Equal("Hello World", Result(Soap("WSTest.asmx", "http://tempuri.org/", "HelloWorld")));
            // Ref parameters are sent as ordinary elements, and their new values come back in the
            // response element.
            XElement answer = Soap("WSTest.asmx", "http://tempuri.org/", "processdata", ("username", "u"), ("password", "p"), ("cmdid", "1"),
                ("inputpara", "x"), ("refoutputpara", "o"), ("refreturn", 0), ("referrormsg", ""));
            Assert.Equal(("1", "成功"), (answer.Elements().Single(e => e.Name.LocalName == "refreturn").Value,
                answer.Elements().Single(e => e.Name.LocalName == "referrormsg").Value));
        }
    }
}
