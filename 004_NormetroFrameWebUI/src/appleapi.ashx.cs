/*
 * Serves a JSON command endpoint. The request body is deserialized into a JsonIn, its token is
 * checked unless it is a login call, and its type picks a data-provider call or an APIFunc helper.
 * Results go into a JsonOut, whose success flag is set before dispatch, and ResponseJson writes it
 * back. Any exception instead yields success false with an error message. The DB property routes
 * every database call to the shared APIFunc.DB provider.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using Normetro.Frame.Common;
using Newtonsoft.Json;
using log4net;

namespace Normetro.Frame.WebUI
{
    public class appleapi : IHttpHandler
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(appleapi));
        public void ProcessRequest(HttpContext context)
        {
            JsonOut jsout = new JsonOut();
            try
            {
                using (StreamReader sr = new StreamReader(context.Request.InputStream))
                {
                    string str = sr.ReadToEnd();
                    sr.Close();
                    // An empty body ends the request with no response body, because ResponseJson
                    // is only reached after the using block.
                    if (str == null || str.Length == 0) return;
                    JsonIn jsin = JsonConvert.DeserializeObject<JsonIn>(str);
                    // Non-login calls first run CheckToken with the request token; if that throws,
                    // the catch reports the error and no command runs.
                    if (!API.IsLoginCall(jsin)) DB.ExecuteNonQuery("CheckToken", jsin.token);
                    // For these two queries the third argument is encrypted before it reaches the
                    // database, so args needs at least three items or the indexing fails into the
                    // catch.
                    if (jsin.query == "CheckLogin" || jsin.query == "PosCardChk") jsin.args[2] = Func.Encrypt(Func.ConvertStr(jsin.args[2]));
                    // Success is set up front so branches that only fill scale or data report it.
                    // Branches that replace jsout carry their own flag, and those that assign
                    // nothing return just the flag.
                    jsout.success = true;
                    switch (jsin.type)
                    {
                        case "ExecuteScalar":
                            jsout.scale = DB.ExecuteScalar(jsin.query, jsin.args); break;
                        case "ExecuteScalarStr":
                            jsout.scale = DB.ExecuteScalarStr(jsin.query, jsin.args); break;
                        case "ExecuteScalarSql":
                            jsout.scale = DB.ExecuteScalarSql(jsin.query, jsin.args); break;
                        case "ExecuteNonQuery":
                            jsout.scale = "" + DB.ExecuteNonQuery(jsin.query, jsin.args); break;
                        case "ExecuteNonQueryStr":
                            jsout.scale = "" + DB.ExecuteNonQueryStr(jsin.query, jsin.args); break;
                        case "ExecuteDataSet":
                            jsout.data = DB.ExecuteDataSet(jsin.query, jsin.args); break;
                        case "ExecuteDataSetMT":
                            // The MT variants also pass jsin.rsts, while ExecuteDataSetStrMT gets
                            // only the query.
                            jsout.data = DB.ExecuteDataSetMT(jsin.query, jsin.rsts, jsin.args); break;
                        case "ExecuteDataSetStr":
                            jsout.data = DB.ExecuteDataSetStr(jsin.query, jsin.args); break;
                        case "ExecuteDataSetStrMT":
                            jsout.data = DB.ExecuteDataSetStrMT(jsin.query); break;
                        case "ExecuteDataSetSql":
                            jsout.data = DB.ExecuteDataSetSql(jsin.query, jsin.args); break;
                        case "ExecuteDataSetSqlMT":
                            jsout.data = DB.ExecuteDataSetSqlMT(jsin.query, jsin.rsts, jsin.args); break;
                        case "ExecuteTrans":
                            jsout.data = DB.ExecuteTrans(jsin.query, jsin.args); break;
                        case "ExecuteTransMT":
                            jsout.data = DB.ExecuteTransMT(jsin.query, jsin.rsts, jsin.args); break;
                        case "ExecuteTransSql":
                            jsout.data = DB.ExecuteTransSql(jsin.query, jsin.args); break;
                        case "ExecuteTransSqlMT":
                            jsout.data = DB.ExecuteTransSqlMT(jsin.query, jsin.rsts, jsin.args); break;
                        case "SysCube":
                            jsout.scale = APIFunc.ExecuteCube(jsin); break;
                        case "GetNewVer":
                            jsout.scale = "" + GetNewVer(jsin); break;
                        case "EPAY":
                            // These cases replace the whole JsonOut with the helper's result.
                            jsout = APIFunc.EPAY(jsin); break;
                        case "PAYSQB":
                            jsout = APIFunc.PAYSQB(jsin); break;
                        case "SYSCOMPANY_REGCODE":
                            APIFunc.SYSCOMPANY_REGCODE(jsin); break;
                        case "SmsSends":
                            jsout.scale = APIFunc.SmsSends(jsin).ToString(); break;
                        case "SmsSend":
                            jsout.scale = APIFunc.SmsSend(jsin).ToString(); break;
                        case "XgSend":
                            jsout.scale = APIFunc.XgSend(jsin).ToString(); break;
                        case "Encrypt":
                            jsout.scale = Func.EncryptImp(jsin.query); break;
                        case "Decrypt":
                            jsout.scale = Func.DecryptImp(jsin.query); break;
                        case "GetAppToken":
                            jsout.scale = APIFunc.GetAppToken(jsin); break;
                        case "CreateMini":
                            APIFunc.CreateMini(jsin); break;
                        case "YZHttp":
                            jsout.scale = APIFunc.YZHttp(jsin); break;
                        case "CLEAR_REDIS":
                            APIFunc.CLEAR_REDIS(jsin); break;
                        case "CLEAR_CRMREDIS":
                            wscapi.CrmPost(jsin.type, jsin.query, null); break;
                        case "YMPrint":
                            APIFunc.YMPrint(jsin); break;
                        case "GetWscACode":
                            jsout = APIFunc.GetWscACode(jsin); break;
                        default:
                            // Unknown types are passed to Func.ThrowExp with a message naming the
                            // type.
                            Func.ThrowExp("缺少查询类型 " + jsin.type);
                            break;
                    }
                }
                ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                jsout.success = false;
                // The error text is the message of the exception that Func.GetInner returns for
                // ex.
                jsout.error = Func.GetInner(ex).Message;
                ResponseJson(jsout);
            }
        }

        public void ResponseJson(JsonOut jsout)
        {
            // Writes the object as single-line JSON under an octet-stream content type, through
            // HttpContext.Current rather than a passed context.
            HttpContext.Current.Response.ContentType = "application/octet-stream";
            HttpContext.Current.Response.Write(JsonConvert.SerializeObject(jsout, Formatting.None));
        }

        /// <summary>
        /// Returns the highest numeric .apk file name in Server/&lt;query&gt; under the root
        /// directory, or 0 when the folder is missing or has none. Names that aren't numbers count
        /// as 0: 9.apk, 12.apk and beta.apk give 9, 12 and 0, which sort to 0, 9, 12, so 12 is
        /// returned.
        /// </summary>
        private int GetNewVer(JsonIn jsin)
        {
            string dir = Func.RootDir + "/Server/" + jsin.query;
            int verRet = 0;
            if (!Directory.Exists(dir)) return verRet;
            ArrayList arrVer = new ArrayList();
            foreach (string name in Func.GetFiles(dir, "*.apk"))
            {
                FileInfo file = new FileInfo(name);
                // Lowercasing first means a name such as 12.APK also loses its extension.
                string sVer = file.Name.ToLower().Replace(".apk", "");
                int ver = Func.ConvertInt(sVer, 0);
                arrVer.Add(ver);
            }
            arrVer.Sort();
            if (arrVer.Count > 0)
            {
                verRet = (int)arrVer[arrVer.Count - 1];
            }
            return verRet;
        }

        public bool IsReusable
        {
            get
            {
                // Returning false makes ASP.NET create a new handler for each request.
                return false;
            }
        }

        public IDataProvider DB { get { return APIFunc.DB; } }
    }
}
