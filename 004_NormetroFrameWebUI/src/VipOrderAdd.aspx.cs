/*
 * Fills the protected fields that the booking page writes out. The member's name and mobile come
 * from the signed-in member. The service's name, note and store options come from one
 * WXVipOrderDt_Get call, keyed by the ID in the query string.
 */
using System.Data;
using System.Web;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>The booking form of one service: date, store and note, sent to VipHandle's VipOrderAdd.</summary>
    public class VipOrderAdd : WXBase
    {
        protected string MasterId, VipName, Mobil, ItemName, Remark, Stores;

        public override void OnLoad()
        {
            MasterId = QueryString("ID");
            VipName = Vip.VipName;
            Mobil = Vip.Mobil;
            // The first table's first row holds the item name and the note, and an empty table
            // throws here. The second table lists the stores as value and name.
            DataSet ds = DB.ExecuteDataSetMT("WXVipOrderDt_Get", 2, MasterId, 0, Vip.ID);
            ItemName = ds.Tables[0].Rows[0][0].ToString();
            Remark = ds.Tables[0].Rows[0][1].ConvertStr();
            // Store names are HTML-encoded; Stores stays null when no store row comes back.
            foreach (DataRow dr in ds.Tables[1].Rows)
                Stores += string.Format("<option value=\"{0}\">{1}</option>", dr[0], HttpUtility.HtmlEncode(dr[1]));
        }
    }
}
