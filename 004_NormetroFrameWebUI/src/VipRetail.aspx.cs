/*
 * Renders a member's points summary and one month's purchase list into the page literals from a
 * single stored-procedure call. OnLoad chooses the month and fetches a two-table result. It hands
 * table 0 (first row) to bindJiFen and table 1 to bindMonthXFinfo, then fills the footer.
 */
using System;
using System.Data;
using System.Text;

namespace Normetro.Frame.WebUI
{
    public partial class VipRetail : WXBase
    {
        public override void OnLoad()
        {
            int month = Normetro.Frame.Common.Func.ConvertInt(QueryString("m"));

            // When m converts to 0 the current month is used; the year always comes from today, so
            // m=3 queries March of the current year.
            if (month == 0)
            {
                month = DateTime.Now.Month;
            }

            DataSet ds = DB.ExecuteTransMT("WXVipRetail_Get", 2, Vip.ID, DateTime.Now.Year, month);

            //会员积分统计情况
            bindJiFen(ds);

            //会员当月消费情况
            bindMonthXFinfo(ds, month);

            litFoot.Text = GetVipFoot();
        }
        /// <summary>
        /// 会员消费信息
        /// </summary>
        /// <param name="ds">数据集</param>
        /// <param name="month">月份</param>
        private void bindMonthXFinfo(DataSet ds, int month)
        {
            //会员当月消费情况
            StringBuilder sb = new StringBuilder("");

            decimal sum = 0, sumNumber=0;

            foreach (DataRow row in ds.Tables[1].Rows)
            {
                // The first five columns of each row fill the five cells in order, and column 3 is
                // summed as money and column 4 as an integer into the totals; with no rows, the
                // table is empty and both totals are 0.
                sb.AppendFormat(@"<tr><td>{0}</td> <td>{1}</td> <td>{2}</td> <td>{3}</td> <td>{4}</td> </tr>", row.ItemArray);
                sum += Normetro.Frame.Common.Func.ConvertMoney(row[3]);
                sumNumber += Normetro.Frame.Common.Func.ConvertInt(row[4]);
            }           

            litXFStr.Text = sb.ToString();
            litttMoney.Text = sum.ToString();
            litttScore.Text = sumNumber.ToString();
        }
        /// <summary>
        /// 会员积分信息
        /// </summary>
        /// <param name="ds"></param>
        private void bindJiFen(DataSet ds)
        {
            DataRow row = ds.Tables[0].Rows[0];
            //会员积分统计情况
            StringBuilder sb = new StringBuilder("");

            sb.Append("<div class=\"jifen-box\" style=\"margin-top:13px;\"><ul class=\"zongjifen\">");
            sb.AppendFormat("<li><div class=\"fengexian\"><p>消费金额</p><span>{0}</span></div></li>", row[0]);
            sb.AppendFormat("<li><a href=\"VipRetail.aspx\"><div class=\"fengexian\"><p>消费积分</p><span>{0}</span></div></a></li>", row[1]);
            // The sign-in points item appears only when the member's menu ids include 108.
            if (this.WXVip.MenuIds.Contains(108))
                sb.AppendFormat("<li><a href=\"VipSign.aspx\"><p>签到积分</p>  <span>{0}</span></a></li>", row[2]);
            sb.Append(" </ul><div class=\"clr\"></div></div>");

            litJiFen.Text = sb.ToString();
        }
    }
}
