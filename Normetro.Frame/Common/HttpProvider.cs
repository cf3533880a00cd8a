/*
 * Each call becomes one JsonIn holding the call type, the procedure or SQL text, the result-set
 * count, the arguments and the current TOKEN. Post serializes it, gzips it and POSTs it to
 * POSTURL/API.ashx, then gunzips and deserializes the JsonOut reply. Scalar forms read its scale,
 * DataSet forms go through Data, and the table and row forms cut the set down with First or Row.
 * TOKEN is the only state shared between calls: it goes out with every request and is replaced
 * after a CheckLog… call, so that sign-in has to come before the other calls.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// IDataProvider through the site's data API: each call goes as a gzip JsonIn to POSTURL/API.ashx and comes back
    /// as a gzip JsonOut; the server's error is thrown with its message. A CheckLog… call keeps the token it answers.
    /// </summary>
    public class HttpProvider : IDataProvider
    {
        public HttpProvider(string postUrl)
        {
            POSTURL = postUrl.TrimEnd('/');
        }

        public string POSTURL { get; private set; }

        /// <summary>
        /// This is null until a CheckLog… call answers or a caller sets it, and every later JsonIn
        /// carries whatever it holds.
        /// </summary>
        public string TOKEN { get; set; }

        /// <summary>
        /// A reply without a scalar comes back as "" rather than null.
        /// </summary>
        public string ExecuteScalar(string proc, params object[] args) => Post("ExecuteScalar", proc, 0, args).scale ?? "";
        public string ExecuteScalarStr(string sql, params object[] args) => Post("ExecuteScalarStr", sql, 0, args).scale ?? "";
        public string ExecuteScalarSql(string sql, params object[] args) => Post("ExecuteScalarSql", sql, 0, args).scale ?? "";
        /// <summary>
        /// The server reports the affected row count as text in scale, and ConvertInt turns it into
        /// the int result.
        /// </summary>
        public int ExecuteNonQuery(string proc, params object[] args) => Post("ExecuteNonQuery", proc, 0, args).scale.ConvertInt();
        public int ExecuteNonQueryStr(string sql, params object[] args) => Post("ExecuteNonQueryStr", sql, 0, args).scale.ConvertInt();
        public DataSet ExecuteDataSet(string proc, params object[] args) => Data("ExecuteDataSet", proc, 0, args);
        /// <summary>
        /// The table count travels as rsts, and the forms without MT send 0.
        /// </summary>
        public DataSet ExecuteDataSetMT(string proc, int tables, params object[] args) => Data("ExecuteDataSetMT", proc, tables, args);
        public DataSet ExecuteDataSetStr(string sql, params object[] args) => Data("ExecuteDataSetStr", sql, 0, args);
        public DataSet ExecuteDataSetStrMT(string sql, int tables = 0, params object[] args) => Data("ExecuteDataSetStrMT", sql, tables, args);
        public DataSet ExecuteDataSetSql(string sql, params object[] args) => Data("ExecuteDataSetSql", sql, 0, args);
        public DataSet ExecuteDataSetSqlMT(string sql, int tables, params object[] args) => Data("ExecuteDataSetSqlMT", sql, tables, args);
        /// <summary>
        /// The first result table is returned, or an empty table named "Table" when the server sent
        /// no tables.
        /// </summary>
        public DataTable ExecuteDataTable(string proc, params object[] args) => First(ExecuteDataSet(proc, args));
        public DataTable ExecuteDataTableStr(string sql, params object[] args) => First(ExecuteDataSetStr(sql, args));
        public DataSet ExecuteTrans(string proc, params object[] args) => Data("ExecuteTrans", proc, 0, args);
        public DataSet ExecuteTransMT(string proc, int tables, params object[] args) => Data("ExecuteTransMT", proc, tables, args);
        public DataSet ExecuteTransSql(string sql, params object[] args) => Data("ExecuteTransSql", sql, 0, args);
        public DataSet ExecuteTransSqlMT(string sql, int tables, params object[] args) => Data("ExecuteTransSqlMT", sql, tables, args);
        public DataRow ExecuteDataRow(string proc, params object[] args) => Row(ExecuteDataSet(proc, args));
        public DataRow ExecuteDataRowStr(string sql, params object[] args) => Row(ExecuteDataSetStr(sql, args));

        /// <summary>
        /// cid binds to :1 and the code, sent as a string, binds to :2.
        /// </summary>
        public string GetSysVar(int code, int cid) =>
            ExecuteScalarStr("select parmvalue from sysparm where cid=:1 and parmcode=:2", cid, code.ToString());

        /// <summary>
        /// find_in_set matches parmcode against the comma-separated list in codes, so "101,102"
        /// selects both parameters in one round trip.
        /// </summary>
        public DataTable GetSysVars(string codes, int cid) =>
            ExecuteDataTableStr("select parmcode, parmvalue from sysparm where cid=:1 and find_in_set(parmcode, :2)>0", cid, codes);

        /// <summary>gzip of the UTF-8 text: the framing of both directions.</summary>
        public static byte[] Compress(string json)
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    gz.Write(b, 0, b.Length);
                }
                // ToArray runs only after the inner using has disposed the GZipStream, because
                // disposing it writes the gzip trailer; read earlier, the bytes would be
                // truncated.
                return ms.ToArray();
            }
        }

        public static string Decompress(Stream stream)
        {
            // Disposing the GZipStream also disposes the stream passed in, so the response stream
            // is closed once the text has been read.
            using (var gz = new GZipStream(stream, CompressionMode.Decompress))
            using (var rd = new StreamReader(gz, Encoding.UTF8))
                return rd.ReadToEnd();
        }

        /// <summary>Sends one call to the site and answers its JsonOut; an unsuccessful one is thrown with the server's error.</summary>
        public JsonOut Post(string type, string query, int rsts, object[] args)
        {
            // An XmlDocument argument is replaced by its XML text so that it travels as a string;
            // other arguments, and a null args array, pass through unchanged.
            args = args?.Select(a => a is XmlDocument xml ? xml.OuterXml : a).ToArray();
            var jsin = new JsonIn { type = type, query = query, rsts = rsts, args = args, token = TOKEN };
            byte[] body = Compress(JsonConvert.SerializeObject(jsin));
            var req = (HttpWebRequest)WebRequest.Create(POSTURL + "/API.ashx");
            req.Method = "POST";
            // The body is raw gzip bytes, not JSON text, so it is labelled as octet-stream.
            req.ContentType = "application/octet-stream";
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(body, 0, body.Length);
            JsonOut jsout;
            // GetResponse throws WebException on an HTTP error status, so a JsonOut is only read
            // from a successful HTTP reply.
            using (var resp = (HttpWebResponse)req.GetResponse())
                jsout = JsonConvert.DeserializeObject<JsonOut>(Decompress(resp.GetResponseStream()));
            // A failed call throws before the token step below, so a rejected sign-in leaves TOKEN
            // as it was.
            if (!jsout.success)
                throw new Exception(jsout.error);
            if (query != null && query.StartsWith("CheckLog"))
                TOKEN = Row(jsout.data) is DataRow row && row.Table.Columns.Contains("token") ? row["token"].ConvertStr() : jsout.scale;
            return jsout;
        }

        /// <summary>
        /// A reply without data becomes an empty DataSet, so First and the callers can test
        /// Tables.Count without checking for null.
        /// </summary>
        private DataSet Data(string type, string query, int rsts, object[] args) => Post(type, query, rsts, args).data ?? new DataSet();

        private static DataTable First(DataSet ds) => ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable("Table");

        /// <summary>
        /// This returns null when there is no data, no table or no row, so the DataRow forms need a
        /// null check.
        /// </summary>
        private static DataRow Row(DataSet ds) => ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
    }
}
