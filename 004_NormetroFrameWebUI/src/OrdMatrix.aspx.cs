/*
 * Shows a booking as an order matrix. The page calls DefOrder_Matrix with the user, the booking,
 * the search text, the all-size flag and a page index. From the result it builds one HTML table
 * per size group into lbData, with one row per style colour and one column per size. The search
 * button, the page dropdown and the prev/next buttons all lead to ShowData. hdSearch keeps the
 * last search condition, so a changed search resets paging to the first page and rebuilds the page
 * list. The status in the returned message row decides which of submit, unsubmit and delete are
 * shown.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using FineUI;
using Normetro.Frame;
using Normetro.Frame.Common;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public class OrdMatrix : PageBase
    {
        protected FineUI.Button btSearch;
        protected FineUI.Button btPrev;
        protected FineUI.Button btNext;
        protected FineUI.Button btSubmit;
        protected FineUI.Button btUnsubmit;
        protected FineUI.Button btDel;
        protected FineUI.TextBox txSearch;
        protected FineUI.CheckBox ckAllSize;
        protected FineUI.DropDownList ddlPage;
        protected FineUI.HiddenField hdSearch;
        protected FineUI.HiddenField hdMasterId;
        protected FineUI.Label lbMsg;
        protected FineUI.Label lbData;
        protected System.Web.UI.HtmlControls.HtmlTitle PageTitle;
        protected FineUI.Window WinChange;
        protected FineUI.Window WindowEdit;

        /// <summary>
        /// With no logged-in user, it registers a script that alerts and sends the parent window to
        /// the login page, then returns false.
        /// </summary>
        protected override bool IsLogin()
        {
            if (User == null)
            {
                RegScript("alert('超时');window.parent.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdLogin.aspx';");
                return false;
            }
            return true;
        }

        /// <summary>
        /// On first load it sets the button icons and runs an initial search, which also fills the
        /// page list.
        /// </summary>
        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                btSearch.IconUrl = GetIcon("searchor.ico");
                btPrev.IconUrl = GetIcon("collapse.ico");
                btNext.IconUrl = GetIcon("expand.ico");
                btSubmit.IconUrl = GetIcon("submit.ico");
                btUnsubmit.IconUrl = GetIcon("unsubmit.ico");
                btDel.IconUrl = GetIcon("delete.ico");
                btSearch_Click(btSearch, null);
            }
        }

        /// <summary>
        /// Handles both paging buttons: any sender other than btPrev is treated as next. After
        /// moving the index, it calls the change handler directly to reload data for the new page.
        /// </summary>
        protected void page_Click(object sender, EventArgs e)
        {
            if (btPrev.Equals(sender))     //上一页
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

        /// <summary>
        /// Combines the search text and checkbox, for example "coat|True". This is compared with
        /// hdSearch to tell whether the search changed since the last load.
        /// </summary>
        private string SearchCond
        {
            get { return txSearch.Text + '|' + ckAllSize.Checked; }
        }

        /// <summary>
        /// ShowData must run before hdSearch is updated, because ShowData compares hdSearch with
        /// SearchCond to decide whether to reset paging.
        /// </summary>
        protected void ddlPage_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowData(sender);
            hdSearch.Text = SearchCond;
            btPrev.Hidden = ddlPage.SelectedIndex <= 0;
            btNext.Hidden = ddlPage.SelectedIndex >= ddlPage.Items.Count - 1;
        }

        /// <summary>
        /// Passing btSearch as sender makes ShowData rebuild the page list even when the condition
        /// is unchanged.
        /// </summary>
        protected void btSearch_Click(object sender, EventArgs e)
        {
            ShowData(sender);
            hdSearch.Text = SearchCond;
        }

        protected void btDel_Click(object sender, EventArgs e)
        {
            try
            {
                // Soft-deletes the booking only while both bstatus and status are 1. It then sends
                // the parent window to the booking page for OrderId.
                DB.ExecuteScalarStr("update busbespeak set isdel=1 where bstatus=1 and status=1 and id=:1", BespeakId);
                RegScript("window.parent.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdBespeak.aspx?OrderId={0}';", OrderId);
            }
            catch (Exception ex) { ShowWarning(ex); }
        }

        protected void btSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                // One handler serves both buttons; the action becomes "BUSORDER_Submit" or
                // "BUSORDER_Unsubmit".
                string Action = sender == btSubmit ? "Submit" : "Unsubmit";
                DoSubmit("BUSORDER_" + Action, BespeakId);
            }
            catch (Exception ex) { ShowWarning(ex); }
        }

        //展示矩阵数据
        private void ShowData(object sender)
        {
            try
            {
                int page = ddlPage.SelectedIndex;
                // A negative index (empty list) or a changed search condition both start from page
                // 0.
                if (page < 0 || hdSearch.Text != SearchCond) page = 0;

                //获取矩阵数据（订货、尺寸组、尺寸）、订货状态
                DataSet ds = DB.ExecuteTransMT("DefOrder_Matrix", 4, User.ID, BespeakId, txSearch.Text, ckAllSize.Checked ? 1 : 0, page);
                // The result is read as four tables: 0 holds style/colour rows with one column per
                // size, 1 holds size groups, 2 holds sizes with their column names, and 3 holds a
                // single message row.
                DataTable dt = ds.Tables[0];
                DataRow drMsg = ds.Tables[3].Rows[0];       //后台消息

                // An empty result raises an error, which the catch below shows as a red heading in
                // place of the grid.
                if (dt.Rows.Count == 0) Func.ThrowExp("没有找到符合条件的数据！");

                lbMsg.Text = drMsg["MSG"].ToString();       //后台消息


                int status = Func.ConvertInt(drMsg["BStatus"]); //订货状态.1.未提交，2.提交
                hdMasterId.Text = drMsg["MasterId"].ToString(); //Busorder1.ID
                // Status 1 shows submit and delete, status 2 shows unsubmit, and any other value
                // hides all three.
                btSubmit.Hidden = btDel.Hidden = (status != 1);
                btUnsubmit.Hidden = (status != 2);

                // The page list is rebuilt on an explicit search or a changed condition. MaxPage
                // is the last zero-based index, so MaxPage 2 gives items "1","2","3" with values
                // 0..2, and the requested page is clamped to it.
                if (sender.Equals(btSearch) || hdSearch.Text != SearchCond)
                {
                    ddlPage.Items.Clear();
                    if (dt.Rows.Count > 0)
                    {
                        int maxPage = Func.ConvertInt(drMsg["MaxPage"]);
                        for (int i = 0; i <= maxPage; i++) ddlPage.Items.Add((i + 1).ToString(), i + "");
                        if (page > maxPage) page = maxPage;
                        ddlPage.SelectedIndex = page;
                    }
                    btPrev.Hidden = ddlPage.SelectedIndex <= 0;
                    btNext.Hidden = ddlPage.SelectedIndex >= ddlPage.Items.Count - 1;
                }

                string[] arrFlagCol = new string[] { "IsMust", "IsMain", "IsStop", "IsFavor" };  //订单标志列名
                string[] arrFlagIco = new string[] { "message.ico", "move.ico", "exit.ico", "file.ico" }; //订单标志图标

                StringBuilder sbMx = new StringBuilder();

                // Fixed width of the first (style) column, added to every table width.
                int styleWidth = 230;

                //按款遍历，显示行列表
                foreach (DataRow drSizeGroup in ds.Tables[1].Rows)
                {
                    DataRow[] drSizes = ds.Tables[2].Select("SizeGid='" + drSizeGroup["ID"] + "'");
                    // Example with the default widths and 5 sizes: 40*5=200, plus
                    // Widths[3],[5],[6],[7] = 60+50+80+90 = 280, plus 230 gives a 710px table.
                    int tabWidth = Widths[4] * drSizes.Length;
                    for (int i = 3; i < Widths.Length; i++)
                        if (i != 4) tabWidth += Widths[i];
                    tabWidth += styleWidth;

                    sbMx.AppendFormat("<div style='height:25px; vertical-align:middle;line-height:25px;'>尺寸组：{0}</div>", drSizeGroup[1]);

                    sbMx.AppendLine("<table style='width:" + tabWidth + "px' class=Bill cellspacing=1 cellpadding=3 rules=all bordercolor=#000000 border=1 >");
                    sbMx.AppendFormat("<TR align=center class=RowItem><td width={0}px>款号</td><td width={1}px>颜色</td>", styleWidth, Widths[3]);
                    string noSize = "";
                    foreach (DataRow drSize in drSizes)
                    {
                        sbMx.AppendFormat("<td width={1}px>{0}</td>", drSize["sizename"], Widths[4]);
                        // Collects every size column that table 0 lacks, so the whole render stops
                        // with one message listing them instead of failing on a missing column.
                        if (!ds.Tables[0].Columns.Contains(drSize["sizecol"].ToString()))      // 是否存在订货尺寸列
                            noSize += drSize["sizecol"] + "，";
                    }
                    if (noSize.Length > 0) Func.ThrowExp("请在 Func_MatrixStock.sql 扩展矩阵列 " + noSize);    //有些尺寸组的尺寸列数超出上限
                    sbMx.AppendFormat("<td width={0}px>数量</td><td width={1}px>订货价</td><td width={2}px>订货金额</td></tr>", Widths[5], Widths[6], Widths[7]);
                    // Tracks the previous row's style ID. The style cell is written only on the
                    // first row of each style and spans Clrs rows, so rows of one style must be
                    // adjacent and Clrs must equal their count.
                    object oldID = null;        //上一行订货ID

                    #region // 遍历当前尺寸组行
                    foreach (DataRow drStyle in ds.Tables[0].Select("SizeGid='" + drSizeGroup["ID"] + "'"))//当前尺寸组行
                    {
                        //标志按钮
                        string btnFlag = "";
                        foreach (var o in arrFlagCol.Select((s, i) => new { s, i }))    //遍历订单标志列
                        {
                            bool blFlag = true;     //带可空约束的布尔型
                            // An icon is added only when the flag column holds a boxed boolean
                            // true; false or DBNull adds nothing.
                            if (blFlag.Equals(drStyle[o.s]))                            //如果值为1
                                btnFlag += string.Format("&nbsp;<img src='{0}' width=16 height=16 /><br>", GetIcon(arrFlagIco[o.i]));   //加载对应的图标
                        }

                        //款图
                        string btn = "<img class=bgStyle src='../Server/{0}' onclick=\"{1}\"/>";
                        // Clicking the style image opens WindowEdit maximised on OrdEdit for this
                        // order and row ID.
                        string btnImg = string.Format(btn, drStyle["Image1_Path"], WindowEdit.GetShowReference("OrdEdit.aspx?ORDERID=" + OrderId + "&ID=" + drStyle["ID"], "订货") + WindowEdit.GetMaximizeReference());

                        #region // 行
                        sbMx.AppendLine("<TR align=center class=RowItem>");
                        if (!drStyle["ID"].Equals(oldID))       //款图标签
                        {
                            sbMx.AppendFormat("<td rowspan={3}><table cellpadding=0 cellspacing=0  height=90 width={4} border=0><tr><td width=20 valign=top align=right style='line-height:20px'>{0}</td><td width=90>{1}</td><td width=5></td><td>{2}</td></tr></table></td>", btnFlag, btnImg, drStyle["StyleMemo"], drStyle["Clrs"], styleWidth);
                            oldID = drStyle["ID"];
                        }

                        sbMx.AppendFormat("<td>{0}</td>", drStyle["ClrName"]);

                        int qtySum = 0;                  //尺码数量小计

                        //遍历当前尺寸组尺寸
                        foreach (DataRow drSize in drSizes)
                        {
                            // Reads each size's quantity from the column named by sizecol and adds
                            // it to the row subtotal.
                            int cnt = Func.ConvertInt(drStyle[drSize["sizecol"].ToString()]);
                            qtySum += cnt;
                            // The "#" format prints zero as an empty cell.
                            sbMx.AppendFormat("<td><b>{0:#}</b></td>", cnt);
                        }
                        // Amount is subtotal times price, for example 3 * 12.50 = 37.50.
                        sbMx.AppendFormat("<td>{0:#}</td><td align=right>{1:0.00}</td><td align=right>{2:0.00}</td></tr>", qtySum, drStyle["FPrice"], qtySum * Func.ConvertMoney(drStyle["FPrice"]));
                        #endregion
                    }
                    #endregion

                    sbMx.AppendLine("</table>");
                }
                lbData.Text = sbMx.ToString();
            }
            catch (Exception ex)
            {
                // Any failure, including the empty-result and missing-column errors, replaces the
                // grid with its message.
                lbData.Text = string.Format("<h3><font color=red>{0}</font></h3>", ex.Message);
            }
        }

        protected void Window_Close(object sender, WindowCloseEventArgs e)
        {
            // Runs the client-side editClose function when the edit window closes.
            RegScript("editClose();");
        }

        /// <summary>
        /// Static, so the widths are built once and shared by every page instance and request. A
        /// later change to system variable 2011 is not seen until the application restarts.
        /// </summary>
        static int[] _widths;           //表格列表
        public int[] Widths
        {
            get
            {
                if (_widths == null)
                {
                    _widths = new int[] { 100, 100, 80, 60, 40, 50, 80, 90 };
                    // Comma-separated values override the defaults by position, and non-digit
                    // entries keep their default. Empty entries are dropped before indexing, so
                    // "120,,90" sets index 0 to 120 and index 1 (not 2) to 90.
                    string[] cols = GetSysVar(2011).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < cols.Length; i++)
                        if (cols[i].IsDigital())
                            _widths[i] = cols[i].ToInt();
                }
                return _widths;
            }
        }
    }
}
