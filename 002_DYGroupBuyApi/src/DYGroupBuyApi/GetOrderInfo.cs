/*
 * Pulls orders updated on the previous day for every configured Douyin account. GetAllOrder walks
 * the account list. For each account, GetOrderInfos fetches a token and sends a signed paged query
 * through DouyinHttpHelper. It passes each non-empty page as XML to DB.ExecuteNonQuery with
 * "dyordersAdd", then recurses to the next page until the last one.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using Normetro.Frame.WinUI;
using System.IO;
using System.Security.Policy;
namespace DYGroupBuyApi
{
    public class GetOrderInfo:FormBase
    {
        string account_ids = "";
        Page<RecordsItem> page = new Page<RecordsItem>();
        string orderQueryUrl = (System.Configuration.ConfigurationManager.AppSettings["DouyinOpenApi"] ?? "https://open.douyin.com") + "/goodlife/v1/trade/order/query/";
        public GetOrderInfo()
        {
            account_ids = DB.GetSysVar(5102, CID);
        }

        //获取全部账号
        public void GetAllOrder()
        {
            // An empty account_ids splits into one empty string, so GetOrderInfos still runs once,
            // with an empty account_id.
            string[] accountids = account_ids.Split(',');
            foreach (var account_id in accountids)
            {
                // page is a shared field, so PageIndex is reset to 1 before each account;
                // TotalPage is overwritten by each response.
                page.PageIndex = 1;
                GetOrderInfos(account_id);
            }

        }
        /// <summary>
        /// 获取起始至今的所有订单
        /// </summary>
        /// <param name="account_id"></param>
        public void GetOrderInfos(string account_id)
        {

            string msg = "";
            DouyinHttpHelper.GetAppToken(ref msg);
            // Only an empty msg lets the query run; the returned token itself is not checked.
            if (string.IsNullOrEmpty(msg))
            {
                
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("account_id", account_id);
                param.Add("page_num", page.PageIndex);
                param.Add("page_size", page.PageSize);
                // The window is the whole previous local calendar day, from 00:00:00 to 23:59:59,
                // converted to Unix seconds.
                DateTime yesterday= DateTime.Now.AddDays(-1);
                DateTime yesterdaystart = new DateTime(yesterday.Year, yesterday.Month, yesterday.Day, 0, 0, 0);
                DateTime yesterdayend = new DateTime(yesterday.Year, yesterday.Month, yesterday.Day, 23, 59, 59);
                param.Add("update_order_start_time", DouyinHttpHelper.GetTimestamp(yesterdaystart));
                param.Add("update_order_end_time", DouyinHttpHelper.GetTimestamp(yesterdayend));
                //调用监听接口分页获取所有的信息开始时间为每天的开始时间到时结束为当天的结束时间
                string result = DouyinHttpHelper.HttpGet(orderQueryUrl, param);
                var commonResponse = JsonConvert.DeserializeObject<CommonResponse<Orders>>(result);
                if (commonResponse != null && commonResponse.extra.error_code == 0)
                {
                    if(commonResponse.data.orders!=null&&commonResponse.data.orders.Count>0)
                    { 
                   //调用保存订单的接口

                    DB.ExecuteNonQuery("dyordersAdd", CID, SerializeToXmlString(commonResponse.data.orders));

                        // Ceiling division of total by PageSize: a total of 45 with PageSize 20
                        // gives 45 / 20 = 2, plus 1 for the remainder of 5, so 3 pages. PageSize
                        // must be non-zero.
                        page.TotalPage = commonResponse.data.page.total % page.PageSize == 0 ? commonResponse.data.page.total / page.PageSize : commonResponse.data.page.total / page.PageSize + 1;
                    // The page is saved before this check. Each further page recurses with a fresh
                    // token request, and the recursion ends on the last page, on an empty page, or
                    // on a non-zero error_code.
                    if (page.TotalPage == page.PageIndex)
                        {
                        return;
                    }
                    page.PageIndex++;
                    //获取全部订单至今
                    GetOrderInfos(account_id);
                }
                }
            }

        }

        static string SerializeToXmlString(object obj)
        {
            string xmlString = "";

            using (StringWriter stringWriter = new StringWriter())
            {
                // XmlSerializer uses the runtime type of obj, and writing to a StringWriter makes
                // the XML declaration name utf-16.
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(stringWriter, obj);
                xmlString = stringWriter.ToString();
            }

            return xmlString;
        }
    }  
}
