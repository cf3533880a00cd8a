/*
 * The same IDataProvider calls run straight against the database through MySqlConnector. Each call
 * opens its own connection with Open, which also sets the session's sql_mode. Command then
 * rewrites the :n placeholders with Bind and adds @p1…@pn from the arguments, and Fill loads every
 * result set into a DataSet, while NonQuery returns the affected row count. Procedure forms first
 * turn the procedure name into CALL text with Call. The connection string is the only state kept
 * between calls, and each call disposes its connection.
 */
using System;
using System.Data;
using System.Text;
using System.Xml;
using MySqlConnector;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// IDataProvider over MariaDB (standing in for the ERP's Oracle database). Sessions run with
    /// sql_mode ORACLE so that the Oracle SQL text of the callers runs as written.
    /// </summary>
    public class MariaDbProvider : IDataProvider
    {
        private readonly string connectionString;

        public MariaDbProvider(string connectionString, string postUrl = null)
        {
            this.connectionString = connectionString;
            // POSTURL is only kept for callers to read and may be null; no call here uses it.
            POSTURL = postUrl;
        }

        public string POSTURL { get; private set; }

        /// <summary>
        /// Scalar forms return the first column of the first row, or "" when no row comes back.
        /// </summary>
        public string ExecuteScalar(string proc, params object[] args) => Scalar(Fill(Call(proc, args), args, false));
        public string ExecuteScalarStr(string sql, params object[] args) => Scalar(Fill(sql, args, false));
        public string ExecuteScalarSql(string sql, params object[] args) => Scalar(Fill(sql, args, false));
        public int ExecuteNonQuery(string proc, params object[] args) => NonQuery(Call(proc, args), args);
        public int ExecuteNonQueryStr(string sql, params object[] args) => NonQuery(sql, args);
        public DataSet ExecuteDataSet(string proc, params object[] args) => Fill(Call(proc, args), args, false);
        /// <summary>
        /// The tables count of the MT forms is ignored, since Fill already loads every result set.
        /// </summary>
        public DataSet ExecuteDataSetMT(string proc, int tables, params object[] args) => Fill(Call(proc, args), args, false);
        public DataSet ExecuteDataSetStr(string sql, params object[] args) => Fill(sql, args, false);
        public DataSet ExecuteDataSetStrMT(string sql, int tables = 0, params object[] args) => Fill(sql, args, false);
        public DataSet ExecuteDataSetSql(string sql, params object[] args) => Fill(sql, args, false);
        public DataSet ExecuteDataSetSqlMT(string sql, int tables, params object[] args) => Fill(sql, args, false);
        public DataTable ExecuteDataTable(string proc, params object[] args) => First(Fill(Call(proc, args), args, false));
        public DataTable ExecuteDataTableStr(string sql, params object[] args) => First(Fill(sql, args, false));
        /// <summary>
        /// Trans forms run the statement inside a transaction that Fill commits after loading the
        /// results.
        /// </summary>
        public DataSet ExecuteTrans(string proc, params object[] args) => Fill(Call(proc, args), args, true);
        public DataSet ExecuteTransMT(string proc, int tables, params object[] args) => Fill(Call(proc, args), args, true);
        public DataSet ExecuteTransSql(string sql, params object[] args) => Fill(sql, args, true);
        public DataSet ExecuteTransSqlMT(string sql, int tables, params object[] args) => Fill(sql, args, true);
        public DataRow ExecuteDataRow(string proc, params object[] args) => Row(Fill(Call(proc, args), args, false));
        public DataRow ExecuteDataRowStr(string sql, params object[] args) => Row(Fill(sql, args, false));

        public string GetSysVar(int code, int cid) =>
            ExecuteScalarStr("select parmvalue from sysparm where cid=:1 and parmcode=:2", cid, code.ToString());

        public DataTable GetSysVars(string codes, int cid) =>
            ExecuteDataTableStr("select parmcode, parmvalue from sysparm where cid=:1 and find_in_set(parmcode, :2)>0", cid, codes);

        /// <summary>CALL text for a procedure with one numbered placeholder per argument.</summary>
        private static string Call(string proc, object[] args)
        {
            var sb = new StringBuilder("CALL ").Append(proc).Append('(');
            // Call("p_get", [a, b]) builds "CALL p_get(:1,:2)", and with no arguments it builds
            // "CALL p_get()"; Bind later turns the placeholders into @p1 and @p2.
            for (int i = 1; i <= (args == null ? 0 : args.Length); i++)
                sb.Append(i > 1 ? ",:" : ":").Append(i);
            return sb.Append(')').ToString();
        }

        /// <summary>
        /// Turns the Oracle placeholders :1, :p1 (outside quoted literals) into named parameters
        /// @p1, so that a number may repeat and stand in any order.
        /// </summary>
        public static string Bind(string sql)
        {
            var sb = new StringBuilder(sql.Length + 16);
            // '\0' means outside any literal, and otherwise this holds the character that opened
            // the current literal, so only that same character closes it.
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    // A doubled quote in 'it''s' closes and reopens the literal at once, so the
                    // text stays inside the quotes.
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"' || c == '`')
                    quote = c;
                else if (c == ':')
                {
                    int j = i + 1;
                    // An optional p or P may follow the colon, so :2 and :P2 both become @p2.
                    if (j < sql.Length && (sql[j] == 'p' || sql[j] == 'P')) j++;
                    int k = j;
                    while (k < sql.Length && char.IsDigit(sql[k])) k++;
                    // There must be at least one digit, so ":=" and a bare ":" are copied
                    // unchanged; a colon preceded by another colon, as in x::1, is also left as
                    // written.
                    if (k > j && (i == 0 || sql[i - 1] != ':'))
                    {
                        sb.Append("@p").Append(sql, j, k - j);
                        // This sets i to the last digit so that the loop's increment continues
                        // right after the number: "a=:1 and b=:p2" becomes "a=@p1 and b=@p2".
                        i = k - 1;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private MySqlConnection Open()
        {
            var con = new MySqlConnection(connectionString);
            con.Open();
            // sql_mode is a session setting, and every call opens a new connection, so it is set
            // again on each open.
            using (var cmd = new MySqlCommand("SET SESSION sql_mode='ORACLE'", con))
                cmd.ExecuteNonQuery();
            return con;
        }

        private static MySqlCommand Command(MySqlConnection con, string sql, object[] args)
        {
            var cmd = new MySqlCommand(Bind(sql), con);
            for (int i = 0; args != null && i < args.Length; i++)
            {
                object v = args[i];
                if (v is XmlDocument xml) v = xml.OuterXml;
                // Argument i becomes @p(i+1), matching the names Bind produces; a null argument is
                // bound as DBNull.
                cmd.Parameters.AddWithValue("@p" + (i + 1), v ?? DBNull.Value);
            }
            return cmd;
        }

        private DataSet Fill(string sql, object[] args, bool trans)
        {
            using (var con = Open())
            using (var tx = trans ? con.BeginTransaction() : null)
            using (var cmd = Command(con, sql, args))
            {
                // With trans false, tx is null and the command runs without a transaction.
                cmd.Transaction = tx;
                var ds = new DataSet();
                // The adapter adds one table per result set, named Table, Table1 and so on.
                new MySqlDataAdapter(cmd).Fill(ds);
                // An exception before Commit leaves the transaction uncommitted, and disposing it
                // rolls it back.
                tx?.Commit();
                return ds;
            }
        }

        private int NonQuery(string sql, object[] args)
        {
            using (var con = Open())
            using (var cmd = Command(con, sql, args))
                return cmd.ExecuteNonQuery();
        }

        private static DataTable First(DataSet ds) => ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable("Table");

        private static DataRow Row(DataSet ds) => ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;

        private static string Scalar(DataSet ds)
        {
            DataRow row = Row(ds);
            return row == null ? "" : row[0].ConvertStr();
        }
    }
}
