/*
 * Handles the enterprise WeChat suite callback URL, which is reached in three ways. A request with
 * auth_code exchanges that code for a permanent code and redirects the admin back. A request with
 * echostr is URL verification, answered with the decrypted echo or a numeric error code. Any other
 * request is an encrypted XML push: it is decrypted and dispatched on InfoType to the handlers
 * below. These handlers keep per-corp state in Redis keys such as "<corpid>_Corp2PCode" and
 * "<corpid>_Corp2Token", and in tenant database rows selected through route.GetCodeByCorp. A
 * decrypted push is always answered "success", even when its handler fails.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;

using Normetro.Frame.Common;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Web.UI;
using LitJson;
using System.Web.UI.WebControls;
using log4net;
using System.Diagnostics;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// routeback 的摘要说明
    /// </summary>
    public class routeback : IHttpHandler
    {
        /// <summary>
        /// Each of these settings is read once, when the type is first used, and is shared by all
        /// requests. A missing setting stays null.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(typeof(routeback));
        public static string sSuiteID = ConfigurationManager.AppSettings["sSuiteID"];
        public static string sSuite_Secret = ConfigurationManager.AppSettings["sSuite_Secret"];
        public static string sToken = ConfigurationManager.AppSettings["sSuiteToken"];
        public static string sEncodingAESKey = ConfigurationManager.AppSettings["sSuiteEncodingAESKey"];
        public static string sCorpID = ConfigurationManager.AppSettings["sCorpID"];
        public void ProcessRequest(HttpContext context)
        {
            // Declared outside the try so the catch block can log the decrypted message. It is
            // still empty if the failure happens before decryption.
            string sMsg = "";
            try
            {
                HttpRequest Request = context.Request;
                string msg_signature = Request["msg_signature"];
                string timestamp = Request["timestamp"];
                string nonce = Request["nonce"];
                string sEchoStr = Request["echostr"];
                string sAuthCode = Request["auth_code"];
                string sReturnMsg = "";
                // The code is wrapped in a minimal XML document so that create_auth reads AuthCode
                // with GetXmlStr, the same way it reads a pushed create_auth event. Redirect with
                // endResponse false lets the handler return normally.
                if (!string.IsNullOrEmpty(sAuthCode)) {//授权完成 生成永久授权码
                    XmlDocument xmlin = new XmlDocument();
                    xmlin.LoadXml("<xml><AuthCode>"+sAuthCode+"</AuthCode></xml>");
                    create_auth(xmlin);
                    context.Response.Redirect("https://work.weixin.qq.com/wework_admin/frame#apps", false);
                    return;
                }
                int error = 0;
                if (!string.IsNullOrEmpty(sEchoStr)) {
                    // Decoding again turns any '+' into a space, so spaces are mapped back to '+'
                    // to keep the base64 echo text intact. Verification uses sCorpID as the
                    // receiver id.
                    sEchoStr = HttpUtility.UrlDecode(sEchoStr).Replace(" ", "+");
                     error = new WXBizMsgCrypt(sToken, sEncodingAESKey, sCorpID).VerifyURL(msg_signature, timestamp, nonce, sEchoStr, ref sReturnMsg);
                    if (error != 0) {
                        context.Response.Write(error);
                    }
                    else context.Response.Write(sReturnMsg);
                }
                else {
                    StreamReader reader = new StreamReader(Request.InputStream);
                    string sReqXml = reader.ReadToEnd();
                    reader.Close();
                    if (!string.IsNullOrEmpty(sReqXml)) {
                        XmlDocument xmlin = new XmlDocument();
                        xmlin.LoadXml(sReqXml);
                        // The envelope's ToUserName is used as the receiver id for decryption. The
                        // suite id is the fallback when that node is absent.
                        XmlNode node = xmlin.DocumentElement.SelectSingleNode("ToUserName"); //接受者
                       //赋值明文
                        string cp = node != null ? node.InnerText : sSuiteID;
                        error = new WXBizMsgCrypt(sToken, sEncodingAESKey, cp).DecryptMsg(msg_signature, timestamp, nonce, sReqXml, ref sMsg);
                        if (error != 0) {
                            context.Response.Write(error);
                        } else {
                            // The plaintext is reloaded into the same document. LastChild skips
                            // any XML declaration, so InfoType is looked up under the root
                            // element.
                            xmlin.LoadXml(sMsg);
                            node = xmlin.LastChild.SelectSingleNode("InfoType");
                            // Pushes without InfoType, and InfoType values not listed below, run
                            // no handler but are still acknowledged.
                            if (node != null) {
                                string infoType = node.InnerText;
                                switch (infoType) {
                                    case "suite_ticket":
                                        suite_ticket(xmlin);
                                        break;
                                    case "create_auth":
                                        create_auth(xmlin);
                                        break;
                                    case "cancel_auth":
                                        cancel_auth(xmlin);
                                        break;
                                    case "change_contact":
                                        change_contact(xmlin);
                                        break;
                                    case "change_external_contact":
                                        change_external_contact(xmlin);
                                        break;
                                }
                            }
                            context.Response.Write("success");
                        }
                    }
                }
              
            }
            catch (Exception ex)
            {
                // Any exception is logged together with the decrypted message, and the reply is
                // still "success".
                log.Warn("routeback异常: " + ex.Message + "\r\n请求：" + sMsg );
                context.Response.Write("success");
            }
          
        }

        /// <summary>
        /// Strips CDATA markers and renames the root element by replacing every "xml&gt;". For
        /// example, "&lt;xml&gt;&lt;UserID&gt;&lt;![CDATA[u1]]&gt;&lt;/UserID&gt;&lt;/xml&gt;"
        /// becomes "&lt;T&gt;&lt;UserID&gt;u1&lt;/UserID&gt;&lt;/T&gt;".
        /// </summary>
        public XmlDocument ChangeXml(XmlDocument orig)
        {
            XmlDocument origxml = new XmlDocument();
            origxml.LoadXml(orig.LastChild.OuterXml.Replace("<![CDATA[", "").Replace("]]>", "").Replace("xml>", "T>"));
            return origxml;
        }

        /// <summary>
        /// 客户事件
        /// </summary>
        /// <param name="xml"></param>
        public void change_external_contact(XmlDocument xml)
        {
            // The corp id maps to a code pair. Index 0 selects the tenant database and its tokens,
            // and index 1 goes to routewdg.GetUserId.
            string cp = route.GetCorpId(GetXmlStr(xml, "AuthCorpId"), "change_external_contact",xml);
            // 成员UserID变更前的值
            string FromUserName = GetXmlStr(xml, "UserID");
            // 客户统一的id
            string ExternalUserID = GetXmlStr(xml, "ExternalUserID");
            string ChangeType = GetXmlStr(xml, "ChangeType");
            //企业编码 对应corpid
            string[] cp2code = route.GetCodeByCorp(cp);
            string empid = "";string cust = "";
            JsonData result = null; string json = null;
            Normetro.Frame.Common.HttpProvider p = GetDB(cp2code[0]);

            switch (ChangeType)
            {
                // Fetches the contact's current details with the type 2 token and stores them as
                // XML through crm_friendedit. A failed fetch is only logged.
                case "edit_external_contact": //编辑客户资料-企业微信变化时触发
                    empid = routewdg.GetUserId(p, cp, cp2code[1], FromUserName);
                    result = route.PostQy("externalcontact/get", route.GetQyToken(p, cp2code[0], 2) + "&external_userid=" + ExternalUserID, null);
                    if (route.QySuccess(result))
                        p.ExecuteNonQuery("crm_friendedit", empid, FromUserName, Func.JSON2XML(result));
                    else log.WarnFormat("externalcontact/get = {0} empid={1}\r\n请求：{2}\r\n返回：{3}", cp2code[0], empid, xml.OuterXml, JsonMapper.ToJson(result));
                    break;
                case "add_external_contact"://添加外部联系人-企业微信变化时触发

                    empid = routewdg.GetUserId(p, cp, cp2code[1], FromUserName);
                    result = route.PostQy("externalcontact/get", route.GetQyToken(p, cp2code[0], 2) + "&external_userid=" + ExternalUserID, null);
                    if (route.QySuccess(result))
                    {
                        // Only contacts whose external_contact.type is "1" are stored and greeted.
                        // Other types do nothing beyond the fetch.
                        if (result["external_contact"]["type"].ToString() == "1")//微信用户发送问候词
                        {
                            try
                            {
                                result["UserID"] = empid;
                                 // crm_friendadd returns the stored friend's id, which is later
                                 // used to mark the greeting as sent.
                                 cust = route.ExecuteScalarQyOut(p, "crm_friendadd", result);
                                string welcode = GetXmlStr(xml, "WelcomeCode");
                                //发送欢迎语
                                DataRow drwel = p.ExecuteDataRow("crm_getwelcome", empid, p.POSTURL);
                                // The text part is built by hand and leaves the outer object open.
                                // Each branch below appends exactly one closing brace for it. A
                                // text-only message ends as
                                // {"welcome_code":"w","text":{"content":"hi"}}.
                                json = "{\"welcome_code\":\"" + welcode + "\",\"text\":{\"content\":\"" + HttpUtility.JavaScriptStringEncode(drwel["SENDMSG"].ToString()) + "\"}";
                                if (Func.ConvertInt(drwel["push_page"]) == 1)//小程序
                                {
                                    try {
                                        // The right-hand side is built in full before the append.
                                        // If GetMediaByCorp throws, json is unchanged, and the
                                        // catch closes it as a valid text-only message.
                                        json += ",\"miniprogram\":{\"title\":\"" + HttpUtility.JavaScriptStringEncode(drwel["title"].ToString()) + "\",\"pic_media_id\":\"" + GetMediaByCorp(cp, drwel["url"]) + "\",\"appid\":\"" + drwel["appid"] + "\",\"page\":\"" + drwel["page"] + "\"}}";
                                    } catch (Exception ex)
                                    {
                                       json += "}";
                                       log.WarnFormat("GetMediaByCorp = {0} \r\nERP后台的微商城设置-需要上传背景图\r\n{1}", cp2code[0], ex.Message);
                                    }                             
                                } else json += "}";
                                               
                                // The greeting is sent with the corp token from GetTokenByCorp,
                                // not the type 2 token used for the contact fetch.
                                JsonData welcomeResult = route.PostQy("externalcontact/send_welcome_msg", GetTokenByCorp(cp), json);

                                if (route.QySuccess(welcomeResult))
                                {
                                    // iswelcome is set only after the API accepts the greeting, so
                                    // a failed send leaves the row unmarked.
                                    p.ExecuteNonQueryStr("update crmfriend set iswelcome=1 where id=:1", cust);

                                }
                                else log.WarnFormat("send_welcome_msg = {0} empid={1}\r\n请求：{2}\r\n返回：{3}", cp2code[0], empid, json, JsonMapper.ToJson(welcomeResult));
                            }
                            catch (Exception ex)
                            {
                                // A failure while storing or greeting is logged with the event and
                                // the contact data. The event is still acknowledged.
                                log.WarnFormat("crm_friendadd = {0} empid={1}\r\n请求：{2}\r\n返回：{3}\r\n{4}", cp2code[0], empid, xml.OuterXml, JsonMapper.ToJson(result), ex.Message);
                            }
                        }
                    }
                    else log.WarnFormat("externalcontact/get = {0} empid={1}\r\n请求：{2}\r\n返回：{3}", cp2code[0], empid, xml.OuterXml, JsonMapper.ToJson(result));
                   
                    break;
                case "del_follow_user"://删除跟进成员-企业微信变化时触发
                    // Both deletions go through crm_frienddel with the flattened XML. Flag 0 only
                    // records the removal of a follow-up member.
                    p.ExecuteScalar("crm_frienddel", ChangeXml(xml), 0); //无论是否需要禁用 都要更新日志表
                    break;
                case "del_external_contact"://删除外部联系人-企业微信变化时触发
                    // Flag 1 may return a user id. When it does, that member is disabled through
                    // user/update with the type 1 token.
                    cust = p.ExecuteScalar("crm_frienddel", ChangeXml(xml), 1); //无论是否需要禁用 都要更新日志表
                    if (!Func.IsNull(cust))
                    {
                        JsonData jsonin = new JsonData();
                        jsonin["userid"] = cust;
                        jsonin["enable"] = 0;//禁用
                        JsonData updateResult = route.PostQy("user/update", Func.GetQyToken(p, cp2code[0], 1), jsonin);
                        if (!route.QySuccess(updateResult))
                             log.Warn("user/update = " + JsonMapper.ToJson(updateResult));
                    }
                    break;
            }
        }
        public static string GetTokenByCorp(string corpid)
        {
            return route.GetTokenByCorp(corpid);
        }
        public static Normetro.Frame.Common.HttpProvider GetDB(string ccode)
        {
            return routewdg.GetDB(ccode);
        }
        /// <summary>
        /// The media id for each corp is cached under "&lt;corpid&gt;_Corp2Media" with the value
        /// 2880, so the image is uploaded only when the key is absent. If the upload returns no
        /// media_id, nothing is cached and the next call tries again. An empty path from
        /// ImgSaveLocal makes UploadFile throw, and change_external_contact catches that and falls
        /// back to a text-only greeting.
        /// </summary>
        public static string GetMediaByCorp(string corpid, object url)
        {
            string key = corpid + "_Corp2Media";
            if (!RedisHelper.Exists(key))
            {
                string filepath = ImgSaveLocal(corpid, url.ToString());
                string qyurl = route.QyApi + "/cgi-bin/media/upload?access_token=" + GetTokenByCorp(corpid) + "&type=image";
                System.Net.WebClient WUpload = new System.Net.WebClient { Credentials = System.Net.CredentialCache.DefaultCredentials };
                WUpload.Headers.Add("Content-Type", "application/form-data");
                WUpload.QueryString["fname"] = filepath;
                byte[] result = WUpload.UploadFile(new Uri(qyurl), "POST", filepath);//返回类型
                string res = System.Text.Encoding.UTF8.GetString(result);
                JsonData resultjd = JsonMapper.ToObject(res);
                if (Func.HasJsonVal(resultjd, "media_id")) RedisHelper.Add(key, resultjd["media_id"].ToString(), 2880);
                else log.Warn("GetMediaByCorp = " + res);
            }
            return RedisHelper.GetStr(key);
        }
        /// <summary>
        /// Downloads the image and saves it as &lt;root&gt;\Server\&lt;corpid&gt;.png, replacing
        /// the corp's previous file. It returns an empty string when the request throws or the
        /// status is not OK.
        /// </summary>
        public static string ImgSaveLocal(string corpid, string url)
        {
            System.Net.HttpWebResponse webResponse = null;
            string filepath = string.Empty;
            System.Net.WebRequest webRequest = null;
            try
            {

                webRequest = System.Net.WebRequest.Create(url);
                webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();
            }
            catch (Exception ex) 
            {
                log.Warn("ImgSaveLocal = " + corpid + " url = " + url + " 异常：" + ex.ToString());
                return filepath;
            }
            if (webResponse.StatusCode.ToString() != ("OK")) {
                webResponse.Close();
                return filepath;
            }
            
            // The image is decoded before the response is closed, and then re-encoded as PNG
            // whatever its source format.
            System.Drawing.Image headImage = System.Drawing.Image.FromStream(webResponse.GetResponseStream());
            webResponse.Close();
            string rootpath = route.GetRootPath(null);
            filepath = string.Format("{0}\\Server\\{1}.png", rootpath, corpid);
            Func.CreateDir(filepath);
            Func.FileDelete(filepath);
            using (FileStream fs = File.Create(filepath)) headImage.Save(fs, System.Drawing.Imaging.ImageFormat.Png);
            headImage.Dispose();
            return filepath;
        }
        /// <summary>
        /// 通讯录事件
        /// </summary>
        /// <param name="xml"></param>
        public void change_contact(XmlDocument xml)
        {
            // Only update_user with Status 1 changes anything: it sets qystatus=1 on the matching
            // employee. create_user and delete_user are accepted and ignored.
            string cp = route.GetCorpId(GetXmlStr(xml, "AuthCorpId"), "change_contact", xml);
            // 成员UserID变更前的值
            string FromUserName = GetXmlStr(xml, "UserID");
            string openid = GetXmlStr(xml, "OpenUserID");
            string ChangeType = GetXmlStr(xml, "ChangeType");
            switch (ChangeType)
            {
                case "create_user":  //创建成员不用处理
                    break;
                case "update_user":  // 变更信息

                    //Status	1	0表示未关注，1表示已关注，2表示已冻结
                    if (GetXmlInt(xml, "Status") == 1)//关注
                    {
                        string[] cp2code = route.GetCodeByCorp(cp);
                        Normetro.Frame.Common.HttpProvider p = GetDB(cp2code[0]);
                        string empid = routewdg.GetUserId(p, cp, cp2code[1], FromUserName);
                        p.ExecuteNonQueryStr("update defemp set qystatus=1 where id=:1", empid);
                    }
                    break;
                case "delete_user":  //禁用成员
                    break;
            }
        }
        //取消授权
        public void cancel_auth(XmlDocument xml)
        {
            // Drops both cached values for the corp, so later token requests cannot reuse them,
            // and clears the permanent code in CRMCONFIG for the corp's cid.
            string cp = route.GetCorpId(GetXmlStr(xml, "AuthCorpId"), "cancel_auth",xml);
            RedisHelper.Remove(cp + "_Corp2PCode");
            RedisHelper.Remove(cp + "_Corp2Token");
            string[] cp2code = route.GetCodeByCorp(cp);
            GetDB(cp2code[0]).ExecuteNonQueryStr("update CRMCONFIG set pcode=null where cid=:1", new object[] { cp2code[1] });
        }
        /// <summary>
        /// 授权成功通知 保存永久授权码 access_token 和 redis记录映射
        /// </summary>
        /// <param name="xml"></param>
        public void create_auth(XmlDocument xml)
        {
            // Exchanges the AuthCode for a permanent code using the suite token. A failed call, or
            // a reply without permanent_code, is only logged.
            log.Debug("get_permanent_code 开始："+ xml.InnerXml);
            string data = "{\"auth_code\":\"" +GetXmlStr(xml, "AuthCode") +"\"}";
            JsonData result = route.PostQy("service/get_permanent_code?suite_access_token=" + route.GetSuiteToken(),null, data);
            if (route.QySuccess(result) && Func.HasJsonVal(result, "permanent_code"))
            {
                log.Debug("get_permanent_code 成功：" + JsonMapper.ToJson(result));
                string pcode = result["permanent_code"].ToString();
                string corpid = route.GetCorpId(result["auth_corp_info"]["corpid"].ToString(), "create_auth", result);
                // Only the first agent in auth_info is stored.
                string agentid = result["auth_info"]["agent"][0]["agentid"].ToString();
                string[] cp2code = route.GetCodeByCorp(corpid);
                GetDB(cp2code[0]).ExecuteNonQueryStr("update CRMCONFIG set pcode=:1,agentid=:2 where cid=:3", new object[] { pcode, agentid, cp2code[1] });
                RedisHelper.Add(corpid + "_Corp2PCode", pcode);
                // The token's lifetime is expires_in divided by 60, so 7200 seconds becomes 120.
                // The permanent code is cached without a lifetime argument.
                RedisHelper.Add(corpid + "_Corp2Token", result["access_token"].ToString(), Func.ConvertInt(result["expires_in"].ToString()) / 60);
            } else log.Warn("get_permanent_code：失败" + JsonMapper.ToJson(result));
        }
        public void suite_ticket(XmlDocument xml)
        {
            string SuiteTicket = GetXmlStr(xml, "SuiteTicket");
            string key = "Suite_" + sSuiteID + "_Token";
            string key2 = "Suite_" + sSuiteID + "_Time";
            // "_Time" holds the moment a refresh is due, and tickets pushed before then reuse the
            // cached suite token. The due time is set 15 minutes before expiry: expires_in 7200
            // gives now plus 6300 seconds.
            if (!RedisHelper.Exists(key2) || DateTime.Now > RedisHelper.Get<DateTime>(key2))
            {
                string data = "{\"suite_id\":\"" + sSuiteID + "\",\"suite_secret\":\"" + sSuite_Secret + "\",\"suite_ticket\":\"" + SuiteTicket + "\"}";
                JsonData result = route.PostQy("service/get_suite_token", "", data);
                if (route.QySuccess(result) && Func.HasJsonVal(result, "suite_access_token"))
                {
                    RedisHelper.Add(key, result["suite_access_token"].ToString());
                    RedisHelper.Add(key2, DateTime.Now.AddSeconds(Func.ConvertInt(result["expires_in"]) - 15 * 60));
                }
                else log.Warn("get_suite_token = " + JsonMapper.ToJson(result));
            }
        }
        /// <summary>
        /// Missing or non-numeric values are converted by Func.ConvertInt.
        /// </summary>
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
        /// <summary>
        /// Writes the JSON to the current request's response, which is reached through
        /// HttpContext.Current instead of a passed context.
        /// </summary>
        public void ResponseJson(JsonData jsout)
        {
            HttpContext.Current.Response.ContentType = "application/json";
            HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
        }
       
        /// <summary>
        /// Returning false gives each request a new handler instance. The static settings and Redis
        /// state are shared between them regardless.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
