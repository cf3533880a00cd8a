/*
 * Looks up the company code for the cid query value, reads the cached token JSON for that company,
 * and replaces expires_in with the seconds left until token_expires, floored at zero. Any failure,
 * including an unknown company, becomes an errcode -1 reply with the same JSON content type.
 */
using System;
using System.Web;
using LitJson;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// getStableAccessToken.ashx?cid=N: the company's mini-program token {access_token, expires_in (seconds left),
    /// token_expires}, from the cache of APIFunc.GetWscToken; {errcode:-1, errmsg} on error.
    /// </summary>
    public class getStableAccessToken : IHttpHandler
    {
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            JsonData js;
            try
            {
                string ccode = APIFunc.DB.ExecuteScalarStr("select companycode from syscompany where id=:1", Func.ConvertInt(context.Request["cid"]));
                if (Func.IsNull(ccode)) Func.ThrowExp("公司不存在");
                js = APIFunc.GetWscTokenJson(ccode);
                // Example: a token_expires 90 seconds ahead gives expires_in 90, and one already
                // past gives 0 instead of a negative count.
                js["expires_in"] = Math.Max(0, (int)(Convert.ToDateTime(js["token_expires"].ToString()) - DateTime.Now).TotalSeconds);
            }
            catch (Exception ex)
            {
                js = new JsonData();
                js["errcode"] = -1;
                js["errmsg"] = Func.GetErrMsg(ex);
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(js.ToJson());
        }
    }
}
