using System.Xml;
using LitJson;

namespace Normetro.Frame.Common
{
    public static partial class Func
    {
        /// <summary>JSON text as the request XML (see JSON2XML(JsonData)).</summary>
        public static XmlDocument JSON2XML(string json, bool tolow = false) => JSON2XML(JsonMapper.ToObject(json), tolow);
    }
}
