using System.Data;

namespace Normetro.Frame.Common
{
    /// <summary>A call of the site's data API (API.ashx, appapi.ashx, appleapi.ashx): its type, the procedure or SQL text, the arguments.</summary>
    public class JsonIn
    {
        public string type;
        public string query;
        public object[] args;
        public int rsts;
        public string token;
    }

    /// <summary>The data API's answer: a scalar, the result sets, or the server's error.</summary>
    public class JsonOut
    {
        public bool success;
        public string scale;
        public DataSet data;
        public string error;

        public JsonOut() { }

        public JsonOut(string scale)
        {
            success = true;
            this.scale = scale;
        }
    }
}
