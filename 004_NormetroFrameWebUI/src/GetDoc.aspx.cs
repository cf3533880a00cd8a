/*
 * Renders a document view as an HTML fragment into litMenu, picking one of three views from the
 * type query value: a SKU list (the default), a style/colour/size matrix, or a style's image list.
 * Each view calls a stored procedure with the tid and id query values. It then passes the first
 * result table to GetCompanyCode, which also checks the appkey query value, and writes key/value
 * lists and tables with a StringBuilder. GetDocTab links the SKU and matrix views to each other,
 * and GetStyleImg links each style to the image view, carrying appkey forward. An exception raised
 * along the way replaces the output with its message.
 */
namespace Normetro.Frame.WebUI
{
    using System;
    using System.Data;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Normetro.Frame.Common;

    public class GetDoc : Page
    {
        /// <summary>
        /// Receives the whole generated fragment: each view assigns it once at the end, or the
        /// error handler assigns the message instead.
        /// </summary>
        protected Literal litMenu;

        protected virtual void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Any type other than the two named ones, including a missing type parameter,
                // falls through to the SKU view.
                switch (this.Get("type"))
                {
                    case "GetDocStyle":
                        this.GetDocStyle();
                        break;
                    case "GetDocImg":
                        this.GetDocImg();
                        break;
                    default:
                        this.GetDocSku();
                        break;
                }
            }
            catch (Exception exception)
            {
                // Errors, including the appkey and company checks in GetCompanyCode, are shown as
                // a one-item list in the same literal, with the message HTML-encoded.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<ul class=\"round\">");
                sb.AppendFormat("<li><span>{0}</span></li>", Html(exception.Message));
                sb.AppendLine("</ul><br>");
                litMenu.Text = sb.ToString();
            }
        }

        private void GetDocImg()
        {
            StringBuilder sb = new StringBuilder();
            // Reads two tables: table 0 holds key/value header rows, and table 1 holds one row per
            // image, whose img path is appended after ./Server.
            DataSet set = APIFunc.DB.ExecuteDataSetMT("GetDocImg", 2, new object[] { this.Get("tid"), this.Get("id") });
            DataTable dt = set.Tables[0];
            // Runs before any output so that a wrong or missing appkey stops the page.
            GetCompanyCode(dt);
            this.GetDocKeyVal(sb, dt);
            dt = set.Tables[1];
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    sb.AppendFormat("<img src='./Server{0}' style='width:100%'/><br/>", Html(row["img"]));
                }
            }
            litMenu.Text = sb.ToString();
        }

        private void GetDocStyle()
        {
            StringBuilder sb = new StringBuilder();
            // Reads five tables: header pairs, styles, sizes per style, colour rows per style, and
            // trailing key/value pairs.
            DataSet set = APIFunc.DB.ExecuteTransMT("GetDocStyle", 5, new object[] { this.Get("tid"), this.Get("id") });
            DataTable dt = set.Tables[0];
            string companyCode = this.GetCompanyCode(dt);
            this.GetDocKeyVal(sb, dt);
            this.GetDocTab(sb, 1);
            dt = set.Tables[1];
            if (dt.Rows.Count > 0)
            {
                DataTable sizes = set.Tables[2];
                DataTable colours = set.Tables[3];
                sb.AppendLine("<table width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"doc_table\"> <tbody>");
                foreach (DataRow row in dt.Rows)
                {
                    string styleImg = this.GetStyleImg(row, companyCode, "bgStyle2");
                    sb.AppendFormat("<tr><td style=\"width:70px\">{0}</td> <td style=\"width:80%\">{1}</td> <td style=\"text-align:right;width:10%;\"><b>{2}</b></td> </tr>", new object[] { styleImg, Html(row["stylememo"]), Html(row["famount"]) });
                    sb.AppendLine("<tr><td colspan=4><table width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"doc_table\"> <tbody>");
                    sb.AppendLine("<tr><td> </td>");
                    // Header row of the inner matrix: an empty corner cell, then one cell per size
                    // of this style.
                    foreach (DataRow size in sizes.Select("styleid=" + row["styleid"]))
                    {
                        sb.AppendFormat("<td style=\"text-align:center;\">{0}</td>", Html(size["sizename"]));
                    }
                    sb.AppendLine("<tr>");
                    foreach (DataRow colour in colours.Select("styleid=" + row["styleid"]))
                    {
                        sb.AppendFormat("<tr><td style=\"text-align:center;\">{0}</td>", Html(colour["clrname"]));
                        foreach (DataRow size in sizes.Select("styleid=" + row["styleid"]))
                        {
                            // Each size row names, in sizecol, the column of the colour row that
                            // holds the value. For example, a size whose sizecol is s1 shows
                            // colour["s1"]. Sizes are selected again per colour with the same
                            // filter as the header, so the cells follow the header order.
                            sb.AppendFormat("<td style=\"text-align:center;\">{0}</td>", Html(colour[size["sizecol"].ToString()]));
                        }
                        sb.AppendLine("<tr>");
                    }
                    sb.AppendLine("</tbody></table></td> </tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
            this.GetDocKeyVal(sb, set.Tables[4]);
            litMenu.Text = sb.ToString();
        }

        private void GetDocSku()
        {
            StringBuilder sb = new StringBuilder();
            // Reads four tables: header pairs, one row per style, one row per colour/size line,
            // and trailing key/value pairs.
            DataSet set = APIFunc.DB.ExecuteDataSetMT("GetDocSku", 4, new object[] { this.Get("tid"), this.Get("id") });
            DataTable dt = set.Tables[0];
            string companyCode = this.GetCompanyCode(dt);
            this.GetDocKeyVal(sb, dt);
            this.GetDocTab(sb, 0);
            dt = set.Tables[1];
            if (dt.Rows.Count > 0)
            {
                DataTable lines = set.Tables[2];
                sb.AppendLine("<table width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"doc_table\"> <tbody>");
                foreach (DataRow row in dt.Rows)
                {
                    string styleImg = this.GetStyleImg(row, companyCode, "bgStyle");
                    sb.AppendFormat("<tr><td style=\"width:50%\"><b>{0}<br/>{1}</b></td> <td style=\"width:10%\">{2}</td> <td style=\"text-align:right;width:40%;\"><b>{3}<br/>{4}</b></td> </tr>", new object[] { Html(row["style"]), Html(row["stylename"]), styleImg, Html(row["qty"]), Html(row["famount"]) });
                    sb.AppendLine("<tr><td colspan=4><table width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"doc_table\"> <tbody>");
                    // Lines are grouped under their style by matching styleid.
                    foreach (DataRow line in lines.Select("styleid=" + row["styleid"]))
                    {
                        sb.AppendFormat("<tr><td style=\"width:30%\">{0}</td> <td style=\"width:30%\">{1}</td> <td style=\"text-align:right;width:20%;\">{2}</td> <td style=\"text-align:right;width:20%;\">{3}</td> </tr>", new object[] { Html(line["clrname"]), Html(line["sizename"]), Html(line["famount"]), Html(line["qty"]) });
                    }
                    sb.AppendLine("</tbody></table></td> </tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
            this.GetDocKeyVal(sb, set.Tables[3]);
            litMenu.Text = sb.ToString();
        }

        /// <summary>
        /// Returns a linked thumbnail for a style row. With no image1_path the img src stays empty.
        /// Otherwise a set imgMini gives a company-folder path, e.g. code 123456 and imgMini a.jpg
        /// give ./Server/123456/DefStyle/0/a.jpg, and failing that, image1_path is appended to
        /// ./Server. The link opens the image view for the row's styleid with the current appkey.
        /// </summary>
        private string GetStyleImg(DataRow dr, string code, string bgStyle)
        {
            string src = "";
            string upath = Func.ConvertStr(dr["image1_path"]);
            if (!Func.IsNull(upath))
            {
                if (!Func.IsNull(dr["imgMini"]))
                {
                    src = string.Format("./Server/{0}/DefStyle/0/{1}", code, dr["imgMini"]);
                }
                else
                {
                    src = string.Format("./Server{0}", upath);
                }
            }
            return string.Format("<a href=\"GetDoc.aspx?tid=327&id={0}&appkey={1}&type=GetDocImg\"><img class={2} src='{3}'/></a>", new object[] { HttpUtility.UrlEncode(Convert.ToString(dr["styleid"])), HttpUtility.UrlEncode(this.Get("appkey")), bgStyle, Html(src) });
        }

        /// <summary>
        /// Finds the first row whose key Func.IsDigital accepts and that is six characters long. It
        /// treats that key as the company code and requires the row's val to equal the appkey query
        /// value. Equals compares the cell object with a string, so a non-string cell never
        /// matches. An empty table, or one with no such row, reaches the second Func.ThrowExp call.
        /// </summary>
        private string GetCompanyCode(DataTable dt)
        {
            string appkey = this.Get("appkey");
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    string s = Func.ConvertStr(row["key"]);
                    if (Func.IsDigital(s) && (s.Length == 6))
                    {
                        if (!row["val"].Equals(appkey))
                        {
                            Func.ThrowExp("密钥不正确");
                        }
                        return s;
                    }
                }
            }
            Func.ThrowExp("无法获取公司ID");
            return "";
        }

        /// <summary>
        /// Writes each row as key：value in a list, skipping rows whose key passes the same
        /// six-digit test as GetCompanyCode, so the company row is not shown. An empty table writes
        /// nothing, not even the list tags.
        /// </summary>
        private void GetDocKeyVal(StringBuilder sb, DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                sb.AppendLine("<ul class=\"round\">");
                foreach (DataRow row in dt.Rows)
                {
                    string s = Func.ConvertStr(row["key"]);
                    if (Func.IsDigital(s) && (s.Length == 6))
                    {
                        continue;
                    }
                    sb.AppendFormat("<li><span>{0}：{1}</span></li>", Html(s), Html(row["val"]));
                }
                sb.AppendLine("</ul>");
            }
        }

        /// <summary>
        /// index marks the active tab in bold: 0 for the SKU view (labelled barcode mode) and 1 for
        /// the matrix view. Both links repeat the current tid, id and appkey.
        /// </summary>
        private void GetDocTab(StringBuilder sb, int index)
        {
            string link = string.Format("GetDoc.aspx?tid={0}&id={1}&appkey={2}&type=", HttpUtility.UrlEncode(this.Get("tid")), HttpUtility.UrlEncode(this.Get("id")), HttpUtility.UrlEncode(this.Get("appkey")));
            sb.AppendLine("<div class=\"jifen-box\">");
            sb.AppendLine("<ul class=\"zongjifen\">");
            sb.AppendFormat("<li><a href=\"{0}GetDocSku\"><div class=\"fengexian\"><p {1}>条码模式</p></div> </a></li>", link, (index == 0) ? "class=pbold" : "");
            sb.AppendFormat("<li><a href=\"{0}GetDocStyle\"><div class=\"fengexian\"><p {1}>矩阵模式</p></div> </a></li>", link, (index == 1) ? "class=pbold" : "");
            sb.AppendLine("</ul><div class=\"clr\"></div></div>");
        }

        private string Get(string key)
        {
            // Returns null when the key is absent from the query string.
            return base.Request.QueryString[key];
        }

        private static string Html(object value)
        {
            // Convert.ToString turns null and DBNull into empty text, so missing cells render as
            // blank.
            return HttpUtility.HtmlEncode(Convert.ToString(value));
        }
    }
}
