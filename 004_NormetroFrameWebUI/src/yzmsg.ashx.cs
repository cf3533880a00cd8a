/*
 * Accepts pushed JSON messages, checks each signature against the secret stored for its client_id
 * and stores verified ones through the yzmsg_add procedure. Every answer is JSON with a code of 0
 * or -1. A request whose raw URL contains yzmsg.ashx?code= is instead recorded whole through
 * yzmsg_addcode and ended with no body written.
 */
using Normetro.Frame.Common;
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Web;

namespace Normetro.Frame.WebUI
{
    public class yzmsg : IHttpHandler
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(yzmsg));
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                System.IO.StreamReader stream = new System.IO.StreamReader(context.Request.InputStream);
                string parm = stream.ReadToEnd();
                stream.Close();
                string rawurl = Func.ConvertStr(context.Request.RawUrl);
                if (rawurl.Contains("yzmsg.ashx?code="))
                {
                    DB.ExecuteNonQuery("yzmsg_addcode",rawurl);
                    System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    return;
                }

                int ret = 0;
                string msg = "success";

                // An empty body is answered with code -1 before any database access.
                if (String.IsNullOrEmpty(parm))
                {
                    dynamic testret = new System.Dynamic.ExpandoObject();
                    testret.code = -1;
                    testret.msg = "argument empty or null";
                    System.Web.HttpContext.Current.Response.Write(JsonConvert.SerializeObject(testret));
                    System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    return;
                }

                MsgPushEntity MPush = JsonConvert.DeserializeObject<MsgPushEntity>(parm);
                if (!MPush.test)
                {
                    //通过ClientId & KdtId，定位到这条消息，应该发到哪一个账套
                    try
                    {
                        string secret = DB.ExecuteScalarStr("select appsecret from yz_basein where appid=:1", MPush.client_id);
                        // The expected sign is APIFunc.GenerateSign over client_id, msg and the
                        // secret, concatenated in that order and compared ignoring case. A missing
                        // secret or a mismatch throws, and the inner catch turns that into ret -1,
                        // so nothing is stored.
                        if (Func.IsNull(secret) || !APIFunc.GenerateSign(MPush.client_id + MPush.msg + secret).Equals(MPush.sign, StringComparison.OrdinalIgnoreCase))
                            Func.ThrowExp("sign error " + MPush.client_id);
                        DB.ExecuteNonQuery("yzmsg_add",MPush.client_id, MPush.kdt_id, MPush.id, MPush.type, MPush.msg);
                        ret = 1;
                    }
                    catch (Exception ex)
                    {
                        Func.WriteLog("\r\n" + ex.Message);
                        ret = -1;
                    }
                    msg = ret == -1 ? "error" : "success";
                }
                else
                {
                    // Test pushes skip signature checking and storage and are answered as
                    // successful.
                    ret = 1;
                    msg = "test argument ";
                }

                dynamic ok = new System.Dynamic.ExpandoObject();
                // A positive ret yields code 0 with msg success; otherwise the reply is code -1
                // with msg error.
                ok.code = ret > 0 ? 0 : -1;
                ok.msg = ret > 0 ? "success" : msg;
                System.Web.HttpContext.Current.Response.Write(JsonConvert.SerializeObject(ok));
                System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch (Exception ex)
            {
                Func.WriteLog("\r\n"+ex.Message);
                // Failures outside the inner try, such as a body that is not valid JSON, are
                // answered with code -1 and the exception text.
                System.Web.HttpContext.Current.Response.Write(JsonConvert.SerializeObject(new { code = -1, msg = ex.Message }));
            }
        }
        /// <summary>
        /// Newtonsoft maps the push's JSON properties onto these public fields by name; this
        /// handler reads msg, sign, client_id, kdt_id, id, type and test.
        /// </summary>
        public class MsgPushEntity
        {
            public string msg;
            public int sendCount;
            public int mode;
            public string client_id;
            public long version;
            public string type;
            public string id;
            public string sign;
            public int kdt_id;
            public bool test;
            public string kdt_name;
        }
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Each access returns APIFunc.DB, and every query in this handler goes through it.
        /// </summary>
        public IDataProvider DB
        {
            get
            {
                return APIFunc.DB;
            }
        }
    }
}
