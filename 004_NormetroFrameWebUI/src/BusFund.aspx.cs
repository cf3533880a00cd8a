/*
 * Renders one page of a fund item from the stored procedure BusFund_Get, which must return exactly
 * two tables: the first cell of table 0 becomes ItemName, and table 1 holds the content. When DTID
 * is positive, the first cell of table 1 is shown as a single HTML-encoded note. Otherwise every
 * row of table 1 becomes a link back to this page carrying the same ID and that row's DTID, so one
 * click switches the page into detail mode.
 */
using Normetro.Frame.Common;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public partial class BusFund : WXBase
    {
        protected string ItemName, ItemCount;

        protected override bool IsLogin()
        {
            return true;
        }

        public override void OnLoad()
        {
            int nID = Func.ConvertInt(QueryString("ID"));
            int dtID = Func.ConvertInt(QueryString("DTID"));
            StringBuilder sb = new StringBuilder();
            DataSet ds = DB.ExecuteDataSetMT("BusFund_Get", 2, nID, dtID);
            // Any other table count leaves ItemName, ItemCount and litDetail unset, so the page
            // renders without content.
            if (ds.Tables.Count != 2)  {
                return;
            }
            ItemName = ds.Tables[0].Rows[0][0].ToString();
            if (dtID > 0)
            {
                this.litDetail.Text = string.Format(@"<li class='nob'>
                    <div class='beizhu' style='text-align:left'>{0}</div>
                </li>", HttpUtility.HtmlEncode(ds.Tables[1].Rows[0][0].ToString()));
            }
            else
            {
                ItemCount= ds.Tables[1].Rows.Count.ToString();
                foreach (DataRow dr in ds.Tables[1].Rows)
                {
                    // Column 0 is the detail id placed URL-encoded into the link, and column 1 is
                    // the visible title, HTML-encoded.
                    sb.AppendFormat(@"<li class='dandanb'> 
<a href='BusFund.aspx?ID={0}&DTID={1}'><span> 
<img src='../Images/power0.png'>{2}<div class='clr'></div> 
</span></a></li> ",nID,HttpUtility.UrlEncode(dr[0].ToString()),HttpUtility.HtmlEncode(dr[1].ToString()));
                }
                this.litDetail.Text = sb.ToString();
            }
        }
    }
}
