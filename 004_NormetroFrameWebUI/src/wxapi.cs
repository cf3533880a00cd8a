/*
 * WeChat login endpoint. ProcessRequest sends api=upload to APIFunc.Upload. Otherwise it reads
 * JSON from the body or the URL-decoded query string, resolves cid, ccode and secret for the
 * appid/sysid pair through GetCid, and lets APIFunc.Request build the XML input and decide whether
 * to go on. It then dispatches the api value to registration, login or password change. Login
 * exchanges js_code for an openid through WXHelper, looks up the bound user and reuses the
 * CheckLogin procedure to build the session data.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Data;
using System.Xml.XPath;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using log4net;


using Normetro.Frame.WinUI;
using Normetro.Frame.Common;
using LitJson;
using Newtonsoft.Json;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// API 的摘要说明
    /// </summary>
    public class wxapi : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            JsonData jsout = new JsonData();
            try
            {
                // Request["api"] looks at query string, form, cookies and server variables, so the
                // upload switch can come from any of them.
                if ("upload".Equals(context.Request["api"]))
                {
                    ResponseJson(APIFunc.Upload(context,this));
                    return;
                }
                StreamReader sr = new StreamReader(context.Request.InputStream);
                string req = sr.ReadToEnd();
                sr.Close();
                // Same body-or-query fallback as the OMS endpoint; an empty request gets no reply.
                if (req == null || req.Length == 0)
                {
                    req = context.Request.QueryString.ToString();
                    if (req == null || req.Length == 0)
                    {
                        return;
                    }
                    req = context.Server.UrlDecode(req);
                }
                
                if (req == null || req.Length == 0)
                {
                    return;
                }

                JsonData jsin = JsonMapper.ToObject(req);
                // GetCid writes cid, ccode and secret into jsin before APIFunc.Request reads it.
                string ccode = GetCid(jsin);
                //公共入参
                Tuple<XmlDocument,JsonData,Boolean> reqdata = APIFunc.Request(jsin, true);
                XmlDocument xmlin = reqdata.Item1;
                jsout = reqdata.Item2;
                //不需要转发就直接返回
                if (!reqdata.Item3)
                {
                    ResponseJson(jsout);
                    return;
                }

                switch (APIFunc.GetXmlStr(xmlin,"api"))
                {
                    case "wx_reg":
                        jsout = wx_reg(xmlin);
                        break;
                    case "wx_login":
                        jsout = wx_login(xmlin);
                        break;
                    case "changepswd":
                        // Counts sysuser rows with this id and the encrypted old password; only an
                        // exact count of 1 allows the update.
                        string code = DB.ExecuteScalarStr("select count(1) from sysuser where id=:1 and loginpswd=:2", GetXmlStr(xmlin, "userid"), Func.Encrypt(GetXmlStr(xmlin, "old")));
                        if (code.Equals("1"))
                        {
                            DB.ExecuteNonQueryStr("update sysuser set loginpswd=:1 where id=:2", Func.Encrypt(GetXmlStr(xmlin, "new")), GetXmlStr(xmlin, "userid"));
                        }
                        else
                            Func.ThrowExp("旧密码输入错误！ ");
                        // On success the reply is the JSON from APIFunc.Request, unchanged.
                        break;
                    default:
                        Func.ThrowExp("缺少查询类型 " + APIFunc.GetXmlStr(xmlin, "api"));
                        break;
                }
                ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                // Errors reply with code -1 and the message from Func.GetErrMsg, added to whatever
                // jsout already held.
                jsout["code"] = "-1";
                jsout["msg"] = Func.GetErrMsg(ex);
                ResponseJson(jsout);
            }
        }


        /// <summary>
        /// Maps appid and sysid to company data. APIFunc.GetRedis, keyed appid_sysid with a
        /// delegate that runs wx_cid, must yield a comma list cid,ccode,secret: 12,C01,k gives cid
        /// 12, ccode C01, secret k. Fewer than three parts throws. The values are written into jsin
        /// and ccode is returned.
        /// </summary>
        public string GetCid(JsonData jsin)
        {
            String appid = GetJsonVal(jsin, "appid");
            String sysid = GetJsonVal(jsin, "sysid");
            if (Func.IsNull(appid))
                Func.ThrowExp("缺少节点 appid");
            if (Func.IsNull(sysid))
                Func.ThrowExp("缺少节点 sysid");
            String[] clist = APIFunc.GetRedis(appid + "_" + sysid, -1, delegate () { return DB.ExecuteScalar("wx_cid", appid, sysid); }).Split(',');
            jsin["cid"] = clist[0];
            jsin["ccode"] = clist[1];
            jsin["secret"] = clist[2];
            return clist[1];
        }

        /// <summary>
        /// 微信临时登录
        /// </summary>
        /// <param name="xmlin"></param>
        /// <returns></returns>
        private JsonData wx_jscode(XmlDocument xmlin)
        {
            // Sends appid, secret and js_code to WeChat through WXHelper.GetWXJson. Any errcode in
            // the answer gives code 101 with WeChat's errcode and errmsg; otherwise code 200 with
            // the openid.
            string appid = GetXmlStr(xmlin, "appid");
            string secret = GetXmlStr(xmlin, "secret");
            string code = GetXmlStr(xmlin, "js_code");
            JsonData dt = new JsonData();
            string sres = WXHelper.GetWXJson(WXHelper.JSCODE, appid, secret, code);
            JsonData wx = JsonMapper.ToObject(sres);
            if (!Func.IsNull(GetJsonVal(wx,"errcode")))
            {
                dt["code"] = "101";
                dt["wxcode"] = wx["errcode"];
                dt["msg"] = wx["errmsg"];
                return dt;
            }
            dt["code"] = "200";
            dt["msg"] = "success";
            dt["openid"] = wx["openid"];
            return dt;
        }

        /// <summary>
        /// 微信注册
        /// </summary>
        /// <param name="xmlin"></param>
        private JsonData wx_reg(XmlDocument xmlin)
        {
            // Registration first validates usercode and pass through wx_checklogin, then stores
            // the returned userid as regid, which wx_login passes to the wx_login procedure.
            JsonData ret = wx_checklogin(xmlin);
            int cid = GetXmlInt(xmlin, "cid");
            APIFunc.AddXmlNode(xmlin, "regid", ret["userid"]);
            return wx_login(xmlin);
        }

        /// <summary>
        /// 微信登录
        /// </summary>
        private JsonData wx_login(XmlDocument xmlin)
        {
            JsonData dt = wx_jscode(xmlin);
            string openid = GetJsonVal(dt, "openid");
            // A failed code exchange returns the 101 reply as is.
            if (Func.IsNull(openid)) return dt;
            int cid = GetXmlInt(xmlin, "cid");
            // regid is set only by wx_reg, which puts the validated user id there.
            DataRow result = DB.ExecuteDataRow("wx_login", cid, openid, GetXmlInt(xmlin, "regid"));
            if (result != null)
            {
                // A found row supplies usercode and the decrypted stored password, so
                // wx_checklogin logs in through the same CheckLogin path as a password login; code
                // stays 200.
                APIFunc.AddXmlNode(xmlin, "usercode", result["usercode"].ToString());
                APIFunc.AddXmlNode(xmlin, "pass", Func.Decrypt(result["loginpswd"].ToString()));
                dt["data"] = wx_checklogin(xmlin);
            }
            else
            {
                // No bound user: code 201 with a data object whose fields are all empty strings.
                dt["code"] = "201";
                dt["msg"] = "未登录";
                JsonData jsout = new JsonData();
                dt["data"] = jsout;
                jsout["userid"] = "";
                jsout["storeid"] = "";
                jsout["buyerid"] = "";
                jsout["username"] = "";
                jsout["token"] = "";
            }
            return dt;
        }

        private JsonData wx_checklogin(XmlDocument xmlin)
        {
            JsonData jsout = new JsonData();
            // CheckLogin receives ccode, usercode, the encrypted pass, the client IP and sysid. A
            // missing row ends in an exception, which ProcessRequest turns into a code -1 reply.
            DataRow mrow = DB.ExecuteDataRow("CheckLogin", GetXmlStr(xmlin, "ccode"), GetXmlStr(xmlin, "usercode"), Func.Encrypt(GetXmlStr(xmlin, "pass")), APIFunc.GetIP(), GetXmlStr(xmlin, "sysid"));

            jsout["userid"] = Func.ConvertInt(mrow["id"]);
            jsout["storeid"] = Func.ConvertInt(mrow["storeid"]);
            jsout["buyerid"] = Func.ConvertInt(mrow["buyerid"]);
            jsout["username"] = Func.ConvertStr(mrow["username"]);
            jsout["token"] = Func.ConvertStr(mrow["token"]);

            jsout["company"] = Func.ConvertStr(mrow["companycode"]);
            return jsout;
        }


        /// <summary>
        /// Thin wrappers over APIFunc so the handlers read XML and JSON fields by key.
        /// </summary>
        public int GetXmlInt(XmlDocument xmlin, string key)
        {
            return Func.ConvertInt(APIFunc.GetXmlStr(xmlin, key));
        }
        public string GetXmlStr(XmlDocument xmlin, string key)
        {
            return APIFunc.GetXmlStr(xmlin, key);
        }
        /// <summary>
        /// 写入key值
        /// </summary>
        public void AddXmlNode(XmlDocument xml, String key, Object val)
        {
            APIFunc.AddXmlNode(xml, key, val);
        }

        public string GetJsonVal(JsonData js, string key)
        {
            return APIFunc.GetJsonVal(js, key);
        }
        public JsonData returnData(JsonData arr, String code = "200", String msg = "success")
        {
            return APIFunc.returnData(arr, code, msg);
        }
        public void ResponseJson(JsonData jsout)
        {
            System.Web.HttpContext.Current.Response.ContentType = "application/json";
            System.Web.HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
        }

        public bool POLAR
        {
            get
            {
                return false;
            }
        }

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
