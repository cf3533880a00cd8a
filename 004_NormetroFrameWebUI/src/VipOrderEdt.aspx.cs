/*
 * On first load it reads the order ID and IsUse from the query string and loads WXVipOrderDt_Get
 * for the current VIP. It then fills item name and remark from the first header row and builds
 * inline styles that hide parts of the markup. An empty header table throws.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using Normetro.Frame;
using Normetro.Frame.Common;
using Normetro.Frame.WebUI;

namespace  Normetro.Frame.WebUI
{
    public class VipOrderEdt : WXBase
    {
        protected string OrdId, Remark, ItemName,Hidden,Hidden2;

        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                OrdId = QueryString("ID");  //订单MasterId
                string IsUse = QueryString("IsUse");    //订单状态在IsUse中，订单2，寄售1
                DataSet ds = DB.ExecuteDataSetMT("WXVipOrderDt_Get", 2, OrdId, IsUse, Vip.ID);

                DataRow drHead = ds.Tables[0].Rows[0];
                ItemName = drHead[0].ToString();
                Remark = drHead[1].ConvertStr();

                // IsUse "2" hides the element that uses Hidden.
                Hidden = IsUse == "2" ? "style=\"display:none\"" : "";
                // Hidden2 hides its element when the third header column's flag is false.
                Hidden2= !drHead[2].ConvertFlg() ? "style=\"display:none\"" : "";
            }
        }
    }
}
