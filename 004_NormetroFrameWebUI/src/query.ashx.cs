/*
 * Looks up a member card number by mobile number and writes the outcome as indented JSON.
 * ProcessRequest queries the defvip table through the shared DB provider, fills a yyjsout, and
 * then passes it to ResponseJson, which serializes it into the current HTTP response. The result
 * field carries the outcome: 1 when a row is found, 2 when none is, and 0 when the lookup throws.
 */
namespace Normetro.Frame.WebUI
{
    using System;
    using System.Data;
    using System.Net.Mime;
    using System.Web;
    using System.Web.SessionState;
    using System.Xml;
    using LitJson;
    using Newtonsoft.Json;
    using System.Resources;
    using Normetro.Frame.Common;

    public class query : IHttpHandler
    {
        private static int CID = 1;


        public void ProcessRequest(HttpContext context)
        {
            yyjsout jsout = new yyjsout();
            try
            {
                string shopid = context.Request["shopId"];
                string mobile = context.Request["keyword"];

                // The keyword request value is bound to :1, and only the vipno column of the
                // returned row is read.
                DataRow vip = DB.ExecuteDataRowStr(@"select vipno from defvip where cid=1 and mobil=:1", mobile);
                if (vip != null)
                {
                    jsout.data.cardNo = vip["vipno"].ToString();
                    jsout.data.cardLevel = 0;
                    jsout.data.result = 1;
                    
                }
                else
                {
                    // cardNo stays null on this path, so the serializer leaves it out of the JSON.
                    jsout.data.result = 2;
                    jsout.message = "非会员";
                }
            }
            catch (Exception ex)
            {
                jsout.data.result = 0;
                // status and message replace their success defaults only when an exception occurs.
                jsout.status = "1";
                jsout.message = ex.Message;
            }
            ResponseJson(jsout);
         }

        public void ResponseJson(yyjsout jsout)
        {
            try
            {
                string result = JsonConvert.SerializeObject(jsout, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                HttpContext.Current.Response.ContentType = "application/json";
                HttpContext.Current.Response.Write(result);
            }
            catch (Exception er)
            {
                er.ToString();
            }


        }
        public bool IsReusable
        {
            get
            {
                // Returning false makes ASP.NET create a new handler for each request.
                return false;
            }
        }


        public IDataProvider DB { get { return APIFunc.DB; } }
    }

    public class yyjsout
    {
        public string status = "00000";
        public string message = "成功";
        public yydata data = new yydata();
    }
    public class yydata
    {
        public int result;
        public string cardNo;
        public int cardLevel;

    }
}
