/*
 * Shows the signed-in user's bespokes for an order as a grid of clickable cells, five per row,
 * with paging, add and logout actions. On first load ShowData fetches the data into the shared ds
 * field, and OnLoad then reads the second table to build the page list and the user label.
 * Changing page, through the list or the Prev/Next buttons, only reruns ShowData and resets button
 * visibility.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Normetro.Frame.WebUI;
using Normetro.Frame.Common;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public class OrdBespeak : PageBase
    {
        protected FineUI.Label lbData;
        protected FineUI.Button btChange;
        protected FineUI.Button btLogout;
        protected FineUI.Window WinChange;
        protected FineUI.Label lbMsg;
        protected FineUI.Button btPrev;
        protected FineUI.Button btNext;
        protected FineUI.Button btInsert;
        protected FineUI.DropDownList ddlPage;

        /// <summary>
        /// 检查是否登录
        /// </summary>
        override protected bool IsLogin()
        {
            // No user means the session has lapsed, so a script shows an alert and sends the
            // browser to the order login page under the application path, and false is returned.
            if (User == null)
            {
                RegScript("alert('超时');window.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdLogin.aspx';");
                return false;
            }
            return true;
        }

        DataSet ds = null;
        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                btPrev.IconUrl = GetIcon("collapse.ico");
                btNext.IconUrl = GetIcon("expand.ico");
                btInsert.IconUrl = GetIcon("insert.ico");
                // ShowData must run first because it fills ds. Table 0 holds the cells, and table
                // 1 must have a row: column 0 gives the last page index and column 1 the name
                // shown in the label.
                ShowData();
                DataTable dt = ds.Tables[0];
                DataRow row = ds.Tables[1].Rows[0];
                ddlPage.Items.Clear();
                if (dt.Rows.Count > 0)
                {
                    int page = Func.ConvertInt(row[0]);
                    // The loop uses <= because column 0 is zero-based: a value of 2 yields texts
                    // 1, 2, 3 with values 0, 1, 2.
                    for (int i = 0; i <= page; i++)
                        ddlPage.Items.Add((i + 1).ToString(), i.ToString());
                    ddlPage.SelectedIndex = 0;
                }
                // Prev is hidden on the first page and Next on the last, so a single page hides
                // both.
                btPrev.Hidden = (ddlPage.SelectedIndex <= 0);
                btNext.Hidden = (ddlPage.SelectedIndex >= ddlPage.Items.Count - 1);
                lbMsg.Text = "用户：" + this.User.UserName + "【" + HttpUtility.HtmlEncode(row[1]) + "】";
            }
        }
        private void ShowData()
        {
            // The selected index is the zero-based page number, matching the item values.
            int idx = ddlPage.SelectedIndex;
            ds = DB.ExecuteDataSetMT("DefOrder_GetBespeak", 2, User.ID, OrderId, idx, 15);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                lbData.Text = "没有有效的订单，请添加！";
            }
            else
            {
                StringBuilder strb = new StringBuilder();
                strb.AppendLine("<table class=Bill cellspacing=1 cellpadding=3 rules=all bordercolor=#000000 border=1 ><tr height=180>");
                int cnt = 0;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Columns are read by position: 0 is the bespeak id used in the link, 1 a type
                    // code (4 shows red, 2 blue), and 2 the text, whose newlines become <br>.
                    string bsptext = Func.ConvertStr(row[2]).Replace("\n", "<br>");
                    int bsptype = Func.ConvertInt(row[1]);
                    if (bsptype == 4) bsptext = "<font color=red>" + bsptext + "</font>";
                    else if (bsptype == 2) bsptext = "<font color=blue>" + bsptext + "</font>";
                    strb.AppendFormat("<td width=180  valign=middle align=left style='line-height:20px'  class=DataItem onclick=\"window.location.href='OrdMain.aspx?OrderId={0}&BespeakId={1}'\"><div style=margin-left:20px;>{2}</div></td>", OrderId, row[0], bsptext);
                    // The row is closed after every fifth cell: cells 1 to 5 fill the first row
                    // and the 6th starts the second.
                    if ((++cnt) % 5 == 0) strb.AppendLine("</tr><tr height=180>");
                }
                strb.AppendLine("</tr></table>");
                lbData.Text = strb.ToString();
            }
        }

        /// <summary>
        /// Handles both Prev and Next, and any sender other than btPrev moves forward. The change
        /// handler is called directly so the grid and buttons follow the new index.
        /// </summary>
        public void page_Click(object sender, EventArgs e)
        {
            if (btPrev.Equals(sender))
            {
                if (ddlPage.SelectedIndex > 0)
                {
                    ddlPage.SelectedIndex--;
                    ddlPage_SelectedIndexChanged(sender, e);
                }
            }
            else
            {
                if (ddlPage.SelectedIndex < ddlPage.Items.Count)
                {
                    ddlPage.SelectedIndex++;
                    ddlPage_SelectedIndexChanged(sender, e);
                }
            }
        }

        public void ddlPage_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowData();
            btPrev.Hidden = (ddlPage.SelectedIndex <= 0);
            btNext.Hidden = (ddlPage.SelectedIndex >= ddlPage.Items.Count - 1);
        }

        /// <summary>
        /// 新增
        /// </summary>
        public void btInsert_Click(object sender, EventArgs e)
        {
            try
            {
                string id = DB.ExecuteScalar("DefOrder_Insert", User.ID, OrderId);
                // Sends the parent window to OrdMain with the id the insert returned; on failure
                // the warning is shown instead.
                RegScript("window.parent.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdMain.aspx?OrderId={0}&BespeakId={1}';", OrderId, id);
            }
            catch (Exception ex)
            {
                ShowWarning(ex);
                return;
            }
        }

        /// <summary>
        /// 退出
        /// </summary>
        public virtual void btLogout_Click(object sender, EventArgs e)
        {
            FineUI.PageContext.Redirect("OrdIndex.aspx");
        }
    }
}
