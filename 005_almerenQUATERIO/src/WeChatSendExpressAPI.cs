/*
 * Uploads shipping information for pending records to WeChat's mini-program shipping API and
 * stores the result on each record. Send reads the merchant id and runs two database queries.
 * SendExpressMode1 turns each returned row into a SendOrderInfo and posts it through SendExpress,
 * using an access token from GetToken that is reused until it expires. Each row is then marked as
 * sent or failed in the table it came from. GetExpressList is a separate path that obtains a token
 * from another service and returns WeChat's raw delivery-company list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using System.Data;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using almerenQUATERIO.wxSendExpress;


namespace almerenQUATERIO
{
    public class WeChatSendExpressAPI : Normetro.Frame.WinUI.FormBase
    {
        
         /// <summary>
         /// Runs two passes that share one merchant id. The first covers WSORDER rows that are not
         /// in status 2. The second covers BUSAMOUNTADJ rows with submiter=1 and all WSGIFTSALEDT
         /// rows. Only rows whose WXSENDSTATUS is 0 or null are selected, so records already marked
         /// 4 or 2 are not sent again.
         /// </summary>
         public static void Send(Int32 CID,DateTime last, Int32 autoId,Normetro.Frame.Common.IDataProvider DB)
        {

         System.Data.DataTable dtgzh = DB.GetSysVars("4802", CID);

         string mchid = DB.GetSysVar(4802,CID);
            // The constant stype column tags each row with its source table (1, 3 or 4).
            // SendExpressMode1 uses that tag to choose the logistics type, the item description
            // and the table to update.
            string sql = @"select 1  stype, a.trafficid,a.trafficno,a.masterid,a.id,a.cid, a.mobil, d.applet_openid as openid from WSORDER a left join defvip d on a.vipid=d.id where a.cid=:1 and  a.status!=2 and (a.WXSENDSTATUS=0 or a.WXSENDSTATUS is null)";
                 SendExpressMode1(mchid ,sql , CID , DB);
                 sql = @"
select  3  stype , '' trafficid ,'' trafficno ,a.masterid,a.id,a.cid, '' mobil,  d.applet_openid as openid  from  BUSAMOUNTADJ a left join defvip d on a.vipid=d.id where   submiter=1 and a.cid=:1 and (a.WXSENDSTATUS=0 or a.WXSENDSTATUS is null) 
union all
select  4  stype , '' trafficid ,'' trafficno ,a.masterid,a.id,a.cid, '' mobil,  d.applet_openid as openid  from WSGIFTSALEDT  a left join defvip d on a.vipid=d.id where a.cid=:1 and (a.WXSENDSTATUS=0 or a.WXSENDSTATUS is null)
";
         SendExpressMode1(mchid ,sql , CID , DB);
	
        }

        /// <summary>
        /// Each pass fetches its own first token. If a token request returns null, the method
        /// returns at once, and that row and all later rows keep their 0/null status for a later
        /// run.
        /// </summary>
        static void SendExpressMode1(string mchid, string sql , Int32 CID,Normetro.Frame.Common.IDataProvider DB)
        {
            System.Data.DataSet ds = DB.ExecuteDataSetStr(sql, CID);
            if (ds == null || ds.Tables.Count == 0)
                return;
            System.Data.DataTable table = ds.Tables[0];
            string mobil = string.Empty;
            string trafficid = string.Empty;
            string trafficno = string.Empty;
            string masterid = string.Empty;
            string openid = string.Empty;
            int stype = 1;
            String itemdesc = ""; 

            ResponseData token = null;

            foreach (DataRow dr in table.Rows)
            {
                stype  = Convert.ToInt16(dr["stype"]);
                // Rows with stype 1 are described as clothing. Rows with stype 3 or 4 are
                // described as virtual top-ups or coupons.
                itemdesc  = stype==1?"服饰": "虚拟充值或卡券";;
                mobil = dr["mobil"].ToString();
                trafficid = dr["trafficid"].ToString();
                trafficno = dr["trafficno"].ToString();
                masterid = dr["masterid"].ToString();
                openid = dr["openid"].ToString();


                string strMsg = "";
                SendOrderInfo sendOrderInfo = new SendOrderInfo
                {
                    logistics_type = stype==1?1:3,
                    delivery_mode = 1,

                    shipping_list = new List<Shipping_listItem>()
                        {
                        new Shipping_listItem{

                                    contact = new Contact{
                                        receiver_contact = mobil ,
                                        },
                                    express_company = trafficid ,
                                    item_desc = itemdesc,
                                    tracking_no = trafficno

                                         }
                            },

                upload_time = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"),
                payer = new Payer
                {
                    openid = openid  
                },
                order_key = new Order_key
                {
                    order_number_type = 1,
                    out_trade_no = masterid,
                    mchid = mchid
                }
                };

              
                // Convert.ToDateTime parses token_expires from the token response on each row. A
                // new token is requested once the current time is past it.
                if (token == null || DateTime.Now >  Convert.ToDateTime(token.token_expires) )
                {
                    token = GetToken(CID,DB);
                    if (token == null)
                    {
                        return;
                    }
                }
                ResponseMsg responseMsg = SendExpress(WeChatApi + "/wxa/sec/order/upload_shipping_info?access_token=" + token.access_token, sendOrderInfo, ref strMsg);
                // When the call threw, responseMsg is null and the caught exception text becomes
                // the stored error message.
                string errmsg = responseMsg != null ? responseMsg.errmsg : strMsg;
               
                // WeChat's errcode is compared as the string "0". Any other code, and a null
                // response, take the failure branch.
                if (responseMsg != null && responseMsg.errcode == "0")
                {
                    if (stype == 1)
                    {
                        // Status 4 marks a successful upload. WeChat's errmsg is still written to
                        // WXSENDERRMSG.
                        String psql = "update WSORDER set WXSENDSTATUS=4 , WXSENDERRMSG=:3 where cid=:1 and id=:2 ";
                        int rows = DB.ExecuteNonQueryStr(psql, CID, dr["id"].ToString(), errmsg);
                        Console.WriteLine("更新" + rows.ToString());
                    }
                    else if (stype == 3)
                    {
                        String psql = "update BUSAMOUNTADJ set WXSENDSTATUS=4 , WXSENDERRMSG=:3 where cid=:1 and id=:2 ";
                        int rows = DB.ExecuteNonQueryStr(psql, CID, dr["id"].ToString(), errmsg);
                        Console.WriteLine("更新" + rows.ToString());
                    }
                    else
                    {
                        String psql = "update WSGIFTSALEDT set WXSENDSTATUS=4 , WXSENDERRMSG=:3 where cid=:1 and id=:2 ";
                        int rows = DB.ExecuteNonQueryStr(psql, CID, dr["id"].ToString(), errmsg);
                        Console.WriteLine("更新" + rows.ToString());
                    }
                }
                else
                {
                    if (stype == 1)
                    {
                        // Status 2 marks a failure. Because the queries select only 0/null, a
                        // failed row is not retried until its status is reset.
                        String psql = "update WSORDER set WXSENDSTATUS=2 , WXSENDERRMSG=:3 where cid=:1 and id=:2 ";
                        int rows = DB.ExecuteNonQueryStr(psql, CID, dr["id"].ToString(), errmsg);
                        Console.WriteLine("更新" + rows.ToString());
                    }
                    else if (stype == 3)
                    {
                        String psql = "update BUSAMOUNTADJ set WXSENDSTATUS=2 , WXSENDERRMSG=:3 where cid=:1 and id=:2 ";
                        int rows = DB.ExecuteNonQueryStr(psql, CID, dr["id"].ToString(), errmsg);
                        Console.WriteLine("更新" + rows.ToString());
                    }
                    else
                    {
                        String psql = "update WSGIFTSALEDT set WXSENDSTATUS=2 , WXSENDERRMSG=:3 where cid=:1 and id=:2 ";
                        int rows = DB.ExecuteNonQueryStr(psql, CID, dr["id"].ToString(), errmsg);
                        Console.WriteLine("更新" + rows.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Serializes the payload with Newtonsoft defaults, so unset properties such as
        /// consignor_contact are sent as null. Any exception from serialization, the HTTP post or
        /// parsing is caught. The method then returns null and puts the exception text in strMsg.
        /// </summary>
        public static ResponseMsg SendExpress(string url, SendOrderInfo sendOrder, ref string strMsg)
        {
            try
            {
                string strJson = JsonConvert.SerializeObject(sendOrder);
                string strResp = WeChatHelper.HttpPost(url, strJson);

                return JsonConvert.DeserializeObject<ResponseMsg>(strResp);
            }
            catch (Exception e)
            {
                strMsg = "调用异常" + e.ToString();
                Console.WriteLine("调用异常" + e.ToString());
                return null;
            }
        }
        /// <summary>WeChat's open API: setting WeChatApi, default https://api.weixin.qq.com.</summary>
        static string WeChatApi => System.Configuration.ConfigurationManager.AppSettings["WeChatApi"] ?? "https://api.weixin.qq.com";

       /// <summary>
       /// The token service at WscApiUrl answers with the token in its data field, not in
       /// access_token. The first post and its parsing are outside the try block, so their
       /// exceptions reach the caller. A failure of the list request returns an empty string.
       /// </summary>
       public static string GetExpressList(ref string strMsg)
        {
            string url = System.Configuration.ConfigurationManager.AppSettings["WscApiUrl"] ?? "http://hz.example/almeren_yun/wscapi.ashx";
            string strJson = WeChatHelper.HttpPost(url, "{ \"api\":\"wsc_token\",\"appid\":\"" + (System.Configuration.ConfigurationManager.AppSettings["WscAppId"] ?? "YOUR_APP_ID") + "\",\"ccode\":\"160101\"}");

            ResponseData receive = JsonConvert.DeserializeObject<ResponseData>(strJson);

            string listUrl = WeChatApi + "/cgi-bin/express/delivery/open_msg/get_delivery_list?access_token=" + receive.data;
            try
            {
             string   strResp = WeChatHelper.HttpPost(listUrl, "{}");
                Console.WriteLine(strResp);
                return strResp;
            }
            catch (Exception )
            {
                Console.WriteLine("抖音接口调用异常");
                return "";
            }
        }


        /// <summary>
        /// Asks the service at the data provider's POSTURL for a token for this cid, posting an
        /// empty body. No exception is caught here, so an HTTP or JSON failure propagates out of
        /// Send.
        /// </summary>
        public static  ResponseData GetToken(Int32 cid,Normetro.Frame.Common.IDataProvider DB)
        {
            string webapi = DB.POSTURL + "/getStableAccessToken.ashx?cid="+cid.ToString();
            string strJson = WeChatHelper.HttpPost(webapi, "");
            return JsonConvert.DeserializeObject<ResponseData>(strJson);
            
        }






    }

namespace wxSendExpress
    {
     /// <summary>
     /// All fields are strings. token_expires must be a date string that Convert.ToDateTime can
     /// parse. data carries the token only in the GetExpressList response.
     /// </summary>
     public class ResponseData
    {
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string token_expires { get; set; }
        public string data { get; set; }
    }
     /// <summary>
     /// errcode is kept as a string and compared with "0" by SendExpressMode1.
     /// </summary>
     public class ResponseMsg
    {
        public string errcode { get; set; }
        public string errmsg { get; set; }
    }
     public class Order_key
    {
        public string out_trade_no { get; set; }
        public string mchid { get; set; }
         /// <summary>
         /// SendExpressMode1 sets this to 1 explicitly as well, so the default only matters for
         /// other callers.
         /// </summary>
         public int order_number_type { get; set; } = 1;
       
    }

     public class Contact
    {
        public string consignor_contact { get; set; }
        public string receiver_contact { get; set; }
    }

     public class Payer
    {
        public string openid { get; set; }
    }

     /// <summary>
     /// Property names match the JSON keys of the upload_shipping_info request body, because
     /// serialization uses them unchanged.
     /// </summary>
     public class SendOrderInfo
    {
        public Order_key order_key { get; set; }
        public int delivery_mode { get; set; }
        public int logistics_type { get; set; }
        public List<Shipping_listItem> shipping_list { get; set; }
        public string upload_time { get; set; }
        public Payer payer { get; set; }
    }
}
}
