/*
 * Serves the mini-program shop's JSON API and its payment notifications from one HTTP handler.
 * ProcessRequest routes on content type: XML bodies go to PayNotify, form posts go to
 * PayNotifyVsp, and anything else is parsed as JSON (falling back to the URL-decoded query
 * string), tied to a company by appid through GetCid, prepared by APIFunc.Request and dispatched
 * on its "api" node to a wsc_* method. Order creation and immediate pay go through EPay, which
 * uses IsVsp to pick the VSP or WeChat channel for each store. Order queries and both notify paths
 * settle through wsc_orderQuery, which tries a zero-amount procedure before asking a channel.
 * Redis holds company lookups, pay configs, goods, stock, favourites and login replies under keys
 * prefixed by the company code, and every JSON reply is written by ResponseJson.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Xml;
using Normetro.Frame.Common;
using System.Data;
using Normetro.Frame.WinUI;
using Normetro.Frame.WebUI;
using LitJson;
using log4net;
using ServiceStack.Redis;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// IsReusable is false, so each request gets its own instance and no instance state carries
    /// between requests. Anything shared lives in Redis, in the database behind APIFunc.DB or in
    /// wscapi.TransferLock.
    /// </summary>
    public class posapi : IHttpHandler
    {
        /// <summary>
        /// One static logger for all instances: DEBUG traces requests and replies at debug level,
        /// and failures are logged with Warn.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(posapi));
        public bool POLAR {
            get { 
                return false;
            }
        }

        /// <summary>
        /// Entry point for every request. The content type is checked before the body is read,
        /// because the notify handlers read the input stream themselves. Any exception on the JSON
        /// path is logged together with the raw request text and answered as code -1 with
        /// Func.GetErrMsg's text. That error is written into the same jsout, so fields
        /// APIFunc.Request had already set stay in the error reply.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            JsonData jsout = new JsonData();
            string req = "";
            try
            {
                // Payment notifications are told apart from API calls only by content type: an XML
                // body is handled as the WeChat pay notify and a form post as the VSP notify.
                if (context.Request.ContentType == "text/xml") { PayNotify(context); return; }
                if (context.Request.ContentType == "application/x-www-form-urlencoded") { PayNotifyVsp(context); return; }
                StreamReader reader = new StreamReader(context.Request.InputStream);
                req = reader.ReadToEnd();
                reader.Close();
                // An empty body falls back to the query string. The decoded string is handed to
                // the JSON parser as is, so the query string itself has to carry the JSON text
                // rather than key=value pairs.
                if (req == null || req.Length == 0)
                {
                    req = context.Request.QueryString.ToString();
                    // With neither a body nor a query string, the request ends with an empty
                    // response.
                    if (req == null || req.Length == 0) return;
                    req = context.Server.UrlDecode(req);
                }

                if (req == null || req.Length == 0) return;
                
                JsonData jsin = JsonMapper.ToObject(req);
                // GetCid writes cid, ccode, secret and cliend_id into jsin, so they are present
                // when jsin is passed to APIFunc.Request. A missing appid throws here and ends up
                // as a code -1 reply.
                string ccode = GetCid(jsin);
                // APIFunc.Request returns the XML form of the request, the reply object to fill
                // and a flag. Only when the flag is true is the api dispatched; otherwise the
                // reply from Request is written back unchanged.
                Tuple<XmlDocument, JsonData, bool> reqdata = APIFunc.Request(jsin, false);
                XmlDocument xmlin = reqdata.Item1;
                jsout = reqdata.Item2;
                if (reqdata.Item3)
                {
                    switch (GetXmlStr(xmlin, "api"))
                    {
                        case "wsc_wxtransfer":
                            // wscapi.TransferLock serializes withdrawals within this process, so
                            // two requests cannot both pass the balance check in wsc_wxtransfer
                            // before either is recorded by its procedure.
                            lock (wscapi.TransferLock) jsout = wsc_wxtransfer(xmlin);
                            break;
                        case "wsc_immediatePay":
                            jsout = wsc_immediatePay(xmlin);
                            break;
                       case "wsc_orderQuery":
                            jsout = wsc_orderQuery(xmlin);
                            // After a client-side order query, staff task messages for the order
                            // are sent. wsc_order_task catches its own errors, so the query reply
                            // is still returned.
                            wsc_order_task(ccode, jsout);
                            break;
                       case "wsc_wxpay":
                            jsout = wsc_wxpay(xmlin);
                            break;
                        case "wsc_wxpayQuery":
                            // Settles like wsc_orderQuery but with the wsc_wxpayQuery procedures,
                            // including wsc_wxpayQueryZero for the zero-amount check.
                            jsout = wsc_orderQuery(xmlin, "wsc_wxpayQuery");
                            break;
                        case "wsc_orderAdd":
                            jsout = wsc_orderAdd(xmlin);
                            break;
                        case "wsc_collectAdd":
                            jsout = wsc_collectAdd(xmlin, jsin);
                            break;
                        case "wsc_collectDel":
                            jsout = wsc_collectDel(xmlin);
                            break;
                        case "wsc_goods":
                            jsout = wsc_goods(xmlin);
                            break;
                        case "wsc_userInfo":
                            jsout = wsc_userInfo(xmlin);
                            break;
                        case "wsc_userAdd":
                            jsout = wsc_userAdd(xmlin);
                            break;
                        case "wsc_getDelivery":
                            jsout = wsc_getDelivery(xmlin);
                            break;
                        case "wsc_removeCache":
                            // The client-supplied cachekey gets the resolved company code as a
                            // prefix, matching how this handler names its own keys. For example,
                            // cachekey "CrmUrl" drops the entry cached by GetCrmUrl.
                            string key = ccode + "_" + GetJsonVal(jsin, "cachekey");
                            if (RedisHelper.Exists(key))
                                RedisHelper.Remove(key);
                            break;
                        case "wsc_decryptData":
                            jsout["data"] = WXHelper.DecryptData(GetXmlStr(xmlin, "encryptedData"), GetXmlStr(xmlin, "sessionKey"), GetXmlStr(xmlin, "iv"));
                            break;
                        case "wsc_Encrypt":
                            jsout["data"] = Func.EncryptImp(GetXmlStr(xmlin, "str"));
                            break;
                        case "wsc_token":
                            jsout["data"]=APIFunc.GetWscToken(ccode);
                            break;
                        case "wsc_acode":
                            string access_token= APIFunc.GetWscToken(ccode);
                            // Func.getwxacode gets the access token, page param and file name and
                            // returns a local path. Only that path's file name is joined to the
                            // caller's url under local/, so url "base/" and a saved file a.jpg
                            // give "base/local/a.jpg".
                            FileInfo fi = new FileInfo(Func.getwxacode(access_token, GetXmlStr(xmlin, "param"), GetXmlStr(xmlin, "file")));
                            jsout["data"] = GetXmlStr(xmlin, "url") + "local/" + fi.Name;
                            break;
                        case "wsc_addcard":
                            // The original JSON request, not the XML form, is forwarded to the CRM
                            // endpoint, and the CRM reply replaces jsout entirely.
                            jsout = CrmPost(jsin);
                            break;
                        case "wsc_liveroom":
                            // LiveInfo holds the cached room array; other fields APIFunc.Request
                            // put in jsout are kept.
                            jsout["LiveInfo"] = wsc_liveroom(xmlin);
                            break;
                        case "wsc_wdgposter":
                            jsout["PosterUrl"]=wsc_wdgposter(xmlin);
                            break;
                        default:
                            // An unknown api throws, and the catch below turns that into a code -1
                            // reply.
                            Func.ThrowExp("缺少查询类型 " + GetXmlStr(xmlin, "api"));
                            break;
                    }
                }

                ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                log.Warn("微商城 接口异常：" + ex.Message + "\r\n请求数据：" + req);
                jsout["code"] = "-1";
                jsout["msg"] = Func.GetErrMsg(ex);
                ResponseJson(jsout);
            }
        }

        /// <summary>
        /// All instance database calls go through APIFunc.DB; the static CrmPost and GetCrmUrl
        /// helpers use APIFunc.DB directly.
        /// </summary>
        public IDataProvider DB
        {
            get
            {
                return APIFunc.DB;
            }
        }

        /// <summary>
        /// Builds or reuses a poster image for a staff member and a style. The staff id is the
        /// highest defemp id in the same company whose mobile equals the member's mobile, so a
        /// member with no matching staff record is refused. The image is kept on disk by empid and
        /// styleid; once the file exists it is returned without redrawing, even if fprice or imgurl
        /// differ.
        /// </summary>
        public string wsc_wdgposter(XmlDocument xmlin)
        {
            string cid = GetXmlStr(xmlin, "cid");
            string ccode = GetXmlStr(xmlin, "ccode");
            string vipid = GetXmlStr(xmlin, "vipid");
            string styleid = GetXmlStr(xmlin, "styleid");
            string imgurl = GetXmlStr(xmlin, "imgurl");
            string fprice= GetXmlStr(xmlin, "fprice");

            string empid = DB.ExecuteScalarStr("select max(a.id) from defemp a, defvip b where a.cid=b.cid and a.cid=:1 and a.mobil=b.mobil and b.id=:2", cid, vipid);
            if (Func.IsNull(empid))
                Func.ThrowExp("本功能仅对微导购开放");
            String rootPath = GetRootPath();
            // The path is built with backslashes under the physical application root from
            // GetRootPath.
            String saveFile = String.Format("{0}\\Server\\{1}\\WdgPoster\\{2}_{3}.jpg", rootPath, ccode, empid, styleid);
            String serverPath = Path.GetFullPath(String.Format("{0}\\Server\\", rootPath));
            String fullSaveFile = Path.GetFullPath(saveFile);
            // Rejects the request when the resolved path leaves the Server folder or its file name
            // no longer equals "{empid}_{styleid}.jpg". For example, a styleid containing "..\"
            // resolves outside WdgPoster and fails the name comparison. ccode is checked only by
            // the requirement to stay under Server.
            if (!fullSaveFile.StartsWith(serverPath, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(Path.GetFileName(fullSaveFile), String.Format("{0}_{1}.jpg", empid, styleid), StringComparison.OrdinalIgnoreCase))
                Func.ThrowExp("参数错误 styleid");
            // Drawing happens only for the first request of each empid/styleid pair.
            if (!Func.ExistsFile(saveFile))
            {
                // Staff name, avatar and QR code come from defemp, and the style name and dprice
                // from defstyle. The QR code and avatar are reduced to 200x200 and 120x120 before
                // drawing.
                DataRow dr = DB.ExecuteDataRowStr("select a.empname, a.qyavatar, a.qyqr_code, b.wsname, b.dprice from defemp a,defstyle b where a.id=:1 and b.id=:2",empid,styleid);
                Func.DrawWdgPoster(
                    Func.GetImageUrl(imgurl),
                    Func.ReduceImage(dr["qyqr_code"].ToString(), 200, 200),
                    Func.ReduceImage(dr["qyavatar"].ToString(), 120, 120),
                    dr["empname"].ToString(),
                    dr["wsname"].ToString(),
                    dr["dprice"].ToString(),
                    fprice,
                    saveFile
                );
            }

            // The returned URL mirrors the saved path with forward slashes under the caller's url.
            // For example, url "base", ccode C1, empid 7 and styleid 9 give
            // base/Server/C1/WdgPoster/7_9.jpg.
            return String.Format("{0}/Server/{1}/WdgPoster/{2}_{3}.jpg",GetXmlStr(xmlin, "url"), ccode, empid, styleid);
        }

        /// <summary>
        /// Physical path of the application root with file appended as is; a null file appends
        /// nothing. It reads HttpContext.Current, so it only works on a request thread.
        /// </summary>
        public static string GetRootPath(string file = null)
        {
            HttpContext context = System.Web.HttpContext.Current;
            return context.Server.MapPath(context.Request.ApplicationPath.ToString()) + file;
        }

        /// <summary>
        /// Runs the wsc_order_task procedure for the orderid in the query reply and passes its rows
        /// to QYSendMsg. Every exception is only logged, so a messaging error never fails the order
        /// query.
        /// </summary>
        public void wsc_order_task(string ccode, JsonData js)
        {
            try
            {
                string id = GetJsonVal(js, "orderid");
                DataTable dt = DB.ExecuteDataTable("wsc_order_task",id);
                QYSendMsg(ccode, dt);
            }
            catch (Exception ex)
            {
                log.Warn("wsc_order_task = " + ex.Message);
            }

        }


        /// <summary>
        /// Fetches up to 100 live rooms and flattens each into one object with upper-cased room
        /// keys plus GOOD_n_* keys for up to three goods. The array is cached in Redis under
        /// ccode_api, so all callers of one company share the same list until the entry expires.
        /// </summary>
        public JsonData wsc_liveroom(XmlDocument xmlin)
        {
            string api = GetXmlStr(xmlin, "api");
            string ccode = GetXmlStr(xmlin, "ccode");
            string cachekey = ccode + "_" + api;
            if (!RedisHelper.Exists(cachekey))
            {
                JsonData retjson = new JsonData();
                retjson.SetJsonType(JsonType.Array);
                JsonData js = route.Post("https://api.weixin.qq.com/wxa/business/getliveinfo", APIFunc.GetWscToken(ccode), "{\"start\":0,\"limit\":100}");
                // A non-success reply is written to the debug log and its errmsg is thrown.
                if (!Func.QySuccess(js)) { log.Debug(js.ToJson()); Func.ThrowExp(route.GetJsonVal(js, "errmsg")); }
                int  count = js["room_info"].Count;
                string[] list = new string[] { "name", "roomid", "cover_img", "share_img", "live_status", "start_time", "end_time", "anchor_name" };
                string[] goodslist = new string[] { "cover_img", "url", "name", "price", "price2", "price_type" };
                for (int a = 0; a < count; a++)
                {
                    JsonData roominfo = js["room_info"][a];
                    JsonData room = new JsonData();
                    foreach (string k in list)
                        room[k.ToUpper()] = route.GetJsonVal(roominfo, k);

                    int roomgoodscount = roominfo["goods"].Count;
                    //最多显示三个商品
                    roomgoodscount = roomgoodscount > 3 ? 3 : roomgoodscount;
                    for (int b = 0; b < roomgoodscount; b++)
                    {
                        JsonData roomgoodinfo = roominfo["goods"][b];
                        JsonData goodinfo = new JsonData();
                        foreach (string g in goodslist)
                        {
                            // For the second goods item and field price, the key is GOOD_2_PRICE.
                            string key = "GOOD_" + (b + 1) + "_" + g.ToUpper();
                            room[key] = route.GetJsonVal(roomgoodinfo, g);
                            // Only price is rescaled: 1990 is divided by 100 to 19.9 before
                            // ConvertStr. price2 is copied unchanged.
                            if (g.Equals("price")) room[key] = Func.ConvertStr(Func.ConvertMoney(room[key].ToString()) / 100);
                        }
                    }
                    retjson.Add(room);
                }
                RedisHelper.Add(cachekey, JsonMapper.ToJson(retjson), 5);//保留5分钟
            }

            // The reply is always re-read from Redis, so a freshly built list and a cache hit go
            // through the same parse.
            return JsonMapper.ToObject(RedisHelper.GetStr(cachekey));
        }

        /// <summary>
        /// Builds a minimal CRM request from api and ccode; query is added only when Func.IsNull
        /// does not treat it as empty.
        /// </summary>
        public static JsonData CrmPost(string api, string ccode, string query = null)
        {
            JsonData jsin = new JsonData();
            jsin["api"] = api;
            jsin["ccode"] = ccode;
            if (!Func.IsNull(query)) jsin["query"] = query;
            return CrmPost(jsin);
        }

        /// <summary>
        /// Mutates the caller's JSON: access_token is set to the company code and
        /// APIFunc.DelJsonVal removes url before posting. The reply text is parsed with JsonMapper,
        /// so a non-JSON reply throws.
        /// </summary>
        public static JsonData CrmPost(JsonData jsin)
        {
            string ccode = jsin["ccode"].ToString();
            jsin["access_token"] = ccode;
            APIFunc.DelJsonVal(jsin, "url");
            return JsonMapper.ToObject(Normetro.Frame.WinUI.APITest.PostHttpJS(JsonMapper.ToJson(jsin), GetCrmUrl(ccode), "application/json"));
        }

        /// <summary>
        /// Reads the company's CRM base URL from sysparm by company code and caches base +
        /// "/route.ashx" with no expiry argument. A changed parameter is therefore not seen until
        /// the key is removed, for example by wsc_removeCache with cachekey CrmUrl. If no row
        /// matches, the cached value is just "/route.ashx".
        /// </summary>
        public static string GetCrmUrl(string ccode)
        {
            var cache_key = ccode + "_CrmUrl";
            if (!RedisHelper.Exists(cache_key))
            {
                string crmurl = APIFunc.DB.ExecuteScalarStr("select a.parmvalue from sysparm a, syscompany b where a.cid=b.id and a.parmcode=4810 and b.companycode=:1", ccode);
                RedisHelper.Add<string>(cache_key, crmurl + "/route.ashx");
            }

            return RedisHelper.GetStr(cache_key);
        }


        /// <summary>
        /// Handles the VSP form-post notification. Only trxstatus 0000 settles the order; any other
        /// status, or any error, writes the message text back instead of "success". Settlement goes
        /// through wsc_orderQuery exactly as a client query would.
        /// </summary>
        public void PayNotifyVsp(HttpContext context)
        {
            try
            {
                StreamReader str = new StreamReader(context.Request.InputStream);
                string s = str.ReadToEnd();
                JsonData data = new JsonData();
                string trxstatus = context.Request["trxstatus"];
                if (trxstatus == "0000")
                {
                    // trxreserved is the comma-joined attach, appid and vipid written by EPay_VSP.
                    // For example, "WS12,A1,345" gives attach "WS12", appid A1 and vipid 345, and
                    // attach then splits into code "WS" and storeid "12".
                    string[] arr = HttpUtility.UrlDecode(context.Request["trxreserved"]).Split(',');
                    string attach = arr[0];
                    data["appid"] = arr[1];
                    data["vipid"] = arr[2];
                    data["order_no"] = context.Request["cusorderid"];
                    // GetCid adds cid, ccode, secret and cliend_id to data, so JSON2XML carries
                    // them into the query and into the pay-config cache keys.
                    string ccode = GetCid(data);
                    
                    data["attach"] = attach.Substring(0, 2);
                    data["storeid"] = attach.Substring(2);

                    // An attach starting with WS (the default EPay adds when the procedure
                    // supplies none) settles through the wsc_orderQuery procedures. Any other
                    // prefix settles through the wsc_wxpayQuery procedures.
                    string proc = attach.StartsWith("WS") ? "wsc_orderQuery" : "wsc_wxpayQuery";
                    XmlDocument xmlin = Func.JSON2XML(data);
                    JsonData jsout = wsc_orderQuery(xmlin,proc);
                    context.Response.Write("success");
                }
                else Func.ThrowExp("trxstatus = " + trxstatus);
            }
            catch (Exception ex)
            {
                log.Warn("微商城通联支付回调异常：" + ex.Message);
                context.Response.Write(ex.Message);
            }
        }

        /// <summary>
        /// Handles the WeChat XML pay notification. It rebuilds the fields a client query would
        /// send (appid, order_no, vipid, attach, storeid), settles through wsc_orderQuery and
        /// answers in the notify XML format. Any exception is answered with return_code FAIL and
        /// the exception message.
        /// </summary>
        public void PayNotify(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            string responsetemplate = "<xml><return_code><![CDATA[{0}]]></return_code><return_msg><![CDATA[{1}]]></return_msg></xml>";

            try
            {
                Stream stream = HttpContext.Current.Request.InputStream;
                // The whole body is read with a single Read call sized by the stream length, then
                // decoded as UTF-8.
                byte[] postBytes = new byte[stream.Length];
                stream.Read(postBytes, 0, (int)stream.Length);
                string body = System.Text.Encoding.UTF8.GetString(postBytes);
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver stops LoadXml from fetching external DTDs or entities named
                // in the posted body.
                doc.XmlResolver = null;
                doc.LoadXml(body);
                // LastChild is taken as the root element, which skips a leading XML declaration.
                XmlNode root = doc.LastChild;

                JsonData data = new JsonData();
                data["appid"] = root.SelectSingleNode("appid").InnerText;
                data["order_no"] = root.SelectSingleNode("out_trade_no").InnerText;
                string ccode= GetCid(data);
                // When there is no vipid node, the member is looked up by the cid set by GetCid
                // together with the payer's openid.
                if (root.SelectSingleNode("vipid") != null)
                    data["vipid"] = root.SelectSingleNode("vipid").InnerText;//脏数据：老的客户端vipid为空
                else
                    data["vipid"] = DB.ExecuteScalarStr("select id from defvip where cid=:1 and applet_openid=:2", data["cid"].ToString(),root.SelectSingleNode("openid").InnerText);

                // attach is split at position 2; text shorter than two characters makes Substring
                // throw, which is answered as FAIL.
                string attach = root.SelectSingleNode("attach").InnerText;
                data["attach"] = attach.Substring(0, 2);
                data["storeid"] = attach.Substring(2);

                string proc = attach.StartsWith("WS") ? "wsc_orderQuery" : "wsc_wxpayQuery";
                XmlDocument xmlin = Func.JSON2XML(data);
                JsonData jsout = wsc_orderQuery(xmlin,proc);
                 string trade_state = GetJsonVal(jsout["data"], "trade_state");
                 string trade_state_desc = GetJsonVal(jsout["data"], "trade_state_desc");
                // trade_state goes straight into return_code, so USERPAYING or NOTPAY is echoed as
                // is. Only SUCCESS also replaces the message with OK.
                if (trade_state == "SUCCESS") trade_state_desc = "OK";
                context.Response.Write(string.Format(responsetemplate, trade_state, trade_state_desc));
            }
            catch (Exception ex)
            {
                log.Warn("微商城支付回调异常：" + ex.Message);
                context.Response.Write(string.Format(responsetemplate, "FAIL", ex.Message));
            }
        }

       
        /// <summary>
        /// Pays a member's rebate balance out to their WeChat wallet. The balance is (mdin - mdout)
        /// * 100 for the row matching both vipid and openid, and it is compared with amount through
        /// Func.ConvertInt, so amount uses the same hundredths unit. For example, mdin 50 and mdout
        /// 20 give 3000, and an amount of 3001 is refused.
        /// </summary>
        JsonData wsc_wxtransfer(XmlDocument xmlin)
        {
            string balance = DB.ExecuteScalarStr("select (mdin-mdout)*100 from defvip where id=:1 and applet_openid=:2", GetXmlStr(xmlin, "vipid"), GetXmlStr(xmlin, "openid"));
            string amount = GetXmlStr(xmlin, "amount");
            if (Func.ConvertInt(amount) > Func.ConvertInt(balance))
            {
                Func.ThrowExp("可提现金额不足");
            }
            // VSP stores are refused after the balance check and before any payment call.
            if (IsVsp(xmlin)) Func.ThrowExp("通联支付没有提现接口");

            WxPayData datas = new WxPayData();
            datas.SetValue("openid", GetXmlStr(xmlin, "openid"));
            datas.SetValue("amount", amount);
            datas.SetValue("desc", "返利提现");
            WxPayConfig cc = WxPayConfig(xmlin);
            // Transfers runs before the database write. Its partner_trade_no, payment_no and
            // payment_time are added to xmlin as masterid, orderid and time for the wsc_wxtransfer
            // procedure to record.
            WxPayData transfer = cc.Transfers(datas);
            if (!transfer.Success)
                Func.ThrowExp(transfer.ErrMsg);
            AddXmlNode(xmlin, "masterid", transfer.GetValue("partner_trade_no"));
            AddXmlNode(xmlin, "orderid", transfer.GetValue("payment_no"));
            AddXmlNode(xmlin, "time", transfer.GetValue("payment_time"));
            DB.ExecuteNonQuery("wsc_wxtransfer", xmlin);
            return returnData(null);
        }

        /// <summary>
        /// Runs wsc_immediatePay and lets a returned storeid column overwrite the request's storeid
        /// node. That must happen before EPay, because IsVsp and both pay-config cache keys read
        /// storeid from xmlin.
        /// </summary>
        JsonData wsc_immediatePay(XmlDocument xmlin)
        {
            DataRow dr = DB.ExecuteDataRow("wsc_immediatePay", xmlin);
            if (dr.Table.Columns.Contains("storeid"))
                xmlin.LastChild.SelectSingleNode("storeid").InnerText = dr["storeid"].ToString();

            return returnData(EPay(xmlin, dr));
        }

        

        /// <summary>
        /// 查询订单
        /// </summary>
        /// <param name="xmlin"></param>
        JsonData wsc_orderQuery(XmlDocument xmlin,string proc= "wsc_orderQuery")
        {

            // The proc + "Zero" procedure (for example wsc_orderQueryZero) runs first. A row is
            // answered as a paid order with total_fee 0.00, built from that row without contacting
            // any payment channel. Otherwise the store's channel picks EQuery_VSP or EQuery_WX,
            // and both call proc itself.
            DataRow dr = DB.ExecuteDataRow(proc + "Zero", xmlin);
            if(dr!=null)
            {
                JsonData jsout0 = new JsonData();
                jsout0["code"] = "200";
                jsout0["msg"] = "success";
                jsout0["unionid"] = dr["unionid"].ToString();
                jsout0["orderid"] = dr["ID"].ToString();
                jsout0["selfcode"] = dr["selfcode"].ToString();
                JsonData jsdataZero = new JsonData();
                jsdataZero["trade_state"] = "SUCCESS";
                jsdataZero["trade_state_desc"] = "支付成功";
                jsdataZero["out_trade_no"] = GetXmlStr(xmlin, "order_no");
                jsdataZero["total_fee"] = "0.00";
                jsdataZero["time_end"] = dr["createtime"].ToString();
                jsout0["data"] = jsdataZero;
                return jsout0;
            }else if (IsVsp(xmlin)) return EQuery_VSP(xmlin, proc);
            else return EQuery_WX(xmlin, proc);
           
 
        }

        /// <summary>
        /// Queries VSP for the order and always calls proc. On success it passes the paid amount, a
        /// "VSP"-prefixed transaction id and the finish time; otherwise it passes 0 and empty
        /// strings. A non-success status is reported as USERPAYING with the channel's errmsg, not
        /// as an error.
        /// </summary>
        JsonData EQuery_VSP(XmlDocument xmlin,string proc)
        {
            string order_no = GetXmlStr(xmlin, "order_no");
            Dictionary<string, string> dic = VspPayConfig(xmlin).query(order_no);
            if (dic["trxstatus"] == "0000")//查询交易成功  
            {
                // trxamt is divided by 100, so 1990 gives 19.9.
                decimal total_fee = Func.ConvertMoney(dic["trxamt"]) / 100;
                string out_trade_no = dic["trxid"];//通联流水单号
                string time_end = dic["fintime"];//交易完成时间


                // proc receives xmlin plus the amount, transaction id and finish time as extra
                // positional arguments; the failure branch passes 0, "" and "".
                DataRow dr = DB.ExecuteDataRow(proc,
                    xmlin,
                    total_fee,
                    "VSP" + out_trade_no,
                    time_end);
                JsonData jsout = new JsonData();
                jsout["code"] = "200";
                jsout["msg"] = "success";
                jsout["unionid"] = dr["unionid"].ToString();
                jsout["orderid"] = dr["ID"].ToString();
                jsout["selfcode"] = dr["selfcode"].ToString();
                JsonData jsdata = new JsonData();
                jsdata["trade_state"] = "SUCCESS";
                jsdata["trade_state_desc"] = "交易成功";
                jsdata["out_trade_no"] = order_no;
                jsdata["transaction_id"] = out_trade_no;
                jsdata["total_fee"] = total_fee.ToString();
                // fintime is read as 14 digits YYYYMMDDhhmmss and reformatted as YYYY/MM/DD
                // hh:mm:ss. A shorter value makes Substring throw.
                jsdata["time_end"] = time_end.Substring(0, 4) + '/' + time_end.Substring(4, 2) + '/' + time_end.Substring(6, 2) + ' ' + time_end.Substring(8, 2) + ':' + time_end.Substring(10, 2) + ':' + time_end.Substring(12, 2);
                jsout["data"] = jsdata;
                return jsout;
            }//（1）查询交易成功 
            else//FAIL检查错误原因
            {
                DataRow dr = DB.ExecuteDataRow(proc,
                    xmlin,
                    0,
                    "",
                    "");
                JsonData jsout = new JsonData();
                jsout["code"] = "200";
                jsout["msg"] = "success";
                jsout["unionid"] = dr["unionid"].ToString();
                jsout["orderid"] = dr["ID"].ToString();
                jsout["selfcode"] = dr["selfcode"].ToString();
                JsonData jsdata = new JsonData();
                jsdata["trade_state"] = "USERPAYING";
                jsdata["trade_state_desc"] = dic["errmsg"];
                jsdata["out_trade_no"] = order_no;
                jsdata["transaction_id"] = "";
                jsdata["total_fee"] = "0.00";
                jsdata["time_end"] = dr["createtime"].ToString();
                jsout["data"] = jsdata;
                return jsout;
            }//（2）查询错误 


               
        }
        /// <summary>
        /// Queries WeChat for the order. SUCCESS records the amount, transaction id and time_end
        /// through proc. USERPAYING and NOTPAY call proc with zeros and empty strings so the order
        /// row is still returned. Any other trade_state falls through to a -1 reply, and a failed
        /// or state-less query throws pay.ErrMsg.
        /// </summary>
        JsonData EQuery_WX(XmlDocument xmlin, string proc)
        {
            string order_no = GetXmlStr(xmlin, "order_no");
            WxPayData out_data = new WxPayData();
            out_data.SetValue("out_trade_no", order_no);
            WxPayConfig cc = WxPayConfig(xmlin);
            WxPayData pay = cc.OrderQuery(out_data, 6);
            if (pay.Success && pay.IsSet("trade_state"))
            {
                string trade_state = (pay.GetValue("trade_state")).ToString();
                if (trade_state == "SUCCESS")
                {
                    // total_fee comes from the channel in hundredths and is divided by 100, as in
                    // EQuery_VSP.
                    decimal total_fee = pay.GetMoney("total_fee") / 100;

                    string transaction_id = (pay.GetValue("transaction_id")).ToString();
                    string time_end = (pay.GetValue("time_end")).ToString();

                    DataRow dr = DB.ExecuteDataRow(proc,
                        xmlin,
                        total_fee,
                        transaction_id,
                        time_end);
                    JsonData jsout = new JsonData();
                    jsout["code"] = "200";
                    jsout["msg"] = "success";
                    jsout["unionid"] = dr["unionid"].ToString();
                    jsout["orderid"] = dr["ID"].ToString();
                    jsout["selfcode"] = dr["selfcode"].ToString();
                    JsonData jsdata = new JsonData();
                    jsdata["trade_state"] = trade_state;
                    jsdata["trade_state_desc"] = (pay.GetValue("trade_state_desc")).ToString();
                    jsdata["out_trade_no"] = order_no;
                    jsdata["transaction_id"] = transaction_id;
                    jsdata["total_fee"] = total_fee.ToString();
                    // time_end gets the same 14-digit reformatting as in EQuery_VSP.
                    jsdata["time_end"] = time_end.Substring(0, 4) + '/' + time_end.Substring(4, 2) + '/' + time_end.Substring(6, 2) + ' ' + time_end.Substring(8, 2) + ':' + time_end.Substring(10, 2) + ':' + time_end.Substring(12, 2);
                    jsout["data"] = jsdata;
                    return jsout;
                }
                else if (trade_state == "USERPAYING" || trade_state == "NOTPAY")
                {
                    DataRow dr = DB.ExecuteDataRow(proc,
                        xmlin,
                        0,
                        "",
                        "");
                    JsonData jsout = new JsonData();
                    jsout["code"] = "200";
                    jsout["msg"] = "success";
                    jsout["unionid"] = dr["unionid"].ToString();
                    jsout["orderid"] = dr["ID"].ToString();
                    jsout["selfcode"] = dr["selfcode"].ToString();
                    JsonData jsdata = new JsonData();
                    jsdata["trade_state"] = trade_state;
                    jsdata["trade_state_desc"] = (pay.GetValue("trade_state_desc")).ToString();
                    jsdata["out_trade_no"] = order_no;
                    jsdata["transaction_id"] = "";
                    jsdata["total_fee"] = "0.00";
                    jsdata["time_end"] = dr["createtime"].ToString();
                    jsout["data"] = jsdata;
                    return jsout;
                }
            }
            else Func.ThrowExp(pay.ErrMsg);
            return returnData(null, "-1", "未知错误");
        }


        /// <summary>
        /// Same flow as wsc_orderAdd, but through the wsc_wxpay procedure, with the resulting
        /// dataset logged at debug level. The first row of the first table must exist and carry id,
        /// masterid, famount and total_fee, plus time_start and time_expire when the WeChat channel
        /// is used.
        /// </summary>
        JsonData wsc_wxpay(XmlDocument xmlin)
        {
            DataRow dr = DB.ExecuteTrans("wsc_wxpay", xmlin).Tables[0].Rows[0];

            JsonData jsout = new JsonData();
            jsout["id"] = dr["id"].ToString();
            jsout["order"] = dr["masterid"].ToString();
            jsout["famount"] = dr["famount"].ToString();

            DEBUG("wsc_wxpay 返回：" + dr.Table.DataSet.GetXml());

            JsonData jsPay = new JsonData();
            jsPay["code"] = "200";
            jsPay["msg"] = "success";
            jsPay["data"] = EPay(xmlin, dr);

            jsout["pay"] = jsPay;
            return returnData(jsout);
        }

        /// <summary>
        /// Creates the order in one transaction and replies with the order id, master order number
        /// and amount, plus a pay block. The pay block's data is null when EPay skips payment for a
        /// total of zero or less.
        /// </summary>
        JsonData wsc_orderAdd(XmlDocument xmlin)
        {
            DataRow dr = DB.ExecuteTrans("wsc_orderAdd", xmlin).Tables[0].Rows[0];

            JsonData jsout=new JsonData();
            jsout["id"]=dr["id"].ToString();
            jsout["order"] = dr["masterid"].ToString();
            jsout["famount"] = dr["famount"].ToString();

            JsonData jsPay = new JsonData();
            jsPay["code"] = "200";
            jsPay["msg"] = "success";
            jsPay["data"] = EPay(xmlin,dr);

            jsout["pay"] = jsPay;
            return returnData(jsout);
        }

        /// <summary>
        /// The notify handlers split attach at position 2, so the procedure's attach column must
        /// hold a two-character code; storeid is appended to it. Without that column, a computed
        /// attach 'WS'+storeid is added, so storeid 12 gives WS12.
        /// </summary>
        JsonData EPay(XmlDocument xmlin, DataRow dr)
        {
            if (dr.Table.Columns.Contains("attach"))
                dr["attach"] += GetXmlStr(xmlin, "storeid");
            else dr.Table.Columns.Add("attach", typeof(string), "'WS" + GetXmlStr(xmlin, "storeid") + "'");
            // A total of zero or less skips payment and returns null; the attach change above has
            // already been applied to dr.
            if (Func.ConvertInt(dr["total_fee"]) <= 0) return null;
            if (IsVsp(xmlin)) return EPay_VSP(xmlin, dr);
            else return EPay_WX(xmlin, dr);
        }

        /// <summary>
        /// Maps storeid to its payment channel using a per-company Redis hash filled from
        /// wsc_EPay_types rows (store id, channel code). A missing hash, or a store absent from it,
        /// triggers a full reload, so a newly added store is picked up at once. Channel "1" means
        /// VSP and any other code means WeChat; a store still absent after the reload throws.
        /// </summary>
        bool IsVsp(XmlDocument xmlin)
        {
            string storeid = GetXmlStr(xmlin, "storeid");
            string cacheKey = GetXmlStr(xmlin, "ccode") + "_EPay_IsVsp";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            if (!RedisHelper.Exists(cacheKey) || RedisHelper.GetHash(cacheKey, storeid) == null)
            {
                // The old hash is deleted first, so after the reload it holds only the rows just
                // read.
                if (RedisHelper.Exists(cacheKey)) RedisHelper.Remove(cacheKey);
                foreach (DataRow dr in DB.ExecuteDataTable("wsc_EPay_types",xmlin).Rows)
                    dic.Add(dr[0].ToString(), dr[1].ToString());

                RedisHelper.AddHash(cacheKey, dic, 1440);//24小时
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
        /// Requests a VSP payment for total_fee, converted to Int64, so the procedure must supply a
        /// whole number in hundredths, with masterid as the order number. attach, appid and vipid
        /// are joined with commas into the reserved field that PayNotifyVsp splits in the same
        /// order. A reply without payinfo throws its errmsg; otherwise payinfo is returned with
        /// out_trade_no and total_fee added.
        /// </summary>
        JsonData EPay_VSP(XmlDocument xmlin, DataRow dr)
        {
            string attach = dr["attach"].ToString() + ',' + GetXmlStr(xmlin, "appid") + ',' + GetXmlStr(xmlin, "vipid");
            VspPayConfig cc = VspPayConfig(xmlin);

            Dictionary<string, string> rawdic = cc.pay(Convert.ToInt64(dr["total_fee"]),
                dr["masterid"].ToString(), attach, GetXmlStr(xmlin, "openid"));
            if (!rawdic.ContainsKey("payinfo")) Func.ThrowExp(rawdic["errmsg"]);
            JsonData pdata = JsonMapper.ToObject(rawdic["payinfo"]);
            pdata["out_trade_no"] = dr["masterid"].ToString();
            pdata["total_fee"] = dr["total_fee"].ToString();

            return pdata;
        }

        /// <summary>
        /// Places a JSAPI unified order and builds the parameters the client uses to start payment.
        /// time_start and time_expire come from the procedure's row, and a failed unified order
        /// throws its ErrMsg.
        /// </summary>
        JsonData EPay_WX(XmlDocument xmlin, DataRow dr)
        {
            WxPayData data = new WxPayData();//统一下单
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
            WxPayConfig cc = WxPayConfig(xmlin);
            DEBUG("EPay_WX UnifiedOrder 请求：" + data.ToXml());
            WxPayData rpdata = cc.UnifiedOrder(data,6);
            DEBUG("EPay_WX UnifiedOrder 返回：" + rpdata.ToXml());
            if (!rpdata.Success) Func.ThrowExp(rpdata.ErrMsg);
                string paySign;
                string appid = GetXmlStr(xmlin, "appid");
                string nonceStr = rpdata.GetValue("nonce_str").ToString();
                string package = "prepay_id=" + rpdata.GetValue("prepay_id").ToString();
                string signType = "MD5";
                string timeStamp = cc.GenerateTimeStamp();
                // The signature string lists appId, nonceStr, package, signType and timeStamp in
                // alphabetical order, then key. The same values must be returned to the client
                // unchanged, or paySign will not match.
                string str = String.Format("appId={0}&nonceStr={1}&package={2}&signType={3}&timeStamp={4}&key={5}",
                    appid, nonceStr, package, signType, timeStamp, cc.KEY);
                paySign = APIFunc.GenerateSign(str);
                JsonData reData = new JsonData();
                reData["appId"] = appid;
                reData["signType"] = signType;
                reData["nonceStr"] = nonceStr;
                reData["timeStamp"] = timeStamp;
                reData["package"] = package;
                reData["paySign"] = paySign;
                reData["out_trade_no"] = dr["masterid"].ToString();
                reData["total_fee"] = dr["total_fee"].ToString();
                DEBUG("EPay_WX pdata 返回：" + reData.ToJson());
                return reData;
        }

        /// <summary>
        /// Returns the store's VSP config, cached per company and store as serialized JSON. The
        /// notify URL is this handler's own address from the request that builds the config, so
        /// every cached config points its notifications back here.
        /// </summary>
        VspPayConfig VspPayConfig(XmlDocument xmlin)
        {
            string cacheKey = GetXmlStr(xmlin, "ccode") + "_VspPayConfig_" + GetXmlStr(xmlin, "storeid");
            if (RedisHelper.Exists(cacheKey))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<VspPayConfig>(RedisHelper.Get<string>(cacheKey));
            }

            VspPayConfig cc = new VspPayConfig(DB, GetXmlInt(xmlin, "storeid"), true, false);
            cc.NOTIFY_URL = HttpContext.Current.Request.Url.AbsoluteUri;
            // The query string is cut off, so ".../posapi.ashx?x=1" becomes ".../posapi.ashx".
            if (cc.NOTIFY_URL.Contains("?"))
                cc.NOTIFY_URL = cc.NOTIFY_URL.Substring(0, cc.NOTIFY_URL.IndexOf('?'));
            RedisHelper.Add(cacheKey, Func.SerializeObject(cc), 1440);//24小时
            return cc;
        }

        /// <summary>
        /// Same caching scheme as VspPayConfig, under a key ending in _Cert, so a store's VSP and
        /// WeChat configs can both be cached at once.
        /// </summary>
        WxPayConfig WxPayConfig(XmlDocument xmlin)
        {
            string cacheKey = GetXmlStr(xmlin, "ccode") + "_WxPayConfig_" + GetXmlStr(xmlin, "storeid")+"_Cert";
            if (RedisHelper.Exists(cacheKey)) return Newtonsoft.Json.JsonConvert.DeserializeObject<WxPayConfig>(RedisHelper.Get<string>(cacheKey));

            WxPayConfig cc = new WxPayConfig(DB, GetXmlInt(xmlin, "storeid"),true,true,false);
            cc.NOTIFY_URL = HttpContext.Current.Request.Url.AbsoluteUri;
            if (cc.NOTIFY_URL.Contains("?"))
                cc.NOTIFY_URL = cc.NOTIFY_URL.Substring(0, cc.NOTIFY_URL.IndexOf('?'));
            RedisHelper.Add(cacheKey, Func.SerializeObject(cc), 1440);//24小时
            return cc;
        }

        /// <summary>
        /// Adds a favourite through APIFunc.GetDataSet. Only if the style's favourite hash is
        /// already cached does it record vipid → new favourite ID in it; when the hash is absent,
        /// wsc_goods rebuilds it from wscollect on its next read. An AGENTID in the reply triggers
        /// a staff message.
        /// </summary>
        JsonData wsc_collectAdd(XmlDocument xmlin, JsonData jsin)
        {
            string ccode = GetXmlStr(xmlin, "ccode");
            string vipid = GetXmlStr(xmlin, "vipid");
            string styleid = GetXmlStr(xmlin, "styleid");
            string cacheKey = String.Format("{0}_stylefav_{1}", ccode, styleid);
            JsonData jsout = APIFunc.GetDataSet(xmlin, 2);
            JsonData data = jsout["data"];
            if (RedisHelper.Exists(cacheKey)) RedisHelper.AddHashItem(cacheKey, vipid, data["ID"].ToString());

            QYSendMsg(ccode, data);

            return jsout;
        }

        /// <summary>
        /// Sends one message per row whose AGENTID converts to a positive integer. Such rows must
        /// also have QYOPENID and REMARK, and a table without an AGENTID column sends nothing.
        /// </summary>
        void QYSendMsg(string ccode,DataTable dt)
        {
            if (dt.Columns.Contains("AGENTID"))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    int agentid=Func.ConvertInt(dr["AGENTID"]);
                    if(agentid>0)
                        QYSendMsg(ccode,agentid, dr["QYOPENID"].ToString(), dr["REMARK"].ToString());
                }
            }
        }

        /// <summary>
        /// Single-object form of the rule above: a message is sent only when AGENTID is present and
        /// converts to a positive integer.
        /// </summary>
        void QYSendMsg(string ccode, JsonData data)
        {
            if (Func.HasJsonVal(data,"AGENTID"))
            {
                int agentid = Func.ConvertInt(data["AGENTID"].ToString());
                if (agentid > 0)
                    QYSendMsg(ccode, agentid, data["QYOPENID"].ToString(), data["REMARK"].ToString());
            }
        }

        /// <summary>
        /// Each staff message is forwarded to the CRM endpoint as api QYSendMsg, and the reply is
        /// not examined.
        /// </summary>
        void QYSendMsg(string ccode, int agentid, string qyopenid, string remark)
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
        /// Deletes the favourite for every collectid node in the request. The procedure returns
        /// each deleted favourite's style id, so the member's entry in that style's cached hash can
        /// be removed.
        /// </summary>
        JsonData wsc_collectDel(XmlDocument xmlin)
        {
            string ccode = GetXmlStr(xmlin, "ccode");
            string vipid = GetXmlStr(xmlin, "vipid");
            foreach (XmlNode x in xmlin.SelectNodes("//collectid"))
            {
                string collectid = x.InnerText;
                string styleid = DB.ExecuteScalar("wsc_collectDel", collectid);
                string cacheKey = String.Format("{0}_stylefav_{1}", ccode, styleid);
                if (RedisHelper.Exists(cacheKey)) RedisHelper.RemoveHashItem(cacheKey, vipid);
            }

            return returnData(null);
        }

        

        /// <summary>
        /// Builds a style's detail reply from separately cached layers: the style data, available
        /// stock per barcode, exchange stock when EXGNAME is set, and the style's favourites hash.
        /// Stock is written into each color's SIZEDETAIL entries by barcode ID as QTYCAN and
        /// QTYEXG, and barcodes absent from the maps get no field.
        /// </summary>
        JsonData wsc_goods(XmlDocument xmlin)
        {
            JsonData jsout = null;
            string cid = GetXmlStr(xmlin, "cid");
            string ccode = GetXmlStr(xmlin, "ccode");
            string storeid = GetXmlStr(xmlin, "storeid");
            string viptypeid = GetXmlStr(xmlin, "viptypeid");
            string vipid = GetXmlStr(xmlin, "vipid");
            string styleid = GetXmlStr(xmlin, "styleid");
            string seckill = GetXmlStr(xmlin, "seckill");
            // vipid is not part of the key, so members of the same type share cached style data.
            // For example, ccode C1, storeid 2, viptypeid 3, styleid 40 and seckill 0 give
            // C1_style_2_3_40_0.
            string cacheKey = string.Format("{0}_style_{1}_{2}_{3}_{4}", ccode, storeid, viptypeid, styleid, seckill);
            if (RedisHelper.Exists(cacheKey)) jsout = RedisHelper.Get(cacheKey);
            else
            {
                string json = APIFunc.GetDataSet(xmlin, 4).ToJson();
                RedisHelper.Add(cacheKey, json, 3);
                jsout = JsonMapper.ToObject(json);
            }

            string pretype = jsout["data"]["PRETYPE"].ToString();
            cacheKey = string.Format("{0}_{1}", cacheKey, pretype);//加上pretype防止预售跟非预售用相同的缓存
            Dictionary<string, string> qtycan = new Dictionary<string, string>();
            // With PRETYPE 1, the example stock key becomes C1_style_2_3_40_0_1; stock maps live
            // only 5 seconds.
            if (RedisHelper.Exists(cacheKey)) qtycan = RedisHelper.Get<Dictionary<string, string>>(cacheKey);
            else
            {
                // AddXmlNode mutates the request document, so pretype is also present when
                // wsc_goodsqty runs again for exchange stock.
                AddXmlNode(xmlin, "pretype", pretype);
                foreach (DataRow dr in DB.ExecuteDataTable("wsc_goodsqty", xmlin).Rows)
                    qtycan.Add(dr[0].ToString(), dr[1].ToString());
                RedisHelper.Add(cacheKey, qtycan, new TimeSpan(0, 0, 5));
            }
            Dictionary<string, string> qtyexg = new Dictionary<string, string>();
            string exgname = jsout["data"]["EXGNAME"].ToString();
            if (exgname.Length > 0)
            {
                // The exchange key appends _EXG to the stock key, and isexg 1 joins pretype in
                // xmlin before the same wsc_goodsqty procedure runs.
                cacheKey=cacheKey+"_EXG";
                if (RedisHelper.Exists(cacheKey)) qtyexg = RedisHelper.Get<Dictionary<string, string>>(cacheKey);
                else
                {
                    AddXmlNode(xmlin, "isexg", "1");
                    foreach (DataRow dr in DB.ExecuteDataTable("wsc_goodsqty", xmlin).Rows)
                        qtyexg.Add(dr[0].ToString(), dr[1].ToString());
                    RedisHelper.Add(cacheKey, qtyexg, new TimeSpan(0, 0, 5));
                }
            }

            for (int i = 0; i < jsout["color"].Count; i++)
            {
                var sizes = jsout["color"][i]["SIZEDETAIL"];
                for (int j = 0; j < sizes.Count; j++)
                {
                    string barcodid = sizes[j]["ID"].ToString();
                    if (qtycan.ContainsKey(barcodid)) jsout["color"][i]["SIZEDETAIL"][j]["QTYCAN"] = qtycan[barcodid];
                    if (qtyexg.ContainsKey(barcodid)) jsout["color"][i]["SIZEDETAIL"][j]["QTYEXG"] = qtyexg[barcodid];
                }
            }

            //如果用户登录了，就去读收藏
            Dictionary<string, string> fav = new Dictionary<string, string>();
            // The favourites hash maps vipid → favourite id for every member of the style and is
            // loaded in full on a miss. wsc_collectAdd and wsc_collectDel keep it in step while it
            // is cached.
            cacheKey = String.Format("{0}_stylefav_{1}", ccode, styleid);
            if (!RedisHelper.Exists(cacheKey))
            {
                foreach (DataRow dr in DB.ExecuteDataSetStr("select vipid,id from wscollect where styleid=:1", styleid).Tables[0].Rows)
                    fav.Add(dr[0].ToString(), dr[1].ToString());
                RedisHelper.AddHash(cacheKey, fav, 1440);
            }
            string is_collect_id = RedisHelper.GetHash(cacheKey, vipid);
            // IS_COLLECT is set only when this member has a favourite for the style; otherwise the
            // field is left out.
            if (is_collect_id != null)
            {
                JsonData js = new JsonData();
                js["ID"] = is_collect_id;
                js["IS_COLLECT"] = "1";
                jsout["data"]["IS_COLLECT"] = js;
            }

            return jsout;
        }

        /// <summary>
        /// Registers the member through wsc_useradd and returns the first table's row. Two
        /// follow-ups run afterwards, each in its own try, so neither can fail the registration:
        /// linking openid and unionid to a CRM external user id, and sending staff task messages
        /// from wsc_useradd_task.
        /// </summary>
        JsonData wsc_userAdd(XmlDocument xmlin)
        {
            JsonData jsout = new JsonData();
            jsout["code"] = "200";
            jsout["msg"] = "success";
            
            // The full request XML is written to the debug log.
            log.Debug("wsc_useradd=" + xmlin.InnerXml);
            DataSet ds = DB.ExecuteDataSetMT("wsc_useradd", 2,xmlin);
            jsout["data"] = Func.DT2JSONONE(ds.Tables[0],false);

            try
            {
                JsonData jsin = new JsonData();
                jsin["api"] = "wsc_userAdd";
                jsin["ccode"] = GetXmlStr(xmlin, "ccode");
                jsin["openid"] = jsout["data"]["openid"];
                jsin["unionid"] = jsout["data"]["unionid"];
                JsonData js = CrmPost(jsin);
                // Only a successful CRM reply stores external_userid against the new VIPID; any
                // other reply is logged.
                if (route.QySuccess(js)) DB.ExecuteNonQuery("wsc_useradd_crm", jsout["data"]["VIPID"].ToString(),js["external_userid"].ToString());
                else log.Warn("wsc_useradd_crm=" + JsonMapper.ToJson(js));
            }
            catch (Exception ex)
            {
                log.Warn("关联unionid异常：" + ex.Message);
            };

            try
            {
                DataTable dt = DB.ExecuteDataTable("wsc_useradd_task", jsout["data"]["VIPID"].ToString());
                QYSendMsg(GetXmlStr(xmlin, "ccode"), dt);
            }
            catch (Exception ex)
            {
                log.Warn("注册生成导购任务：" + ex.Message);
            };

            return jsout;
        }
        
        /// <summary>
        /// Looks up tracking by carrier, tracking number and mobile. The result becomes data, and
        /// delivery_code is copied to the top level.
        /// </summary>
        JsonData wsc_getDelivery(XmlDocument xmlin)
        {
            JsonData arr=AliYun.GetTrafficJson(GetXmlStr(xmlin, "traffic"), GetXmlStr(xmlin, "trafficno"), GetXmlStr(xmlin, "mobile"));
            JsonData jsout = returnData(arr["result"]);
            jsout["delivery_code"] = arr["delivery_code"];
            return jsout;
        }
        /// <summary>
        /// Exchanges a login js_code for openid, unionid and session_key, from the CRM (QYJSCODE)
        /// when iswork is set and otherwise from WeChat using appid and secret. The member row is
        /// then joined by openid. A nonzero cache value allows reading ccode_userInfo_{js_code}
        /// and, for a found member, stores the whole reply there with that value as expiry; replies
        /// for unknown members are not cached.
        /// </summary>
        JsonData wsc_userInfo(XmlDocument xmlin)
        {
            string uid = GetXmlStr(xmlin, "ccode") + "_userInfo_" + GetXmlStr(xmlin, "js_code");
            int cid = GetXmlInt(xmlin, "cid");
            int cache = GetXmlInt(xmlin, "cache");
            string ccode = GetXmlStr(xmlin, "ccode");
            if (cache!=0 && RedisHelper.Exists(uid)) return RedisHelper.Get(uid);

            string appid = GetXmlStr(xmlin, "appid");
            string secret = GetXmlStr(xmlin, "secret");
            string js_code = GetXmlStr(xmlin, "js_code");
            // iswork counts only when the node exists and Func.ConvertFlg reads its text as true.
            bool iswork = APIFunc.HasXmlVal(xmlin, "iswork") && Func.ConvertFlg(GetXmlStr(xmlin, "iswork"));

            JsonData js= new JsonData();
            if (iswork) js = CrmPost("QYJSCODE", ccode, js_code);
            else {
                String wxjson = WXHelper.GetWXJson(WXHelper.JSCODE, new object[] { appid, secret, js_code });
                js = JsonMapper.ToObject(wxjson);
            }
            JsonData jsout = new JsonData();
            // A failed exchange returns code 101 with the channel's errcode and errmsg.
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
            DataRow dr = DB.ExecuteDataRow("wsc_userinfo", xmlin, openid);
            JsonData data = new JsonData();
            jsout["data"] = data;
            if (dr != null) {
                data["VIPID"] = dr["ID"].ToString();
                data["storeid"] = Func.ConvertStr(dr["storeid"]);
                data["storename"] = Func.ConvertStr(dr["storename"]);
                data["viptypeid"] = dr["viptypeid"].ToString();
                data["viptype"] = dr["viptype"].ToString();
                data["mobile"] = dr["MOBIL"].ToString();
                data["nickName"] = dr["NICKNAME"].ToString();
                data["avatarUrl"] = dr["AVATARURL"].ToString();
                data["canShare"] = dr["canShare"].ToString();
                data["openid"] = openid;
                data["unionid"] = unionid;
                data["session_key"] = session_key;
                data["company"] = GetXmlStr(xmlin, "ccode");
                data["cliend_id"] = GetXmlStr(xmlin, "cliend_id");
                data["cid"] = cid;
                // uid uses the member id, so company C1 and member 88 give C1_userInfo_88, a
                // different key from the js_code-based one used for caching here.
                data["uid"] = data["company"] + "_userInfo_" + dr["ID"];
                // The whole reply is cached, including session_key.
                if (cache != 0) RedisHelper.Add(uid, jsout, cache);
            }
            else//做默认处理
            {
                // An unknown member still gets code 200 with openid, unionid and session_key, and
                // msg marks the absence. VIPID and the other member fields are empty strings, and
                // storename, nickName, avatarUrl, canShare and uid are left out.
                jsout["msg"] = "error,暂无该VIP";
                data["VIPID"] = "";
                data["viptypeid"] = "";
                data["viptype"] = "";
                data["mobile"] = "";
                data["storeid"] = "";

                data["openid"] = openid;
                data["unionid"] = unionid;
                data["session_key"] = session_key;
                data["company"] = GetXmlStr(xmlin, "ccode");
                data["cliend_id"] = GetXmlStr(xmlin, "cliend_id");
                data["cid"] = cid;
            }
            return jsout;
        }
        /// <summary>
        /// Arguments follow the :1 to :5 placeholders in the SQL, not this method's parameter
        /// order, so vipid is passed last.
        /// </summary>
        private void bindingVip(string applet_openid, string unionid, string vipid, string nickname, string avatarurl)
        {
            DB.ExecuteNonQueryStr("UPDATE DEFVIP SET APPLET_OPENID = :1, UNIONID = :2, NICKNAME = :3, AVATARURL = :4 WHERE ID = :5", applet_openid, unionid, nickname, avatarurl, vipid);
        }
        private bool empty(object val)
        {
            return Func.IsNull(val);
        }
        private bool isset(object val)
        {
            return !Func.IsNull(val);   
        }
        /// <summary>
        /// Resolves appid through the wsc_cid result, cached by APIFunc.GetRedis under the appid
        /// itself. The result is a comma-separated cid,ccode,secret,cliend_id string whose parts
        /// are written back into the given JSON, and ccode is returned. For example, "5,C1,S,K"
        /// sets cid 5, ccode C1, secret S and cliend_id K; fewer than four parts make the indexing
        /// throw.
        /// </summary>
        public string GetCid(JsonData jsin){
            string appid = GetJsonVal(jsin, "appid");
            if (Func.IsNull(appid))
                Func.ThrowExp("缺少节点 appid");
            string[] arr = APIFunc.GetRedis(appid, -1, () =>
            {
                return DB.ExecuteScalar("wsc_cid", appid);
            }).Split(',');
            jsin["cid"] = arr[0];
            jsin["ccode"] = arr[1];
            jsin["secret"] = arr[2];
            jsin["cliend_id"] = arr[3];
            return arr[1];
        }

        void DEBUG(string s) {
            log.Debug(s);
        }
        /// <summary>
        /// Func.ConvertInt of the node text. This and the helpers below pass straight through to
        /// APIFunc so that static members can use them too.
        /// </summary>
        public static int GetXmlInt(XmlDocument xmlin, string key)
        {
            return Func.ConvertInt(APIFunc.GetXmlStr(xmlin, key));
        }
        public static string  GetXmlStr(XmlDocument xmlin, string key)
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
        /// With no arguments beyond the data, the reply carries code 200 and msg success.
        /// </summary>
        public static JsonData returnData(JsonData arr, string code = "200", string msg = "success")
        {
            return APIFunc.returnData(arr, code, msg);
        }

        /// <summary>
        /// false makes ASP.NET create a new handler for each request instead of pooling one.
        /// </summary>
        public bool IsReusable {
            get {
                return false;
            }
        }

        /// <summary>
        /// Writes to HttpContext.Current rather than a passed context, so it must run on the
        /// request thread.
        /// </summary>
        public void ResponseJson(JsonData jsout)
        {
            HttpContext.Current.Response.ContentType = "application/json";
            HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
        }
    }
}
