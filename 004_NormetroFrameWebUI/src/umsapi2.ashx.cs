/*
 * Handles signed payment notifications. The JSON request is read from the body, or from the
 * URL-decoded query string when the body is empty. The handler finds the company id for the order
 * and merchant and verifies the signature with that company's key. It then records the transaction
 * and replies with the request echoed back and signed again. Every reply, whether success or
 * error, is also logged with the original request text.
 */
using System;
using System.Web;
using Normetro.Frame.Common;
using System.IO;
using Newtonsoft.Json;

namespace Normetro.Frame.WebUI
{
    public class umsapi2 : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            string req = "";
            // `cid` starts at 1, so an error raised before the lookup is signed and logged under
            // company 1.
            int cid = 1;
            ums request = new ums();//请求
            ums jso = new ums();//返回
            try
            {
                StreamReader stream = new StreamReader(context.Request.InputStream);
                req = stream.ReadToEnd();
                stream.Close();
                if (req == null || req.Length == 0)
                {
                    req = context.Request.QueryString.ToString();
                    if (req == null || req.Length == 0) return;
                    req = context.Server.UrlDecode(req);
                }
                //完成接口处理，同时记录日志
                request = Newtonsoft.Json.JsonConvert.DeserializeObject<ums>(req);
                // The reply starts as a copy of the request, so it echoes the request's fields.
                jso = request.Copy();
                // The company id comes from the order id and merchant id, and that id decides
                // which key `GetSysVar` returns for the signature.
                cid = Func.ConvertInt(DB.ExecuteScalar("tmpretail_getums", request.OrderInfo.OrderID, request.PayeeInfo.MerInfo.MerID));
                string sign = request.Signature;
                // `CreateSignature` overwrites `request.Signature`, which is why the received
                // value is saved in `sign` first. A mismatch throws and is answered as an error.
                request.CreateSignature(DB.GetSysVar(3020, cid));
                if (request.Signature != sign) Func.ThrowExp("签名错误");
                // The transaction id and terminal id are stored against the order. The returned
                // value becomes the `cid` used to sign and log the reply.
                cid = Func.ConvertInt(DB.ExecuteScalar("tmpretail_setums", request.OrderInfo.OrderID, request.TxnInfo.TxnID, request.PayeeInfo.TermInfo.TermID));
                ResponseJson(cid, req, jso);
            }
            catch (Exception ex)
            {
                // The code "01" marks a failure. The rest of the reply is whatever had been copied
                // from the request by then.
                jso.RespInfo.RespCode = "01";
                jso.RespInfo.RespMsg = Func.GetErrMsg(ex);
                ResponseJson(cid, req, jso);
            }
        }
        public void ResponseJson(int cid, string req, ums jsout)
        {
            string str;
            try
            {
                // The reply is signed with the same company key used to check the request. Null
                // fields are left out of the JSON.
                jsout.CreateSignature(DB.GetSysVar(3020, cid));//生成数字签名
                str = Newtonsoft.Json.JsonConvert.SerializeObject(jsout, Formatting.Indented,
                           new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                HttpContext.Current.Response.ContentType = "application/json";
                HttpContext.Current.Response.Write(str);
                DB.ExecuteNonQuery("APILOG_ADD2", cid, req, str);
            }
            catch (Exception ex)
            {
                // If signing, writing or logging fails, only the exception message is logged, and
                // any failure of that logging is ignored.
                try { DB.ExecuteNonQuery("APILOG_ADD2", cid, req, ex.Message); }
                catch { }
            }
        }
        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        public IDataProvider DB
        {
            get
            {
                return APIFunc.DB;
            }
        }
    }
}
