/*
 * Runs WeChat OAuth sign-in for the company given by cid, then logs in the matching VIP. Without a
 * code, it sends the browser to the WeChat authorize endpoint and gives this page as the return
 * address. On the return trip it turns the code into a user, caching each result by code in a
 * static dictionary that all requests share. It then logs the VIP in and redirects to reurl, and
 * any exception message ends up in ErrMsg.
 */
using System;
using System.Collections.Generic;
using Normetro.Frame.WinUI;
using Normetro.Frame.Common;


namespace Normetro.Frame.WebUI
{
    public class WXAuth : System.Web.UI.Page
    {
        protected string ErrMsg = "";
        public IDataProvider DB { get { return APIFunc.DB; } }
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                    string reurl = Request.QueryString["reurl"];
                    string code = Request.QueryString["code"];
                    string cid = Request.QueryString["cid"];
                    string redirectUrl = Request.Url.AbsoluteUri;
                    if (Request.Url.Port != 80) redirectUrl = redirectUrl.Replace(":" + Request.Url.Port, "");
                    WXHelper wx = new WXHelper(cid);
                    if (string.IsNullOrEmpty(code))
                    {
                        Response.Redirect((System.Configuration.ConfigurationManager.AppSettings["WeChatOpen"] ?? "https://open.weixin.qq.com") + "/connect/oauth2/authorize?appid=" + wx.AppId + "&redirect_uri=" + System.Web.HttpUtility.UrlEncode(redirectUrl) + "&response_type=code&scope=snsapi_userinfo&state=1&connect_redirect=1#wechat_redirect");
                    }
                    else
                    {
                        wx_authuser wxuser = null;
                        // All concurrent requests share the static dictionary, so the lookup, the
                        // clearing and the insertion happen under one lock.
                        lock (USERS)
                        if (USERS.ContainsKey(code))
                            wxuser = USERS[code];
                        else
                        {
                            // Once the cache holds more than 1000 entries, it is emptied as a
                            // whole rather than removing single codes.
                            if (USERS.Count > 1000) USERS.Clear();
                            wx_authtoken tok = wx.GetAuthToken(code);
                            wxuser = wx.GetAuthUser(tok);
                            // Only users with an openid are cached; a user without one is sent to
                            // the VIP login page.
                            if (!Func.IsNull(wxuser.openid))
                                USERS.Add(code, wxuser);
                            else
                            {
                                Response.Redirect("Vip/VipLogin.aspx?cid=" + wx.CID);
                                return;
                            }
                        }

                        // reurl is resolved against the current URL, so relative paths are kept
                        // but an absolute URL to another host falls back to Vip/VipIndex.aspx.
                        if (string.IsNullOrEmpty(reurl) || new Uri(Request.Url, reurl).Host != Request.Url.Host) reurl = "Vip/VipIndex.aspx";

                        if (reurl.ToLower().Contains("vip/"))
                        {
                            // Login runs again only when there is no current VIP or that VIP has a
                            // different openid.
                            if (WXBase.Vip == null || WXBase.Vip.OpenId != wxuser.openid)
                                ErrMsg = WXBase.VipLogin(wx.CID, wxuser.openid, null, null);
                            if (ErrMsg == "无效：VIP不存在！")
                                Response.Redirect("Vip/VipReg.aspx?cid=" + wx.CID + "&openid=" + wxuser.openid + "&nickname=" + wxuser.nickname);
                            else if (ErrMsg.StartsWith("无效："))
                                Response.Write(ErrMsg);
                            else if (ErrMsg == "")
                                Response.Redirect(reurl);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrMsg = ex.Message;
                }
            }
        }
        private static SortedDictionary<string, wx_authuser> USERS = new SortedDictionary<string, wx_authuser>();
    }
}
