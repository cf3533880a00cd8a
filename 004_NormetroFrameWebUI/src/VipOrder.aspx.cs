/*
 * Lists the current VIP's service bookings for the tab chosen by the IsUse query value, then fills
 * the header fields and the footer. IsUse both marks one tab as bold and is passed with Vip.ID to
 * WXVipOrder_Get.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Normetro.Frame.Common;
using System.Data.SqlClient;
using Normetro.Frame.WebUI;

namespace Normetro.Frame.WebUI
{
    public class VipOrder : WXBase
    {
        protected System.Web.UI.WebControls.Literal litDetail;
        protected System.Web.UI.WebControls.Literal litFoot;
        protected string pbold0;
        protected string pbold1;
        protected string pbold2;
        protected string ItemName;
        protected string ItemCount;

        public override void OnLoad()
        {
            int IsUse = Func.ConvertInt(QueryString("IsUse"));
            // Only 0 and 1 have their own tab; every other value, including 2, marks the third tab
            // through pbold2.
            switch (IsUse)
            {
                case 0: pbold0 = "class=pbold"; break;
                case 1: pbold1 = "class=pbold"; break;
                default: pbold2 = "class=pbold"; break;
            }
            var HTML = new System.Text.StringBuilder();
            var ds = DB.ExecuteDataSet("WXVipOrder_Get", Vip.ID, IsUse);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // Column 0 is the booking id and column 1 its label. IsUse 0 opens
                // VipOrderAdd.aspx and any other value opens VipOrderEdt.aspx, carrying IsUse
                // along.
                HTML.AppendFormat(@"<li class='dandanb'> 
<a href='VipOrder{3}.aspx?ID={0}&IsUse={2}'><span> 
<img src='../Images/power1.png'>{1}<div class='clr'></div> 
</span></a></li> ",
                    dr[0], dr[1], IsUse, IsUse == 0 ? "Add" : "Edt");
            }
            ItemName = IsUse == 0 ? "预约服务" : IsUse == 1 ? "我的预约" : "已结束";
            ItemCount = ds.Tables[0].Rows.Count.ToString();

            litDetail.Text = HTML.ToString();
            litFoot.Text = GetVipFoot();
        }
    }
}
