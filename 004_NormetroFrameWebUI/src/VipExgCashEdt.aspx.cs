/*
 * Loads one exchange detail item for the logged-in member, chosen by `ID` and the `IsUse` flag. It
 * also sets which tab the markup shows as bold.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public partial class VipExgCashEdt : WXBase
    {
        protected string pbold0;
        protected string pbold1;
        protected string pbold2;
        protected string ItemName;
        protected string ItemCount;

        public override void OnLoad()
        {
            int isuse = Func.ConvertInt(WXBase.QueryString("IsUse"));
            // An `IsUse` of 0 bolds the first tab. Any other value, including values other than 1,
            // bolds the second.
            switch (isuse)
            {
                case 0:
                    pbold0 = "class=pbold";
                    break;
                default:
                    pbold1 = "class=pbold";
                    break;
            }
            string ID = WXBase.QueryString("ID");
            DataSet ds = DB.ExecuteDataSet("WXVipExgCashDt_Get", ID, isuse, WXBase.Vip.ID);
            // The item name is taken from the first cell of the first row, so the query must
            // return a row.
            ItemName = ds.Tables[0].Rows[0][0].ToString();
            litFoot.Text = GetVipFoot();
        }
    }
}
