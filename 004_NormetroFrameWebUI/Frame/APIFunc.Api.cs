/*
 * Serves the data API's file requests under the Server folder of the site root. Most requests
 * split the query on "###" into fixed positional parts with Parts or read arguments with Arg; the
 * cube request uses the query whole as the cube id. Export and cube requests run SQL stored in
 * report tables and write a new file whose name ends in Const.NOWEXT. They answer that file's path
 * relative to Server/. Import hands spreadsheet rows to a stored procedure one at a time, with the
 * caller's company from TokenCid first. The private Sqlite helper binds positional @p parameters
 * while the cube file is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Normetro.Frame.Common
{
    /// <summary>The data API's file cases: export, import, cube reports, the POS update package and file info, under Server/.</summary>
    public static partial class APIFunc
    {
        /// <summary>The company of the caller's token.</summary>
        private static int TokenCid(JsonIn jsin) => DB.ExecuteScalarStr("select cid from syslogin where token=:1", jsin.token).ConvertInt();

        /// <summary>
        /// A null args array or an index past its end gives "" instead of throwing, so an absent
        /// argument is handled like an empty one.
        /// </summary>
        private static string Arg(JsonIn jsin, int i) => jsin.args != null && jsin.args.Length > i ? jsin.args[i].ConvertStr() : "";

        /// <summary>
        /// Always yields exactly n strings: parts beyond n are dropped, missing ones are "", and a
        /// null query gives n empty strings; "a###b" with n=4 gives a, b, "", "".
        /// </summary>
        private static string[] Parts(string query, int n)
        {
            // StringSplitOptions.None keeps empty parts, so "a######c" still puts c in the third
            // position.
            string[] p = (query ?? "").Split(new[] { "###" }, StringSplitOptions.None);
            return Enumerable.Range(0, n).Select(i => i < p.Length ? p[i] : "").ToArray();
        }

        private static string ServerFile(string name) => Path.Combine(Func.RootDir, "Server", name.Replace('\\', '/'));

        /// <summary>Refuses an upload to the web-served Server/ whose extension ASP.NET runs or reads as configuration.</summary>
        public static void CheckUploadExt(string file)
        {
            // Only the extension is tested, case-insensitively: "x.ASPX" and "web.config" are
            // refused, while "data.xlsx" passes.
            if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetExtension(Path.GetFullPath(file)),
                @"^\.(as[achmp]x|axd|config|cs|vb|master|rem|soap|svc|xamlx|xoml|cshtml|vbhtml)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                Func.ThrowExp("上传文件类型无效");
        }

        /// <summary>
        /// sheetid###resid###condition###filters: the report (sysreport) run with the comma-separated filters as its :1, :2...
        /// and the condition, when given, on its rows; written as Export/&lt;sheetid&gt;_&lt;now&gt;.xlsx under Server/, whose name is answered.
        /// </summary>
        public static string ExecuteExport(JsonIn jsin)
        {
            // Short queries leave the condition and filters as "", which skips those steps.
            string[] p = Parts(jsin.query, 4);
            string sql = DB.ExecuteScalarStr("select sqltext from sysreport where sheetid=:1 and resid=:2", p[0], p[1]);
            if (sql.IsNull()) Func.ThrowExp("报表不存在：" + p[0]);
            // Wrapping the report SQL as derived table t lets the condition name the report's
            // output columns.
            if (!p[2].IsNull()) sql = "select * from (" + sql + " limit 18446744073709551615) t where " + p[2]; // a limit keeps the derived table's order
            // An empty filter part passes no parameters; splitting "" would otherwise pass one
            // empty string as :1.
            DataTable dt = DB.ExecuteDataTableStr(sql, p[3].Length == 0 ? new object[0] : p[3].Split(','));
            var wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet(p[0]);
            IRow head = sheet.CreateRow(0);
            for (int c = 0; c < dt.Columns.Count; c++) head.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                IRow row = sheet.CreateRow(r + 1);
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    object v = dt.Rows[r][c];
                    // Numeric values are written as numbers so the sheet can compute with them;
                    // every other value goes through ConvertStr as text.
                    if (v is decimal || v is double || v is float || v is int || v is long) row.CreateCell(c).SetCellValue(Convert.ToDouble(v));
                    else row.CreateCell(c).SetCellValue(v.ConvertStr());
                }
            }
            string name = "Export/" + p[0] + "_" + Const.NOWEXT + ".xlsx";
            Func.CreateDir(ServerFile(name));
            using (var fs = File.Create(ServerFile(name))) wb.Write(fs);
            return name;
        }

        /// <summary>
        /// inifile###excelfile (under Server/): each row of the sheet from FirstRow on (1-based) goes to the ini file's Proc
        /// as (company, the Columns' cells); answers how many were imported, or the row that failed.
        /// </summary>
        public static string ExecuteImport(JsonIn jsin)
        {
            string[] p = Parts(jsin.query, 2);
            // Each line splits at its first '=' only, so values may contain '='. Lines without '='
            // are ignored, keys are matched case-insensitively, and a repeated key makes
            // ToDictionary throw.
            var ini = File.ReadAllLines(ServerFile(p[0])).Select(l => l.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim().ToLower(), kv => kv[1].Trim());
            string proc = ini.TryGetValue("proc", out string v) ? v : "";
            if (proc.IsNull()) Func.ThrowExp("导入定义缺少Proc：" + p[0]);
            // Column letters become 0-based indices in base 26: "A" gives 0, "C" gives 2, and "AB"
            // gives (1*26+2)-1=27. There is no default for this key, so an ini file without
            // Columns throws here.
            int[] cols = ini["columns"].Split(',').Select(c => c.Trim().ToUpper().Aggregate(0, (n, l) => n * 26 + l - 'A' + 1) - 1).ToArray();
            // FirstRow is 1-based, and 2 (the row under a header) is used when the key is absent;
            // the loop below starts at first-1 because NPOI rows are 0-based.
            int cid = TokenCid(jsin), n = 0, first = ini.TryGetValue("firstrow", out v) ? v.ConvertInt(2) : 2;
            IWorkbook wb;
            using (var fs = File.OpenRead(ServerFile(p[1]))) wb = WorkbookFactory.Create(fs);
            ISheet sheet = wb.GetSheetAt(ini.TryGetValue("sheet", out v) ? v.ConvertInt() : 0);
            var fmt = new DataFormatter();
            for (int r = first - 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                // Rows that NPOI holds no record for are skipped and not counted.
                if (row == null) continue;
                var args = new List<object> { cid };
                args.AddRange(cols.Select(c => (object)fmt.FormatCellValue(row.GetCell(c))));
                // Each row is its own call, so rows before a failure stay imported. With first=2
                // and a failure at r=4, the answer names row 5 and 3 imported rows.
                try { DB.ExecuteNonQuery(proc, args.ToArray()); }
                catch (Exception ex) { return "第" + (r + 1) + "行：" + ex.GetErrMsg() + "，已导入" + n + "行"; }
                n++;
            }
            return "导入完成：" + n + "行";
        }

        /// <summary>
        /// The cube report (syscube, its columns in syscubefield: V, H, P dimensions and F facts in the query's order) run
        /// with the args; written as Cube/&lt;id&gt;_&lt;now&gt;.cus under Server/: a zip holding the SQLite report that
        /// 001_CubeViewer opens (ad_cxtab, an empty ad_cxtab_param, ad_cxtab_dimension, ad_cxtab_fact and the rows in table data). Answers its name.
        /// </summary>
        public static string ExecuteCube(JsonIn jsin)
        {
            DataRow cube = DB.ExecuteDataRowStr("select id, name, sqltext from syscube where id=:1", jsin.query);
            if (cube == null) Func.ThrowExp("分析报表不存在：" + jsin.query);
            DataTable fields = DB.ExecuteDataTableStr("select orderno, kind, description, function_, valueformat from syscubefield where cubeid=:1 order by orderno", jsin.query);
            DataTable data = DB.ExecuteDataTableStr(cube["sqltext"].ConvertStr(), jsin.args ?? new object[0]);
            // Columns are matched by position: query column i lands in c<orderno> of the i-th
            // field in orderno order.
            if (fields.Rows.Count != data.Columns.Count) Func.ThrowExp("分析报表的字段与查询不符：" + jsin.query);
            string owner = DB.ExecuteScalarStr("select u.username from syslogin l join sysuser u on u.id=l.userid where l.token=:1", jsin.token);
            string tmp = Path.Combine(Path.GetTempPath(), "cube" + Const.NOWEXT), dbfile = Path.Combine(tmp, "report.db");
            Directory.CreateDirectory(tmp);
            // The stored select lists V dimensions, then H, then P, then facts, each by orderno.
            // Fields 1F, 2V, 3H give "c2, c3, c1". A kind outside VHPF gets -1 and sorts first.
            string order = "VHPF", cols = string.Join(", ", fields.Rows.Cast<DataRow>().OrderBy(f => order.IndexOf(f["kind"].ConvertStr()))
                .ThenBy(f => f["orderno"].ConvertInt()).Select(f => "c" + f["orderno"]));
            using (var con = new SqliteConnection("Data Source=" + dbfile))
            {
                con.Open();
                using (var tx = con.BeginTransaction())
                {
                    // Columns other than rowcnt and usr_sgrade carry no type or NOT NULL
                    // constraint; the fact description is the only other NOT NULL column.
                    Sqlite(con, "create table ad_cxtab(piid, name, filter, owner, creationdate, rowcnt int not null, usr_sgrade int not null, sql)");
                    Sqlite(con, "create table ad_cxtab_param(name, description, value)");
                    Sqlite(con, "create table ad_cxtab_dimension(id, description, position_, hidehtml, orderno)");
                    Sqlite(con, "create table ad_cxtab_fact(id int, description not null, function_, userfact, valuename, valueformat, sgrade, orderno, isactive)");
                    Sqlite(con, "create table data(" + string.Join(", ", fields.Rows.Cast<DataRow>().Select(f => "c" + f["orderno"])) + ")");
                    Sqlite(con, "insert into ad_cxtab values(@p0, @p1, @p2, @p3, @p4, @p5, 0, @p6)", cube["id"], cube["name"],
                        string.Join(",", (jsin.args ?? new object[0]).Select(a => a.ConvertStr())), owner, DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                        data.Rows.Count, "select " + cols + " from data");
                    // orderno serves as both id and orderno. Facts default to SUM, are stored with
                    // valuename c<orderno>, and are active ('Y'). Dimensions take their position
                    // from kind.
                    foreach (DataRow f in fields.Rows)
                        if (f["kind"].ConvertStr() == "F")
                            Sqlite(con, "insert into ad_cxtab_fact values(@p0, @p1, @p2, null, @p3, @p4, null, @p0, 'Y')", f["orderno"], f["description"],
                                f["function_"].IsNull() ? "SUM" : f["function_"], "c" + f["orderno"], f["valueformat"]);
                        else
                            Sqlite(con, "insert into ad_cxtab_dimension values(@p0, @p1, @p2, 'N', @p0)", f["orderno"], f["description"], f["kind"]);
                    // One parameter per query column, so each row's ItemArray binds in column
                    // order.
                    string ins = "insert into data values(" + string.Join(", ", Enumerable.Range(0, data.Columns.Count).Select(i => "@p" + i)) + ")";
                    foreach (DataRow r in data.Rows) Sqlite(con, ins, r.ItemArray);
                    // All inserts share one transaction; if any fails before Commit, disposing the
                    // transaction rolls the file's contents back.
                    tx.Commit();
                }
            }
            string name = "Cube/" + cube["id"] + "_" + Const.NOWEXT + ".cus";
            Func.CreateDir(ServerFile(name));
            // With recursion off, only the files directly in the temporary folder go into the zip,
            // and the folder is deleted once the zip is written.
            new FastZip().CreateZip(ServerFile(name), tmp, false, null);
            Directory.Delete(tmp, true);
            return name;
        }

        private static void Sqlite(SqliteConnection con, string sql, params object[] args)
        {
            using (var cmd = new SqliteCommand(sql, con))
            {
                // Parameters are named @p0, @p1… by position, and DBNull values are passed as
                // null.
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] is DBNull ? null : args[i]);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The POS update package: the files of Server/&lt;query&gt;/&lt;version args[0]&gt;/ zipped as Server/&lt;query&gt;/&lt;version&gt;.zip; answers the version.</summary>
        public static object DoPosZip(JsonIn jsin)
        {
            int ver = Arg(jsin, 0).ConvertInt();
            string src = ServerFile(jsin.query + "/" + ver);
            // A version of 0 or less, or one without a folder, is refused.
            if (ver <= 0 || !Directory.Exists(src)) Func.ThrowExp("没有该版本的升级文件：" + jsin.query + "/" + ver);
            // With recursion on, subfolders are included; the zip is written beside the version
            // folder as <ver>.zip.
            new FastZip().CreateZip(ServerFile(jsin.query + "/" + ver + ".zip"), src, true, null);
            return ver;
        }

        /// <summary>{name, length, time, md5} of a file under Server/, for the client's MTOM download.</summary>
        public static object GetFileInfo(JsonIn jsin)
        {
            var fi = new FileInfo(ServerFile(jsin.query));
            if (!fi.Exists) Func.ThrowExp("文件不存在：" + jsin.query);
            using (var md5 = MD5.Create())
            using (var fs = fi.OpenRead())
                return JsonConvert.SerializeObject(new { name = fi.Name, length = fi.Length, time = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    md5 = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "") });
        }
    }
}
