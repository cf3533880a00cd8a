/*
 * Serves a JSON API over gzip. The request body is gunzipped and deserialized into `JsonIn`, and a
 * token check runs for most call types. The handler then dispatches on `type`, either to database
 * calls on the shared provider or to `APIFunc` helpers. Every outcome, success or failure, is
 * written back as a compressed `JsonOut`. `GetNewVer` reports the highest numeric version found
 * among the `.apk` files in a folder.
 */
using System;
using System.Web;
using Normetro.Frame.Common;
using System.IO;
using Newtonsoft.Json;

namespace Normetro.Frame.WebUI
{
    public class appapi : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            JsonOut jsOut = new JsonOut();
            try
            {
                string req;
                // The body must be gzip-compressed. A plain body fails inside the try block and is
                // answered with `success` false.
                using (ICSharpCode.SharpZipLib.GZip.GZipInputStream zipStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(context.Request.InputStream))
                using (StreamReader stream = new StreamReader(zipStream))
                    req = stream.ReadToEnd();
                // An empty body writes no response at all.
                if (req == null || req.Length == 0) return;
                //完成接口处理，同时记录日志
                JsonIn jsin = JsonConvert.DeserializeObject<JsonIn>(req);
                // Types ending in "Sql" or "SqlMT" are flagged so that they always go through the
                // token check, even when `API.IsLoginCall` would exempt them.
                bool isSqlText = jsin.type != null && (jsin.type.EndsWith("Sql") || jsin.type.EndsWith("SqlMT"));
                // The `CheckToken` procedure runs before the call itself, except for "Encrypt" and
                // for login calls that are not flagged as SQL text. Any exception it raises lands
                // in the catch block, so the requested call never runs.
                if((isSqlText || !API.IsLoginCall(jsin)) && !jsin.type.Equals("Encrypt"))
                    DB.ExecuteNonQuery("CheckToken", jsin.token);
                // `success` is set before dispatch, so the cases that assign only `scale` or
                // `data` report success. Cases that replace `jsOut` entirely supply their own
                // result.
                jsOut.success = true;
                switch (jsin.type)
                {
                    case "ExecuteScalar":
                        jsOut.scale = DB.ExecuteScalar(jsin.query, jsin.args);
                        break;
                    case "ExecuteScalarStr":
                        jsOut.scale = DB.ExecuteScalarStr(jsin.query, jsin.args);
                        break;
                    case "ExecuteScalarSql":
                        jsOut.scale = DB.ExecuteScalarSql(jsin.query, jsin.args);
                        break;
                    case "ExecuteNonQuery":
                        jsOut.scale = DB.ExecuteNonQuery(jsin.query, jsin.args).ToString();
                        break;
                    case "ExecuteNonQueryStr":
                        jsOut.scale = DB.ExecuteNonQueryStr(jsin.query, jsin.args).ToString();
                        break;
                    case "ExecuteDataSet":
                        jsOut.data = DB.ExecuteDataSet(jsin.query, jsin.args);
                        break;
                    case "ExecuteDataSetMT":
                        jsOut.data = DB.ExecuteDataSetMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "ExecuteDataSetStr":
                        jsOut.data = DB.ExecuteDataSetStr(jsin.query, jsin.args);
                        break;
                    case "ExecuteDataSetStrMT":
                        jsOut.data = DB.ExecuteDataSetStrMT(jsin.query);
                        break;
                    case "ExecuteDataSetSql":
                        jsOut.data = DB.ExecuteDataSetSql(jsin.query, jsin.args);
                        break;
                    case "ExecuteDataSetSqlMT":
                        jsOut.data = DB.ExecuteDataSetSqlMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "ExecuteTrans":
                        jsOut.data = DB.ExecuteTrans(jsin.query, jsin.args);
                        break;
                    case "ExecuteTransMT":
                        jsOut.data = DB.ExecuteTransMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "ExecuteTransSql":
                        jsOut.data = DB.ExecuteTransSql(jsin.query, jsin.args);
                        break;
                    case "ExecuteTransSqlMT":
                        jsOut.data = DB.ExecuteTransSqlMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "SysCube":
                        jsOut.scale = APIFunc.ExecuteCube(jsin);
                        break;
                    case "GetNewVer":
                        jsOut.scale = GetNewVer(jsin).ToString();
                        break;
                    case "EPAY":
                        // These cases replace the whole response object with what the helper
                        // returns.
                        jsOut = APIFunc.EPAY(jsin);
                        break;
                    case "PAYSQB":
                        jsOut = APIFunc.PAYSQB(jsin);
                        break;
                    case "SYSCOMPANY_REGCODE":
                        APIFunc.SYSCOMPANY_REGCODE(jsin);//微商城注册企业时赋值注册码
                        break;
                    case "SmsSends":
                        jsOut.scale = APIFunc.SmsSends(jsin).ToString();
                        break;
                    case "SmsSend":
                        jsOut.scale = APIFunc.SmsSend(jsin).ToString();
                        break;
                    case "XgSend":
                        jsOut.scale = APIFunc.XgSend(jsin).ToString();
                        break;
                    case "Encrypt":
                        jsOut.scale = Func.EncryptImp(jsin.query);
                        break;
                    case "Decrypt":
                        jsOut.scale = Func.DecryptImp(jsin.query);
                        break;
                    case "GetAppToken":
                        jsOut.scale = APIFunc.GetAppToken(jsin);
                        break;
                    case "CreateMini":
                        APIFunc.CreateMini(jsin);
                        break;
                    case "YZHttp":
                        jsOut.scale = APIFunc.YZHttp(jsin);
                        break;
                    case "CLEAR_REDIS":
                        APIFunc.CLEAR_REDIS(jsin);
                        break;
                    case "CLEAR_CRMREDIS":
                        wscapi.CrmPost(jsin.type, jsin.query, null);
                        break;
                    case "YMPrint":
                        APIFunc.YMPrint(jsin);
                        break;
                    case "GetWscACode":
                        jsOut = APIFunc.GetWscACode(jsin);
                        break;
                    // An unknown type throws, which turns the reply into `success` false with the
                    // "missing query type" message.
                    default:
                        Func.ThrowExp("缺少查询类型 " + jsin.type);
                        break;
                }
                ResponseJson(jsOut);
            }
            catch (Exception ex)
            {
                // The innermost exception's message is sent back, so callers see the root error
                // rather than a wrapper message.
                jsOut.success = false;
                jsOut.error = Func.GetInner(ex).Message;
                ResponseJson(jsOut);
            }
        }
        public void ResponseJson(JsonOut jsout)
        {
            // The JSON is compressed by `HttpProvider.Compress` and sent as raw bytes, which
            // matches the gzip-compressed request format.
            HttpContext.Current.Response.ContentType = "application/octet-stream";
            HttpContext.Current.Response.BinaryWrite(HttpProvider.Compress(JsonConvert.SerializeObject(jsout, Formatting.None)));
        }
        /// <summary>
        /// 获得最新版本
        /// </summary>
        /// <param name="jsin"></param>
        /// <returns></returns>
        private int GetNewVer(JsonIn jsin)
        {
            // `query` names a subfolder under `Server`. A missing folder gives version 0.
            string path = Func.RootDir + "/Server/" + jsin.query;
            int ver = 0;
            if (!Directory.Exists(path)) return ver;
            System.Collections.ArrayList arr = new System.Collections.ArrayList();
            string[] list = Func.GetFiles(path, "*.apk");
            foreach (string file in list)
            {
                // Each file name without ".apk" is parsed as an integer, with 0 passed as the
                // fallback value.
                string name = new FileInfo(file).Name.ToLower().Replace(".apk", "");
                int nver = Func.ConvertInt(name, 0);
                arr.Add(nver);
            }
            // After an ascending sort the last element is the highest. For example, "103.apk" and
            // "105.apk" give 105.
            arr.Sort();
            if (arr.Count > 0) ver = (int)arr[arr.Count - 1];
            return ver;
        }
        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        public IDataProvider DB
        {
            get
            {
                return APIFunc.DB;
            }
        }
    }
}
