/*
 * Serves JSON posts from a B2B client. The request body is parsed and handed to APIFunc.Request,
 * which returns an XML parameter document, a starting response object and a flag saying whether to
 * go on. When that flag is true, the "api" value selects either a login check or a password
 * change, both run through DB. Every outcome, exceptions included, is written by ResponseJson,
 * which renames the code, msg and data keys to ReturnCode, Msg and Data first.
 */
using System;
using System.IO;
using System.Web;
using LitJson;
using System.Xml;
using Normetro.Frame.WinUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// Summary description for b2bapi
    /// </summary>
    public class b2bapi : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {

            JsonData jsout = new JsonData();

            try
            {
                //1.读取动作类型
                StreamReader stm = new StreamReader(context.Request.InputStream);
                string json = stm.ReadToEnd();
                stm.Close();
                // An empty body returns without writing anything, so the client gets an empty
                // response rather than JSON.
                if (json == null || json.Length == 0) { return; }
                JsonData jsin = JsonMapper.ToObject(json);
                //2.根据动作类型设置转XML规则
                var req = APIFunc.Request(jsin, false);
                XmlDocument xmlin = req.Item1; jsout = req.Item2;
                // When Item3 is false the switch is skipped, but the response object from Item2 is
                // still written.
                if (req.Item3)
                {
                    //3.设置转JSON规则
                    switch (GetXmlStr(xmlin, "api"))
                    {
                        case "checklogin":
                            // CheckLogin receives the password after Func.Encrypt and the fixed
                            // channel value "B2B"; only the row's id is returned, as empId.
                            var ret_checklogin = DB.ExecuteDataRow("CheckLogin", GetXmlStr(xmlin, "ccode"), GetXmlStr(xmlin, "usercode"), Func.Encrypt(GetXmlStr(xmlin, "pass")), GetXmlStr(xmlin, "ip"), "B2B");
                            jsout["empId"] = Func.ConvertInt(ret_checklogin["id"]);
                            break;
                        case "changepswd":
                            // Counts rows matching this id and the encrypted old password; the
                            // update runs only when the count text is exactly "1".
                            string matches = DB.ExecuteScalarStr("select count(1) from sysuser where id=:1 and loginpswd=:2", GetXmlStr(xmlin, "empid"), Func.Encrypt(GetXmlStr(xmlin, "old")));
                            if (matches.Equals("1"))
                            {
                                DB.ExecuteNonQueryStr("update sysuser set loginpswd=:1 where id=:2", Func.Encrypt(GetXmlStr(xmlin, "new")), GetXmlStr(xmlin, "empid"));
                            }
                            else
                                Func.ThrowExp("旧密码输入错误！ ");
                            break;

                        default:
                            Func.ThrowExp("缺少查询类型 " + GetXmlStr(xmlin, "api"));
                            break;
                    }
                }
                ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                // Errors raised by Func.ThrowExp, such as a wrong old password or an unknown api,
                // become code -1 with the text from Func.GetErrMsg.
                jsout["code"] = "-1";
                jsout["msg"] = Func.GetErrMsg(ex);
                ResponseJson(jsout);
            }
        }


        #region 工具

        /// <param name="xmlin">在线参数集</param>
        /// <param name="key">变量名</param>
        public static int GetXmlInt(XmlDocument xmlin, string key) { return Func.ConvertInt(APIFunc.GetXmlStr(xmlin, key)); }
        public static string GetXmlStr(XmlDocument xmlin, string key) { return APIFunc.GetXmlStr(xmlin, key); }
        public static void AddXmlNode(XmlDocument xml, string key, object val) { APIFunc.AddXmlNode(xml, key, val); }
        public static string GetJsonVal(JsonData js, string key) { return APIFunc.GetJsonVal(js, key); }
        public static JsonData returnData(JsonData arr, string code = "200", string msg = "success") { return APIFunc.returnData(arr, code, msg); }

        public void ResponseJson(JsonData jsout)
        {
            // Casting to IDictionary allows keys to be removed. For example,
            // {code:"200",msg:"success",data:[...]} becomes {ReturnCode:"200",Msg:"",Data:[...]}.
            var kvs = ((System.Collections.IDictionary)jsout);
            jsout["ReturnCode"] = jsout["code"];
            kvs.Remove("code");

            string msg = GetJsonVal(jsout, "msg");
            // The literal "success" is blanked, so a successful call reports an empty Msg.
            jsout["Msg"] = msg.Equals("success") ? "" : msg;
            kvs.Remove("msg");

            if (kvs.Contains("data"))
            {
                jsout["Data"] = jsout["data"];
                kvs.Remove("data");
            }


            HttpContext.Current.Response.ContentType = "application/json";
            HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public IDataProvider DB { get { return APIFunc.DB; } }

        #endregion



    }
}
