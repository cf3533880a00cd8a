/*
 * Endpoint for OMS requests. ProcessRequest takes JSON from the body, or the URL-decoded query
 * string when the body is empty. With api=door it wraps the raw text for the RFID_Door procedure.
 * Otherwise it stamps ccode into the JSON and converts it to XML for API_OMSlock; when that
 * returns a positive document id for an oms or wbm_notice document, it passes the id to
 * Builder.Invoke. Replies are LitJson objects with code and msg.
 */
using System;
using System.Xml;
using System.Web;
using System.Web.Configuration;
using System.IO;
using Normetro.Frame.Common;
using log4net;
using System.Collections.Generic;
using Normetro.Frame;
using Normetro.Frame.WinUI;
using LitJson;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// OMS对接接口，供OMS请求门锁
    /// </summary>
    public class omsapi : IHttpHandler
    {
        /// <summary>
        /// The logger is requested for the wscapi type, so entries share that category.
        /// </summary>
        public static readonly ILog log = log4net.LogManager.GetLogger(typeof(wscapi));

        /// <summary>
        /// 处理请求
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            JsonData jsout = new JsonData();
            string req = "";

            try
            {
                StreamReader sr = new StreamReader(context.Request.InputStream);
                req = sr.ReadToEnd();
                if (req == null || req.Length == 0)
                {
                    // Falls back to the whole query string as the request text, URL-decoded below.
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
                // The door branch sends req as is, without parsing, and answers code 0 whether or
                // not the procedure succeeds; result tells the two apart.
                if (context.Request["api"] == "door") //门禁，旧RFID接口，将被兼容
                {
                    // Example: ccode A1 and body [1,2] give {"ccode":"A1", "data":[1,2]}.
                    String xmldata = "{\"ccode\":\"" + context.Request["ccode"] + "\", \"data\":" + req + "}";
                    try
                    {
                        DB.ExecuteNonQuery("RFID_Door", Func.JSON2XML(xmldata));
                        jsout["code"] = 0;
                        jsout["result"] = true;
                    }
                    catch (Exception ex)
                    {
                        jsout["code"] = 0;
                        jsout["result"] = false;
                        jsout["msg"] = Func.GetErrMsg(ex);
                    }
                    ResponseJson(jsout);
                    return;
                }

                JsonData jsdata = JsonMapper.ToObject(req);
                // ccode from the query or form overrides any ccode in the body, and req is
                // re-serialized so the logs show the merged request.
                jsdata["ccode"] = context.Request["ccode"];
                req = jsdata.ToJson();

                log.Debug("omsaipi 请求：" + req);

                XmlDocument xmlin = Func.JSON2XML(jsdata);

                jsout["code"] = "0";
                // The success code is the string "0"; the outer catch uses the number 999.
                jsout["msg"] = DB.ExecuteScalar("API_OMSlock", xmlin);
                try
                {
                    // A result not above 0 after Func.ConvertInt skips the push. Failures here,
                    // such as a missing data.doc_type, are only logged and the reply still goes
                    // out.
                    int docid = Func.ConvertInt(jsout["msg"].ToString());
                    if (docid > 0)
                    {
                        List<String> list = new List<string> { "oms", "wbm_notice" };
                        string doctype = jsdata["data"]["doc_type"].ToString();
                        string doccode = jsdata["data"]["doc_code"].ToString();
                        if (list.Contains(doctype))
                        {
                            //推送队列
                            Builder.Invoke("OMS.OMS,almeRenBJ", "API", docid, DB, doctype, doccode);
                            log.Warn("oms 抓单成功：" + doctype + " " + doccode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("oms 抓单异常：" + ex.ToString() + "\r\n请求数据：" + req);
                }
                
                ResponseJson(jsout);
            }
            catch (Exception e)
            {
                log.Warn("omsaipi 接口异常：" + e.Message + "\r\n请求数据：" + req);
                jsout["code"] = 999;
                jsout["msg"] = Func.GetErrMsg(e);
                ResponseJson(jsout);
            }
        }

        public void ResponseJson(JsonData jsout, Boolean islog = false)
        {
            // The reply is logged only when islog is true.
            if (islog) log.Debug("omsaipi 返回：" + jsout.ToJson());
            System.Web.HttpContext.Current.Response.ContentType = "application/json";
            System.Web.HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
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
