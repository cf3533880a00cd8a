/*
 * Serves JSON posts for a web and self-checkout client. The raw body is parsed and converted by
 * APIFunc.Request into an XML parameter document and a starting response. The "api" value then
 * routes the request to YZAPI forwarding, gift checks, member lookup, payment and payment query,
 * login, encryption, password change or base64 file upload. Payment cases read the order row from
 * tmpretail, pick a route from its type column, call APIFunc.EPAY through EPay, and pass a
 * successful result to YZAPI.UploadYZ. Any exception yields code -1, is logged with password
 * fields masked, and is still written as JSON.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using LitJson;
using System.Xml;
using System.Data;
using Normetro.Frame.Common;
using Normetro.Frame.WinUI;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// Summary description for webapi
    /// </summary>
    public class webapi : IHttpHandler
    {
        /// <summary>
        /// Shared logger for payment traces and for failed requests.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(webapi));

        public void ProcessRequest(HttpContext context)
        {

            JsonData jsout = new JsonData();
            // Declared outside the try block so the catch block can log the request body.
            string json = "";

            try
            {

                //1.读取动作类型

                StreamReader stm = new StreamReader(context.Request.InputStream);
                json = stm.ReadToEnd();
                stm.Close();
                if (json == null || json.Length == 0) { return; }

                JsonData jsin = JsonMapper.ToObject(json);

                //2.根据动作类型设置转XML规则

                bool tolow = false;
                string str_tolow = GetJsonVal(jsin, "tolow");
                // A missing or empty tolow value defaults to true; otherwise Func.ConvertFlg
                // decides, and the result goes to APIFunc.Request.
                if (str_tolow == "") tolow = true; else tolow = Func.ConvertFlg(str_tolow);
                var req = APIFunc.Request(jsin, tolow);
                XmlDocument xmlin = req.Item1; jsout = req.Item2;
                if (req.Item3)
                {

                    // HasXmlVal guards each read, so an absent id or token becomes an empty
                    // string; several cases below share these two values.
                    string id = APIFunc.HasXmlVal(xmlin, "id") ? GetXmlStr(xmlin, "id") : "";
                    string token = APIFunc.HasXmlVal(xmlin, "token") ? GetXmlStr(xmlin, "token") : "";

                    //3.设置转JSON规则

                    switch (GetXmlStr(xmlin, "api"))
                    {
                        case "apos_yz":

                            string method = GetXmlStr(xmlin, "method");

                            // The apos_isyz call, keyed by token, decides whether forwarding
                            // happens. For any result other than "1", jsout from APIFunc.Request
                            // is written unchanged.
                            string isyz = DB.ExecuteScalar("apos_isyz", token);

                            if (isyz == "1")
                            {
                                // The entire original JSON body is forwarded and the YZAPI result
                                // replaces jsout. A success field reading "True" maps to code 200;
                                // otherwise its message becomes msg and code is -1.
                                jsout = YZAPI.PostYZ(DB, json, method, token);
                                if (GetJsonVal(jsout, "success") == "True")
                                {
                                    jsout["code"] = "200"; //本地没有异常 
                                }
                                else
                                {
                                    jsout["code"] = "-1"; jsout["msg"] = GetJsonVal(jsout, "message");
                                }
                            }    
                            break;

                        case "apos_checkgift":

                            jsout["data"] = YZAPI.CheckGift(DB, id, GetXmlStr(xmlin, "no"), APIFunc.GetXmlStr2(xmlin, "type"), token);

                            break;

                        case "apos_checkgifts":

                            // The result is not stored, so only an exception changes the response.
                            YZAPI.CheckGifts(DB, id, GetXmlStr(xmlin, "nos"), token);

                            break;

                        case "apos_getvip":

                            // The whole XML parameter document is passed as the procedure's input.
                            var vip = DB.ExecuteDataRow("apos_getvip", xmlin);

                            jsout["vipno"] = Func.ConvertStr(vip["vipno"]);
                            jsout["vipname"] = Func.ConvertStr(vip["vipname"]);
                            jsout["totlecount"] = Func.ConvertStr(vip["totlecount"]);
                            jsout["totleamount"] = Func.ConvertStr(vip["totleamount"]);

                            break;

                        case "apos_pay":

                            // TMPRETAIL_CHECK runs for the order before any payment attempt, and
                            // also when no paycode is supplied.
                            DB.ExecuteNonQuery("TMPRETAIL_CHECK", id, "");

                            string barcode = GetXmlStr(xmlin, "paycode");

                            if (!Func.IsNull(barcode))
                            {

                                // Column positions matter below: 0 masterid, 1 famount, 2 storeid,
                                // 3 createid, 4 type.
                                DataRow payOrder = DB.ExecuteDataRowStr("select masterid,famount,storeid,createid,apos_paytype(id) type from tmpretail where id=:1", id);

                                // giftamt is a comma-separated list of amounts that are summed.
                                string[] givesArr = GetXmlStr(xmlin, "giftamt").Split(',');

                                decimal gift = 0;
                                foreach (var agift in givesArr)
                                {
                                    gift += Func.ConvertMoney(agift);
                                }

                                // For example, famount 100, cardamt 30 and giftamt "10,5" give
                                // 100-30-15=55. If card and gift amounts exceed the order total,
                                // the result is clamped to 0.
                                decimal famount = Func.ConvertMoney(payOrder["famount"]) - Func.ConvertMoney(GetXmlStr(xmlin, "cardamt")) - gift;
                                if (famount < 0) famount = 0;

                                JsonOut payResult = new JsonOut();

                                // The type text picks the route. The first passes masterid, then
                                // the decimal amount; the second passes the amount as a string,
                                // then masterid. Both use createid as rsts.
                                if (payOrder["type"].Equals("通联支付"))
                                {
                                    payResult = EPay("通联支付.Micropay", payOrder["createid"], payOrder["masterid"], famount, barcode, "自助收银", payOrder["storeid"], 0);
                                }
                                else if (payOrder["type"].Equals("通联分账"))
                                {
                                    payResult = EPay("通联分账.Pay", payOrder[3], famount.ToString(), payOrder["masterid"], barcode, "自助收银", payOrder["storeid"], 0);
                                }
                                else
                                    Func.ThrowExp("未设置店铺的自助收银支付方式");

                                log.Debug("apos_pay " + payResult.scale);

                                if (payResult.success)
                                {
                                    // A successful result whose scale is "Timer" only sets msg to
                                    // "Timer" and skips UploadYZ; any other success is uploaded
                                    // together with the payment result.
                                    if ("Timer".Equals(payResult.scale))
                                        jsout["msg"] = "Timer";
                                    else
                                        YZAPI.UploadYZ(DB, xmlin, payResult);
                                }
                                else
                                    Func.ThrowExp(payResult.error);
                            }
                            else
                            {
                                // With no paycode, the sale is uploaded with new JsonOut("0") in
                                // place of a payment result.
                                YZAPI.UploadYZ(DB, xmlin, new JsonOut("0"));
                            }
                            break;

                        case "apos_query":

                            // Here the columns are 0 masterid, 1 storeid, 2 createid, 3 type, so
                            // queryOrder[2] is the rsts value.
                            DataRow queryOrder = DB.ExecuteDataRowStr("select masterid,storeid,createid,apos_paytype(id) type from tmpretail where id=:1", id);

                            log.Debug("apos_query 开始" + queryOrder[0]);

                            var msg = new JsonOut();

                            if (queryOrder["type"].Equals("通联支付"))
                            {
                                // If the type matches neither route, msg stays a default JsonOut,
                                // and its success value decides between uploading and throwing its
                                // error.
                                msg = EPay("通联支付.Query", queryOrder[2], queryOrder[0], queryOrder[1], 0);
                            }
                            else if (queryOrder["type"].Equals("通联分账"))
                            {
                                msg = EPay("通联分账.Query", queryOrder[2], queryOrder[0], queryOrder[1], 0);
                            }

                            log.Debug("apos_query 返回" + msg.scale);

                            if (msg.success)
                                YZAPI.UploadYZ(DB, xmlin, msg);
                            else
                                Func.ThrowExp(msg.error);
                            break;

                        case "checklogin":

                            // Unlike b2bapi, the channel comes from the request's type value, and
                            // the reply carries the token, user, store and buyer ids and the
                            // company code.
                            var ret_checklogin = DB.ExecuteDataRow("CheckLogin",
                                                                    GetXmlStr(xmlin, "ccode"), GetXmlStr(xmlin, "usercode"), Func.Encrypt(GetXmlStr(xmlin, "pass")), GetXmlStr(xmlin, "ip"), GetXmlStr(xmlin, "type"));

                            jsout["token"] = Func.ConvertStr(ret_checklogin["token"]);
                            jsout["userid"] = Func.ConvertInt(ret_checklogin["id"]);
                            jsout["storeid"] = Func.ConvertInt(ret_checklogin["storeid"]);
                            jsout["buyerid"] = Func.ConvertInt(ret_checklogin["buyerid"]);
                            jsout["ccode"] = Func.ConvertStr(ret_checklogin["companycode"]);

                            break;

                        case "encrypt": jsout["data"] = Func.EncryptImp(GetXmlStr(xmlin, "data")); break;

                        case "decrypt": jsout["data"] = Func.DecryptImp(GetXmlStr(xmlin, "data")); break;

                        case "changepswd":

                            // The user is found through the login token and the encrypted old
                            // password. max(a.id) yields a single value even with no match, and
                            // the update runs only if Func.IsNull rejects it as empty.
                            string usrid_changpswd = DB.ExecuteScalarStr("select max(a.id) from sysuser a, syslogin b where a.id=b.userid and b.token=:1 and a.loginpswd=:2", GetXmlStr(xmlin, "token"), Func.Encrypt(GetXmlStr(xmlin, "old")));
                            if (!Func.IsNull(usrid_changpswd))
                            {
                                DB.ExecuteNonQueryStr("update sysuser set loginpswd=:1 where id=:2", Func.Encrypt(GetXmlStr(xmlin, "new")), usrid_changpswd);
                            }
                            else
                                Func.ThrowExp("旧密码输入错误！ ");

                            break;

                        case "upload":
                            jsout["data"] = Upload(xmlin);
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
                jsout["code"] = "-1";
                jsout["msg"] = Func.GetErrMsg(ex);
                // MaskSecrets is applied before logging, so password fields in the body are not
                // written out as entered.
                log.Debug("webapi请求：" + MaskSecrets(json) + "\r\n异常：" + jsout.ToJson());
                ResponseJson(jsout);
            }
        }

        /// <summary>
        /// Replaces the quoted value of any pass, old or new key, matched case-insensitively, so
        /// {"Pass":"abc"} becomes {"Pass":"***"}; values that are not quoted strings are left as
        /// they are.
        /// </summary>
        private static string MaskSecrets(string json)
        {
            return Regex.Replace(json, "(\"(?:pass|old|new)\"\\s*:\\s*)\"[^\"]*\"", "$1\"***\"", RegexOptions.IgnoreCase);
        }

        private JsonOut EPay(string query, object rsts, params object[] args)
        {
            // rsts is converted with Func.ConvertInt; query names both the route and the
            // operation, as in "route.Query".
            var jin = new JsonIn() { query = query, rsts = Func.ConvertInt(rsts), args = args };
            return APIFunc.EPAY(jin);
        }
        private string Upload(XmlDocument xmlin)
        {
            string ccode = GetXmlStr(xmlin, "ccode");
            string folder = GetXmlStr(xmlin, "folder");
            // The extension defaults to jpg when ext is absent.
            string ext = APIFunc.HasXmlVal(xmlin, "ext") ? GetXmlStr(xmlin, "ext") : "jpg";
            var context = HttpContext.Current;
            string ret = context.Server.MapPath(context.Request.ApplicationPath.ToString());
            // Const.NOWEXT supplies the file name, which is used both for the disk path and for
            // the returned URL.
            string nowext = Const.NOWEXT;
            // For example, ccode "A1", folder "img" and ext "png" give <app
            // root>\Server\A1\img\<NOWEXT>.png.
            string pic = string.Format("{0}\\Server\\{1}\\{2}\\{3}.{4}", ret, ccode, folder, nowext, ext);
            // The trailing separator makes the prefix check match a whole folder, so a sibling
            // such as "ServerX" does not pass.
            string baseDir = Path.GetFullPath(Path.Combine(ret, "Server")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Resolving the full path first means a folder or ccode containing ".." that leaves
            // the Server folder throws before anything is written.
            if (!Path.GetFullPath(pic).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                Func.ThrowExp("上传路径无效");
            // Checks the extension before the decoded bytes are written to pic.
            APIFunc.CheckUploadExt(pic);
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(GetXmlStr(xmlin, "data"))); Func.WriteStream(ms, pic);

            //生成URL返回
            ret = context.Request.Url.AbsoluteUri;
            // Keeps the part of the request URL before the handler's class name, compared
            // case-insensitively, as the base of the returned address.
            ret = ret.Substring(0, ret.IndexOf(GetType().Name, StringComparison.OrdinalIgnoreCase));
            return string.Format("{0}/Server/{1}/{2}/{3}.{4}", ret, ccode, folder, nowext, ext);

        }

        #region 工具

        /// <param name="xmlin">在线参数集</param>
        /// <param name="key">变量名</param>
        public static int GetXmlInt(XmlDocument xmlin, string key) { return Func.ConvertInt(APIFunc.GetXmlStr(xmlin, key)); }
        public static string GetXmlStr(XmlDocument xmlin, string key) { return APIFunc.GetXmlStr(xmlin, key); }
        public static void AddXmlNode(XmlDocument xml, string key, object val) { APIFunc.AddXmlNode(xml, key, val); }
        public static string GetJsonVal(JsonData js, string key) { return APIFunc.GetJsonVal(js, key); }
        public static JsonData returnData(JsonData arr, string code = "200", string msg = "success") { return APIFunc.returnData(arr, code, msg); }
        /// <summary>
        /// Unlike the b2bapi version, this one writes jsout without renaming any keys.
        /// </summary>
        public void ResponseJson(JsonData jsout)
        {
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

        /// <summary>
        /// Every case uses the data provider held by APIFunc.
        /// </summary>
        public IDataProvider DB { get { return APIFunc.DB; } }

        #endregion
    }
}
