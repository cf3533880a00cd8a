/*
 * Runs an order-login page. On first load it refills the company and account fields from cookies,
 * fixes the theme, and may log in at once from a TOKEN value. Logging in checks the fields against
 * the database and stores the resulting User. It then remembers the codes in cookies and redirects
 * either to the member's last order or to the order index, depending on system variable 4079.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using FineUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public partial class OrdLogin : PageBase
    {
        #region 页面初始化

        public override void OnLoad()
        {
            // Only on the first render, so a postback keeps what the user typed.
            if (!IsPostBack)
            {
                txCid.Text = GetCookie("DefCode");
                txUid.Text = GetCookie("DefUser");
                // The theme cookie is reset to Neptune on every first load, whatever it held
                // before.
                SetCookie("DefTheme", "Neptune");

                //初始化主题
                SetTheme("Neptune");
                //是否自动登录
                AutoLogin();
            }
        }
        /// <summary>
        /// 自动登录
        /// </summary>
        private void AutoLogin()
        {
            string token = GetString("TOKEN");
            if (!string.IsNullOrEmpty(token))
            {
                // Columns 0–2 of the returned row are the company ID, the account and the stored
                // password, which is decrypted so it can go back through the normal login path.
                DataRow dr = DB.ExecuteDataRow("AutoLogin", token);
                txCid.Text = dr[0].ToString();
                txUid.Text = dr[1].ToString();
                txPwd.Text = Func.Decrypt(dr[2].ToString());
                // Calls the handler with a null sender and null args, so an auto login goes
                // through the same checks and redirects as a button click.
                btLogin_Click(null, null);
            }
        }

        /// <summary>
        /// 销毁
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRenderComplete(EventArgs e)
        {
            base.OnPreRenderComplete(e);

            // Runs after prerendering has finished, so the script reference is added once all
            // events have been handled.
            GetWebJs("../default.js");
        }
        #endregion

        #region 页面控件事件

        public virtual void btLogin_Click(object sender, EventArgs e)
        {
            try
            {
                // Cleared first so each attempt shows only its own error.
                lbMsg.Text = "";

                string cid = txCid.Text;
                string uid = txUid.Text;
                string pwd = txPwd.Text;

                if (cid == "") Func.ThrowExp("请输入公司ID！");
                else if (uid == "") Func.ThrowExp("请输入账号！");

                bool frm = Func.ConvertFlg(sender);
                // The password is encrypted before the database comparison, and the client IP and
                // a WEB channel tag go along with it.
                DataRow dr = DB.ExecuteDataRow("CheckLogin", cid, uid, Func.Encrypt(pwd), Func.IPHost, "WEB");

                //写入新的用户
                User = new User(dr);

                //记录Cookies
                SetCookie("DefCode", txCid.Text);
                SetCookie("DefUser", txUid.Text);

                //登陆后取上次订货单
                if (GetSysVar(4079).Equals("1"))
                {
                    // The first row's ItemArray fills {0} and {1}. For example, a row (12, 7)
                    // gives OrdMain.aspx?OrderId=12&BespeakId=7.
                    DataTable dt = DB.ExecuteDataTable("DefOrder_GetLast", UserId);
                    if (dt.Rows.Count > 0)
                        PageContext.Redirect(string.Format("OrdMain.aspx?OrderId={0}&BespeakId={1}", dt.Rows[0].ItemArray));
                    else
                        PageContext.Redirect("OrdIndex.aspx");
                }
                else
                    PageContext.Redirect("OrdIndex.aspx");
            }
            catch (Exception ex)
            {
                // Any exception above, including a failed login, ends here and is shown in red.
                lbMsg.Text = "<font color=red>"+ex.GetErrMsg()+"</font>";
            }
        }

        #endregion
    }
}
