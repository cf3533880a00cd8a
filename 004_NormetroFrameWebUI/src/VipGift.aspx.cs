/*
 * Serves a member's gift page. With a positive GiftId in the query string, it claims that gift for
 * the current member, shows the outcome and schedules gourl() 1.5 seconds later. Otherwise it
 * renders the member's gifts, filtered by IsUse, as accordion HTML. IsUse also picks which of the
 * three tabs gets the bold class through pbold0–pbold2. The footer is written in both cases.
 */
using System;
using System.Web.UI;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using Normetro.Frame.Common;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public partial class VipGift : WXBase
    {
        public override void OnLoad()
        {
            int id = QueryString("GiftId").ConvertInt();
            int isuse = QueryString("IsUse").ConvertInt();
            // Any IsUse other than 0, 1 or 2 leaves all three fields null, so no tab is bold.
            if (isuse == 0) pbold0 = "class=pbold";
            else if (isuse == 1) pbold1 = "class=pbold";
            else if (isuse == 2) pbold2 = "class=pbold";

            if (id > 0)//领取
            {
                try
                {
                    DB.ExecuteNonQuery("WXVipGift_Add", Vip.ID, id);
                    litGifts.Text = "领取成功！";
                }
                catch (Exception ex)
                {
                    // The error text replaces the success message, and the delayed script is still
                    // registered.
                    litGifts.Text = GetErrMsg(ex);
                }
                RegScript("setTimeout(\"gourl()\", 1500);");
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                int i = 0;
                foreach (DataRow dr in DB.ExecuteTrans("WXVipGift_Get", Vip.ID, isuse).Tables[0].Rows)
                {
                    // Columns 0–3 give the title, body, validity and an extra line. Only the first
                    // gift (i = 0) gets the highlighted header, visible content and unnumbered
                    // ids. The third gift (i = 2) gets test2-header and display: none.
                    sb.AppendFormat(@"<div id='test{4}-header' class='accordion_headings {2}'>
    <div class='tab coupon'>
        <span class='title'>{0}<p>有效期 {5}</p><p>{6}</p></span>
    </div>
    <div id='test{4}-content' style='display: {3}; overflow: hidden;'>
        <div class='accordion_child'>
            <b>{1}</b>
        </div>
    </div>
</div>", dr[0], dr[1], i == 0 ? "header_highlight" : "", i == 0 ? "block" : "none", i == 0 ? "" : i.ToString(), dr[2], dr[3]);
                    i++;
                }
                litGifts.Text = sb.ToString();
            }
            //输出TAB
            litFoot.Text = GetVipFoot();
        }

        protected string pbold0;
        protected string pbold1;
        protected string pbold2;
    }
}
