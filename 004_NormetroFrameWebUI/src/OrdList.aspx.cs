using System.Data;
using System.Text;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// The styles of one list (ListType IsAll, IsMust, IsMain, IsStop, IsFavor, IsDone, IsUndo) of the open order
    /// sheet, each opening the entry page OrdEdit.aspx.
    /// </summary>
    public class OrdList : PageBase
    {
        protected FineUI.Label lbData;
        protected FineUI.Window WindowEdit;

        public override void OnLoad()
        {
            var html = new StringBuilder();
            foreach (DataRow dr in DB.ExecuteDataTable("DefOrder_List", User.ID, BespeakId, GetString("ListType")).Rows)
                html.AppendFormat("<div class=bgStyle><img src='../Server/{0}' width=120 height=120 onclick=\"{1}\"/><br>{2}<br>数量：{3}</div>", dr["Image1_Path"],
                    WindowEdit.GetShowReference("OrdEdit.aspx?OrderId=" + OrderId + "&ID=" + dr["ID"], "订货") + WindowEdit.GetMaximizeReference(), dr["StyleMemo"], dr["Qty"]);
            lbData.Text = html.Length == 0 ? "没有款式！" : html.ToString();
        }
    }
}
