/*
 * Copies product barcodes and box-packing lines, read through DB, into the MIS_Article and
 * STK_Case tables of the SQL Server database named by the MIDDATA connection string. Each copy
 * method runs one date-bounded select, turns every row into its own MERGE statement, and sends
 * them in batches of 2000 over one open SqlConnection, summing the ExecuteNonQuery results. The
 * form's two buttons run TXUpData and TXUpDataBusBox over the picker range with base.CID. The
 * static AutoUpData and AutoBusBox take CID and the provider as arguments and run from a given
 * time up to today.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Normetro.Frame.WinUI;
using Normetro.Frame.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;

namespace almerenQUATERIO
{
    public class AutoTXUpData : FormBase
    {
        /// <summary>
        /// Start of the copy range; only its date part reaches the query.
        /// </summary>
        private DateTimePicker dateTimePicker1;
        /// <summary>
        /// End of the copy range; the whole of that day is included, up to 23:59:59.
        /// </summary>
        private DateTimePicker dateTimePicker2;
        private Label label1;
        private Label label2;
        private Button button2;
        private Button button1;

        /// <summary>
        /// Builds the controls only after the base FormBase load logic has run.
        /// </summary>
        public override void OnLoad()
        {
            base.OnLoad();
            this.InitializeComponent();
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a '...' T-SQL literal, e.g. a'b
        /// becomes a''b; null comes back as null, and no other character is changed.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 插入商品条码
        /// </summary>
        public int TXUpData(DateTime start, DateTime end)
        {
            // Falls back to a fixed connection string when no MIDDATA entry is configured; the ?.
            // keeps a missing entry from throwing.
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MIDDATA"]?.ConnectionString ?? "Server=erp-server.example,1433;Database=MIDDATA;User Id=<db-user>;Password=<db-password>;";
            // Running sum of ExecuteNonQuery results, so rows updated by a MERGE count as well as
            // rows inserted.
            int insertCount = 0;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    // 打开数据库连接
                    connection.Open();
                    DataTable dt = new DataTable();
                    // Selects SKU rows whose modifytime lies from start 00:00:00 to end 23:59:59
                    // using Oracle-style to_date; the yyyy-MM-dd format drops the pickers' time of
                    // day, and the aliases supply the Chinese column names read below.
                    string sql = string.Format(@"select a.STYLE 款号,a.STYLENAME 款式名称,a.UNIT 单位,a.CLRNAME 颜色,a.SIZENAME 尺码,a.SKU 条码,a.createtime 登记日期
from defskuview a
where a.CID={0} and a.modifytime between to_date( '{1} 00:00:00','SYYYY-MM-DD HH24:MI:SS')  and to_date( '{2} 23:59:59','SYYYY-MM-DD HH24:MI:SS')", 
                            base.CID, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"));
                    // Runs through DB, not through the SqlConnection opened above, which carries
                    // only the writes.
                    dt =  DB.ExecuteDataTableStr(sql);
                    int count = 0;
                    // 构建批量插入或更新语句
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow row in dt.Rows)
                    {
                        // 获取参数值
                        string 款号 = row["款号"].ToString();
                        string 款式名称 = row["款式名称"].ToString();
                        string 单位 = row["单位"].ToString();
                        string 颜色 = row["颜色"].ToString();
                        string 尺码 = row["尺码"].ToString();
                        string 条码 = row["条码"].ToString();
                        // DBNull values become empty strings, and a date value is rendered in the
                        // current culture's DateTime.ToString format before SQL Server converts
                        // it.
                        string 登记日期 = row["登记日期"].ToString();
                        // One MERGE per row keyed on 条码: an existing barcode has its descriptive
                        // columns overwritten but keeps its 登记日期 and CorpID, and a new one is
                        // inserted with CorpID set to 40 through the {40} interpolation. If the
                        // source holds the same barcode twice, the statements run in row order, so
                        // the last row's values win.
                        sb.AppendLine($@"
                    MERGE INTO MIS_Article AS target
                    USING (SELECT '{EscapeSql(款号)}' AS 款号, '{EscapeSql(款式名称)}' AS 款式名称,'{EscapeSql(单位)}' AS 单位, '{EscapeSql(颜色)}' AS 颜色,'{EscapeSql(尺码)}' AS 尺码, '{EscapeSql(条码)}' AS 条码,'{EscapeSql(登记日期)}' AS 登记日期) AS source
                    ON target.条码 = source.条码
                    WHEN MATCHED THEN 
                        UPDATE SET 款号 = source.款号, 款式名称 = source.款式名称, 单位 = source.单位, 颜色 = source.颜色, 尺码 = source.尺码
                    WHEN NOT MATCHED THEN 
                        INSERT (款号, 款式名称,单位,颜色,尺码,条码,登记日期,CorpID) VALUES (source.款号, source.款式名称,source.单位, source.颜色,source.尺码, source.条码,source.登记日期,{40});");

                        // Batching example: 4500 rows send 2000, then 2000, then the remaining 500
                        // after the loop; an empty result sends nothing and returns 0.
                        count++;
                        // 每2000行执行一次插入或更新操作
                        if (count >= 2000)
                        {
                            // 创建 SqlCommand 对象
                            using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                            {
                                // 执行插入或更新操作
                                insertCount += command.ExecuteNonQuery();

                                // Prints the running total, not the count for this batch alone.
                                Console.WriteLine($"{insertCount} row(s) affected");
                            }

                            // A fresh builder and a zeroed count start the next batch; without
                            // this reset, the statements already sent would be sent again.
                            sb = new StringBuilder();
                            count = 0;
                        }
                    }
                    // 处理剩余的行
                    if (count > 0 && count <= 2000)
                    {
                        // 创建 SqlCommand 对象
                        using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                        {
                            // 执行插入或更新操作
                            insertCount += command.ExecuteNonQuery();

                            Console.WriteLine($"{insertCount} row(s) affected");
                        }
                    }

                    return insertCount;
                }
                catch (Exception ex)
                {
                    // 错误处理
                    Console.WriteLine("An error occurred: " + ex.Message);
                    // Rethrows after logging so the caller sees the failure, while the using block
                    // still closes the connection; batches already executed stay applied, because
                    // no transaction wraps them.
                    throw;
                }
            }
            return insertCount;
        }

        public int TXUpDataBusBox(DateTime start, DateTime end)
        {
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MIDDATA"]?.ConnectionString ?? "Server=erp-server.example,1433;Database=MIDDATA;User Id=<db-user>;Password=<db-password>;";
            int insertCount = 0;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    // 打开数据库连接
                    connection.Open();
                    DataTable dt = new DataTable();
                    // Joins box headers, box lines, the SKU view and busin, and keeps busin rows
                    // with status above 1 whose submitdate falls in the whole-day range; each
                    // result row is one SKU line inside a box, with its qtyout.
                    string sql = string.Format(@"select a.masterid 箱贴条码,a.createtime 日期, c.SKU 品类条码,c.STYLE 款号,c.STYLENAME 款式名称, c.CLRNAME 颜色,c.SIZENAME 尺码,b.qtyout 数量,c.UNIT 单位
,d.remark 备注
from BUSBOX a,BUSBOXDT b,defskuview c,busin d
where a.id=b.masterid and b.skuid=c.id and a.outid=d.id and d.status>1 and a.cid={0} and d.submitdate between to_date( '{1} 00:00:00','SYYYY-MM-DD HH24:MI:SS')  and to_date( '{2} 23:59:59','SYYYY-MM-DD HH24:MI:SS')", 
                            base.CID, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"));
                    dt = DB.ExecuteDataTableStr(sql);
                    int count = 0;
                    // 构建批量插入或更新语句
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow row in dt.Rows)
                    {
                        // 获取参数值
                        string 箱贴条码 = row["箱贴条码"].ToString();
                        string 日期= row["日期"].ToString();
                        string 品类条码 = row["品类条码"].ToString();
                        string 款号 = row["款号"].ToString();
                        string 款式名称 = row["款式名称"].ToString();
                        string 颜色 = row["颜色"].ToString();
                        string 尺码 = row["尺码"].ToString();
                        string 数量 = row["数量"].ToString();
                        string 单位 = row["单位"].ToString();
                        string 备注 = row["备注"].ToString();
                        // Matches on the pair 箱贴条码 and 品类条码, and the update branch leaves 数量 and
                        // CorpID untouched, so quantity is written only when a pair is first
                        // inserted; 数量 is spliced unquoted, as a numeric literal.
                        sb.AppendLine($@"
                    MERGE INTO STK_Case AS target
                    USING (SELECT '{EscapeSql(箱贴条码)}' AS 箱贴条码, '{EscapeSql(日期)}' AS 日期, '{EscapeSql(品类条码)}' AS 品类条码, '{EscapeSql(款号)}' AS 款号,'{EscapeSql(款式名称)}' AS 款式名称, '{EscapeSql(颜色)}' AS 颜色,
'{EscapeSql(尺码)}' AS 尺码,{数量} AS 数量,'{EscapeSql(单位)}' AS 单位,'{EscapeSql(备注)}' AS 备注 ) AS source
                    ON target.箱贴条码 = source.箱贴条码 and target.品类条码 = source.品类条码
                    WHEN MATCHED THEN 
                        UPDATE SET 款号 = source.款号, 款式名称 = source.款式名称, 单位 = source.单位, 颜色 = source.颜色, 尺码 = source.尺码, 日期 = source.日期, 备注 = source.备注
                    WHEN NOT MATCHED THEN 
                        INSERT (箱贴条码, 日期,品类条码,款号,款式名称,颜色,尺码,数量,单位,CorpID ,备注) VALUES ( source.箱贴条码, source.日期,source.品类条码,source.款号,source.款式名称,source.颜色,source.尺码,source.数量,source.单位 ,{40},source.备注);");

                        count++;
                        // 每2000行执行一次插入或更新操作
                        if (count >= 2000)
                        {
                            // 创建 SqlCommand 对象
                            using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                            {
                                // 执行插入或更新操作
                                insertCount += command.ExecuteNonQuery();

                                Console.WriteLine($"{insertCount} row(s) affected");
                            }

                            sb = new StringBuilder();
                            count = 0;
                        }
                    }
                    // 处理剩余的行
                    if (count > 0 && count <= 2000)
                    {
                        // 创建 SqlCommand 对象
                        using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                        {
                            // 执行插入或更新操作
                            insertCount += command.ExecuteNonQuery();

                            Console.WriteLine($"{insertCount} row(s) affected");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // 错误处理
                    Console.WriteLine("An error occurred: " + ex.Message);
                    throw;
                }
                // Reached after both the batch loop and the leftover flush, so an empty result
                // returns 0.
                return insertCount;
            }
        }

        /// <summary>
        /// Same copy as TXUpData, but CID and the provider come from the caller and the range runs
        /// from last's date to today, so no form instance is needed.
        /// </summary>
        public static int AutoUpData(int CID,DateTime last,int autoId, IDataProvider DB)
        {
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MIDDATA"]?.ConnectionString ?? "Server=erp-server.example,1433;Database=MIDDATA;User Id=<db-user>;Password=<db-password>;";
            int insertCount = 0;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    // 打开数据库连接
                    connection.Open();
                    DataTable dt = new DataTable();
                    string sql = string.Format(@"select a.STYLE 款号,a.STYLENAME 款式名称,a.UNIT 单位,a.CLRNAME 颜色,a.SIZENAME 尺码,a.SKU 条码,a.createtime 登记日期
from defskuview a
where a.CID={0} and a.modifytime between to_date( '{1} 00:00:00','SYYYY-MM-DD HH24:MI:SS')  and to_date( '{2} 23:59:59','SYYYY-MM-DD HH24:MI:SS')", CID, last.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                    // Uses the first table of the DataSet the provider returns.
                    dt = DB.ExecuteDataSetSql(sql).Tables[0];
                    int count = 0;
                    // 构建批量插入或更新语句
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow row in dt.Rows)
                    {
                        // 获取参数值
                        string 款号 = row["款号"].ToString();
                        string 款式名称 = row["款式名称"].ToString();
                        string 单位 = row["单位"].ToString();
                        string 颜色 = row["颜色"].ToString();
                        string 尺码 = row["尺码"].ToString();
                        string 条码 = row["条码"].ToString();
                        string 登记日期 = row["登记日期"].ToString();
                        sb.AppendLine($@"
                    MERGE INTO MIS_Article AS target
                    USING (SELECT '{EscapeSql(款号)}' AS 款号, '{EscapeSql(款式名称)}' AS 款式名称,'{EscapeSql(单位)}' AS 单位, '{EscapeSql(颜色)}' AS 颜色,'{EscapeSql(尺码)}' AS 尺码, '{EscapeSql(条码)}' AS 条码,'{EscapeSql(登记日期)}' AS 登记日期) AS source
                    ON target.条码 = source.条码
                    WHEN MATCHED THEN 
                        UPDATE SET 款号 = source.款号, 款式名称 = source.款式名称, 单位 = source.单位, 颜色 = source.颜色, 尺码 = source.尺码
                    WHEN NOT MATCHED THEN 
                        INSERT (款号, 款式名称,单位,颜色,尺码,条码,登记日期,CorpID) VALUES (source.款号, source.款式名称,source.单位, source.颜色,source.尺码, source.条码,source.登记日期,{40});");

                        count++;
                        // 每2000行执行一次插入或更新操作
                        if (count >= 2000)
                        {
                            // 创建 SqlCommand 对象
                            using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                            {
                                // 执行插入或更新操作
                                insertCount += command.ExecuteNonQuery();

                                Console.WriteLine($"{insertCount} row(s) affected");
                            }

                            sb = new StringBuilder();
                            count = 0;
                        }
                    }
                    // 处理剩余的行
                    if (count > 0 && count <= 2000)
                    {
                        // 创建 SqlCommand 对象
                        using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                        {
                            // 执行插入或更新操作
                            insertCount += command.ExecuteNonQuery();

                            Console.WriteLine($"{insertCount} row(s) affected");
                        }
                    }

                    return insertCount;
                }
                catch (Exception ex)
                {
                    // 错误处理
                    Console.WriteLine("An error occurred: " + ex.Message);
                    throw;
                }
            }
            return insertCount;
        }

        /// <summary>
        /// 箱贴
        /// </summary>
        public static int AutoBusBox(int CID, DateTime last, int autoId, IDataProvider DB)
        {
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MIDDATA"]?.ConnectionString ?? "Server=erp-server.example,1433;Database=MIDDATA;User Id=<db-user>;Password=<db-password>;";
            int insertCount = 0;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    // 打开数据库连接
                    connection.Open();
                    DataTable dt = new DataTable();
                    // Same join as TXUpDataBusBox, plus a fixed d.provideid=629 condition, over
                    // the days from last's date through today.
                    string sql = string.Format(@"select a.masterid 箱贴条码,a.createtime 日期, c.SKU 品类条码,c.STYLE 款号,c.STYLENAME 款式名称, c.CLRNAME 颜色,c.SIZENAME 尺码,b.qtyout 数量,c.UNIT 单位
,d.remark 备注
from BUSBOX a,BUSBOXDT b,defskuview c,busin d
where a.id=b.masterid and b.skuid=c.id and a.outid=d.id and d.provideid=629 and d.status>1 and a.cid={0} and d.submitdate between to_date( '{1} 00:00:00','SYYYY-MM-DD HH24:MI:SS')  and to_date( '{2} 23:59:59','SYYYY-MM-DD HH24:MI:SS')", CID, last.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                    dt = DB.ExecuteDataSetSql(sql).Tables[0];
                    int count = 0;
                    // 构建批量插入或更新语句
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow row in dt.Rows)
                    {
                        // 获取参数值
                        string 箱贴条码 = row["箱贴条码"].ToString();
                        string 日期 = row["日期"].ToString();
                        string 品类条码 = row["品类条码"].ToString();
                        string 款号 = row["款号"].ToString();
                        string 款式名称 = row["款式名称"].ToString();
                        string 颜色 = row["颜色"].ToString();
                        string 尺码 = row["尺码"].ToString();
                        string 数量 = row["数量"].ToString();
                        string 单位 = row["单位"].ToString();
                        string 备注 = row["备注"].ToString();
                        // Same MERGE as in TXUpDataBusBox; 数量 is set only on insert.
                        sb.AppendLine($@"
                    MERGE INTO STK_Case AS target
                    USING (SELECT '{EscapeSql(箱贴条码)}' AS 箱贴条码, '{EscapeSql(日期)}' AS 日期, '{EscapeSql(品类条码)}' AS 品类条码, '{EscapeSql(款号)}' AS 款号,'{EscapeSql(款式名称)}' AS 款式名称, '{EscapeSql(颜色)}' AS 颜色,
'{EscapeSql(尺码)}' AS 尺码,{数量} AS 数量,'{EscapeSql(单位)}' AS 单位,'{EscapeSql(备注)}' AS 备注 ) AS source
                    ON target.箱贴条码 = source.箱贴条码 and target.品类条码 = source.品类条码
                    WHEN MATCHED THEN 
                        UPDATE SET 款号 = source.款号, 款式名称 = source.款式名称, 单位 = source.单位, 颜色 = source.颜色, 尺码 = source.尺码, 日期 = source.日期 , 备注 = source.备注
                    WHEN NOT MATCHED THEN 
                        INSERT (箱贴条码, 日期,品类条码,款号,款式名称,颜色,尺码,数量,单位,CorpID ,备注) VALUES ( source.箱贴条码, source.日期,source.品类条码,source.款号,source.款式名称,source.颜色,source.尺码,source.数量,source.单位 ,{40},source.备注);");

                        count++;
                        // 每2000行执行一次插入或更新操作
                        if (count >= 2000)
                        {
                            // 创建 SqlCommand 对象
                            using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                            {
                                // 执行插入或更新操作
                                insertCount += command.ExecuteNonQuery();

                                Console.WriteLine($"{insertCount} row(s) affected");
                            }

                            sb = new StringBuilder();
                            count = 0;
                        }
                    }
                    // 处理剩余的行
                    if (count > 0 && count <= 2000)
                    {
                        // 创建 SqlCommand 对象
                        using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                        {
                            // 执行插入或更新操作
                            insertCount += command.ExecuteNonQuery();

                            Console.WriteLine($"{insertCount} row(s) affected");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // 错误处理
                    Console.WriteLine("An error occurred: " + ex.Message);
                    throw;
                }
                return insertCount;
            }
        }
        /// <summary>
        /// Creates and places the two pickers, their labels and two buttons, and hooks button1 to
        /// the barcode copy and button2 to the box-detail copy; SuspendLayout and ResumeLayout hold
        /// layout until every control is added.
        /// </summary>
        private void InitializeComponent()
        {
            button1 = new System.Windows.Forms.Button();
            dateTimePicker1 = new System.Windows.Forms.DateTimePicker();
            dateTimePicker2 = new System.Windows.Forms.DateTimePicker();
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            button2 = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(103, 184);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(145, 43);
            button1.TabIndex = 0;
            button1.Text = "插商品条码";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new System.EventHandler(button1_Click);
            // 
            // dateTimePicker1
            // 
            dateTimePicker1.Location = new System.Drawing.Point(202, 39);
            dateTimePicker1.Name = "dateTimePicker1";
            dateTimePicker1.Size = new System.Drawing.Size(200, 21);
            dateTimePicker1.TabIndex = 1;
            // 
            // dateTimePicker2
            // 
            dateTimePicker2.Location = new System.Drawing.Point(202, 108);
            dateTimePicker2.Name = "dateTimePicker2";
            dateTimePicker2.Size = new System.Drawing.Size(200, 21);
            dateTimePicker2.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(113, 47);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(53, 12);
            label1.TabIndex = 2;
            label1.Text = "开始时间";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(113, 108);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(53, 12);
            label2.TabIndex = 2;
            label2.Text = "结束时间";
            // 
            // button2
            // 
            button2.Location = new System.Drawing.Point(275, 184);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(145, 43);
            button2.TabIndex = 0;
            button2.Text = "插入装箱明细";
            button2.UseVisualStyleBackColor = true;
            button2.Click += new System.EventHandler(button2_Click);
            // 
            // AutoTXUpData
            // 
            ClientSize = new System.Drawing.Size(564, 318);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(dateTimePicker2);
            Controls.Add(dateTimePicker1);
            Controls.Add(button2);
            Controls.Add(button1);
            Name = "AutoTXUpData";
            ResumeLayout(false);
            PerformLayout();

        }

        /// <summary>
        /// Runs the barcode copy on a new AutoTXUpData instance over the picker range and shows the
        /// affected-row total in a WPF message box; exceptions from the copy are not caught here.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            AutoTXUpData autoTxup = new AutoTXUpData();
           int rows= autoTxup.TXUpData(dateTimePicker1.Value, dateTimePicker2.Value);
            System.Windows.MessageBox.Show("表1受影响行数"+rows.ToString());
        }

        /// <summary>
        /// Works like button1_Click, but for the box-detail copy into STK_Case.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            AutoTXUpData autoTxup = new AutoTXUpData();
            int rows = autoTxup.TXUpDataBusBox(dateTimePicker1.Value, dateTimePicker2.Value);
            System.Windows.MessageBox.Show("表2受影响行数" + rows.ToString());
        }
    }
}
