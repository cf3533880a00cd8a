/*
 * Receives callbacks for a third-party platform component and routes them by kind. ProcessRequest
 * handles either an authorization redirect carrying auth_code or an encrypted XML post. The
 * redirect's code is exchanged for per-account tokens, which are cached under the appid and
 * checked against the account's bound appid. The post is decrypted and passed to doEvent when a
 * specific appid is given, or to verify_ticket for component-level notices. verify_ticket keeps
 * the component access token cached with an early renewal time, and doEvent syncs follow state and
 * fan records into the account database obtained through GetDB.
 */
using Normetro.Frame.Common;
using System;
using System.Linq;
using System.Data;
using System.Web;
using System.Xml;
using LitJson;
using System.IO;

namespace Normetro.Frame.WebUI
{
    public class routewx: IHttpHandler
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(routewx));
        /// <summary>
        /// These settings are read once when the type is initialised and are shared by every
        /// request: sToken, sEncodingAESKey and sAppID configure decryption, and sAppID with
        /// sAppSecret configure the token requests.
        /// </summary>
        public static string sToken = System.Configuration.ConfigurationManager.AppSettings["sOpenToken"];
        public static string sEncodingAESKey = System.Configuration.ConfigurationManager.AppSettings["sOpenEncodingAESKey"];
        public static string sAppID = System.Configuration.ConfigurationManager.AppSettings["sAppID"];
        public static string sAppSecret = System.Configuration.ConfigurationManager.AppSettings["sAppSecret"];
        public void ProcessRequest(HttpContext context)
        {
            string appid = "";
            string sMsg = "";
            try
            {
                HttpRequest request = context.Request;
                string msg_signature = request["msg_signature"];
                string timestamp = request["timestamp"];
                string nonce = request["nonce"];
                string authcode = request["auth_code"];
                // An auth_code marks the authorization redirect rather than a message post; that
                // branch always returns before the body is read.
                if (!string.IsNullOrEmpty(authcode))
                {
                    string ccode = request["ccode"];
                    JsonData jsIn = new JsonData();
                    jsIn["component_appid"] = sAppID;
                    jsIn["authorization_code"] = authcode;
                    JsonData jsOut = route.PostWx("component/api_query_auth?component_access_token=" + route.GetOpenToken(), null, jsIn);
                    try
                    {
                        JsonData info = jsOut["authorization_info"];
                        appid = info["authorizer_appid"].ToString();
                        string freshtoken = info["authorizer_refresh_token"].ToString();
                        // The access token is cached with expires_in divided by 60 as the third
                        // argument, so 7200 seconds gives 120; the refresh token and ccode are
                        // cached without one.
                        RedisHelper.Add(appid+"_App2Token", info["authorizer_access_token"].ToString(), Func.ConvertInt(info["expires_in"].ToString())/60);
                        RedisHelper.Add(appid + "_App2Fresh", info["authorizer_refresh_token"].ToString());
                        RedisHelper.Add(appid + "_App2Code", ccode);
                        // ccode names the account. The account row is updated only if its stored
                        // appid equals the one just authorized; otherwise a message is written
                        // back and appfresh is left unchanged.
                        string boundAppid = route.YUN.ExecuteScalarStr("select appid from SYSCOMPANYAll where COMPANYCODE=:1", ccode);
                        if (Func.IsNull(boundAppid))
                            context.Response.Write("账套 " + ccode + " 需要设置参数3600，微信公众号APPID");
                        else if (boundAppid != appid)
                        {
                            context.Response.Write("账套 " + ccode + " 绑定的 APPID 应该是 " + boundAppid + "，您选择了 " + appid + "，请重新选择");
                        }
                        else
                        {
                            route.YUN.ExecuteNonQueryStr(
                            "update SYSCOMPANYAll set appfresh=:1 where COMPANYCODE=:2", freshtoken, ccode);
                            // Passing false to Redirect ends the response without aborting the
                            // thread, so the surrounding catch sees no abort exception.
                            context.Response.Redirect(route.GetRootUri(this, null), false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // When authorization_info is present, only that name is logged; otherwise
                        // the whole reply is serialized so the warning shows what came back.
                        string sret = (jsOut != null && Func.HasJsonVal(jsOut, "authorization_info")) ? "authorization_info" : LitJson.JsonMapper.ToJson(jsOut);
                        log.Warn("api_query_auth=\r\n请求：" + ccode + "\r\n返回：" + sret + "\r\n" + ex.Message);
                    }
                    return;
                }
                StreamReader stream = new StreamReader(request.InputStream);
                string parm = stream.ReadToEnd(); //这里就是XML的数据包。
                stream.Close();
                if (!string.IsNullOrEmpty(parm))
                {
                    WXBizMsgCrypt wxcpt = new WXBizMsgCrypt(sToken, sEncodingAESKey, sAppID);
                    // A non-zero return from DecryptMsg is written back as the response body, and
                    // processing stops.
                    int iret = wxcpt.DecryptMsg(msg_signature, timestamp, nonce, parm, ref sMsg);
                    if (iret != 0)
                    {
                        context.Response.Write(iret);
                        return;
                    }
                    XmlDocument xmlreq = new XmlDocument();
                    xmlreq.LoadXml(sMsg);
                    // The appid query value, with slashes removed, decides the route: when
                    // present, the message is for one authorized account; when absent, it is a
                    // notice addressed to the component itself.
                    appid =Func.ConvertStr( request["appid"]).Replace("/","");
                    if (!string.IsNullOrEmpty(appid))
                    {
                        string MsgType = GetXmlStr(xmlreq, "MsgType");
                        switch (MsgType)
                        {
                            case "event": doEvent(xmlreq, appid); break;
                        }
                    }
                    else
                    {
                        string InfoType = GetXmlStr(xmlreq, "InfoType");
                        switch (InfoType)
                        {
                            case "component_verify_ticket": verify_ticket(xmlreq); break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The warning is tagged with the first element GetCodeByApp returns for whatever
                // appid had been set before the failure.
                string[] ccode = route.GetCodeByApp(appid);
                log.Warn("routewx异常:" + ccode[0]+"\r\n" + ex.Message+"\r\n请求："+sMsg);
                context.Response.Write(ex.Message);
            }
        }
        private void doText(XmlDocument xml, string appid, HttpContext context)
        {
        }
        /// <summary>
        /// Handles follow and unfollow events. For each one, ccode[0] from GetCodeByApp selects the
        /// database through GetDB, and ccode[1] is the cid filter in every statement.
        /// </summary>
        private void doEvent(XmlDocument xml, string appid)
        {
            string ev = GetXmlStr(xml, "Event");
            switch (ev)
            {
                case "subscribe":
                    {
                        string[] ccode = route.GetCodeByApp(appid);
                        string openid = GetXmlStr(xml, "FromUserName");
                        GetDB(ccode[0]).ExecuteNonQueryStr("update defvip set iswx=1 where cid=:1 and openid=:2", ccode[1], openid);
                        string fromid = "";
                        string shopid = "";
                        // EventKey is split on underscores, and only a two-part qrscene key is
                        // interpreted. qrscene_EMP42 sets fromid to 42 and sends a prompt,
                        // qrscene_STO7 sets shopid to -7 and qrscene_STR7 sets it to 7. Any other
                        // key leaves both empty.
                        string[] evkey = GetXmlStr(xml, "EventKey").Split(new char[] { '_' });

                        if (evkey.Length == 2)
                        {
                            if (evkey[0] == "qrscene")
                            {
                                if (evkey[1].StartsWith("EMP"))
                                {
                                    fromid = evkey[1].Substring(3);
                                    DataRow row = GetDB(ccode[0]).ExecuteDataRowStr("select empname,qyqr_code from defemp where id=:1", fromid);
                                    if (row == null)
                                        log.Warn("关注后导购id不存在:" + ccode[0] + " " + fromid);
                                    else
                                    {
                                        if (Func.IsNull(row[1]))
                                            log.Warn("关注后导购企微二维码没有生成:" + ccode[0] + " " + row[0]);
                                        else
                                        {
                                            // Placeholders are filled with Replace rather than
                                            // string.Format because the JSON braces would break
                                            // Format; {2} fills both url and picurl with the
                                            // qyqr_code value.
                                            string sjson = "{\"touser\":\"{0}\",\"msgtype\":\"news\",\"news\":{\"articles\":[{\"title\":\"请添加您专属导购{1}的企业微信\",\"description\":\"长按二维码，添加企微好友，{1}，24小时竭诚为您服务\",\"url\":\"{2}\",\"picurl\":\"{2}\"}]}}";
                                            sjson = sjson.Replace("{0}", openid).Replace("{1}", row[0].ToString()).Replace("{2}", row[1].ToString());
                                            JsonData result = route.PostWx("message/custom/send", route.GetTokenByApp(appid), sjson);
                                        }
                                    }
                                }
                                else if (evkey[1].StartsWith("STO"))
                                    shopid = "-" + evkey[1].Substring(3);
                                else if (evkey[1].StartsWith("STR"))
                                    shopid = evkey[1].Substring(3);
                            }
                        }
                        // After the optional prompt, the follower's profile is fetched and stored
                        // as XML through crm_fansadd together with fromid and shopid, which are
                        // empty when the key carried neither.
                        JsonData userinfo = route.PostWx("user/info", route.GetTokenByApp(appid) + "&openid=" + openid, null);
                        GetDB(ccode[0]).ExecuteNonQuery("crm_fansadd", ccode[1], fromid, shopid, Func.JSON2XML(userinfo));
                    }
                    break;
                case "unsubscribe":
                    {
                        string[] ccode = route.GetCodeByApp(appid);
                        string openid = GetXmlStr(xml, "FromUserName");
                        // Unfollowing clears iswx on the member and marks the fan record with
                        // isdel and deltime instead of deleting the row.
                        GetDB(ccode[0]).ExecuteNonQueryStr("update defvip set iswx=0 where cid=:1 and openid=:2", ccode[1], openid);
                        GetDB(ccode[0]).ExecuteNonQueryStr("update crmfans set isdel=1,deltime=sysdate where cid=:1 and openid=:2", ccode[1], openid);
                    }
                    break;
            }
        }
        private void verify_ticket(XmlDocument xml)
        {
            string ticket = GetXmlStr(xml, "ComponentVerifyTicket");
            String sopen_token = "Sopen_" + sAppID + "_Token";
            String sopen_time = "Sopen_" + sAppID + "_Time";
            // A new component token is requested only when no renewal time is cached or that time
            // has passed; tickets arriving inside the window change nothing.
            if (!RedisHelper.Exists(sopen_time) || DateTime.Now > RedisHelper.Get<DateTime>(sopen_time))
            {
                string jsonData = "{\"component_appid\":\"" + sAppID + "\",\"component_appsecret\":\"" + sAppSecret + "\",\"component_verify_ticket\":\"" + ticket + "\"}";
                JsonData jsret = route.PostWx("component/api_component_token", "", jsonData);
                if (Func.HasJsonVal(jsret, "component_access_token"))
                {
                    RedisHelper.Add(sopen_token, jsret["component_access_token"].ToString());
                    // The renewal time is set 900 seconds before the reported expiry, so
                    // expires_in 7200 schedules renewal after 6300 seconds and the cached token is
                    // replaced before it lapses.
                    RedisHelper.Add(sopen_time, DateTime.Now.AddSeconds(Func.ConvertInt(jsret["expires_in"]) - 900));
                }
                else
                    log.Warn("get_open_token = " + JsonMapper.ToJson(jsret));
            }
        }
        public static HttpProvider GetDB(string ccode)
        {
            try
            {
                // The provider's TOKEN is filled on first use through CheckLogWdg when it is
                // empty; any failure is raised again through Func.ThrowExp with ccode prefixed to
                // the message.
                HttpProvider DB = route.GetDB(ccode);
                if (Func.IsNull(DB.TOKEN))
                    DB.TOKEN= DB.ExecuteScalar("CheckLogWdg", ccode, "");
                return DB;
            }
            catch (Exception ex)
            {
                Func.ThrowExp(ccode + ex.Message);
                return null;
            }
        }

        public int GetXmlInt(XmlDocument xmlin, string key)
        {
            return Func.ConvertInt(APIFunc.GetXmlStr(xmlin, key));
        }
        public string GetXmlStr(XmlDocument xmlin, string key)
        {
            return APIFunc.GetXmlStr(xmlin, key);
        }
        public void AddXmlNode(XmlDocument xml, string key, object val)
        {
            APIFunc.AddXmlNode(xml, key, val);
        }
        public void ResponseJson(JsonData jsout)
        {
            HttpContext.Current.Response.ContentType = "application/json";
            HttpContext.Current.Response.Write(LitJson.JsonMapper.ToJson(jsout));
        }
        /// <summary>
        /// Returning false stops ASP.NET from reusing one handler instance across requests.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
