/*
 * Central POS endpoint. ProcessRequest reads a gzip-compressed JSON body into JsonIn and runs the
 * CheckToken procedure on its token, unless IsLoginCall allows the call or the type is Encrypt. It
 * then switches on jsin.type to the database provider, APIFunc helpers, or the local Upload and
 * GetNewVer. Cases fill or replace one JsonOut, which ResponseJson serializes and passes through
 * HttpProvider.Compress. Any exception, including one from the token check, becomes success=false
 * with the message from Func.GetInner.
 */
using System;
using System.IO;
using System.Web;
using System.Collections;

using Normetro.Frame.WinUI;
using Normetro.Frame.Common;

using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.GZip;
using Newtonsoft.Json.Linq;

using log4net;
using System.Reflection.Emit;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// API 的摘要说明
    /// </summary>
    public class API : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // Created outside the try so the catch reports through the same object.
            JsonOut jsout = new JsonOut();
            try
            {
                String str;
                // The body must be gzip data; anything else fails while reading and is answered as
                // an error.
                using (GZipInputStream zipStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(context.Request.InputStream))
                using (StreamReader rd = new StreamReader(zipStream))
                    str = rd.ReadToEnd();
                // An empty body returns without writing any response.
                if (str == null || str.Length == 0)
                {
                    return;
                }

                JsonIn jsin = JsonConvert.DeserializeObject<JsonIn>(str);
                // Login queries and Encrypt run without a token; every other type first passes the
                // token to the CheckToken procedure, and an error from it skips the switch.
                if (!IsLoginCall(jsin) && !jsin.type.Equals("Encrypt"))
                    DB.ExecuteNonQuery("CheckToken", jsin.token);
                // Set before dispatch; the catch resets it, and cases that replace jsout carry
                // their own value.
                jsout.success = true;
                //
                switch (jsin.type)
                {
                    //DB函数
                    case "ExecuteScalar":
                        // The Execute* cases pass query and args unchanged to the provider method
                        // of the same name; the MT variants also pass rsts, scalar results land in
                        // scale and data sets in data.
                        jsout.scale = DB.ExecuteScalar(jsin.query, jsin.args);
                        break;
                    case "ExecuteScalarStr":
                        jsout.scale = DB.ExecuteScalarStr(jsin.query, jsin.args);
                        break;
                    case "ExecuteScalarSql":
                        jsout.scale = DB.ExecuteScalarSql(jsin.query, jsin.args);
                        break;
                    case "ExecuteNonQuery":
                        // The int result is returned as a string.
                        jsout.scale = DB.ExecuteNonQuery(jsin.query, jsin.args).ToString();
                        break;
                    case "ExecuteNonQueryStr":
                        jsout.scale = DB.ExecuteNonQueryStr(jsin.query, jsin.args).ToString();
                        break;
                    case "ExecuteDataSet":
                        jsout.data = DB.ExecuteDataSet(jsin.query, jsin.args);
                        break;
                    case "ExecuteDataSetMT":
                        jsout.data = DB.ExecuteDataSetMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "ExecuteDataSetStr":
                        jsout.data = DB.ExecuteDataSetStr(jsin.query, jsin.args);
                        break;
                    case "ExecuteDataSetStrMT":
                        // This variant receives only the query, no args.
                        jsout.data = DB.ExecuteDataSetStrMT(jsin.query);
                        break;
                    case "ExecuteDataSetSql":
                        jsout.data = DB.ExecuteDataSetSql(jsin.query, jsin.args);
                        break;
                    case "ExecuteDataSetSqlMT":
                        jsout.data = DB.ExecuteDataSetSqlMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "ExecuteTrans":
                        jsout.data = DB.ExecuteTrans(jsin.query, jsin.args);
                        break;
                    case "ExecuteTransMT":
                        jsout.data = DB.ExecuteTransMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    case "ExecuteTransSql":
                        jsout.data = DB.ExecuteTransSql(jsin.query, jsin.args);
                        break;
                    case "ExecuteTransSqlMT":
                        jsout.data = DB.ExecuteTransSqlMT(jsin.query, jsin.rsts, jsin.args);
                        break;
                    //导出函数(sheetid###resid###condition###filter1,filter2,sp1,sp2)
                    case "SysExport":
                        jsout.scale = APIFunc.ExecuteExport(jsin);
                        break;
                    //导入函数(inifile###excelfile)
                    case "SysImport":
                        // Import always answers success=false, with ExecuteImport's return value
                        // in error.
                        jsout.error = APIFunc.ExecuteImport(jsin);
                        jsout.success = false;
                        break;
                    //Cube分析
                    case "SysCube":
                        jsout.scale = APIFunc.ExecuteCube(jsin);
                        break;
                    //内网远程升级更新
                    case "GetNewVer":
                        jsout.scale = GetNewVer(jsin).ToString();
                        break;
                    case "DoPosZip":
                        jsout.scale = APIFunc.DoPosZip(jsin).ToString();
                        break;
                    case "GetFileInfo":
                        jsout.scale = APIFunc.GetFileInfo(jsin).ToString();
                        break;
                    //授权注册码
                    case "SYSCOMPANY_REGCODE":
                        // Returns nothing to the caller beyond success=true.
                        APIFunc.SYSCOMPANY_REGCODE(jsin);
                        break;
                    case "SmsSends":
                        jsout.scale = APIFunc.SmsSends(jsin).ToString();
                        break;
                    case "SmsSend":
                        jsout.scale = APIFunc.SmsSend(jsin).ToString();
                        break;
                    case "XgSend":
                        jsout.scale = APIFunc.XgSend(jsin).ToString();
                        break;
                    //加解密
                    case "Encrypt":
                        jsout.scale = Func.EncryptImp(jsin.query);
                        break;
                    case "Decrypt":
                        jsout.scale = Func.DecryptImp(jsin.query);
                        break;
                    case "GetAppToken":
                        jsout.scale = APIFunc.GetAppToken(jsin);
                        break;
                    case "GetWscToken":
                        jsout.scale = APIFunc.GetWscToken(jsin.query);
                        break;
                    case "GetQyToken":
                        jsout.scale = APIFunc.GetQyToken(jsin.query, jsin.rsts);
                        break;
                    case "MacCodeGet":
                        jsout.scale = APIFunc.MacCodeGet();
                        break;
                    case "MacCodeReset":
                        jsout.scale = APIFunc.MacCodeReset(jsin);
                        break;
                    //易宝sock心跳通迅超时机制
                    case "YBSHttp":
                        // With at least one arg, args[0] is posted as the body via YBSPostHttp;
                        // otherwise query is fetched with YBSGetHttp.
                        if (jsin.args != null && jsin.args.Length > 0)
                            jsout.scale = Func.YBSPostHttp(jsin.query, jsin.args[0].ToString());
                        else
                            jsout.scale = Func.YBSGetHttp(jsin.query);
                        break;
                    //研哲进销存对接http
                    case "YZHttp":
                        jsout.scale = APIFunc.YZHttp(jsin);
                        break;
                    //易之然自动维护对接http
                    case "EZRHttp":
                        jsout.scale = APIFunc.EZRHttp(jsin);
                        break;
                    //拉卡拉自动扣款接口
                    case "PAYSQB":
                        // This case and EPAY, PostQM, PostYZ and GetWscACode take the whole
                        // JsonOut from the helper, replacing the one set up above, success flag
                        // included.
                        jsout = APIFunc.PAYSQB(jsin);
                        break;
                    //清除缓存
                    case "CLEAR_REDIS":
                        APIFunc.CLEAR_REDIS(jsin);
                        break;
                    case "CLEAR_CRMREDIS":
                        // The CRM cache clear forwards type and query to wscapi.CrmPost and
                        // discards its result.
                        wscapi.CrmPost(jsin.type, jsin.query, null);
                        break;
                    //扫码支付
                    case "EPAY":
                        jsout = APIFunc.EPAY(jsin);
                        break;
                    //图片上传
                    case "Upload":
                        jsout.scale = Upload(jsin);
                        break;
                    //印码打印
                    case "YMPrint":
                        APIFunc.YMPrint(jsin);
                        break;
                    //企业微信推送
                    case "PostQy":
                        // args[0] is required; args[1] is passed on as a string only when present
                        // and not null per Func.IsNull, otherwise null. The result is serialized
                        // with ToJson into scale.
                        jsout.scale = route.PostQy(jsin.query, jsin.args[0].ToString(), !(jsin.args.Length > 1 && !Func.IsNull(jsin.args[1])) ? null : jsin.args[1].ToString()).ToJson();
                        break;
                    //趣盟推送
                    case "PostQM":
                        jsout = APIFunc.PostQM(jsin);
                        break;
                    //运众推送
                    case "PostYZ":
                        jsout = APIFunc.PostYZ(jsin);
                        break;
                    //国密证书签名接口
                    case "GetWscACode":
                        jsout = APIFunc.GetWscACode(jsin);
                        break;
                    default:
                        // Unknown types are reported through Func.ThrowExp with the type name.
                        Func.ThrowExp("缺少查询类型 " + jsin.type);
                        break;
                }
                ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                jsout.success = false;
                jsout.error = Func.GetInner(ex).Message;
                ResponseJson(jsout);
            }
        }

        /// <summary>
        /// Serializes with Json.NET and writes the HttpProvider.Compress output as
        /// application/octet-stream.
        /// </summary>
        public void ResponseJson(JsonOut jsout)
        {
            //POS数据需要压缩
            System.Web.HttpContext.Current.Response.ContentType = "application/octet-stream";
            System.Web.HttpContext.Current.Response.BinaryWrite(HttpProvider.Compress(JsonConvert.SerializeObject(jsout)));
        }

        /// <summary>
        /// Recognises a login query that may skip the token check. The type must be ExecuteScalar,
        /// ExecuteNonQuery, ExecuteDataSet or ExecuteDataSetMT, and query must start with CheckLog
        /// and contain only letters, digits and underscores. Example: ExecuteDataSet with
        /// CheckLogin passes; CheckLogin;x fails on the semicolon; ExecuteScalarStr with CheckLogin
        /// fails on the type. char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        internal static bool IsLoginCall(JsonIn jsin)
        {
            switch (jsin.type)
            {
                case "ExecuteScalar":
                case "ExecuteNonQuery":
                case "ExecuteDataSet":
                case "ExecuteDataSetMT":
                    break;
                default:
                    return false;
            }
            if (jsin.query == null || !jsin.query.StartsWith("CheckLog"))
                return false;
            foreach (char c in jsin.query)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Saves a base64 upload under the application's Server folder and returns its URL. args[0]
        /// and args[1] name two subfolders and args[2] the extension, so at least three args are
        /// needed; the file name is Const.NOWEXT.
        /// </summary>
        private string Upload(JsonIn jsin)
        {
            HttpContext context = HttpContext.Current;
            String path = context.Server.MapPath(context.Request.ApplicationPath.ToString());
            String fileName = Const.NOWEXT;
            String distfile = string.Format(@"{0}\Server\{1}\{2}\{3}.{4}", path, jsin.args[0], jsin.args[1], fileName, jsin.args[2]);
            // Both paths are resolved and the target must start with Server plus a separator,
            // which rejects args that climb out of it, such as ..\..; the trailing separator keeps
            // a sibling like ServerX from matching.
            String baseDir = Path.GetFullPath(Path.Combine(path, "Server")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(distfile).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                Func.ThrowExp("上传路径无效");
            // The extension check runs before any bytes are decoded or written.
            APIFunc.CheckUploadExt(distfile);
            // query holds the file content as base64; invalid base64 throws and yields an error
            // reply.
            MemoryStream str = new MemoryStream(Convert.FromBase64String(jsin.query));
            Func.WriteStream(str, distfile);
            path = context.Request.Url.AbsoluteUri;
            // The public base is everything in the request URL before the first occurrence of this
            // type's name, API.
            path = path.Substring(0, path.IndexOf(GetType().Name));
            return string.Format("{0}/Server/{1}/{2}/{3}.{4}", path, jsin.args[0], jsin.args[1], fileName, jsin.args[2]);
        }

        /// <summary>
        /// Returns the highest numeric version among the zip files in Server/&lt;query&gt; under
        /// Func.RootDir, or 0 when the folder is missing or holds none. Each name is lower-cased,
        /// stripped of .zip and converted with Func.ConvertInt. The values are boxed ints, so
        /// sorting is numeric: 98.zip, 102.zip and 110.zip give 110, where a text sort would end on
        /// 98.
        /// </summary>
        private int GetNewVer(JsonIn jsin)
        {
            string srcdir = Func.RootDir + "/Server/" + jsin.query;
            int big = 0;
            if (!Directory.Exists(srcdir))
                return big;
            ArrayList list = new ArrayList();
            foreach (String name in Func.GetFiles(srcdir, "*.zip"))
            {
                string verText = new FileInfo(name).Name.ToLower().Replace(".zip", "");
                int val = Func.ConvertInt(verText);
                list.Add(val);
            }
            list.Sort();
            if (list.Count > 0)
                big = (int)list[list.Count - 1];
            return big;
        }

        /// <summary>
        /// False, so ASP.NET does not reuse this handler instance for another request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public IDataProvider DB { get { return APIFunc.DB; } }
    }
}
