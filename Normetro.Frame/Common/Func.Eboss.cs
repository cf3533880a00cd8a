using System;
using System.Data;
using System.Globalization;
using System.IO;
using LitJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Normetro.Frame.Common
{
    /// <summary>Rows of a procedure's result as text and JSON (the data-exchange API).</summary>
    public static partial class Func
    {
        /// <summary>A column value as text: null for a null, a time as yyyy-MM-dd HH:mm:ss.</summary>
        public static string ConvertRow(object o)
        {
            if (o == null || o is DBNull) return null;
            if (o is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        /// <summary>The table with its column names in lower case.</summary>
        public static DataTable DT2LOWER(DataTable dt)
        {
            foreach (DataColumn c in dt.Columns) c.ColumnName = c.ColumnName.ToLowerInvariant();
            return dt;
        }

        /// <summary>The rows as a JSON array of objects; nullempty writes a null as "", tolow lower-cases the names.</summary>
        public static JsonData DT2JSON(DataTable dt, bool nullempty, bool tolow)
        {
            var list = new JsonData();
            list.SetJsonType(JsonType.Array);
            foreach (DataRow dr in dt.Rows)
            {
                var row = new JsonData();
                row.SetJsonType(JsonType.Object);
                foreach (DataColumn c in dt.Columns)
                {
                    object v = dr[c];
                    string name = tolow ? c.ColumnName.ToLowerInvariant() : c.ColumnName;
                    if (v is DBNull) row[name] = nullempty ? new JsonData("") : null;
                    else if (v is bool b) row[name] = b;
                    else if (v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint || v is long)
                        row[name] = Convert.ToInt64(v);
                    else if (v is decimal || v is double || v is float || v is ulong) row[name] = Convert.ToDouble(v);
                    else row[name] = ConvertRow(v);
                }
                list.Add(row);
            }
            return list;
        }

        /// <summary>JSON text indented, its strings and numbers as written.</summary>
        public static string JSONFORMAT(string json)
        {
            using (var r = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                return JToken.ReadFrom(r).ToString(Formatting.Indented);
        }
    }
}
