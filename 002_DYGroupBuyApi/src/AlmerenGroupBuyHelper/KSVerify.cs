/*
 * Runs Kuaishou coupon calls. Each public method first calls KSHttpHelper.GetAppToken to load the
 * shared credentials and token. It then sends a signed GET to the prepare endpoint, or a JSON POST
 * to the verify or cancel endpoint, and returns the raw response text. Any failure is rethrown as
 * a plain Exception whose message is a fixed prefix plus the full text of the original error.
 */
using Microsoft.SqlServer.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace AlmerenGroupBuyHelper
{
    public class KSVerify
    {
        /// <summary>
        /// Each endpoint joins the KuaishouOpenApi app setting, or the default host when that
        /// setting is absent, with a fixed path. These values are read once, when the class is
        /// first used.
        /// </summary>
        static string verifyUrl = (System.Configuration.ConfigurationManager.AppSettings["KuaishouOpenApi"] ?? "https://lbs-open.kuaishou.com") + "/goodlife/v1/fulfilment/certificate/verify";
        static string parpareUrl = (System.Configuration.ConfigurationManager.AppSettings["KuaishouOpenApi"] ?? "https://lbs-open.kuaishou.com") + "/goodlife/v1/fulfilment/certificate/prepare";
        static string cancelUrl = (System.Configuration.ConfigurationManager.AppSettings["KuaishouOpenApi"] ?? "https://lbs-open.kuaishou.com") + "/goodlife/v1/fulfilment/certificate/cancel";
        public static string parpareVerify(Dictionary<string, string> parpares)
        {
            try
            {
                string strMsg = "";
                string strToken = KSHttpHelper.GetAppToken(ref strMsg);
                if (!string.IsNullOrEmpty(strToken))
                {
                    // The dictionary becomes the query string, and the GET helper adds the
                    // timestamp and signature headers.
                    return KSHttpHelper.HttpGet(parpareUrl, parpares);
                }
                else
                {
                    throw new Exception(strMsg);
                }
            }
            catch (Exception ex)
            {
                // The new exception carries the inner error only as text from ToString, not as
                // InnerException, so callers cannot catch the original type. An exception thrown
                // inside the try is wrapped the same way.
                throw new Exception("抖音团购券校验核销异常：" + ex.ToString());
            }
        }
        /// <summary>
        /// 快手券核销
        /// </summary>
        /// <param name="verify"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static string GetVerify(Dictionary<string, object> verify)
        {

            try
            {
                string strMsg = "";
                string strToken = KSHttpHelper.GetAppToken(ref strMsg);
                if (!string.IsNullOrEmpty(strToken))
                {
                    // Newtonsoft serializes the dictionary as a flat JSON object whose keys are
                    // the dictionary keys.
                    return KSHttpHelper.HttpPost(verifyUrl, JsonConvert.SerializeObject(verify));
                }
                else
                {
                    throw new Exception("抖音团购券获取token为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("抖音团购券核销失败：" + ex.ToString());
            }

        }

        /// <summary>
        /// 快手券撤销核销
        /// </summary>
        /// <param name="cancel"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static string VerifyRefund(Dictionary<string, string> cancel)
        {
            try
            {
                string strMsg = "";
                string strToken = KSHttpHelper.GetAppToken(ref strMsg);
                if (!string.IsNullOrEmpty(strToken))
                {
                    return KSHttpHelper.HttpPost(cancelUrl, JsonConvert.SerializeObject(cancel));
                }
                else
                {
                    throw new Exception("快手团购券获取token为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("撤回抖音团购券失败：" + ex.ToString());
            }

        }
    }
}
