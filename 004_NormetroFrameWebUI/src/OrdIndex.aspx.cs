/*
 * Shows the logged-in user's available ordering events as a grid of clickable images, three per
 * row, and offers password change and logout. IsLogin sends users without a User in session back
 * to the order login page. OnLoad builds the grid from the DefOrder_Get result only on the first
 * load.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using FineUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class OrdIndex : PageBase
    {
        protected FineUI.Label lbData;
        protected FineUI.Button btChange;
        protected FineUI.Button btLogout;
        protected FineUI.Window WinChange;
        protected FineUI.Label lbMsg;

        protected override bool IsLogin()
        {
            if (User == null)
            {
                RegScript("alert('超时');window.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdLogin.aspx';");
                return false;
            }
            return true;
        }
        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                btChange.OnClientClick = WinChange.GetShowReference("../ChangePswd.aspx");
                var ds = DB.ExecuteDataSet("DefOrder_Get", User.ID);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    lbData.Text = "没有有效的订货会！";
                    return;
                }
                var HTML = new StringBuilder();
                HTML.AppendLine(@"<table cellpadding=0 cellspacing=0 border=0><tr>");
                var i = 0;
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Column 2 holds the image path and column 0 the order id passed to
                    // OrdBespeak.aspx; column 1 is the caption. The path and the caption are
                    // HTML-encoded before output.
                    var Image = string.Format("<img class=bgStyle src='../Server/{0}' onclick=\"window.location.href='OrdBespeak.aspx?OrderId={1}'\"/>", System.Web.HttpUtility.HtmlAttributeEncode(dr[2].ToString()), dr[0]);
                    HTML.AppendLine(@"<td><table cellpadding=0 cellspacing=0 width=230 height=230 border=0><tr>");
                    HTML.AppendFormat("<tr><td width=30>&nbsp;</td><td>{0}</td></tr>", Image);
                    HTML.AppendFormat("<tr><td></td><td height=40>{0}</td></tr></table></td>", System.Web.HttpUtility.HtmlEncode(dr[1]));
                    // Each third item closes the current row and opens a new one: i values 3, 6
                    // and 9 trigger the break.
                    if (++i % 3 == 0) HTML.AppendLine("</tr><tr>");
                }
                HTML.AppendLine("</tr></table>");
                lbData.Text = HTML.ToString();
                lbMsg.Text = "用户：" + User.UserName;
            }
        }
        public virtual void btLogout_Click(object sender, EventArgs e)
        {
            // Clearing User ends the login before the redirect to the login page.
            if (User != null) User = null;
            PageContext.Redirect("OrdLogin.aspx");
        }
    }
}
