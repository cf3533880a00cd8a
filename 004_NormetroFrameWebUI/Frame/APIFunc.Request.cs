using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using LitJson;
using Normetro.Frame.WebUI;

namespace Normetro.Frame.Common
{
    /// <summary>The generic JSON API: the request as XML, the company's registered APIs (table sysapi) and their result sets.</summary>
    public static partial class APIFunc
    {
        /// <summary>
        /// Turns the request into the XML the procedures read (see Func.JSON2XML) and starts the reply as
        /// {"code":"200","msg":"success"}. An api that the company (cid, else ccode) has registered in sysapi is
        /// answered here through its procedure (Item3 false; the XML gets the company's cid when it has none); any other comes back with Item3 true for the caller.
        /// </summary>
        public static Tuple<XmlDocument, JsonData, bool> Request(JsonData jsin, bool tolow)
        {
            XmlDocument xmlin = Func.JSON2XML(jsin, tolow);
            JsonData jsout = returnData(null);
            jsout.Remove("data");
            DataRow api = DB.ExecuteDataRowStr("select a.cid, a.proc, a.ntables from sysapi a left join syscompany b on a.cid=b.id where a.api=:1 and (a.cid=:2 or b.companycode=:3)",
                GetJsonVal(jsin, "api"), Func.ConvertInt(GetJsonVal(jsin, "cid"), -1), GetJsonVal(jsin, "ccode"));
            if (api == null) return Tuple.Create(xmlin, jsout, true);
            if (!HasXmlVal(xmlin, "cid")) AddXmlNode(xmlin, "cid", api["cid"]);
            return Tuple.Create(xmlin, DataSetJson(DB.ExecuteDataSetMT(api["proc"].ToString(), Func.ConvertInt(api["ntables"]), xmlin)), false);
        }

        /// <summary>
        /// Runs the procedure named by the request's api with the request XML and answers its result sets as
        /// {code, msg, data, ...}: see DataSetJson. The three flags are not used (every caller passes false).
        /// </summary>
        public static JsonData GetDataSet(XmlDocument xmlin, int tables, bool flag1 = false, bool flag2 = false, bool flag3 = false) =>
            DataSetJson(DB.ExecuteDataSetMT(GetXmlStr(xmlin, "api"), tables, xmlin));

        /// <summary>
        /// The first result set's first row is "data". Every later result set is named by its first column: "name"
        /// gives a list "name":[rows] at the top; "parent.name" nests each row as "name":[...] into the row of the list
        /// "parent" whose ID equals the value of that first column (every parent row gets the list, empty or not).
        /// The first column is left out of the rows.
        /// </summary>
        public static JsonData DataSetJson(DataSet ds)
        {
            JsonData js = returnData(ds.Tables.Count > 0 ? Func.DT2JSONONE(ds.Tables[0], false) : null);
            var lists = new Dictionary<string, List<JsonData>>();
            for (int t = 1; t < ds.Tables.Count; t++)
            {
                DataTable dt = ds.Tables[t];
                string name = dt.Columns[0].ColumnName;
                int dot = name.LastIndexOf('.');
                var rows = new List<JsonData>();
                lists[name] = rows;
                var parents = new Dictionary<string, JsonData>();
                if (dot > 0)
                    foreach (JsonData parent in lists.TryGetValue(name.Substring(0, dot), out var p) ? p : new List<JsonData>())
                    {
                        JsonData list = parent[name.Substring(dot + 1)] = new JsonData();
                        list.SetJsonType(JsonType.Array);
                        parents[parent.ContainsKey("ID") ? parent["ID"].ToString() : ""] = list;
                    }
                else
                {
                    js[name] = new JsonData();
                    js[name].SetJsonType(JsonType.Array);
                }
                foreach (DataRow dr in dt.Rows)
                {
                    JsonData row = Func.Row2JSON(dr, false);
                    row.Remove(name);
                    rows.Add(row);
                    if (dot < 0) js[name].Add(row);
                    else if (parents.TryGetValue(dr[0].ConvertStr(), out JsonData list)) list.Add(row);
                }
            }
            return js;
        }

        /// <summary>The text of the root's child element, "" when there is none.</summary>
        public static string GetXmlStr(XmlDocument xml, string key) => xml.LastChild.SelectSingleNode(key)?.InnerText ?? "";

        /// <summary>Sets the root's child element to the value, adding it when missing.</summary>
        public static void AddXmlNode(XmlDocument xml, string key, object val)
        {
            XmlNode node = xml.LastChild.SelectSingleNode(key) ?? xml.LastChild.AppendChild(xml.CreateElement(key));
            node.InnerText = val.ConvertStr();
        }

        /// <summary>The root has the child element with a non-empty text.</summary>
        public static bool HasXmlVal(XmlDocument xml, string key) => GetXmlStr(xml, key).Length > 0;

        /// <summary>The value of the key as a string, "" when missing or null.</summary>
        public static string GetJsonVal(JsonData js, string key) =>
            js != null && js.IsObject && js.ContainsKey(key) && js[key] != null ? js[key].ToString() : "";

        public static void DelJsonVal(JsonData js, string key)
        {
            if (js != null && js.IsObject && js.ContainsKey(key)) js.Remove(key);
        }

        /// <summary>{"code":code,"msg":msg,"data":data}.</summary>
        public static JsonData returnData(JsonData data, string code = "200", string msg = "success")
        {
            var js = new JsonData();
            js["code"] = code;
            js["msg"] = msg;
            js["data"] = data;
            return js;
        }

        /// <summary>The cached value of the key, loaded and kept for the minutes (-1: for good) when missing.</summary>
        public static string GetRedis(string key, int cache, Func<string> load)
        {
            if (RedisHelper.Exists(key)) return RedisHelper.GetStr(key);
            string val = load();
            RedisHelper.Add(key, val, cache);
            return val;
        }
    }
}
