/*
 * On first load it reads the exchange ID and IsUse from the query string and copies the logged-in
 * VIP's ID, name and mobile into fields for the markup. It then fills item name, total credit and
 * scale from the first row of WXVipExgCashDt_Get, so an empty result throws.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using Normetro.Frame;
using Normetro.Frame.Common;
using Normetro.Frame.WebUI;

namespace Normetro.Frame.WebUI
{
    public class VipExgCashAdd : WXBase
    {
        protected string MasterId,Mobil,VipName, ItemName, iu, TotalCredit, Scale,VipID;

        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                MasterId = QueryString("ID");  //礼品兑换单MasterId
                iu=QueryString("IsUse");
                VipID = Vip.ID.ToString();
                VipName = Vip.VipName;
                Mobil = Vip.Mobil;

                DataSet ds = DB.ExecuteDataSet("WXVipExgCashDt_Get", MasterId, iu, Vip.ID );
                TotalCredit = ds.Tables[0].Rows[0]["TOTLECOUNT"].ToString();
                Scale = ds.Tables[0].Rows[0]["SCALE"].ToString();
                // Item name is taken from the first column by position, not by name.
                ItemName = ds.Tables[0].Rows[0][0].ToString();
            }
        }
    }
}
