/*
 * Builds an accordion of the logged-in VIP's messages from WXVipMsg_Get, with the first item
 * highlighted and expanded and the rest collapsed, then sets the footer. It runs on every load,
 * postbacks included.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using Normetro.Frame;
using Normetro.Frame.Common;
using Normetro.Frame.WebUI;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public class VipMsg : WXBase
    {
        protected System.Web.UI.WebControls.Literal litMsgs;
        protected System.Web.UI.WebControls.Literal litFoot;

        public override void OnLoad()
        {
            StringBuilder sbHtml = new StringBuilder();

            int i = 0;
            foreach (DataRow dr in DB.ExecuteDataSet("WXVipMsg_Get", Vip.ID).Tables[0].Rows)
            {
                // Placeholders: 0 title, 1 body, 2 highlight class, 3 display style, 4 element ID
                // suffix, 5 date.
                string html = @"<div id='test{4}-header' class='accordion_headings {2}'>
    <div class='tab new'>
        <span class='title'>{0}<p>{5}</p></span>
    </div>
    <div id='test{4}-content' style='display: {3}; overflow: hidden;'>
        <div class='accordion_child'>
            <b>{1}</b>
        </div>
    </div>
</div>";
                // The first item gets an empty suffix ("test-header"); later ones get their index
                // ("test1-header", "test2-header"). The date is shown in a year-month-day pattern.
                sbHtml.AppendFormat(html, dr[0], dr[1], (i == 0 ? "header_highlight" : ""), (i == 0 ? "block" : "none"), (i == 0 ? "" : i+""),Func.ConvertDate(dr[2]).ToString("yyyy年MM月dd日"));
                
                i++;
            }
            litMsgs.Text = sbHtml.ToString();
            litFoot.Text = GetVipFoot(); 
        }
    }
}   
