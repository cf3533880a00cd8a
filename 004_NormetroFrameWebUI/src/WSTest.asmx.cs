/*
 * Provides a SOAP web service with a fixed greeting method and a processdata method. processdata
 * takes credentials, a command id and parameters, and answers through ref parameters.
 */
using System.Web;
using System.Web.Services;

namespace Normetro.Frame.WebUI
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class WSTest : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        /// <summary>
        /// 跨域webservices处理
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">口令</param>
        /// <param name="cmdid">调用指令id</param>
        /// <param name="inputpara">调用命令参数</param>
        /// <param name="refoutputpara">输出参数</param>
        /// <param name="refreturn">1-成功 0-失败</param>
        /// <param name="referrormsg">返回错误消息</param>
        [WebMethod]
        public void processdata(string username, string password, string cmdid, string inputpara, ref string refoutputpara, ref int refreturn, ref string referrormsg)
        {
            // The inputs are not read. The call reports status 1 with a success message, and
            // refoutputpara keeps the value the caller sent.
            refreturn = 1;
            referrormsg = "成功";
        }

    }
}
