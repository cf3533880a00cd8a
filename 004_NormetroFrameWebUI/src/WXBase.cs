/*
 * Acts as the base page for the member pages. `Page_Load` runs the login check and calls the
 * subclass's `OnLoad` only when a member is in session. The logged-in `Vip` lives in session
 * state, and its lazily loaded `WXVip` configuration supplies the menus that `GetVipFoot` turns
 * into the footer. Static helpers cover database access, query-string reading, error-text trimming
 * and client script registration.
 */
using Normetro.Frame.Common;
using System;
using System.Data;
using System.Web.UI;

namespace Normetro.Frame.WebUI
{
    public class WXBase : System.Web.UI.Page
    {
        protected virtual void Page_Load(object sender, EventArgs e)
        {
            if (!IsLogin()) return;
            OnLoad();
        }
        protected virtual bool IsLogin()
        {
            string url = Request.Url.AbsoluteUri.ToLower();
            // The login and registration pages are exempt, so they can load without a session
            // member. Every other page instead gets a script that redirects the parent window and
            // returns false, so `OnLoad` is skipped.
            if (Vip == null && !url.Contains("login.aspx") && !url.Contains("reg.aspx"))
            {
                // Pages under `/vip/` are one folder deeper, so they need "../" to reach
                // `WXAuth.aspx` at the site root.
                string pre = url.Contains("/vip/") ? "../" : "";
                RegScript("window.parent.location.href='{0}WXAuth.aspx';", pre);
                return false;
            }
            return true;
        }
        /// <summary>
        /// On success the member is stored in session and an empty string is returned. Any failure,
        /// including a missing row or column, is caught and returned as a message instead of being
        /// thrown.
        /// </summary>
        public static string VipLogin(int cid, string openid, string mobil, string pass)
        {
            try
            {
                DataRow vip = DB.ExecuteDataRow("WXVipLogin",cid, openid, mobil, pass);
                Vip = new Vip
                {
                    ID = Func.ConvertInt(vip["ID"]),
                    CID = cid,
                    CCode = Func.ConvertStr(vip["CompanyCode"]),
                    VipNo = Func.ConvertStr(vip["VipNo"]),
                    InnNo = Func.ConvertStr(vip["InnNo"]),
                    VipName = Func.ConvertStr(vip["VipName"]),
                    Mobil = Func.ConvertStr(vip["Mobil"]),
                    OpenId = Func.ConvertStr(vip["OpenId"])
                };
                return "";
            }
            catch (Exception ex)
            {
                return GetErrMsg(ex);
            }
        }
        public static string GetErrMsg(Exception ex)
        {
            return GetErrMsg(Func.GetInner(ex).Message);
        }
        public static string GetErrMsg(string msg)
        {
            // Removes the 11-character "ORA-nnnnn: " prefix and keeps the text up to the first
            // line break. For example, "ORA-20001: Bad value\nORA-06512…" becomes "Bad value".
            // With no line break, `IndexOf` returns -1 and the rest of the message is kept.
            if (msg.StartsWith("ORA-"))
            {
                if (msg.IndexOf('\n') > 11)
                    msg = msg.Substring(11, msg.IndexOf('\n') - 11);
                else
                    msg = msg.Substring(11);
            }
            return msg;
        }
        public void RegScript(string script, params object[] args)
        {
            RegScript(string.Format(script, args));
        }
        public void RegScript(string script)
        {
            ClientScript.RegisterClientScriptBlock(this.Page.GetType(), Const.NOWEXT, script, true);
        }
        /// <summary>
        /// 页面加载事件
        /// </summary>
        public virtual void OnLoad() { }
        /// <summary>
        /// 获取会员信息
        /// </summary>
        public static Vip Vip
        {
            // Returns null when the request has no session, for example in a handler without
            // session state, so callers can treat that case as not logged in.
            get { return (System.Web.HttpContext.Current.Session == null) ? null : (Vip)System.Web.HttpContext.Current.Session["LOGINVIP"]; }
            set { System.Web.HttpContext.Current.Session["LOGINVIP"] = value; }
        }
        public static IDataProvider DB
        {
            get { return APIFunc.DB; }
        }
        /// <summary>
        /// 获得当前查询字符串，主要用于搜索过滤条件
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public static string QueryString(string param)
        {
            // A missing value or one that is only whitespace gives "". Any other value is trimmed
            // before characters are removed.
            if ((System.Web.HttpContext.Current.Request[param] == null) || (System.Web.HttpContext.Current.Request[param].ToString().Trim() == ""))
            {
                return "";
            }
            else
            {
                string value = System.Web.HttpContext.Current.Request[param].ToString().Trim();
                // Commas, apostrophes and semicolons are stripped, so "a,b'c;" comes back as
                // "abc".
                value = value.Replace(",", "");
                value = value.Replace("'", "");
                value = value.Replace(";", "");
                return value;
            }
        }
        public string GetVipFoot()
        {
            var para = new System.Collections.Generic.Dictionary<int, string>();
            // Column 0 of each count row is the key, matched against a footer menu's `SortId`, and
            // column 1 is the count shown as a badge.
            foreach (System.Data.DataRow dr in DB.ExecuteTrans("WXVipCount", Vip.ID).Tables[0].Rows)
                para.Add(Func.ConvertInt(dr[0]), dr[1].ToString());
            return GetVipFoot(para);
        }
        public string GetVipFoot(System.Collections.Generic.Dictionary<int, string> para)
        {
            System.Text.StringBuilder zfoot = new System.Text.StringBuilder();
            // A footer item gets the "active" class when the current URL contains its `Url`. It
            // gets a badge span only when its count parses above 0.
            foreach (WXVipMenu foot in this.WXVip.WXVipFoots)
                zfoot.AppendFormat("<li><a class=\"{3}\" href=\"{0}\">{4}<img src=\"../images/{1}\"><p>{2}</p></a></li>", foot.Url, foot.Icon, foot.MenuName,
                    Request.Url.AbsoluteUri.ToLower().Contains(foot.Url.ToLower()) ? "active" : "",
                    (para.ContainsKey(foot.SortId) && Func.ConvertInt(para[foot.SortId]) > 0) ? "<span class=\"num2\">" + para[foot.SortId] + "</span>" : ""
                );
            return zfoot.ToString();
        }
        public WXVip WXVip { get { return Vip.WXVip; } }
    }
}
