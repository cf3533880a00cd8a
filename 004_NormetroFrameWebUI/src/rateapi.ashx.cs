/*
 * Writes an exchange rate as plain text for the from request value. It writes the reason text when
 * RateApi reports a non-zero error_code, and otherwise the exchange value of the first result.
 * Without from, the response stays empty.
 */
using System.Linq;
using System.Web;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// rateapi 的摘要说明
    /// </summary>
    public class rateapi : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            string from = context.Request["from"];
            if (!string.IsNullOrEmpty(from))
            {
                Common.RateResult result = Common.RateApi.GetRate(from);

                if (result.error_code != 0)
                    HttpContext.Current.Response.Write(result.reason);
                else
                    HttpContext.Current.Response.Write((result.result[0].exchange).ToString());
            }
               
        }

        /// <summary>
        /// Returning false keeps ASP.NET from reusing this handler instance for other requests.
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
