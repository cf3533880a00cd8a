/*
 * Loads one exchange record of the current member on the first request. It sets the page's text
 * fields and two style strings that hide blocks in the markup.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Normetro.Frame.WebUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class VipExgEdt : WXBase
    {
        protected string OrdId, Remark, ItemName;
        protected string Hidden, Hidden2, RemarkTag;
        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                OrdId = QueryString("ID");
                string IsUse = QueryString("IsUse");
                DataRow row = DB.ExecuteDataRow("WXVipExgDt_Get", OrdId, IsUse, Vip.ID);
                ItemName = row[0].ToString();
                Remark = Func.ConvertStr(row[1]);
                RemarkTag = Func.ConvertInt(row[3]) == 4 ? "验收评价" : "会员留言";
                // IsUse is compared as text, so only exactly "2" hides the first block.
                Hidden = IsUse == "2" ? @"style=""display:none""" : "";
                // The second block shows only when the flag in column 2 is set and status column 3
                // isn't 4. A set flag with status 3 shows it, and status 4 hides it.
                Hidden2 = !(Func.ConvertFlg(row[2]) && Func.ConvertInt(row[3]) != 4) ? @"style=""display:none""" : "";
            }
        }

    }
}
