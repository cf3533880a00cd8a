/*
 * Builds the VIP link page from WXVipLink_Get for the current Vip's CID and mobile number. Each
 * row becomes an accordion entry with row column 0 as title and column 1 as content, and
 * GetVipFoot supplies the footer.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Normetro.Frame.Common;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public class VipLink : WXBase
    {
        protected System.Web.UI.WebControls.Literal litVips;
        protected System.Web.UI.WebControls.Literal litFoot;

        public override void OnLoad()
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            foreach (System.Data.DataRow row in DB.ExecuteDataTable("WXVipLink_Get",Vip.CID,Vip.Mobil).Rows)
            {
                // {4} is empty for the first row, so ids run test-header, test1-header,
                // test2-header and so on; only the first entry gets header_highlight and is shown
                // open.
                sb.AppendFormat(@"<div id='test{4}-header' class='accordion_headings {2}'>
    <div class='tab cardinfo'>
        <span class='title'>{0}</span>
    </div>
    <div id='test{4}-content' style='display: {3}; overflow: hidden;'>
        <div class='accordion_child'>
            <b>{1}</b>
        </div>
    </div>
</div>", row[0], row[1], i == 0 ? "header_highlight" : "", i == 0 ? "block" : "none", i == 0 ? "" : i.ToString());
                i ++;
            }
            litVips.Text = sb.ToString();
            litFoot.Text = GetVipFoot();
        }

    }
}
