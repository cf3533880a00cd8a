/*
 * Runs Douyin coupon calls. Prepare sends a signed GET with the given query, and verify and cancel
 * POST the dictionary as JSON. Each method first calls DouyinHttpHelper.GetAppToken, which
 * requests a fresh token. The raw response text is returned, and any failure, including an empty
 * token, is rethrown as a plain Exception with a fixed prefix and the original error text.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DYGroupBuyApi
{ 
    public class DYVerify
    {
        /// <summary>
        /// These endpoint URLs end with '/' and are built from the DouyinOpenApi setting, or from
        /// the default host when that setting is absent.
        /// </summary>
        static string verifyUrl = (System.Configuration.ConfigurationManager.AppSettings["DouyinOpenApi"] ?? "https://open.douyin.com") + "/goodlife/v1/fulfilment/certificate/verify/";
        static string parpareUrl = (System.Configuration.ConfigurationManager.AppSettings["DouyinOpenApi"] ?? "https://open.douyin.com") + "/goodlife/v1/fulfilment/certificate/prepare/";
        static string cancelUrl = (System.Configuration.ConfigurationManager.AppSettings["DouyinOpenApi"] ?? "https://open.douyin.com") + "/goodlife/v1/fulfilment/certificate/cancel/";
        public static string parpareVerify(Dictionary<string, string> parpares)
        {
            try
            {
                string strMsg = "";
                // GetAppToken returns whatever accessToken holds, unless an exception occurred, in
                // which case it returns an empty string. After a non-zero error_code, the call
                // still goes ahead with a token stored earlier; only when none exists does the
                // empty check fail and strMsg get thrown.
                string strToken= DouyinHttpHelper.GetAppToken(ref strMsg);
                if(!string.IsNullOrEmpty(strToken))
                {
                    return DouyinHttpHelper.HttpGet(parpareUrl,parpares);
                }
                else
                {
                    throw new Exception(strMsg);
                }
            }
            catch (Exception ex)
            {
                // ex.ToString() puts the type, message and stack trace of the original error into
                // the new message.
                throw new Exception("抖音团购券校验核销异常："+ex.ToString());        
            }
        }
        /// <summary>
        /// 抖音券核销
        /// </summary>
        /// <param name="verify"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static string GetVerify(Dictionary<string, object> verify) {

            try
            {
                string strMsg = "";
                string strToken = DouyinHttpHelper.GetAppToken(ref strMsg);
                if (!string.IsNullOrEmpty(strToken))
                {
                    return DouyinHttpHelper.HttpPost(verifyUrl, JsonConvert.SerializeObject(verify));
                }
                else
                {
                    throw new Exception(strMsg);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("抖音团购券核销失败："+ ex.ToString());
            }
         
        }

        /// <summary>
        /// 抖音券撤销核销
        /// </summary>
        /// <param name="cancel"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static string  VerifyRefund(Dictionary<string, string> cancel)
        {
            try
            {
                string strMsg = "";
                string strToken = DouyinHttpHelper.GetAppToken(ref strMsg);
                if (!string.IsNullOrEmpty(strToken))
                {
                    return DouyinHttpHelper.HttpPost(cancelUrl, JsonConvert.SerializeObject(cancel));
                }
                else
                {
                    throw new Exception(strMsg);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("撤回抖音团购券失败：" + ex.ToString());
            }

        }
    }
}
