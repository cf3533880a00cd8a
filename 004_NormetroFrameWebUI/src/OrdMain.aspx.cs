/*
 * Hosts an order screen as a tab strip whose tabs load list and matrix pages in frames for the
 * current OrderId. On first load it sets icons and frame URLs and hides optional tabs by a bit
 * mask from a system variable. It then calls btRefresh_Click, which fetches the order's message
 * and title and records the chosen BespeakId in User.Orders. A failed refresh falls back to
 * btLogout_Click, which redirects to the booking page for the same order. When no user is signed
 * in, IsLogin sends the parent window to the login page.
 */
using System;
using System.Data;
using FineUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class OrdMain : PageBase
    {
        protected FineUI.Button btClear;
        protected FineUI.Button btChange;
        protected FineUI.Button btLogout;
        protected FineUI.DropDownList ddlTheme;
        protected FineUI.Window WinChange;
        protected FineUI.Label lbMsg;
        protected FineUI.Tab tabAll;
        protected FineUI.Tab tabMust;
        protected FineUI.Tab tabMain;
        protected FineUI.Tab tabStop;
        protected FineUI.Tab tabFavor;
        protected FineUI.Tab tabDone;
        protected FineUI.Tab tabUndo;
        protected FineUI.Tab tabBespeak;
        protected FineUI.TabStrip tabStrip1;

        /// <summary>
        /// Without a user, registers a script that shows a timeout alert and loads the login page
        /// into the parent window, then returns false.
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

        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                int orderId = this.OrderId;
                tabAll.IconUrl = GetIcon("views.ico");
                tabMust.IconUrl = GetIcon("message.ico");
                tabMain.IconUrl = GetIcon("move.ico");
                tabStop.IconUrl = GetIcon("exit.ico");
                tabFavor.IconUrl = GetIcon("file.ico");
                tabDone.IconUrl = GetIcon("peruser.ico");
                tabUndo.IconUrl = GetIcon("finduser.ico");
                tabBespeak.IconUrl = GetIcon("process.ico");
                tabAll.IFrameUrl = "OrdList.aspx?ListType=IsAll&OrderId=" + orderId;
                tabMust.IFrameUrl = "OrdList.aspx?ListType=IsMust&OrderId=" + orderId;
                tabMain.IFrameUrl = "OrdList.aspx?ListType=IsMain&OrderId=" + orderId;
                tabStop.IFrameUrl = "OrdList.aspx?ListType=IsStop&OrderId=" + orderId;
                tabFavor.IFrameUrl = "OrdList.aspx?ListType=IsFavor&OrderId=" + orderId;
                tabDone.IFrameUrl = "OrdList.aspx?ListType=IsDone&OrderId=" + orderId;
                tabUndo.IFrameUrl = "OrdList.aspx?ListType=IsUndo&OrderId=" + orderId;
                tabBespeak.IFrameUrl = "OrdMatrix.aspx?OrderId=" + orderId;

                // Each bit shows one tab and a clear bit hides it. For example, a mask of 5
                // (binary 101) keeps tabMust and tabStop and hides the other four optional tabs;
                // tabAll and tabBespeak are not affected.
                int tagHide = Func.Str2Hex(GetSysVar(4073));
                tabMust.Hidden = ((tagHide & 0x01) == 0);
                tabMain.Hidden = ((tagHide & 0x02) == 0);
                tabStop.Hidden = ((tagHide & 0x04) == 0);
                tabFavor.Hidden = ((tagHide & 0x08) == 0);
                tabDone.Hidden = ((tagHide & 0x10) == 0);
                tabUndo.Hidden = ((tagHide & 0x20) == 0);

                btChange.OnClientClick = WinChange.GetShowReference("../ChangePswd.aspx");
                // Called directly with null arguments; the handler only uses them on failure, when
                // it passes them on to btLogout_Click.
                btRefresh_Click(null, null);
            }
        }

        public void tabStrip1_TabIndexChanged(object sender, EventArgs e)
        {
            // Passes the active tab's client id to the client-side doSearch script.
            RegScript("doSearch('" + this.tabStrip1.ActiveTab.ClientID + "');");
        }

        public virtual void btRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                int iBespeak = GetInt("BespeakId");
                // Column 0 of the returned row feeds the message label, and column 1 feeds the
                // title of tabAll.
                DataRow dr = DB.ExecuteDataRow("DefOrder_GetInfo", new object[] { User.ID, OrderId, iBespeak });
                lbMsg.Text = Func.ConvertStr(dr[0]);
                tabAll.Title = Func.ConvertStr(dr[1]);

                // Stores or replaces the BespeakId for this order, so a later refresh overwrites
                // the earlier choice.
                if (!User.Orders.ContainsKey(OrderId))
                    User.Orders.Add(OrderId, iBespeak);
                else
                    User.Orders[OrderId] = iBespeak;
            }
            catch (Exception ex)
            {
                ShowWarning(ex);
                btLogout_Click(sender, e);
            }
        }

        public virtual void btLogout_Click(object sender, EventArgs e)
        {
            PageContext.Redirect("OrdBespeak.aspx?OrderId=" + OrderId);
        }
    }
}
