/*
 * Serves the WeChat callback URL. A GET is answered by CheckToken, which rebuilds the request
 * signature and echoes echostr when it matches. A POST must pass the same check. Its UTF-8 body is
 * then parsed into a WxXml, and the flattened form goes to the WXVIPEvent_ADD procedure, whose
 * result is written back as text/xml. ProcessRequest reads the request itself and only logs
 * exceptions through Func.WriteLog.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using Normetro.Frame.Common;
using System.Text;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// 微信url部署自动回复,用于接收微信发送的post和自动回复
    /// </summary>
    public class WXUrl : System.Web.UI.Page
    {
        public IDataProvider DB { get { return APIFunc.DB; } }

        /// <summary>
        /// URL验证和接收Post数据处理
        /// </summary>
        public override void ProcessRequest(System.Web.HttpContext context)
        {
            try
            {
                // Method names are upper-cased before comparing, so the check ignores case; any
                // other method gets no reply content.
                if (context.Request.HttpMethod.ToUpper() == "POST")
                {
                    //post方法 接收请求                    
                    if (!CheckToken()) return;
                    //流方式接收
                    Stream stream = context.Request.InputStream;
                    Byte[] postBytes = new Byte[stream.Length];
                    stream.Read(postBytes, 0, (int)stream.Length);
                    //获取微信请求构造的XML           
                    string requestStr = Encoding.UTF8.GetString(postBytes);
                    // WxXml throws when a required node is missing or CreateTime is not an
                    // integer; the catch below only logs it.
                    WxXml wx = new WxXml(requestStr);
                    //用存储过程自动生成会员信息
                    object respXML = DB.ExecuteScalar("WXVIPEvent_ADD", wx.ToString());
                    // A result that Func.IsNull treats as empty leaves the reply without XML.
                    if (!Func.IsNull(respXML))
                    {
                        System.Web.HttpContext.Current.Response.ContentType = "text/xml";
                        System.Web.HttpContext.Current.Response.Write(respXML);
                    }
                }
                else if (context.Request.HttpMethod.ToUpper() == "GET")
                {
                    //get方式 用于配置微信URL 进行token验证
                    CheckToken();
                }
            }
            catch (Exception ex)
            {
                Func.WriteLog("\r\n" + ex.Message);
            }
        }

        protected  void Page_Load(object sender, EventArgs e)
        {
            //微信接口开发模式是先配置然后校验成功后开启接口权限
            if (Request.HttpMethod.ToUpper() == "POST")
            {
                //post方法 接收请求
                ProcessPost();
            }
            else if (Request.HttpMethod.ToUpper() == "GET")
            {
                //get方式 用于配置微信URL 进行token验证
                CheckToken();
            }
        }



        private void ProcessPost()
        {
            //signature微信加密签名，timestamp时间戳，nonce随机数，openid用户唯一身份标识
            string signature = Request.QueryString["signature"];
            string timestamp = Request.QueryString["timestamp"];
            string nonce = Request.QueryString["nonce"];
            string fromUserName = Request.QueryString["openid"];

            string respContent = "";
            try
            {
                //流方式接收
                Stream stream = Request.InputStream;
                Byte[] postBytes = new Byte[stream.Length];
                stream.Read(postBytes, 0, (int)stream.Length);
                //获取微信请求构造的XML           
                respContent = Encoding.UTF8.GetString(postBytes);
                //响应消息
                string respXML = "";
                //响应xml
                Response.ContentEncoding = System.Text.Encoding.UTF8;
                Response.ContentType = "text/xml";
                Response.Write(respXML);
            }
            catch (Exception ex)
            {
                Response.ContentEncoding = System.Text.Encoding.UTF8;
                Response.ContentType = "text/html";
                Response.Write(ex.Message);
            }
        }

        /// <summary>
        /// Checks the WeChat URL signature by sorting token, timestamp and nonce, joining them,
        /// hashing with SHA-1 and comparing the lower-case hex with the signature query value.
        /// Example: token abc, timestamp 1400000000 and nonce 987 sort to 1400000000, 987, abc, so
        /// 1400000000987abc is hashed. On mismatch it returns false without writing; on a match it
        /// writes echostr as text/plain and returns true.
        /// </summary>
        private bool CheckToken()
        {
            // Falls back to a built-in token when the WXToken app setting is absent.
            string Token = System.Configuration.ConfigurationManager.AppSettings["WXToken"] ?? "123456";
            string signature = System.Web.HttpContext.Current.Request.QueryString["signature"];
            string timestamp = System.Web.HttpContext.Current.Request.QueryString["timestamp"];
            string nonce = System.Web.HttpContext.Current.Request.QueryString["nonce"];
            string echoStr = System.Web.HttpContext.Current.Request.QueryString["echostr"];
            string[] ArrTmp = { Token, timestamp, nonce };
            // Array.Sort uses the default culture-aware string comparison; a missing query value
            // is null, sorts first and joins as an empty string.
            Array.Sort(ArrTmp);     //字典排序
            string tmpStr = string.Join("", ArrTmp);
            // HashPasswordForStoringInConfigFile returns upper-case hex, hence the ToLower before
            // comparing.
            tmpStr = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(tmpStr, "SHA1");
            tmpStr = tmpStr.ToLower();
            if (tmpStr != signature) return false;
            //输出echostr
            System.Web.HttpContext.Current.Response.ContentType = "text/plain";
            System.Web.HttpContext.Current.Response.Write(HttpUtility.HtmlEncode(echoStr));
            return true;
        }

    }
}
