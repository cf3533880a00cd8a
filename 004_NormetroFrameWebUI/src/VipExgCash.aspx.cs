/*
 * Lists a member's exchange items as links, either the points-to-stored-value items (IsUse 0) or
 * the member's own exchanges (any other IsUse). Rows come from WXVipExgCash_Get for the current
 * member and IsUse, and the page's title, count and footer fields are filled from them.
 */
using System;
using System.Data;
using System.Text;
using Normetro.Frame.WebUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class VipExgCash : WXBase
    {
        protected System.Web.UI.WebControls.Literal litDetail, litFoot;
        protected string pbold0, pbold1, pbold2, ItemName, ItemCount;
        public override void OnLoad()
        {
            int IsUse = Func.ConvertInt(QueryString("IsUse"));
            switch (IsUse)
            {
                // IsUse 0 bolds the first tab, and every other value bolds the second.
                case 0: pbold0 = "class=pbold"; break;
                default: pbold1 = "class=pbold"; break;
            }
            StringBuilder sb = new StringBuilder();
            DataSet ds = DB.ExecuteDataSet("WXVipExgCash_Get", Vip.ID, IsUse);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                int maxcount = Convert.ToInt32(dr["MAXCNT"]), totalcount = Convert.ToInt32(dr["TOTLECOUNT"]);
                // A row is clickable when its total has reached MAXCNT, or always when IsUse is 1.
                // For example, MAXCNT 100 with a total of 80 is greyed for IsUse 0 but linked for
                // IsUse 1. IsUse 0 links to the Add page, and other values link to the Edt page.
                if (totalcount >= maxcount||IsUse==1)
                {
                    sb.AppendFormat(@"<li class='dandanb'> 
<img src='../Images/power33.png'>
<a href='VipExgCash{3}.aspx?ID={0}&IsUse={2}'><span> 
{1}<div class='clr'></div> 
</span></a></li> ", dr[0], dr[1], IsUse, IsUse == 0?"Add":"Edt");
                }
                else
                {
                    sb.AppendFormat(@"<li class='dandanb invalid'> 
<img src='../Images/power333.png'>
<a href='javascript:void(0)'><span> 
{0}<div class='clr'></div> 
</span></a></li> ", dr[1]);
                }
            }
            ItemName = IsUse == 0 ? "积分转储值" : "我的兑换";
            // The count includes every row, greyed ones too.
            ItemCount = ds.Tables[0].Rows.Count.ToString();
            litDetail.Text = sb.ToString();
            litFoot.Text = GetVipFoot();
        }
    }
}
