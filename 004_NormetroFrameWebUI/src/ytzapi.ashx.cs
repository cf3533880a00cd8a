/*
 * Receives a form-encoded POST and takes the XML from the logistics_interface value, keeping only
 * the part before "&data_digest=". It URL-decodes that text as GBK, parses it and hands the
 * document to the "ytzapi" procedure under CID. Both the success and the failure path go through
 * ResponseJson, which writes the serialized Response and records request and response with
 * APILOG_ADD2.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Xml;
using Normetro.Frame.Common;
using System.IO;
using System.Text;


namespace Normetro.Frame.WebUI
{
    public class ytzapi : IHttpHandler
    {
        static int CID = 323;

        public void ProcessRequest(HttpContext context)
        {
            string req = "";
            Response ret = new Response();

            try
            {
                StreamReader reader = new StreamReader(context.Request.InputStream);
                req = reader.ReadToEnd();
                reader.Close();

                req = req.Replace("logistics_interface=", "");

                int xmlend = req.IndexOf("&data_digest=");
                // When the marker is missing, the whole remaining body is treated as the payload.
                if (xmlend > 0) req = req.Substring(0, xmlend);

                req = System.Web.HttpUtility.UrlDecode(req, System.Text.Encoding.GetEncoding("GBK"));

                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities named in the payload are not
                // fetched while parsing.
                doc.XmlResolver = null;
                doc.LoadXml(req);

                DB.ExecuteNonQuery("ytzapi", CID, doc);
                ret.success = true;

                ResponseJson(req, ret);
            }
            catch (Exception ex)
            {
                ret.success = false;
                // On failure, req holds whatever stage the text had reached, possibly still
                // encoded, and that is what gets logged.
                ret.reason = ex.GetErrMsg();

                ResponseJson(req, ret);
            }
        }


        /// <summary>
        /// 处理返回JSON数据
        /// </summary>
        /// <param name="ret"></param>
        public void ResponseJson(string req,Response ret)
        {
            try
            {
                string resp = Func.Serialize(ret);

                HttpContext.Current.Response.ContentType = "application/xml";
                HttpContext.Current.Response.Write(resp);

                DB.ExecuteNonQuery("APILOG_ADD2", CID, req,resp);
            }
            catch (Exception ex)
            {
               ex.ToString();
            }
        }

        public bool IsReusable
        {
            get
            {
                // Returns false, so a new handler instance is used for each request.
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


    public class Response
    {
        public bool success;
        public string reason;
    }


}
