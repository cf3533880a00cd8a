/*
 * Handles an OAuth2 sign-in round trip for a corporate messaging suite. A first visit without
 * "code" is redirected to the authorize endpoint with this page as redirect_uri. The callback's
 * code is exchanged via route for user info, and the corp is mapped to a company code and an
 * HttpProvider. The entry user is resolved to a numeric employee id through GetUserId, a login
 * token is fetched with CheckLogWdg, and the browser is sent on to wdg/home.html. Failures are
 * logged with the request, and their message is written to the response.
 */
using Normetro.Frame.Common;
using log4net;
using LitJson;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Normetro.Frame.WebUI
{
    public partial class routewdg : System.Web.UI.Page
    {
        public readonly static ILog log = LogManager.GetLogger(typeof(routewdg));
        /// <summary>
        /// Read once, when the type is first used.
        /// </summary>
        public static string sSuiteID = ConfigurationManager.AppSettings["sSuiteID"];
        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack) return;
            string req = "", ccode = "";
            try
            {
                var context = HttpContext.Current;
                // The body, or the query string when the body is empty, is kept only so the catch
                // block can log it.
                StreamReader sr = new StreamReader(context.Request.InputStream);
                req = sr.ReadToEnd();//接收数据
                sr.Close();
                if (req == null || req.Length == 0) {
                    req = context.Request.QueryString.ToString();
                }
                string rcode = Request.QueryString["reurl"];
                string code = Request.QueryString["code"];
                string redirect_uri = Request.Url.AbsoluteUri;
                if (Request.Url.Port != 80)   redirect_uri = redirect_uri.Replace(":" + Request.Url.Port, "");
                if (string.IsNullOrEmpty(code))
                {
                    string url = route.OpenWeb + "/connect/oauth2/authorize?appid=" + sSuiteID + "&redirect_uri="
                        + HttpUtility.UrlEncode(redirect_uri)
                        + "&response_type=code&scope=snsapi_userinfo&state=STATE#wechat_redirect";
                    // Passing false lets the response end without aborting the thread, and the
                    // return stops any further processing.
                    Response.Redirect(url, false);
                    return;
                }

                string suiteAccessToken = route.GetSuiteToken();
                //获取会员信息
                JsonData vipInfo = route.PostQy("service/getuserinfo3rd?suite_access_token=" + suiteAccessToken + "&code=" + code);
                string sCorpId = route.GetJsonVal(vipInfo, "CorpId");
                string corpId = route.GetCorpId(sCorpId, "WDG", vipInfo);
                // Element 0 is the company code used for the DB provider and the URLs; element 1
                // is the cid passed to GetUserId.
                string[] cp2code = route.GetCodeByCorp(corpId);
                ccode = cp2code[0];
                HttpProvider dp = GetDB(ccode);

                string entry_userId = route.GetJsonVal(vipInfo, "UserId");
                string open_userId = route.GetJsonVal(vipInfo, "open_userid");
                string userid = GetUserId(dp, corpId, cp2code[1], entry_userId);
                // Only a numeric employee id proceeds; anything else, including an empty lookup
                // result, goes to ThrowExp.
                if (Func.IsDigital(userid))
                {
                    string token = dp.ExecuteScalar("CheckLogWdg", ccode, userid);
                    dp.TOKEN = token;
                    int idx=redirect_uri.LastIndexOf("/");
                    string url = redirect_uri.Substring(0, idx) + "/wdg/home.html?code=" + ccode + "&clientid=" + ccode + token 
                        + "&empid=" + userid 
                        + "&openid=" + open_userId
                        + "&UserId=" + entry_userId;
                    Response.Redirect(url, false);
                }
                else
                    Func.ThrowExp("微导购UserId无法解析：" + userid);
                       
            }
            catch (Exception ex)
            {
                log.Warn("routewdg异常：["+ ccode +"] "+ex.Message + "\r\n请求：" + req);
                Response.Write(ex.Message);
                // Clears the provider's cached token, so the next GetDB call fetches a new one.
                if (ex.Message.Contains("NoToken"))
                    GetDB(ccode).TOKEN = null;
              }
        }
        /// <summary>
        /// 获取导购行
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="corpid"></param>
        /// <param name="cid"></param>
        /// <param name="open_userid"></param>
        /// <returns></returns>
        public static string GetUserId(HttpProvider dp, string corpid,string cid, string open_userid)
        {
            if (Func.IsDigital(open_userid)) return open_userid;
            //加密
            string idColumn = open_userid.Length > 30 ? "qyopenid" : "qyuserid";
            string userid = dp.ExecuteScalarStr("select max(id) id from defemp where cid=:1 and " + idColumn + "=:2", cid, open_userid);
            // Starts empty, so the warning at the end can serialize it even when no conversion
            // request was made.
            JsonData newData = new JsonData();
            if (userid.IsNull())
            {
                //取得最新员工列表
                DataSet ds = dp.ExecuteDataSet("crm_GetUserId", cid);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    JsonData userIds = new JsonData();
                    userIds.SetJsonType(JsonType.Array);
                    foreach (DataRow dr in ds.Tables[0].Rows) userIds.Add(dr[0].ToString());
                    JsonData field = new JsonData();
                    field["userid_list"] = userIds;
                    newData = route.PostQy("batch/userid_to_openuserid", route.GetTokenByCorp(corpid), field);
                    dp.ExecuteNonQuery("crm_OpenUserId", cid, Func.JSON2XML(newData));
                }
                userid = dp.ExecuteScalarStr("select max(id) id from defemp where cid=:1 and " + idColumn + "=:2", cid, open_userid);
                if (userid.IsNull())
                {
                    string ccode = route.GetCodeByCorp(corpid)[0];
                    log.Warn("userid_to_openuserid= " + ccode + "\r\n" + JsonMapper.ToJson(newData));
                    log.Warn("请将加密的导购维护到员工表里 open_userid =" + open_userid);
                }
            }
            return userid;
        }

        /// <summary>
        /// 获取DB
        /// </summary>
        /// <param name="ccode"></param>
        /// <returns></returns>
        public static HttpProvider GetDB(string ccode)
        {
            try
            {
                HttpProvider dp = route.GetDB(ccode);
                if (dp.TOKEN.IsNull())
                    dp.TOKEN = dp.ExecuteScalar("CheckLogWdg", ccode, "");
                return dp;
            }
            catch (Exception ex)
            {
                Func.ThrowExp(ccode + ex.Message);
                return null;
            }
        }
    }
}
