/*
 * Fills the protected fields that the page markup reads, from the defvip row whose ID is the
 * current member's, on the first (non-postback) request only. Sex1 and Sex2 each hold either a
 * checked attribute string or empty text, so a Sex value of 1 checks the first option and 2 checks
 * the second.
 */
using System;
using System.Data;

namespace Normetro.Frame.WebUI
{
    public partial class VipInfo : WXBase
    {
        protected string VipId;
        protected string VipName;
        protected string Birthday;
        protected string Sex1;
        protected string Sex2;
        protected string Address;
        protected string CardNo;
        public override void OnLoad()
        {
            if (!this.IsPostBack)
            {
                DataRow row = DB.ExecuteDataRowStr("select * from defvip where ID=:p1", Vip.ID);
                VipId = Vip.ID.ToString();
                VipName = Common.Func.ConvertStr(row["VipName"]);
                // Birthday stays null when the column is DB null and is otherwise formatted as
                // yyyy-MM-dd.
                if (row["Birthday"] !=DBNull.Value)
                {
                    Birthday = Common.Func.ConvertDate(row["Birthday"]).ToString("yyyy-MM-dd");
                }
                Sex1 = Common.Func.ConvertInt(row["Sex"]).Equals(1) ? "checked='checked'" : "";
                Sex2 = Common.Func.ConvertInt(row["Sex"]).Equals(2) ? "checked='checked'" : "";
                Address = Common.Func.ConvertStr(row["Address"]);
                CardNo = Common.Func.ConvertStr(row["CardNo"]);
            }
        }
    }
}
