using System.Web;
using System.Xml;

namespace Normetro.Frame.Common
{
    public static partial class APIFunc
    {
        /// <summary>The text of the request's field, "" when it is missing.</summary>
        public static string GetXmlStr2(XmlDocument xml, string key) => GetXmlStr(xml, key);

        /// <summary>The caller's address.</summary>
        public static string GetIP() => HttpContext.Current.Request.UserHostAddress;
    }
}
