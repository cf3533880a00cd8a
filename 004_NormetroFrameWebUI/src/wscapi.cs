/*
 * Serves a shop mini-program's HTTP API and the payment notifications that come back to it.
 * ProcessRequest routes by content type: XML bodies go to PayNotify, form posts go to
 * PayNotifyVsp, and an "upload" api goes to APIFunc.Upload. Any other request is read as JSON from
 * the body or the query string. GetCid adds the company fields, APIFunc.Request turns the request
 * into an XmlDocument, and the "api" node picks the handler whose JsonData is written back. Order
 * creation runs a stored procedure, then EPay picks the VSP or WX payment path per store through
 * IsVsp. Query and notification paths all go through wsc_orderQuery, and Redis caches configs,
 * stock, goods and favourites under keys prefixed with the company code.
 */
using System;
using System.Web;
using System.Web.Services;
using Normetro.Frame.Common;
using System.Data;
using LitJson;
using System.Xml;
using System.Collections.Generic;
using Normetro.Frame.WinUI;
using System.Web.SessionState;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json.Linq;
using log4net;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// IsReusable is false, so ASP.NET builds one instance per request; the only state shared
    /// between requests is the static logger, the static lock and the Redis and database data.
    /// </summary>
    public class wscapi : IHttpHandler
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(wscapi));
        /// <summary>
        /// Static, so it serializes withdrawals only inside one worker process: two wsc_wxtransfer
        /// calls there cannot both pass the balance check before either transfer is recorded.
        /// </summary>
        public static readonly object TransferLock = new object();
        /// <summary>
        /// The order of the checks matters: both notification handlers read the raw InputStream
        /// themselves, so the content type must be tested before the body is consumed below.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Created before the try so that the catch block can still fill code and msg when the
            // failure happens before any handler has produced a result.
            JsonData jsout = new JsonData();
            // Declared outside the try so that the catch can log the raw request text, or an empty
            // string if the failure came before the body was read.
            string strin = "";
            try
            {
                // The content-type match is exact, so "text/xml; charset=utf-8" does not match
                // here and falls through to JSON parsing.
                if (context.Request.ContentType == "text/xml")
                {
                    PayNotify(context); return;
                }
                else if (context.Request.ContentType == "application/x-www-form-urlencoded")
                {
                    PayNotifyVsp(context); return;
                }
                // The Request indexer searches the query string, form fields, cookies and server
                // variables, so "api=upload" can come from any of them; the upload path skips the
                // JSON body entirely.
                if ("upload".Equals(context.Request["api"]))
                {
                    ResponseJson(APIFunc.Upload(context, this)); return;
                }
                StreamReader stream = new StreamReader(context.Request.InputStream);
                strin = stream.ReadToEnd();
                stream.Close();
                // Falls back to the query string when the body is empty. QueryString.ToString()
                // returns the URL-encoded form, which is why the text is decoded before it is
                // parsed as JSON.
                if (strin == null || strin.Length == 0)
                {
                    strin = context.Request.QueryString.ToString();
                    // With neither a body nor a query string, the request ends without any
                    // response body being written.
                    if (strin == null || strin.Length == 0) return;
                    strin = context.Server.UrlDecode(strin);
                }
                if (strin == null || strin.Length == 0) return;
                // Text that is not valid JSON throws here and ends in the catch block's code "-1"
                // reply.
                JsonData jsin = JsonMapper.ToObject(strin);
                // Besides returning the company code, GetCid writes cid, ccode, secret and
                // cliend_id into jsin, so APIFunc.Request sees them when it builds the XML.
                string ccode = GetCid(jsin);
                // Item1 is the XML form of the request and Item2 a prefilled reply. Item3 decides
                // whether the api switch runs; when it is false, Item2 is written back unchanged.
                Tuple<XmlDocument, JsonData, bool> reqdata = APIFunc.Request(jsin, false);
                XmlDocument xmlin = reqdata.Item1;
                jsout = reqdata.Item2;
                if (reqdata.Item3)
                {
                    switch (GetXmlStr(xmlin, "api"))
                    {
                        // Runs under TransferLock so the balance read and the transfer record in
                        // wsc_wxtransfer happen as one step within this process.
                        case "wsc_wxtransfer": lock (TransferLock) jsout = wsc_wxtransfer(xmlin); break;
                        case "wsc_immediatePay": jsout = wsc_immediatePay(xmlin); break;
                        case "wsc_orderQuery":
                            jsout = wsc_orderQuery(xmlin);
                            // Runs after the query to notify staff about the order; it catches and
                            // logs its own errors, so the query result is still returned.
                            wsc_order_task(ccode, jsout);
                            break;
                        case "wsc_wxpay": jsout = wsc_wxpay(xmlin); break;
                        // Uses the same query method, but with the "wsc_wxpayQuery" procedure
                        // family instead of the default one.
                        case "wsc_wxpayQuery": jsout = wsc_orderQuery(xmlin, "wsc_wxpayQuery"); break;
                        case "wsc_orderAdd": jsout = wsc_orderAdd(xmlin); break;
                        case "wsc_collectAdd": jsout = wsc_collectAdd(xmlin, jsin); break;
                        case "wsc_collectDel": jsout = wsc_collectDel(xmlin); break;
                        case "wsc_goods": jsout = wsc_goods(xmlin); break;
                        case "wsc_userInfo": jsout = wsc_userInfo(xmlin); break;
                        case "wsc_userAdd": jsout = wsc_userAdd(xmlin); break;
                        case "wsc_getDelivery": jsout = wsc_getDelivery(xmlin); break;
                        case "wsc_removeCache":
                            // The key is the company code joined to a client-supplied cachekey, so
                            // a client can only clear keys under its own company prefix. The reply
                            // is left as APIFunc.Request prefilled it.
                            string key = ccode + "_" + GetJsonVal(jsin, "cachekey");
                            if (RedisHelper.Exists(key)) RedisHelper.Remove(key);
                            break;
                        case "wsc_decryptData": jsout["data"] = WXHelper.DecryptData(GetXmlStr(xmlin, "encryptedData"), GetXmlStr(xmlin, "sessionKey"), GetXmlStr(xmlin, "iv")); break;
                        case "wsc_Encrypt": jsout["data"] = Func.EncryptImp(GetXmlStr(xmlin, "str")); break;
                        case "wsc_token": jsout["data"] = APIFunc.GetWscToken(ccode); break;
                        case "wsc_acode":
                            string token = APIFunc.GetWscToken(ccode);
                            // getwxacode returns a file path. Only its name is kept and appended
                            // after the caller's url and "local/": url "U/" with file "a.png"
                            // gives "U/local/a.png".
                            FileInfo file = new FileInfo(Func.getwxacode(token, GetXmlStr(xmlin, "param"), GetXmlStr(xmlin, "file")));
                            jsout["data"] = GetXmlStr(xmlin, "url") + "local/" + file.Name;
                            break;
                        case "wsc_addcard":
                            // Forwards the whole incoming JSON to the CRM endpoint. CrmPost
                            // overwrites access_token and drops url on that object before posting
                            // it.
                            jsout = CrmPost(jsin);
                            break;
                        case "wsc_liveroom":
                            jsout["LiveInfo"] = wsc_liveroom(xmlin);
                            break;
                        case "wsc_wdgposter":
                            jsout["PosterUrl"] = wsc_wdgposter(xmlin);
                            break;
                        default:
                            // An unknown api name throws, and the catch below turns it into a code
                            // "-1" reply that contains the name.
                            Func.ThrowExp("缺少查询类型 " + GetXmlStr(xmlin, "api")); break;
                    }
                }
                ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                // Logs the full raw request next to the exception message, so a failed request can
                // be replayed from the log.
                log.Warn("微商城 接口异常：" + ex.Message + "\r\n请求数据：" + strin);
                jsout["code"] = "-1";
                jsout["msg"] = Func.GetErrMsg(ex);
                ResponseJson(jsout);
            }
        }
        /// <summary>
        /// Builds or reuses a share poster for a staff member. The VIP's mobile must match an
        /// employee of the same company; when several match, the highest employee id wins. The file
        /// name depends only on employee and style, so a poster drawn once is reused whatever
        /// imgurl or fprice later requests carry.
        /// </summary>
        public string wsc_wdgposter(XmlDocument xmlin)
        {
            string cid = GetXmlStr(xmlin, "cid");
            string ccode = GetXmlStr(xmlin, "ccode");
            string vipid = GetXmlStr(xmlin, "vipid");
            string styleid = GetXmlStr(xmlin, "styleid");
            string imgurl = GetXmlStr(xmlin, "imgurl");
            string fprice = GetXmlStr(xmlin, "fprice");
            string empid = DB.ExecuteScalarStr("select max(a.id) from defemp a, defvip b where a.cid=b.cid and a.cid=:1 and a.mobil=b.mobil and b.id=:2", cid, vipid);
            // Without a matching employee the poster is refused, so only VIPs who are also staff
            // members get a result.
            if (Func.IsNull(empid)) Func.ThrowExp("本功能仅对微导购开放");
            string rootFolder = GetRootPath();
            // With root R, ccode C1, empid 7 and styleid 9, the file is
            // R\Server\C1\WdgPoster\7_9.jpg; the URL returned below mirrors this path under the
            // caller's url.
            string path = string.Format("{0}\\Server\\{1}\\WdgPoster\\{2}_{3}.jpg", rootFolder, ccode, empid, styleid);
            if (!Func.ExistsFile(path))
            {
                DataRow dr = DB.ExecuteDataRowStr("select a.empname, a.qyavatar, a.qyqr_code, b.wsname, b.dprice from defemp a,defstyle b where a.id=:1 and b.id=:2", empid, styleid);
                // The QR code is shrunk to 200×200 and the avatar to 120×120 before drawing. This
                // DataRow assumes the style exists; a missing row fails here and is reported as
                // code -1.
                Func.DrawWdgPoster(Func.GetImageUrl(imgurl), Func.ReduceImage(dr["qyqr_code"].ToString(),200,200), Func.ReduceImage(dr["qyavatar"].ToString(), 120, 120),
                    dr["empname"].ToString(), dr["wsname"].ToString(), dr["dprice"].ToString(), fprice, path);
            }
            return string.Format("{0}/Server/{1}/WdgPoster/{2}_{3}.jpg", GetXmlStr(xmlin, "url"), ccode, empid, styleid);
        }
        /// <summary>
        /// Appends file directly to the mapped application root without adding a separator; a null
        /// file leaves just the root path, because concatenating null adds nothing.
        /// </summary>
        public static string GetRootPath(string file = null)
        {
            HttpContext context = HttpContext.Current;
            return context.Server.MapPath(context.Request.ApplicationPath.ToString()) + file;
        }
        //订单异步通知
        public void wsc_order_task(string ccode, JsonData js)
        {
            try
            {
                string orderid = GetJsonVal(js, "orderid");
                DataTable dt = DB.ExecuteDataTable("wsc_order_task", orderid);
                QYSendMsg(ccode, dt);
            }
            catch (Exception ex)
            { 
                log.Warn("wsc_order_task = " + ex.Message);
            }
        }
        /// <summary>
        /// Fetches up to 100 live rooms from WeChat's getliveinfo endpoint and flattens each room
        /// into one object. Room fields become upper-case keys, and at most three goods per room
        /// become GOOD_n_FIELD keys. The list is cached per company and api with lifetime argument
        /// 5.
        /// </summary>
        public JsonData wsc_liveroom(XmlDocument xmlin)
        {
            string api = GetXmlStr(xmlin, "api");
            string ccode = GetXmlStr(xmlin, "ccode");
            string cacheKey = ccode + "_" + api;
            if (!RedisHelper.Exists(cacheKey))
            {
                JsonData list = new JsonData();
                list.SetJsonType(JsonType.Array);
                JsonData data = route.Post("https://api.weixin.qq.com/wxa/business/getliveinfo",
                    APIFunc.GetWscToken(ccode), "{\"start\":" + 0 + ",\"limit\":100}");
                // A failed WeChat reply is logged in full at debug level, then its errmsg is
                // thrown to the caller.
                if (!Func.QySuccess(data))
                {
                    log.Debug(data.ToJson());
                    Func.ThrowExp(route.GetJsonVal(data, "errmsg"));
                }
                int room_num = data["room_info"].Count;

                string[] info_set = { "name", "roomid", "cover_img", "share_img", "live_status", "start_time", "end_time", "anchor_name" };//特定根节点结构
                string[] goods_set = { "cover_img", "url", "name", "price", "price2", "price_type" };//子节点结构
                for (int i = 0; i < room_num; i++)
                {
                    JsonData room_info = data["room_info"][i];
                    JsonData item = new JsonData();
                    foreach (string word in info_set)
                    {
                        item[word.ToUpper()] = route.GetJsonVal(room_info, word);
                    }
                    int goods = room_info["goods"].Count;
                    // Caps the goods at three per room; a room with five goods yields only GOOD_1
                    // to GOOD_3 keys.
                    goods = goods > 3 ? 3 : goods;
                    for (int goods_i = 0; goods_i < goods; goods_i++)
                    {
                        JsonData goods_item = room_info["goods"][goods_i];
                        JsonData goods_it = new JsonData();
                        foreach (string word in goods_set)
                        {
                            // For the first goods item and the field "cover_img" this builds
                            // "GOOD_1_COVER_IMG".
                            string k = "GOOD_" + (goods_i + 1) + "_" + word.ToUpper();
                            item[k] = route.GetJsonVal(goods_item, word);
                            if (word.Equals("price"))
                                item[k] = (Func.ConvertMoney(item[k].ToString()) / 100).ConvertStr();
                        }
                    }
                    list.Add(item);
                }
                RedisHelper.Add(cacheKey, JsonMapper.ToJson(list), 5);
            }
            // The result is always read back from Redis, so a freshly built list and a cached one
            // reach the caller through the same serialization.
            return JsonMapper.ToObject(RedisHelper.GetStr(cacheKey));
        }
        /// <summary>
        /// Builds a minimal CRM request from an api name and a company code. query is added only
        /// when it is not null or empty.
        /// </summary>
        public static JsonData CrmPost(string api, string ccode, string query = null)
        {
            JsonData js = new JsonData();
            js["api"] = api;
            js["ccode"] = ccode;
            if (!Func.IsNull(query)) js["query"] = query;
            return CrmPost(js);
        }
        /// <summary>
        /// Mutates the object it is given: access_token is set to the company code and url is
        /// removed before posting. A missing ccode makes the indexer on the next line throw.
        /// </summary>
        public static JsonData CrmPost(JsonData jsin)
        {
            string ccode = jsin["ccode"].ToString();
            jsin["access_token"] = ccode;
            APIFunc.DelJsonVal(jsin, "url");
            return JsonMapper.ToObject(APITest.PostHttpJS(JsonMapper.ToJson(jsin), GetCrmUrl(ccode), "application/json"));
        }
        /// <summary>
        /// The CRM base URL comes from a company parameter row and is cached per company code with
        /// "/route.ashx" appended. No lifetime is passed, and an empty parameter value would cache
        /// just "/route.ashx".
        /// </summary>
        public static string GetCrmUrl(string ccode)
        {
            string cacheKey = ccode + "_CrmUrl";
            if (!RedisHelper.Exists(cacheKey))
            {
                string url = APIFunc.DB.ExecuteScalarStr("select a.parmvalue from sysparm a, syscompany b where a.cid=b.id and a.parmcode=4810 and b.companycode=:1", ccode);
                RedisHelper.Add(cacheKey, url + "/route.ashx");
            }
            return RedisHelper.GetStr(cacheKey);
        }
        /// <summary>
        /// Handles the VSP payment notification posted as a form. Only trxstatus "0000" leads to an
        /// order query; any other status throws and is answered with the exception text.
        /// </summary>
        public void PayNotifyVsp(HttpContext context)
        {
            try
            {
                StreamReader stream = new StreamReader(context.Request.InputStream);
                string strin = stream.ReadToEnd();
                JsonData data = new JsonData();
                string status = context.Request["trxstatus"];
                if (status == "0000")
                {  //交易成功
                    // trxreserved carries "attach,appid,vipid" as built in EPay_VSP. With fewer
                    // than three parts the indexing throws, and the exception message becomes the
                    // reply.
                    string[] param = HttpUtility.UrlDecode(context.Request["trxreserved"]).Split(',');
                    string attach = param[0];
                    data["appid"] = param[1];
                    data["vipid"] = param[2];
                    data["order_no"] = context.Request["cusorderid"];
                    // Resolves cid and ccode from appid. The order procedures and the per-store
                    // payment config keys need both.
                    GetCid(data);
                    // The first two characters are the order tag and the rest is the store id:
                    // attach "WS12" gives tag "WS", store 12 and the "wsc_orderQuery" procedures.
                    // Any other tag selects "wsc_wxpayQuery".
                    data["attach"] = attach.Substring(0, 2); ;
                    data["storeid"] = attach.Substring(2);
                    string api = attach.StartsWith("WS") ? "wsc_orderQuery" : "wsc_wxpayQuery";
                    XmlDocument xmlin = Func.JSON2XML(data);
                    JsonData retdata = wsc_orderQuery(xmlin, api);
                    // "success" is written once the query returns, whatever trade state it
                    // reports.
                    context.Response.Write("success");
                }
                else Func.ThrowExp("trxstatus = " + status);
            }
            catch (Exception ex)
            {
                log.Warn("微商城通联支付回调异常：" + ex.Message);
                context.Response.Write(ex.Message);
            }
        }
        /// <summary>
        /// Handles the WeChat Pay XML notification by re-querying the order instead of trusting the
        /// posted result. The reply's return_code is the queried trade state, so only a confirmed
        /// payment answers SUCCESS.
        /// </summary>
        public void PayNotify(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            string notify_xml = "<xml><return_code><![CDATA[{0}]]></return_code><return_msg><![CDATA[{1}]]></return_msg></xml>";
            try
            {
                Stream stream = HttpContext.Current.Request.InputStream;
                // Reads the whole body in one Read call sized by the stream length, then decodes
                // it as UTF-8.
                byte[] byteArray = new byte[stream.Length];
                stream.Read(byteArray, 0, (int)stream.Length);
                string notify_msg = System.Text.Encoding.UTF8.GetString(byteArray);
                XmlDocument doc = new XmlDocument();
                // Clearing XmlResolver stops LoadXml from fetching external DTDs or entities named
                // in the posted document.
                doc.XmlResolver = null;
                doc.LoadXml(notify_msg);
                // LastChild is taken as the notification's root element, since the payload is a
                // single <xml> element.
                XmlNode root = doc.LastChild;
                JsonData data = new JsonData();
                data["appid"] = root.SelectSingleNode("appid").InnerText;
                data["order_no"] = root.SelectSingleNode("out_trade_no").InnerText;
                GetCid(data);
                // Uses a vipid node when the notification carries one; otherwise the VIP is found
                // by company and mini-program openid.
                if (root.SelectSingleNode("vipid") != null)
                    data["vipid"] = root.SelectSingleNode("vipid").InnerText;
                else
                    data["vipid"] = DB.ExecuteScalarStr("select id from defvip where cid=:1 and applet_openid=:2", data["cid"].ToString(), root.SelectSingleNode("openid").InnerText);
                // Same tag-plus-store convention as PayNotifyVsp; the value comes from the attach
                // that EPay sent with the order.
                string attach = root.SelectSingleNode("attach").InnerText;
                data["attach"] = attach.Substring(0, 2); ;
                data["storeid"] = attach.Substring(2);
                string api = attach.StartsWith("WS") ? "wsc_orderQuery" : "wsc_wxpayQuery";
                XmlDocument xmlin = Func.JSON2XML(data);
                JsonData retdata = wsc_orderQuery(xmlin, api);
                string return_code = GetJsonVal(retdata["data"], "trade_state");//return_code是接口返回的SUCCESS，trade_state是微信支付结果单独应用(支付结果单独回调)，避免成功了再次回调
                string return_msg = GetJsonVal(retdata["data"], "trade_state_desc");
                // A query reply of "SUCCESS" is answered with msg "OK". States such as "NOTPAY"
                // are echoed back as the return code with their description.
                if (return_code == "SUCCESS") return_msg = "OK";
                context.Response.Write(string.Format(notify_xml, return_code, return_msg));
            }
            catch (Exception ex)
            {
                log.Warn("微商城支付回调异常：" + ex.Message);
                context.Response.Write(string.Format(notify_xml, "FAIL", ex.Message));
            }
        }
        #region 微信提现
        /// <summary>
        /// Pays a VIP's rebate balance out through a WeChat transfer. The balance is computed in
        /// SQL as (mdin-mdout)*100, so it is compared in the same hundredth unit as amount: mdin 50
        /// and mdout 20 give 3000, so an amount of 3500 is refused. The VIP row must match both
        /// vipid and openid.
        /// </summary>
        private JsonData wsc_wxtransfer(XmlDocument xmlin)
        {
            string balance = DB.ExecuteScalarStr("select (mdin-mdout)*100 from defvip where id=:1 and applet_openid=:2", GetXmlStr(xmlin, "vipid"), GetXmlStr(xmlin, "openid"));
            string amount = GetXmlStr(xmlin, "amount");
            if (Func.ConvertInt(amount) > Func.ConvertInt(balance))
            {
                Func.ThrowExp("可提现金额不足");
            }
            // Stores on the VSP passway have no withdrawal path, so they are refused before any
            // transfer is attempted.
            if (IsVsp(xmlin))
                Func.ThrowExp("通联支付没有提现接口");
            WxPayData data = new WxPayData();
            data.SetValue("openid", GetXmlStr(xmlin, "openid"));
            data.SetValue("amount", amount);
            data.SetValue("desc", "返利提现");
            WxPayConfig config = WxPayConfig(xmlin);
            var transfer = config.Transfers(data);
            if (!transfer.Success) Func.ThrowExp(transfer.ErrMsg);
            // The transfer's trade number, payment number and time are added to the request XML.
            // The "wsc_wxtransfer" procedure then records the withdrawal from that XML, and this
            // happens only after the transfer has succeeded.
            AddXmlNode(xmlin, "masterid", transfer.GetValue("partner_trade_no"));
            AddXmlNode(xmlin, "orderid", transfer.GetValue("payment_no"));
            AddXmlNode(xmlin, "time", transfer.GetValue("payment_time"));
            DB.ExecuteNonQuery("wsc_wxtransfer", xmlin);
            return returnData(null);
        }
        #endregion
        #region 平台代客下单
        /// <summary>
        /// Places an order on a customer's behalf through the "wsc_immediatePay" procedure. If the
        /// returned row has a storeid column, it replaces the request's storeid node, so IsVsp and
        /// the payment configs use the order's store. That node must already exist in the request.
        /// </summary>
        private JsonData wsc_immediatePay(XmlDocument xmlin)
        {
            DataRow dr = DB.ExecuteDataRow("wsc_immediatePay", xmlin);
            if (dr.Table.Columns.Contains("storeid")) xmlin.LastChild.SelectSingleNode("storeid").InnerText = dr["storeid"].ToString();
            return returnData(EPay(xmlin, dr));
        }
        #endregion
        #region 订单查询
        /// <summary>
        /// The proc+"Zero" procedure runs first (for example "wsc_orderQueryZero"). If it returns a
        /// row, the order is reported paid with a total of 0.00 and no payment provider is
        /// contacted; otherwise the store's passway picks the VSP or WX query.
        /// </summary>
        private JsonData wsc_orderQuery(XmlDocument xmlin, string proc = "wsc_orderQuery")
        {
            DataRow drZero = DB.ExecuteDataRow(proc + "Zero", xmlin);
            if (drZero != null)
            {
                JsonData jsonZero = new JsonData();
                jsonZero["code"] = "200";
                jsonZero["msg"] = "success";
                jsonZero["unionid"] = drZero["unionid"].ToString();
                jsonZero["orderid"] = drZero["ID"].ToString();
                jsonZero["selfcode"] = drZero["selfcode"].ToString();
                JsonData qdata = new JsonData();
                qdata["trade_state"] = "SUCCESS";
                qdata["trade_state_desc"] = "支付成功";
                qdata["out_trade_no"] = GetXmlStr(xmlin, "order_no");
                qdata["total_fee"] = "0.00";
                qdata["time_end"] = drZero["createtime"].ToString();
                jsonZero["data"] = qdata;
                return jsonZero;
            }
            if (IsVsp(xmlin))
                return EQuery_VSP(xmlin, proc);
            else
                return EQuery_WX(xmlin, proc);
        }
        /// <summary>
        /// Queries VSP by order number. On trxstatus "0000" the paid amount, a "VSP"-prefixed
        /// transaction id and the finish time are handed to the procedure. Any other status calls
        /// the same procedure with 0 and empty strings, so the order row is still returned, and the
        /// state is reported as USERPAYING with VSP's errmsg.
        /// </summary>
        private JsonData EQuery_VSP(XmlDocument xmlin, string proc)
        {
            string order_no = GetXmlStr(xmlin, "order_no");
            var config = VspPayConfig(xmlin);
            Dictionary<string, string> rs = config.query(order_no);
            if (rs["trxstatus"] == "0000")
            {//交易成功
                // trxamt is in hundredths, so 1990 becomes 19.90 before it is stored and returned.
                Decimal total_fee = (Func.ConvertMoney(rs["trxamt"]) / 100);
                string transaction_id = rs["trxid"];
                string time_end = rs["fintime"];
                DataRow dr = DB.ExecuteDataRow(proc, xmlin, total_fee, "VSP" + transaction_id, time_end);
                JsonData jsout = new JsonData();
                jsout["code"] = "200";
                jsout["msg"] = "success";
                jsout["unionid"] = dr["unionid"].ToString();
                jsout["orderid"] = dr["ID"].ToString();
                jsout["selfcode"] = dr["selfcode"].ToString();
                JsonData qdata = new JsonData();
                qdata["trade_state"] = "SUCCESS";
                qdata["trade_state_desc"] = "交易成功";
                qdata["out_trade_no"] = order_no;
                qdata["transaction_id"] = transaction_id;
                qdata["total_fee"] = total_fee.ToString();
                // Reshapes a 14-digit yyyyMMddHHmmss finish time into "yyyy/MM/dd HH:mm:ss"; a
                // shorter string makes Substring throw.
                qdata["time_end"] = time_end.Substring(0, 4) + '/' + time_end.Substring(4, 2) + '/' + time_end.Substring(6, 2) + ' '
                    + time_end.Substring(8, 2) + ':' + time_end.Substring(10, 2) + ':' + time_end.Substring(12, 2);
                jsout["data"] = qdata;
                return jsout;
            }
            else
            {
                DataRow dr = DB.ExecuteDataRow(proc, xmlin, 0, "", "");
                JsonData jsout = new JsonData();
                jsout["code"] = "200";
                jsout["msg"] = "success";
                jsout["unionid"] = dr["unionid"].ToString();
                jsout["orderid"] = dr["ID"].ToString();
                jsout["selfcode"] = dr["selfcode"].ToString();
                JsonData qdata = new JsonData();
                qdata["trade_state"] = "USERPAYING";
                qdata["trade_state_desc"] = rs["errmsg"];
                qdata["out_trade_no"] = order_no;
                qdata["transaction_id"] = "";
                qdata["total_fee"] = "0.00";
                qdata["time_end"] = dr["createtime"].ToString();
                jsout["data"] = qdata;
                return jsout;
            }
        }
        /// <summary>
        /// Queries WeChat Pay by out_trade_no. SUCCESS records the payment, and USERPAYING or
        /// NOTPAY record an unpaid check. A failed query, or one without trade_state, throws its
        /// ErrMsg.
        /// </summary>
        private JsonData EQuery_WX(XmlDocument xmlin, string proc)
        {
            string out_trade_no = GetXmlStr(xmlin, "order_no");
            WxPayData reqData = new WxPayData();
            reqData.SetValue("out_trade_no", out_trade_no);
            WxPayConfig config = WxPayConfig(xmlin);
            WxPayData rs = config.OrderQuery(reqData);
            if (rs.Success && rs.IsSet("trade_state"))
            { //提交成功
                string trade_state = rs.GetValue("trade_state").ToString();
                if (trade_state == "SUCCESS")
                { //交易成功
                    // total_fee comes back in hundredths, so 1990 is recorded as 19.90.
                    Decimal total_fee = (rs.GetMoney("total_fee") / 100);
                    string transaction_id = rs.GetValue("transaction_id").ToString();
                    string time_end = rs.GetValue("time_end").ToString();
                    DataRow dr = DB.ExecuteDataRow(proc, xmlin, total_fee, transaction_id, time_end);
                    JsonData jsout = new JsonData();
                    jsout["code"] = "200";
                    jsout["msg"] = "success";
                    jsout["unionid"] = dr["unionid"].ToString();
                    jsout["orderid"] = dr["ID"].ToString();
                    jsout["selfcode"] = dr["selfcode"].ToString();
                    JsonData qdata = new JsonData();
                    qdata["trade_state"] = trade_state;
                    qdata["trade_state_desc"] = rs.GetValue("trade_state_desc").ToString();
                    qdata["out_trade_no"] = out_trade_no;
                    qdata["transaction_id"] = transaction_id;
                    qdata["total_fee"] = total_fee.ToString();
                    qdata["time_end"] = time_end.Substring(0, 4) + '/' + time_end.Substring(4, 2) + '/' + time_end.Substring(6, 2) + ' '
                        + time_end.Substring(8, 2) + ':' + time_end.Substring(10, 2) + ':' + time_end.Substring(12, 2);
                    jsout["data"] = qdata;
                    return jsout;
                }
                else if (trade_state == "USERPAYING" || trade_state == "NOTPAY")
                {//支付中,未支付
                    DataRow dr = DB.ExecuteDataRow(proc, xmlin, 0, "", "");
                    JsonData jsout = new JsonData();
                    jsout["code"] = "200";
                    jsout["msg"] = "success";
                    jsout["unionid"] = dr["unionid"].ToString();
                    jsout["orderid"] = dr["ID"].ToString();
                    jsout["selfcode"] = dr["selfcode"].ToString();
                    JsonData qdata = new JsonData();
                    qdata["trade_state"] = trade_state;
                    qdata["trade_state_desc"] = rs.GetValue("trade_state_desc").ToString();
                    qdata["out_trade_no"] = out_trade_no;
                    qdata["transaction_id"] = "";
                    qdata["total_fee"] = "0.00";
                    qdata["time_end"] = dr["createtime"].ToString();
                    jsout["data"] = qdata;
                    return jsout;
                }
            }
            else Func.ThrowExp(rs.ErrMsg);
            // Reached for any other trade state that WeChat returns, such as a closed or refunded
            // order, and gives code "-1".
            return returnData(null, "-1", "未知错误");
        }
        #endregion
        #region 创建微信订单
        /// <summary>
        /// Creates the order in one transaction through the "wsc_wxpay" procedure; its first row
        /// must carry id, masterid, famount and the payment fields EPay reads. The payment block
        /// sits under "pay", and its data is null when the order total is zero.
        /// </summary>
        private JsonData wsc_wxpay(XmlDocument xmlin)
        {
            DataRow dr = DB.ExecuteTrans("wsc_wxpay", xmlin).Tables[0].Rows[0];
            JsonData pmain = new JsonData();
            pmain["id"] = dr["id"].ToString();
            pmain["order"] = dr["masterid"].ToString();
            pmain["famount"] = dr["famount"].ToString();
            DEBUG("wsc_wxpay 返回：" + dr.Table.DataSet.GetXml());
            JsonData jsPay = new JsonData();
            jsPay["code"] = "200";
            jsPay["msg"] = "success";
            jsPay["data"] = EPay(xmlin, dr);
            pmain["pay"] = jsPay;
            return returnData(pmain);
        }
        /// <summary>
        /// Same flow as wsc_wxpay, but with the "wsc_orderAdd" procedure and without the debug dump
        /// of the result set.
        /// </summary>
        private JsonData wsc_orderAdd(XmlDocument xmlin)
        {
            DataRow dr = DB.ExecuteTrans("wsc_orderAdd", xmlin).Tables[0].Rows[0];
            JsonData pmain = new JsonData();
            pmain["id"] = dr["id"].ToString();
            pmain["order"] = dr["masterid"].ToString();
            pmain["famount"] = dr["famount"].ToString();
            JsonData jsPay = new JsonData();
            jsPay["code"] = "200";
            jsPay["msg"] = "success";
            jsPay["data"] = EPay(xmlin, dr);
            pmain["pay"] = jsPay;
            return returnData(pmain);
        }
        /// <summary>
        /// Fixes the attach value that the notification handlers later split into tag and store. An
        /// existing attach has the store id appended ("XY" with store 12 gives "XY12"). Without
        /// one, a constant expression column "WS12" is added. An order total of zero or less
        /// returns null and starts no payment.
        /// </summary>
        private JsonData EPay(XmlDocument xmlin, DataRow dr)
        {
            if (dr.Table.Columns.Contains("attach"))
                dr["attach"] += GetXmlStr(xmlin, "storeid");//附加店铺ID
            else dr.Table.Columns.Add("attach", typeof(string), "'WS" + GetXmlStr(xmlin, "storeid") + "'");//附加订单AI_WEB_WSC
            if (Func.ConvertInt(dr["total_fee"]) <= 0) return null;//没有金额为0的订单 废弃
            if (IsVsp(xmlin))
                return EPay_VSP(xmlin, dr);
            else
                return EPay_WX(xmlin, dr);
        }
        /// <summary>
        /// Keeps one Redis hash per company that maps store id to passway. The whole hash is
        /// rebuilt when it is missing or lacks the store, and kept for lifetime argument 1440.
        /// Passway "1" means VSP; any other value means WX. A store still absent after the rebuild
        /// throws.
        /// </summary>
        private bool IsVsp(XmlDocument xmlin)
        {
            string storeid = GetXmlStr(xmlin, "storeid");
            string cacheKey = GetXmlStr(xmlin, "ccode") + "_EPay_IsVsp";
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (!RedisHelper.Exists(cacheKey) || RedisHelper.GetHash(cacheKey, storeid) == null)
            {
                if (RedisHelper.Exists(cacheKey))
                    RedisHelper.Remove(cacheKey);
                // The first column of each row is the store id and the second the passway; a
                // duplicate store id in the result makes Dictionary.Add throw.
                foreach (DataRow dr in DB.ExecuteDataTable("wsc_EPay_types", xmlin).Rows)
                    data.Add(dr[0].ToString(), dr[1].ToString());
                RedisHelper.AddHash(cacheKey, data, 1440);
            }
            string passway = RedisHelper.GetHash(cacheKey, storeid);
            if (passway == null)
            {
                Func.ThrowExp("店铺没有定义支付方式");
                return false;
            }
            else return passway == "1";
        }
        /// <summary>
        /// Sends a VSP payment with the amount as a whole number of hundredths. The reserved value
        /// "attach,appid,vipid" is what PayNotifyVsp splits on commas. A reply without payinfo
        /// throws its errmsg; otherwise payinfo is parsed as JSON and returned with the order
        /// number and total.
        /// </summary>
        private JsonData EPay_VSP(XmlDocument xmlin, DataRow dr)
        {
            string attach = dr["attach"].ToString() + "," +
                GetXmlStr(xmlin, "appid") + "," + GetXmlStr(xmlin, "vipid");
            VspPayConfig config = VspPayConfig(xmlin);
            Dictionary<string, string> rs = config.pay(Convert.ToInt64(dr["total_fee"]), dr["masterid"].ToString(), attach, GetXmlStr(xmlin, "openid"));
            if (!rs.ContainsKey("payinfo")) Func.ThrowExp(rs["errmsg"]);
            JsonData pdata = JsonMapper.ToObject(rs["payinfo"]);
            pdata["out_trade_no"] = dr["masterid"].ToString();
            pdata["total_fee"] = dr["total_fee"].ToString(); //DataRow的Table的DataSet被XML化处理过，ConvertInt重编码失败
            return pdata;
        }
        /// <summary>
        /// Places a JSAPI unified order with WeChat Pay, then builds the parameters the
        /// mini-program needs to open the payment. The signed string lists appId, nonceStr,
        /// package, signType and timeStamp in ASCII key order and ends with &amp;key=, as the
        /// payment signing rule requires. signType "MD5" tells the client how paySign was produced.
        /// </summary>
        private JsonData EPay_WX(XmlDocument xmlin, DataRow dr)
        {
            WxPayData data = new WxPayData();
            data.SetValue("body", "商品");
            data.SetValue("attach", dr["attach"]);
            data.SetValue("out_trade_no", dr["masterid"]);
            data.SetValue("total_fee", dr["total_fee"]);
            data.SetValue("time_start", dr["time_start"]);
            data.SetValue("time_expire", dr["time_expire"]);
            data.SetValue("goods_tag", "商品");
            data.SetValue("trade_type", "JSAPI");
            data.SetValue("openid", GetXmlStr(xmlin, "openid"));
            DEBUG("EPay_WX xmlin 请求：" + xmlin.OuterXml);
            WxPayConfig config = WxPayConfig(xmlin);
            DEBUG("EPay_WX UnifiedOrder 请求：" + data.ToXml());
            WxPayData uniOrder = config.UnifiedOrder(data);
            DEBUG("EPay_WX UnifiedOrder 返回：" + uniOrder.ToXml());
            if (!uniOrder.Success) Func.ThrowExp(uniOrder.ErrMsg);
            string appId = GetXmlStr(xmlin, "appid");
            string nonceStr = uniOrder.GetValue("nonce_str").ToString();
            // The client-side payment call takes the prepay id in the form "prepay_id=<id>", so
            // the prefix is part of the signed value.
            string package = "prepay_id=" + uniOrder.GetValue("prepay_id");
            string signType = "MD5";
            string timeStamp = config.GenerateTimeStamp();
            string str = string.Format("appId={0}&nonceStr={1}&package={2}&signType={3}&timeStamp={4}&key={5}", appId, nonceStr, package, signType, timeStamp, config.KEY);

            string paySign = APIFunc.GenerateSign(str);
            JsonData pdata = new JsonData();
            pdata["appId"] = appId;
            pdata["signType"] = signType;
            pdata["nonceStr"] = nonceStr;
            pdata["timeStamp"] = timeStamp;
            pdata["package"] = package;
            pdata["paySign"] = paySign;
            pdata["out_trade_no"] = dr["masterid"].ToString();
            pdata["total_fee"] = dr["total_fee"].ToString(); //DataRow的Table的DataSet被XML化处理过，ConvertInt重编码失败
            DEBUG("EPay_WX pdata 返回：" + pdata.ToJson());
            return pdata;
        }
        /// <summary>
        /// Caches the VSP config per company and store with lifetime argument 1440. NOTIFY_URL is
        /// the current request URL without its query string, so notifications return to this
        /// handler and are routed by content type. A cached config keeps the URL from the request
        /// that first built it.
        /// </summary>
        private VspPayConfig VspPayConfig(XmlDocument xmlin)
        {
            string cacheKey = GetXmlStr(xmlin, "ccode") + "_VspPayConfig_" + GetXmlStr(xmlin, "storeid");
            if (RedisHelper.Exists(cacheKey))
                return Newtonsoft.Json.JsonConvert.DeserializeObject<VspPayConfig>(RedisHelper.Get<string>(cacheKey));
            VspPayConfig config = new VspPayConfig(DB, GetXmlInt(xmlin, "storeid"), true, false);
            config.NOTIFY_URL = HttpContext.Current.Request.Url.AbsoluteUri;
            if (config.NOTIFY_URL.Contains("?"))
                config.NOTIFY_URL = config.NOTIFY_URL.Substring(0, config.NOTIFY_URL.IndexOf("?"));
            RedisHelper.Add(cacheKey, config.SerializeObject(), 1440);
            return config;
        }
        /// <summary>
        /// Same caching scheme as VspPayConfig, under a key ending in "_Cert"; a config read back
        /// from Redis is rebuilt by Newtonsoft deserialization, not by the constructor.
        /// </summary>
        private WxPayConfig WxPayConfig(XmlDocument xmlin)
        {
            string cacheKey = GetXmlStr(xmlin, "ccode") + "_WxPayConfig_" + GetXmlStr(xmlin, "storeid") + "_Cert";
            if (RedisHelper.Exists(cacheKey))
                return Newtonsoft.Json.JsonConvert.DeserializeObject<WxPayConfig>(RedisHelper.Get<string>(cacheKey));
            WxPayConfig config = new WxPayConfig(DB, GetXmlInt(xmlin, "storeid"), true, true, false);
            config.NOTIFY_URL = HttpContext.Current.Request.Url.AbsoluteUri;
            if (config.NOTIFY_URL.Contains("?"))
                config.NOTIFY_URL = config.NOTIFY_URL.Substring(0, config.NOTIFY_URL.IndexOf("?"));
            RedisHelper.Add(cacheKey, config.SerializeObject(), 1440);
            return config;
        }
        #endregion
        #region 收藏
        /// <summary>
        /// Adds a favourite through APIFunc.GetDataSet and takes the new record's ID from its data.
        /// The per-style favourite hash gets vipid → ID only if it already exists; otherwise
        /// wsc_goods builds the hash from the database on its next call.
        /// </summary>
        private JsonData wsc_collectAdd(XmlDocument xmlin, JsonData jsin)
        {
            string ccode = GetXmlStr(xmlin, "ccode");
            string vipid = GetXmlStr(xmlin, "vipid");
            string styleid = GetXmlStr(xmlin, "styleid");
            #region 收藏数量Redis
            string stylefav_key = string.Format("{0}_stylefav_{1}", ccode, styleid);
            #endregion
            JsonData js = APIFunc.GetDataSet(xmlin, 2, false, false, false);
            JsonData data = js["data"];
            #region 收藏数量Redis
            if (RedisHelper.Exists(stylefav_key))
                RedisHelper.AddHashItem(stylefav_key, vipid, data["ID"].ToString());
            #endregion
            QYSendMsg(ccode, data);
            return js;
        }
        /// <summary>
        /// Sends one CRM message for each row whose AGENTID is above zero. A table without an
        /// AGENTID column sends nothing, and QYOPENID and REMARK must exist whenever AGENTID does.
        /// </summary>
        private void QYSendMsg(string ccode, DataTable dt)
        {
            if (dt.Columns.Contains("AGENTID"))
            {
                //通知这三个节点
                foreach (DataRow dr in dt.Rows)
                {
                    int agentid = Func.ConvertInt(dr["AGENTID"]);
                    if (agentid > 0)
                        QYSendMsg(ccode, agentid, dr["QYOPENID"].ToString(), dr["REMARK"].ToString());
                }
            }
        }
        /// <summary>
        /// 通过企业微信发送消息，结果通知 AGENTID 
        /// </summary>
        /// <param name="ccode"></param>
        /// <param name="data"></param>
        private void QYSendMsg(string ccode, JsonData data)
        {
            if (Func.HasJsonVal(data, "AGENTID"))
            {
                //通知这三个节点
                int agentid = Func.ConvertInt(data["AGENTID"].ToString());
                if (agentid > 0)
                    QYSendMsg(ccode, agentid, data["QYOPENID"].ToString(), data["REMARK"].ToString());
            }
        }
        /// <summary>
        /// Wraps one notification as a "QYSendMsg" CRM request; the CRM reply is not inspected.
        /// </summary>
        private void QYSendMsg(string ccode, int agentid, string qyopenid, string remark)
        {
            JsonData js = new JsonData();
            js["api"] = "QYSendMsg";
            js["ccode"] = ccode;
            js["agentid"] = agentid;
            js["qyopenid"] = qyopenid;
            js["remark"] = remark;
            CrmPost(js);
        }
        /// <summary>
        /// Every collectid node anywhere in the request is deleted by the procedure, which returns
        /// the style id. That VIP's entry is then dropped from the style's favourite hash when the
        /// hash is cached.
        /// </summary>
        private JsonData wsc_collectDel(XmlDocument xmlin)
        {
            string ccode = GetXmlStr(xmlin, "ccode");
            string vipid = GetXmlStr(xmlin, "vipid");
            foreach (XmlNode node in xmlin.SelectNodes("//collectid"))
            {
                string collectid = node.InnerText;
                string styleid = DB.ExecuteScalar("wsc_collectDel", collectid);
                #region 收藏数量Redis
                string stylefav_key = string.Format("{0}_stylefav_{1}", ccode, styleid);
                if (RedisHelper.Exists(stylefav_key))
                    RedisHelper.RemoveHashItem(stylefav_key, vipid);
                #endregion
            }
            return returnData(null);
        }
        #endregion
        #region 商品详情
        /// <summary>
        /// Assembles goods detail in three cached layers: base goods data (lifetime argument 3),
        /// stock per pretype (5 seconds) and, when EXGNAME is set, exchange stock (also 5 seconds).
        /// These are merged into each size row, and the VIP's favourite flag is added last. The
        /// cached base object is changed only in memory, so Redis keeps the base data without the
        /// stock figures.
        /// </summary>
        private JsonData wsc_goods(XmlDocument xmlin)
        {
            JsonData js = null;
            string cid = GetXmlStr(xmlin, "cid");
            string ccode = GetXmlStr(xmlin, "ccode");
            string storeid = GetXmlStr(xmlin, "storeid");
            string viptypeid = GetXmlStr(xmlin, "viptypeid");
            string vipid = GetXmlStr(xmlin, "vipid");
            string styleid = GetXmlStr(xmlin, "styleid");
            string seckill = GetXmlStr(xmlin, "seckill");

            // For ccode C1, store 5, VIP type 2, style 99 and seckill 0 the key is
            // "C1_style_5_2_99_0". The stock key below adds "_<pretype>", and the exchange key
            // adds "_EXG" after that.
            string cacheKey = string.Format("{0}_style_{1}_{2}_{3}_{4}", ccode, storeid, viptypeid, styleid, seckill);
            if (RedisHelper.Exists(cacheKey))
                js = RedisHelper.Get(cacheKey);
            else
            {
                string str = APIFunc.GetDataSet(xmlin, 4, false, false, false).ToJson();
                RedisHelper.Add(cacheKey, str, 3);
                js = JsonMapper.ToObject(str);
            }
            string pretype = js["data"]["PRETYPE"].ToString();
            cacheKey = cacheKey + "_" + pretype; //已定商品未定商品是不一样的
                                       ///////////GoodsQty////////////////////////////////////////
            Dictionary<string, string> qtycan = new Dictionary<string, string>();
            if (RedisHelper.Exists(cacheKey))
            {
                qtycan = RedisHelper.Get<Dictionary<string, string>>(cacheKey);
            }
            else
            {
                // The pretype node stays in the XML, so the exchange query below also runs with
                // it, plus isexg=1.
                APIFunc.AddXmlNode(xmlin, "pretype", pretype);
                foreach (DataRow dr in DB.ExecuteDataTable("wsc_goodsqty", xmlin).Rows)
                {
                    qtycan.Add(dr[0].ToString(), dr[1].ToString());
                }
                RedisHelper.Add(cacheKey, qtycan, new TimeSpan(0, 0, 5));
            }
            Dictionary<string, string> qtyexg = new Dictionary<string, string>();
            string exgname = js["data"]["EXGNAME"].ToString();
            if (exgname.Length > 0)
            {
                cacheKey = cacheKey + "_EXG";
                if (RedisHelper.Exists(cacheKey))
                {
                    qtyexg = RedisHelper.Get<Dictionary<string, string>>(cacheKey);
                }
                else {
                    APIFunc.AddXmlNode(xmlin, "isexg", "1");
                    foreach (DataRow dr in DB.ExecuteDataTable("wsc_goodsqty", xmlin).Rows)
                    {
                        qtyexg.Add(dr[0].ToString(), dr[1].ToString());
                    }
                    RedisHelper.Add(cacheKey, qtyexg, new TimeSpan(0, 0, 5));
                }
            }
            ///////////GoodsQty END////////////////////////////////////////
            for (int i = 0; i < js["color"].Count; i++)
            {
                // Stock figures are matched to size rows by the size detail ID. A size missing
                // from either dictionary keeps whatever QTYCAN or QTYEXG the base data had.
                JsonData sizedetailjs = js["color"][i]["SIZEDETAIL"];
                for (int j = 0; j < sizedetailjs.Count; j++)
                {
                    string sizedetailid = sizedetailjs[j]["ID"].ToString();
                    if (qtycan.ContainsKey(sizedetailid))
                    {
                        js["color"][i]["SIZEDETAIL"][j]["QTYCAN"] = qtycan[sizedetailid];
                    }
                    if (qtyexg.ContainsKey(sizedetailid))
                    {
                        js["color"][i]["SIZEDETAIL"][j]["QTYEXG"] = qtyexg[sizedetailid];
                    }
                }
            }

            #region 收藏数量Redis
            Dictionary<string, string> fav = new Dictionary<string, string>();
            string stylefav_key = string.Format("{0}_stylefav_{1}", ccode, styleid);
            if (!RedisHelper.Exists(stylefav_key))
            {
                // Loads every favourite of the style, each VIP mapped to its collect id. The hash
                // lifetime argument is 1440, and wsc_collectAdd and wsc_collectDel keep it current
                // between reloads.
                foreach (DataRow dr in DB.ExecuteDataSetStr("select vipid,id from wscollect where styleid=:1", styleid).Tables[0].Rows)
                {
                    fav.Add(dr[0].ToString(), dr[1].ToString());
                }
                RedisHelper.AddHash(stylefav_key, fav, 1440);
            }
            string collectid = RedisHelper.GetHash(stylefav_key, vipid);
            // IS_COLLECT is added only when this VIP has a favourite; otherwise the goods data is
            // left without the field.
            if (collectid != null)
            {
                JsonData is_collect = new JsonData();
                is_collect["ID"] = collectid;
                is_collect["IS_COLLECT"] = "1";
                js["data"]["IS_COLLECT"] = is_collect;
            }

            #endregion
            return js;
        }
        #endregion
        #region 会员注册
        /// <summary>
        /// Registers the VIP through the "wsc_useradd" procedure, and the first table's first row
        /// becomes the reply data. Two follow-up steps each catch and log their own errors, so
        /// registration succeeds even if they fail: CRM binding by unionid, and the task
        /// notifications.
        /// </summary>
        private JsonData wsc_userAdd(XmlDocument xmlin)
        {
            JsonData jsonOK = new JsonData();
            jsonOK["code"] = "200";
            jsonOK["msg"] = "success";
            log.Debug("wsc_useradd=" + xmlin.InnerXml);
            DataSet ds = DB.ExecuteDataSetMT("wsc_useradd", 2, xmlin);
            jsonOK["data"] = Func.DT2JSONONE(ds.Tables[0], false);

            #region 通过unionid 自动绑定vip + 新增导购中间层
            try
            {
                JsonData jsin = new JsonData();
                jsin["api"] = "wsc_userAdd";
                jsin["ccode"] = GetXmlStr(xmlin, "ccode");
                jsin["openid"] = jsonOK["data"]["openid"];
                jsin["unionid"] = jsonOK["data"]["unionid"];
                // The CRM reply replaces jsin. On success its external_userid is stored against
                // the new VIP through "wsc_useradd_crm"; otherwise the whole reply is logged.
                jsin = CrmPost(jsin);//通知企业微信客户方 注册vip 完成自动绑定关系
                if (route.QySuccess(jsin))
                {
                    DB.ExecuteNonQuery("wsc_useradd_crm", jsonOK["data"]["VIPID"].ToString(), jsin["external_userid"].ToString());
                }
                else log.Warn("wsc_useradd_crm=" + JsonMapper.ToJson(jsin));
            }
            catch (Exception ex)
            {
                log.Warn("关联unionid异常：" + ex.Message);
            }
            #endregion
            #region 合伙人导购员分享
            try
            {
                DataTable dt = DB.ExecuteDataTable("wsc_useradd_task", jsonOK["data"]["VIPID"].ToString());
                QYSendMsg(GetXmlStr(xmlin, "ccode"), dt);
            }
            catch (Exception ex)
            {
                log.Warn("注册生成导购任务：" + ex.Message);
            }
            #endregion
            return jsonOK;
        }
        #endregion
        /// <summary>
        /// Looks up parcel tracking by carrier, tracking number and mobile through
        /// AliYun.GetTrafficJson. The reply wraps its result and adds delivery_code; a reply
        /// without those fields fails as code -1.
        /// </summary>
        private JsonData wsc_getDelivery(XmlDocument xmlin)
        {
            string traffic = GetXmlStr(xmlin, "traffic");
            string trafficno = GetXmlStr(xmlin, "trafficno");
            string mobile = GetXmlStr(xmlin, "mobile");
            JsonData data = AliYun.GetTrafficJson(traffic, trafficno, mobile);

            JsonData jsonOut = returnData(data["result"]);
            jsonOut["delivery_code"] = data["delivery_code"];
            return jsonOut;
        }
        /// <summary>
        /// Trades a login js_code for openid, unionid and session_key, then finds the VIP by
        /// openid. The reply is cached under the js_code key only when cache is non-zero and a VIP
        /// was found; cache is also used as the lifetime. A failed code exchange returns code "101"
        /// with the platform's errcode and errmsg.
        /// </summary>
        private JsonData wsc_userInfo(XmlDocument xmlin)
        {
            //以下是获取会员信息
            string uid = GetXmlStr(xmlin, "ccode") + "_userInfo_" + GetXmlStr(xmlin, "js_code");
            int cid = GetXmlInt(xmlin, "cid");
            int cache = GetXmlInt(xmlin, "cache");
            string ccode = GetXmlStr(xmlin, "ccode");
            if (cache != 0 && RedisHelper.Exists(uid))
                return RedisHelper.Get(uid);

            #region 1. 解析AI的参数，获取openid和unionid
            string appid = GetXmlStr(xmlin, "appid");
            string secret = GetXmlStr(xmlin, "secret");
            string js_code = GetXmlStr(xmlin, "js_code");
            bool iswork = APIFunc.HasXmlVal(xmlin, "iswork") && Func.ConvertFlg(GetXmlStr(xmlin, "iswork"));
            JsonData jsout = new JsonData();
            JsonData js = new JsonData();
            // A true iswork flag exchanges the code through the CRM "QYJSCODE" api; otherwise
            // WXHelper exchanges it with the mini-program's appid and secret.
            if (iswork)//企业微信换session_key
                js = CrmPost("QYJSCODE", ccode, js_code);
            else
            {//小程序换 session_key
                js = JsonMapper.ToObject(WXHelper.GetWXJson(WXHelper.JSCODE,appid,secret,js_code));
            }
            if (!route.QySuccess(js))
            {
                jsout["code"] = "101";
                jsout["wxcode"] = js["errcode"];
                jsout["msg"] = js["errmsg"];
                return jsout;
            }
            jsout["code"] = "200";
            jsout["msg"] = "success";

            string openid = GetJsonVal(js, "openid");
            string unionid = GetJsonVal(js, "unionid");
            string session_key = GetJsonVal(js, "session_key");

            #endregion

            #region 3. 查询vip表openid  
            DataRow dr = DB.ExecuteDataRow("wsc_userinfo", xmlin, openid);
            JsonData dataout = new JsonData();
            jsout["data"] = dataout;
            if (dr != null)//找到有unionid的VIP 得到一个VIPID；
            {
                dataout["VIPID"] = dr["ID"].ToString();
                dataout["storeid"] = dr["storeid"].ConvertStr();
                dataout["storename"] = dr["storename"].ConvertStr();
                dataout["viptypeid"] = dr["viptypeid"].ToString();
                dataout["viptype"] = dr["viptype"].ToString();
                dataout["mobile"] = dr["MOBIL"].ToString();
                dataout["nickName"] = dr["NICKNAME"].ToString();
                dataout["avatarUrl"] = dr["AVATARURL"].ToString();
                dataout["canShare"] = dr["canShare"].ToString();//#窜货
                dataout["openid"] = openid;
                dataout["unionid"] = unionid;
                dataout["session_key"] = session_key;
                dataout["company"] = GetXmlStr(xmlin, "ccode");
                dataout["cliend_id"] = GetXmlStr(xmlin, "cliend_id");
                dataout["cid"] = cid;
                // A second key based on the VIP id, for example "C1_userInfo_345", is handed to
                // the client; the lookup above uses the js_code key instead.
                dataout["uid"] = dataout["company"] + "_userInfo_" + dr["ID"];
                if(cache != 0) RedisHelper.Add(uid, jsout, cache);
            }
            else
            {//没找到
                // An unknown openid still returns code "200" with empty VIP fields, so clients
                // must check VIPID rather than the code; this reply is not cached.
                jsout["msg"] = "error,暂无该VIP";
                dataout["VIPID"] = "";
                dataout["viptypeid"] = "";
                dataout["viptype"] = "";
                dataout["mobile"] = "";
                dataout["storeid"] = "";
                dataout["openid"] = openid;
                dataout["unionid"] = unionid;
                dataout["session_key"] = session_key;
                dataout["company"] = GetXmlStr(xmlin, "ccode");
                dataout["cliend_id"] = GetXmlStr(xmlin, "cliend_id");
                dataout["cid"] = cid;
            }
            return jsout;
            #endregion
        }
        private void bindingVip(string applet_openid, string unionid, string vipid, string nickname, string avatarurl)
        {
            // Positional parameters :1 to :5 take the argument order shown, so vipid, passed last,
            // fills the WHERE clause.
            DB.ExecuteNonQueryStr(
                "UPDATE DEFVIP SET APPLET_OPENID = :1, UNIONID = :2, NICKNAME = :3, AVATARURL = :4 WHERE ID = :5",
                applet_openid, unionid, nickname, avatarurl, vipid);
        }
        #region -公用方法-
        private bool empty(object val)
        {
            return Func.IsNull(val);
        }
        private bool isset(object val)
        {
            return !Func.IsNull(val);
        }
        /// <summary>
        /// Resolves a mini-program appid to "cid,ccode,secret,cliend_id" through the "wsc_cid"
        /// procedure, cached by APIFunc.GetRedis with expiry argument -1. Reply "12,C1,s,k" sets
        /// cid 12 and ccode C1 on jsin and returns "C1". A missing appid throws, and fewer than
        /// four parts throw on indexing.
        /// </summary>
        public string GetCid(JsonData jsin)
        {
            string appid = GetJsonVal(jsin, "appid");
            if (Func.IsNull(appid)) Func.ThrowExp("缺少节点 appid");
            string[] json_appid = APIFunc.GetRedis(appid, -1, delegate ()
            {
                return DB.ExecuteScalar("wsc_cid", appid);
            }).Split(',');
            jsin["cid"] = json_appid[0];
            jsin["ccode"] = json_appid[1];
            jsin["secret"] = json_appid[2];
            jsin["cliend_id"] = json_appid[3];
            return json_appid[1];
        }
        private void DEBUG(string s)
        {
            log.Debug(s);
        }
        #endregion
        public static int GetXmlInt(XmlDocument xmlin, string key)
        {
            // Goes through Func.ConvertInt, so a value that is not numeric comes back as whatever
            // that helper returns for it, without throwing here.
            return Func.ConvertInt(APIFunc.GetXmlStr(xmlin, key));
        }
        public static string GetXmlStr(XmlDocument xmlin, string key)
        {
            return APIFunc.GetXmlStr(xmlin, key);
        }
        public static void AddXmlNode(XmlDocument xml, string key, object val)
        {
            APIFunc.AddXmlNode(xml, key, val);
        }
        public static string GetJsonVal(JsonData js, string key)
        {
            return APIFunc.GetJsonVal(js, key);
        }
        /// <summary>
        /// Shared envelope for replies: arr becomes the data, and code and msg default to "200" and
        /// "success".
        /// </summary>
        public static JsonData returnData(JsonData arr, string code = "200", string msg = "success")
        {
            return APIFunc.returnData(arr, code, msg);
        }
        /// <summary>
        /// Writes to HttpContext.Current and not to a passed context, so it only works on the
        /// request thread.
        /// </summary>
        public void ResponseJson(JsonData jsout)
        {
            HttpContext.Current.Response.ContentType = "application/json";
            HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
        }
        public bool POLAR { get { return false; } }
        /// <summary>
        /// False, so ASP.NET creates a fresh handler for each request instead of pooling instances.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Every query here goes through the provider that APIFunc exposes; this handler opens no
        /// connection of its own.
        /// </summary>
        public IDataProvider DB
        {
            get { return APIFunc.DB; }
        }
    }
}
