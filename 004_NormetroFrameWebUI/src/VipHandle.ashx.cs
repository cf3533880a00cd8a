/*
 * Serves JSON for member actions: the "action" query value picks one branch, which calls a stored
 * routine with query values and, for most actions, the VIP held in session. Each branch leaves its
 * outcome in message; an empty message means success. Exceptions are turned into the inner
 * exception's message. The reply is a small dictionary with "ret" set to "s" or "e", an optional
 * "msg", and "vippswd" after registration.
 */
using System;
using Normetro.Frame.WinUI;
using Normetro.Frame.Common;
using System.Web;
using System.Web.SessionState;
using System.Collections.Generic;

namespace Normetro.Frame.WebUI
{
    public class VipHandle : IHttpHandler, IRequiresSessionState
    {
        #region Telcom
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";//JSON数据类型
            string cmd = QueryString("action");
            Dictionary<string, string> result = new Dictionary<string, string>();
            IDataProvider DB = APIFunc.DB;
            string message = "";
            try
            {
                // May be null when no member is logged in. Branches that use vip.ID then throw,
                // and the error is caught and returned as the message.
                Vip vip = (Vip)context.Session["LOGINVIP"];
                int cid = QueryString("cid").ConvertInt();
                // 执行会员会话处理

                if (cmd == "VipLogin")
                {
                    string mobile = QueryString("mobil");
                    string pswd = QueryString("vippswd");
                    // The password is encrypted before comparison, and the login result string
                    // becomes the reply message.
                    message = WXBase.VipLogin(cid, null, mobile, pswd.Encrypt());
                }
                else if (cmd == "VipVCode")
                {
                    string checkcode = context.Session["CHECKCODE"].ConvertStr();
                    // The image check code must be exactly four characters and match the posted
                    // one. It is removed on a match, so each code works once.
                    if (checkcode.Length == 4 && checkcode == QueryString("checkcode"))
                    {
                        context.Session.Remove("CHECKCODE");
                        string wechat = QueryString("openid");
                        string mobile = QueryString("mobil");
                        // The routine's result is both the error message and the code to send. A
                        // result with the same prefix as the local mismatch message is returned as
                        // an error. Otherwise the code is sent by SMS and the SMS result becomes
                        // the message.
                        string vcode = message = DB.ExecuteScalar("WXVipVCode", cid, wechat, mobile);
                        if (!message.StartsWith("无效"))
                        {
                            message = Sms_API.SendSMS(WXHelper.GetSmsUrl(cid), mobile, vcode);
                        }
                    }
                    else message = "无效：图片校验码不匹配或已过期。";
                }
                else if (cmd == "VipReg")
                {
                    string vname = QueryString("vipname");
                    string wechat = QueryString("openid");
                    string mobile = QueryString("mobil");
                    string birthday = QueryString("birthday");
                    string vcode = QueryString("vcode");
                    message = DB.ExecuteScalar("WXVipReg2", cid, wechat, mobile, vcode, vname, birthday);
                    // On success, the stored password is read back, decrypted and returned as
                    // "vippswd", and the member is logged in by openid.
                    if (message == "")// 退出前回写登录密码
                    {
                        string pswd =  DB.ExecuteScalarStr("select vippswd from defvip where cid=:1 and mobil=:2", cid, mobile);
                        result.Add("vippswd", pswd.Decrypt());
                        message = WXBase.VipLogin(cid, wechat, null, null);
                    }
                }
                else if (cmd == "VipChagneInfo")
                {
                    string vipId = vip.ID.ToString();
                    string vipname = QueryString("vipname");
                    string birthday = QueryString("birthday");
                    string sex = QueryString("sex");
                    string address = QueryString("address");
                    string cardno = QueryString("cardno");
                    // Branches like this one leave message empty, so they report success unless
                    // the routine throws.
                    DB.ExecuteNonQuery("WXVipChagneInfo", vipId, vipname, birthday, sex, address, cardno);
                }
                else if (cmd == "VipChangePswd")
                {
                    string vipId = vip.ID.ToString();
                    string OrigPass = QueryString("origpass");
                    string DestPass = QueryString("destpass");
                    DB.ExecuteNonQuery("WXVipChangePswd", vipId, OrigPass.Encrypt(), DestPass.Encrypt());
                }
                else if (cmd == "VipSignAdd")
                {
                    message = DB.ExecuteScalar("WXVipSign_Add", vip.ID);
                }
                else if (cmd == "VipOrderAdd")
                {
                    string masterId = QueryString("MasterId");
                    string vipname = QueryString("vipname");
                    string mobile = QueryString("mobil");
                    string billdate = QueryString("billdate");
                    string storeId = QueryString("storeid");
                    string remark = QueryString("remark");
                    // The VIP ID from session is passed with the request values, so the order is
                    // recorded for the logged-in member.
                    DB.ExecuteNonQuery("WXVipOrder_Add", masterId, vip.ID, vipname, mobile, billdate, storeId, remark);
                }
                else if (cmd == "VipOrderEdt")
                {
                    string ordId = QueryString("OrdId");
                    string remark = QueryString("remark");
                    // Both edit and delete pass the VIP ID along with the order ID.
                    DB.ExecuteNonQuery("WXVipOrder_Edt", ordId, remark, vip.ID);
                }
                else if (cmd == "VipOrderDel")
                {
                    string ordId = QueryString("OrdId");
                    DB.ExecuteNonQuery("WXVipOrder_Del", ordId, vip.ID);
                } 
                else if (cmd == "VipExgAdd")
                {
                    string masterId = QueryString("MasterId");
                    string vipname = QueryString("vipname");
                    string mobile = QueryString("mobil");
                    string address = QueryString("address");
                    string remark = QueryString("remark");
                    DB.ExecuteNonQuery("WXVipExg_Add", masterId, vip.ID, vipname, mobile, address, remark);
                }
                else if (cmd == "VipExgEdt")
                {
                    string ordId = QueryString("OrdId");
                    string remark = QueryString("Remark");
                    string remarktag = QueryString("RemarkTag");
                    DB.ExecuteNonQuery("WXVipExg_Edt", ordId, remark, remarktag, vip.ID);
                }
                else if (cmd == "VipExgDel")
                {
                    string ordId = QueryString("OrdId");
                    DB.ExecuteNonQuery("WXVipExg_Del", ordId, vip.ID);
                }
                else if (cmd == "VipExgCashAdd")
                {
                    string p_MasterId = QueryString("p_MasterId");
                    string p_VipId = vip.ID.ToString();
                    string p_MinCnt = QueryString("p_MinCnt");
                    string p_zhjf = QueryString("p_zhjf");
                    string p_dhjf = QueryString("p_dhjf");
                    // Exchange values are passed through as raw query strings.
                    DB.ExecuteNonQuery("WXVipExgCash_Add", p_MasterId, p_VipId, p_MinCnt, p_zhjf, p_dhjf);
                }
            }
            catch (Exception ex) { message = ex.GetInner().Message; }

            // An unknown or missing action matches no branch, leaves message empty, and so returns
            // "s".
            if (message == "") result.Add("ret", "s");
            else
            {

                result.Add("ret", "e");
                // Carriage returns, line feeds and double quotes are stripped so the message fits
                // a quoted JSON string.
                result.Add("msg", message.Replace("\r", "").Replace("\n", "").Replace("\"", ""));// 非纯文本
            }
            context.Response.Write(GetJsonStr(result));
        }

        public bool IsReusable
        {
            get
            {
                // False, so a fresh handler instance serves each request.
                return false;
            }
        }

        protected static string QueryString(string param) { return WXBase.QueryString(param); }

        protected static string GetJsonStr(Dictionary<string, string> jsonDict) { return WXHelper.GetJsonStr(jsonDict); }
        #endregion

    }
}
