/*
 * Answers payment-order queries sent as JSON in the ums shape. ProcessRequest reads the body, or
 * the URL-decoded query string when the body is empty, deserializes it, starts the reply from Copy
 * and looks up the order by OrderID and MerID to get the CID, amount and display text. The
 * request's Signature must equal one recomputed with system variable 3020 of that CID; the amount
 * and display text then go into the reply, which ResponseJson signs, writes and logs. Any failure
 * turns the reply into RespCode "01" with the error message.
 */
using Normetro.Frame.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public class umsapi : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            string req = "";
            // CID stays 1 until the order lookup succeeds, so the reply to an earlier failure is
            // signed and logged under CID 1.
            int CID = 1;
            ums js = new ums();
            ums jsout = new ums();
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(context.Request.InputStream);
                req = sr.ReadToEnd();
                sr.Close();
                if (req == null || req.Length == 0)
                {
                    req = context.Request.QueryString.ToString();
                    // An empty body together with an empty query string ends the request with no
                    // reply written.
                    if (req == null || req.Length == 0)
                        return;
                    req = context.Server.UrlDecode(req);
                }
                // Members missing from the JSON keep their initializers, such as RespCode "00",
                // RespMsg "OK" and AmtModify "0", and those values take part in the signature
                // check.
                js = JsonConvert.DeserializeObject<ums>(req);
                // The reply starts from the identifying fields only, so everything else in it
                // carries the defaults of the ums classes.
                jsout = js.Copy();
                var row = DB.ExecuteDataRow("tmpretail_getums", js.OrderInfo.OrderID, js.PayeeInfo.MerInfo.MerID);
                CID = Func.ConvertInt(row[0]);
                // The received signature is saved first because CreateSignature overwrites
                // Signature.
                string sign = js.Signature;
                js.CreateSignature(DB.GetSysVar(3020, CID));
                if (js.Signature != sign) Func.ThrowExp("签名错误");
                jsout.PayInfo.PayAmt = Func.ConvertStr(row[1]);
                jsout.OrderInfo.Query.QueryDisplay = Func.ConvertStr(row[2]);
                ResponseJson(CID, req, jsout);
            }
            catch (Exception ex)
            {
                // If parsing failed, jsout is still the fresh ums from above, so the error reply
                // holds only defaults plus this code and message.
                jsout.RespInfo.RespCode = "01";
                jsout.RespInfo.RespMsg = Func.GetErrMsg(ex);
                ResponseJson(CID, req, jsout);
            }

        }

        /// <summary>
        /// Signs after every reply field is set, so the signature covers the final RespCode and
        /// RespMsg; null members are left out of the JSON. If signing, writing or the first log
        /// call throws, a second log call stores the exception message in place of the reply, and a
        /// failure there is ignored.
        /// </summary>
        public void ResponseJson(int cid, string req, ums jsout)
        {
            string json;
            try
            {
                jsout.CreateSignature(DB.GetSysVar(3020, cid));
                json = JsonConvert.SerializeObject(jsout, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                HttpContext.Current.Response.ContentType = "application/json";
                HttpContext.Current.Response.Write(json);
                DB.ExecuteNonQuery("APILOG_ADD2", cid, req, json);
            }
            catch (Exception ex)
            {
                try
                { DB.ExecuteNonQuery("APILOG_ADD2", cid, req, ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// False tells ASP.NET not to reuse this handler instance for another request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// All data access in this handler goes through APIFunc.DB.
        /// </summary>
        public IDataProvider DB
        {
            get
            {
                return APIFunc.DB;
            }
        }
    }

    /// <summary>
    /// Request and reply body; nested objects are created up front, so Copy and CreateSignature can
    /// reach their members without null checks.
    /// </summary>
    public class ums
    {
        public string Signature;
        public ums_PayeeInfo PayeeInfo = new ums_PayeeInfo();
        public ums_TxnInfo TxnInfo = new ums_TxnInfo();
        public ums_PayInfo PayInfo = new ums_PayInfo();
        public ums_OrderInfo OrderInfo = new ums_OrderInfo();
        public ums_VerInfo VerInfo = new ums_VerInfo();
        public ums_RespInfo RespInfo = new ums_RespInfo();
        public ums_AcqInfo AcqInfo = new ums_AcqInfo();

        public string TxnNo;

        /// <summary>
        /// Copies version, transaction number, date, time and ID, acquirer, merchant, sub-merchant,
        /// terminal and order IDs; amounts, token, order types, query text and response fields are
        /// not copied.
        /// </summary>
        public ums Copy()
        {
            ums rt = new ums();
            ums sc = this;
            rt.VerInfo.VerInter = sc.VerInfo.VerInter;
            rt.TxnNo = sc.TxnNo;
            rt.TxnInfo.TxnDate = sc.TxnInfo.TxnDate;
            rt.TxnInfo.TxnTime = sc.TxnInfo.TxnTime;
            rt.TxnInfo.TxnID = sc.TxnInfo.TxnID;
            rt.AcqInfo.AcqID = sc.AcqInfo.AcqID;
            rt.PayeeInfo.MerInfo.MerID = sc.PayeeInfo.MerInfo.MerID;
            rt.PayeeInfo.MerInfo.SubMerID = sc.PayeeInfo.MerInfo.SubMerID;
            rt.PayeeInfo.TermInfo.TermID = sc.PayeeInfo.TermInfo.TermID;
            rt.OrderInfo.OrderID = sc.OrderInfo.OrderID;
            return rt;
        }

        /// <summary>
        /// Only non-null fields are signed, sorted by SortedDictionary's default string comparer
        /// and joined as key=value&amp;, with key=&lt;key&gt; appended. If only MerID "M1" and
        /// TxnNo "7" were set, key "k" gives "MerID=M1&amp;TxnNo=7&amp;key=k". The UTF-8 MD5 hash
        /// is Base64-encoded and upper-cased into Signature, which is never part of its own input.
        /// </summary>
        public void CreateSignature(string key)
        {
            SortedDictionary<string, object> sd = new SortedDictionary<string, object>();
            if (PayeeInfo.TermInfo.TermID != null)
                sd.Add("TermID", PayeeInfo.TermInfo.TermID);
            if (PayeeInfo.MerInfo.MerID != null)
                sd.Add("MerID", PayeeInfo.MerInfo.MerID);
            if (PayeeInfo.MerInfo.SubMerID != null)
                sd.Add("SubMerID", PayeeInfo.MerInfo.SubMerID);
            if (AcqInfo.AcqID != null)
                sd.Add("AcqID", AcqInfo.AcqID);
            if (TxnInfo.TxnDate != null)
                sd.Add("TxnDate", TxnInfo.TxnDate);
            if (TxnInfo.TxnTime != null)
                sd.Add("TxnTime", TxnInfo.TxnTime);
            if (TxnInfo.TxnID != null)
                sd.Add("TxnID", TxnInfo.TxnID);
            if (PayInfo.PayAmt != null)
                sd.Add("PayAmt", PayInfo.PayAmt);
            if (PayInfo.AmtModify != null)
                sd.Add("AmtModify", PayInfo.AmtModify);
            if (OrderInfo.OrderID != null)
                sd.Add("OrderID", OrderInfo.OrderID);
            if (OrderInfo.OrderPayType != null)
                sd.Add("OrderPayType", OrderInfo.OrderPayType);
            if (OrderInfo.OrderType != null)
                sd.Add("OrderType", OrderInfo.OrderType);
            if (OrderInfo.Token != null)
                sd.Add("Token", OrderInfo.Token);
            if (VerInfo.VerInter != null)
                sd.Add("VerInter", VerInfo.VerInter);
            if (RespInfo.RespCode != null)
                sd.Add("RespCode", RespInfo.RespCode);
            if (RespInfo.RespMsg != null)
                sd.Add("RespMsg", RespInfo.RespMsg);
            if (TxnNo != null)
                sd.Add("TxnNo", TxnNo);
            if(OrderInfo.Query.QueryDisplay!=null)
                sd.Add("QueryDisplay", OrderInfo.Query.QueryDisplay);
            string stringBase = "";
            //多个参数循环
            foreach (KeyValuePair<string, object> entry in sd)
            {
                stringBase += entry.Key + "=" + entry.Value + "&";
            }
            stringBase = stringBase + "key=" + key;
            MD5 md5 = MD5.Create();
            byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(stringBase));
            this.Signature = Convert.ToBase64String(bytes).ToUpper();
        }

        /// <summary>
        /// Writes each byte from start as two upper-case hex digits, e.g. bytes 0x1A and 0xF0 give
        /// "1AF0". A range past the array end is cut short, but the result keeps length * 2
        /// characters, with the rest left as '\0'.
        /// </summary>
        public string bcd2str(byte[] bytes, int start, int length)
        {
            int end = 0;
            if ((start + length) > bytes.Length)
                end = bytes.Length;
            else
                end = start + length;//赋值
            char[] temp = new char[length * 2];
            char val;
            for (int i = start; i < end; i++)
            {
                val = (char)((bytes[i] & 0xF0) >> 4 & 0x0F);
                temp[(i - start) * 2] = (char)(val > 9 ? val + 'A' - 10 : val + '0');
                val = (char)(bytes[i] & 0x0F);
                temp[(i - start) * 2 + 1] = (char)(val > 9 ? val + 'A' - 10 : val + '0');
            }
            return new String(temp);
        }
    }


    public class ums_PayeeInfo
    {
        public ums_PayeeInfo_TermInfo TermInfo = new ums_PayeeInfo_TermInfo();
        public ums_PayeeInfo_MerInfo MerInfo = new ums_PayeeInfo_MerInfo();
    }

    public class ums_PayeeInfo_TermInfo
    {
        public string TermID;
    }
    public class ums_PayeeInfo_MerInfo
    {
        public string SubMerID;
        public string MerID;
    }
    public class ums_AcqInfo
    {
        /// <summary>
        /// Default acquirer ID, kept when the request omits AcqID and signed like any other value.
        /// </summary>
        public string AcqID = "48021000";
    }
    public class ums_TxnInfo
    {
        public string TxnTime;
        public string TxnID;
        public string TxnDate;
    }

    public class ums_PayInfo
    {
        public string PayAmt;
        /// <summary>
        /// Copy does not copy this field, so every reply carries AmtModify "0" and it is always
        /// signed.
        /// </summary>
        public string AmtModify = "0";
    }

    public class ums_OrderInfo
    {
        public string OrderType;
        public string Token;
        public string OrderID;
        public string OrderPayType;
        public ums_OrderInfo_Query Query = new ums_OrderInfo_Query();

    }

    public class ums_OrderInfo_Query
    {
        public string QueryDisplay;
    }

    public class ums_VerInfo
    {

        public string VerInter;
    }

    public class ums_RespInfo
    {
        /// <summary>
        /// Success values by default; the catch in ProcessRequest replaces them with "01" and the
        /// error text.
        /// </summary>
        public string RespCode = "00";
        public string RespMsg = "OK";
    }

}
