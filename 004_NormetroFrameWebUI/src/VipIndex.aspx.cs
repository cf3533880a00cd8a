/*
 * Builds a member's home page from the WXVip settings and the Vip record: an optional card block,
 * address and phone links, a header strip of counters and a grouped menu. Counts come from the
 * WXVipCount procedure keyed by SortId. The same dictionary feeds the header values, the menu
 * badges and the footer from GetVipFoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data;
using System.Text;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class VipIndex : WXBase
    {
        protected Literal litCardInfo;
        protected Literal litHead;
        protected Literal litMenu;
        protected Literal litFoot;
        protected HtmlAnchor aAddr;
        protected HtmlAnchor aTel;
        protected Literal litAddr;
        protected Literal litTel;
        /// <summary>
        /// Set to a display:none style attribute only when the card is not shown; otherwise it
        /// stays null.
        /// </summary>
        protected string Hidden;
        protected string mobile;

        public override void OnLoad()
        {
            bindData();
        }
        private void bindData()
        {
            StringBuilder sb = new StringBuilder();
            if (WXVip.IsShowCard)
            {
                //会员卡背景图片
                if (string.IsNullOrEmpty(WXVip.Image1_Path))
                    sb.AppendLine("<img class=\"cardbg\" src=\"../images/card_bg.jpg\">");
                else
                    sb.AppendLine("<img class=\"cardbg\" src=\"../../Server/" + WXVip.Image1_Path + "\">");
                //会员卡商户Logo图片
                if (!string.IsNullOrEmpty(WXVip.Image2_Path))
                {
                    sb.AppendLine("<img id=\"cardlogo\" class=\"logo\" src=\"../../Server/" + WXVip.Image2_Path + "\">");
                }
                // Format slot 1 (the card colour) is used twice, and slot 0 is the member's mobile
                // number.
                sb.AppendFormat("<h1 style=\"color: {1}\">&nbsp;</h1> <strong class=\"pdo verify\" style=\"color:{1}\"><span id=\"cdnb\"><em>&nbsp;</em>{0}</span></strong>", Vip.Mobil, WXVip.VipColor);
                litCardInfo.Text = sb.ToString();
            }
            else
                Hidden = "style=\"display:none\"";
            litTel.Text = WXVip.Tel;
            mobile = Vip.Mobil;
            litAddr.Text = WXVip.Address;
            aAddr.HRef = WXVip.AddrUrl;
            aTel.HRef = "tel:" + WXVip.Tel;

            Dictionary<int, string> counters = new Dictionary<int, string>();
            // Column 0 is the SortId and column 1 its display value; a repeated SortId makes Add
            // throw.
            foreach (DataRow dr in DB.ExecuteTrans("WXVipCount", Vip.ID).Tables[0].Rows)
                counters.Add(Func.ConvertInt(dr[0]), dr[1].ToString());

            sb = new StringBuilder();
            sb.Append("<div class=\"jifen-box\"><ul class=\"zongjifen\">");
            int index = 0;
            foreach (WXVipMenu menu in WXVip.WXVipHeads)
            {
                // Every head item except the last gets the divider wrapper. Each head's SortId
                // must be present in counters or the lookup throws.
                if ((++index) < WXVip.WXVipHeads.Count)
                    sb.AppendFormat("<li><a href=\"{0}\"><div class=\"fengexian\"><p>{1}</p><span>{2}</span></div> </a></li>",
                        menu.Url, menu.MenuName, counters[menu.SortId]);
                else
                    sb.AppendFormat("<li><a href=\"{0}\"><p>{1}</p><span>{2}</span> </a></li>",
                        menu.Url, menu.MenuName, counters[menu.SortId]);
            }
            sb.Append(" </ul><div class=\"clr\"></div></div>");
            litHead.Text = sb.ToString();


            sb = new StringBuilder();
            int lastSortId = 0;
            string str;
            foreach (WXVipMenu menu in WXVip.WXVipMenus)
            {
                // Menus are grouped by the tens digit of SortId, and a new list starts whenever
                // consecutive menus differ in SortId / 10, so only adjacent menus share a list.
                // For example, SortIds 11, 12 and 21 give one list for 11 and 12 and a second list
                // for 21.
                if (menu.SortId / 10 != lastSortId / 10)
                {
                    // The first group has no list to close. lastSortId starts at 0, so a SortId from 0 to
                    // 9 does not open a list.
                    if (lastSortId > 0) sb.AppendLine("</ul>");
                    sb.AppendLine("<ul class=\"round\">");
                }
                lastSortId = menu.SortId;
                str = "";
                // Numeric counts show as a badge only when above zero, non-numeric values are
                // shown as they are, and menus with no counter get no suffix.
                if (counters.ContainsKey(menu.SortId))
                {
                    str = counters[menu.SortId];
                    if (Func.IsDigital(str))
                    {
                        if (Func.ConvertInt(str) > 0)
                            str = "<em class=\"ok\">" + str + "</em>";
                        else
                            str = "";
                    }
                }
                sb.AppendFormat("<li><a href=\"{0}\"><span>{1}{2}</span></a></li>", menu.Url, menu.MenuName, str);
            }
            // Closes the last group opened in the loop.
            sb.AppendLine("</ul>");
            litMenu.Text = sb.ToString();
            litFoot.Text = GetVipFoot(counters);
	    }
    }
}
