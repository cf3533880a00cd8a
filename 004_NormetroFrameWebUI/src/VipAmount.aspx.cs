/*
 * Shows a member's account summary and one month of consumption rows. `OnLoad` runs a single query
 * for the logged-in member, the current year and the chosen month. It passes the same DataSet to
 * two binders: table 0 feeds the summary box and table 1 feeds the monthly rows and their totals.
 * The footer is then rendered from the shared base class.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Data;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public partial class VipAmount : WXBase
    {
        public override void OnLoad()
        {
            int month = Func.ConvertInt(WXBase.QueryString("m"));
            // A month of 0, as when the `m` parameter is missing or not numeric, falls back to the
            // current month. The year is always the current year.
            if (month == 0) month = DateTime.Now.Month;
            DataSet ds = WXBase.DB.ExecuteTransMT("WXVipAmount_Get", 2, WXBase.Vip.ID, DateTime.Now.Year, month);
            bindJiFen(ds);
            bindMonthXFinfo(ds, month);
            litFoot.Text = GetVipFoot();
        }
        /// <summary>
        /// 根据选中月份绑定月份消费情况信息
        /// </summary>
        private void bindMonthXFinfo(DataSet ds, int month)
        {
            StringBuilder str = new StringBuilder("");
            decimal totalmin = 0;
            decimal totaladj = 0;
            decimal totalext = 0;
            foreach (DataRow dr in ds.Tables[1].Rows)
            {
                // Each row's `ItemArray` fills the five cells by position, so table 1 must have at
                // least five columns. Columns 2 to 4 are summed below; for example, values 10 and
                // 5.5 in column 2 give a `totalmin` of 15.5.
                str.AppendFormat("<tr><td>{0}</td> <td>{1}</td> <td>{2}</td> <td>{3}</td> <td>{4}</td> </tr>", dr.ItemArray);
                totalmin += Func.ConvertMoney(dr[2]);
                totaladj += Func.ConvertMoney(dr[3]);
                totalext += Func.ConvertMoney(dr[4]);
            }
            litXFStr.Text = str.ToString();
            litttMin.Text = totalmin.ToString();
            litttAdj.Text = totaladj.ToString();
            litttExt.Text = totalext.ToString();
        }
        /// <summary>
        /// 这一年会员积分情况
        /// </summary>
        private void bindJiFen(DataSet ds)
        {
            // Only the first row of table 0 is read, and its first three columns are used by
            // position. The query must therefore return at least one row.
            DataRow dr = ds.Tables[0].Rows[0];
            StringBuilder str = new StringBuilder("");
            str.Append("<div class=\"jifen-box\" style=\"margin-top:13px;\"><ul class=\"zongjifen\">");
            str.AppendFormat("<li><div class=\"fengexian\"><p>储值金额</p><span>{0}</span></div></li>",dr[0]);
            str.AppendFormat("<li><div class=\"fengexian\"><p>充值总额</p><span>{0}</span></div></li>", dr[1]);
            str.AppendFormat(" <li><p>消费总额</p><span>{0}</span></li>", dr[2]);
            str.Append(" </ul><div class=\"clr\"></div></div>");
            litJiFen.Text = str.ToString();
        }
    }
}
