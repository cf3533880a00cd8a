/*
 * Code-behind that, on the first request only, loads the current Vip's name, mobile and address,
 * plus an item name for the ID query value, into protected fields.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;

using Normetro.Frame.WinUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public partial class VipExgAdd : WXBase
    {
        protected String MasterId;
        protected String Mobil;
        protected String VipName;
        protected String Address;
        protected String ItemName;

        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                MasterId = QueryString("ID");
                VipName = Vip.VipName;
                Mobil = Vip.Mobil;
                Address = DB.ExecuteScalarStr("select Address from defvip where id=:p1",Vip.ID);
                DataSet ds = DB.ExecuteDataSet("WXVipExgDt_Get", MasterId, 0, Vip.ID);
                // Takes the first cell of the first row of WXVipExgDt_Get's first table; an empty
                // result throws here.
                ItemName = ds.Tables[0].Rows[0][0].ToString();
            }
        }
    }
}
