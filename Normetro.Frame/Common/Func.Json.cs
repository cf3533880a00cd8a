using System;
using System.Data;
using System.Xml;
using LitJson;

namespace Normetro.Frame.Common
{
    /// <summary>JSON (LitJson) and the request XML the procedures read.</summary>
    public static partial class Func
    {
        /// <summary>Newtonsoft's JSON of the object (read back with JsonConvert.DeserializeObject).</summary>
        public static string SerializeObject(this object o) => Newtonsoft.Json.JsonConvert.SerializeObject(o);

        /// <summary>The key is present with a non-empty value.</summary>
        public static bool HasJsonVal(JsonData js, string key) =>
            js != null && js.IsObject && js.ContainsKey(key) && js[key] != null && js[key].ToString().Length > 0;

        /// <summary>A WeChat/WeCom reply without an error: errcode missing or 0.</summary>
        public static bool QySuccess(JsonData js) =>
            js != null && (!js.IsObject || !js.ContainsKey("errcode") || js["errcode"] == null || js["errcode"].ToString() == "0");

        /// <summary>
        /// The request as XML: a root element with one child per field (names lower-cased when tolow),
        /// an object as nested elements and an array as repeated elements of the field's name.
        /// </summary>
        public static XmlDocument JSON2XML(JsonData js, bool tolow = false)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("root"));
            AddJson(doc.DocumentElement, js, tolow);
            return doc;
        }

        private static void AddJson(XmlElement parent, JsonData js, bool tolow)
        {
            if (js == null) return;
            if (!js.IsObject)
            {
                parent.InnerText = js.IsBoolean ? ((bool)js ? "true" : "false") : js.ToString();
                return;
            }
            foreach (string key in js.Keys)
            {
                string name = tolow ? key.ToLowerInvariant() : key;
                JsonData val = js[key];
                if (val != null && val.IsArray)
                    for (int i = 0; i < val.Count; i++)
                        AddJson((XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name)), val[i], tolow);
                else
                    AddJson((XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name)), val, tolow);
            }
        }

        /// <summary>The first row of the table as a JSON object (null without rows); column names lower-cased when tolow.</summary>
        public static JsonData DT2JSONONE(DataTable dt, bool tolow) => dt.Rows.Count == 0 ? null : Row2JSON(dt.Rows[0], tolow);

        /// <summary>A row as a JSON object of strings (null as "", a date as yyyy-MM-dd HH:mm:ss).</summary>
        public static JsonData Row2JSON(DataRow dr, bool tolow)
        {
            var js = new JsonData();
            js.SetJsonType(JsonType.Object);
            foreach (DataColumn col in dr.Table.Columns)
            {
                object v = dr[col];
                js[tolow ? col.ColumnName.ToLowerInvariant() : col.ColumnName] =
                    v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v.ConvertStr();
            }
            return js;
        }
    }
}
