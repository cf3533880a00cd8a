using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// One company's official account (sysparm 3600 APPID, 3601 secret; no company: the site's CID): the web OAuth of
    /// the member site, its SMS gateway (sysparm 3602) and the member site's JSON answers.
    /// </summary>
    public partial class WXHelper
    {
        private readonly string secret;

        public WXHelper(string cid)
        {
            CID = Func.ConvertInt(cid.IsNull() ? ConfigurationManager.AppSettings["CID"] : cid);
            AppId = APIFunc.DB.GetSysVar(3600, CID);
            secret = APIFunc.DB.GetSysVar(3601, CID);
        }

        public string AppId { get; }
        public int CID { get; }

        /// <summary>sns/oauth2/access_token: the code of the OAuth redirect for the user's openid and web token.</summary>
        public wx_authtoken GetAuthToken(string code) =>
            Get<wx_authtoken>("/sns/oauth2/access_token?appid={0}&secret={1}&code={2}&grant_type=authorization_code", AppId, secret, code);

        /// <summary>sns/userinfo: the user's nickname and openid (an empty openid when the token is not valid).</summary>
        public wx_authuser GetAuthUser(wx_authtoken tok) =>
            Get<wx_authuser>("/sns/userinfo?access_token={0}&openid={1}&lang=zh_CN", tok.access_token, tok.openid);

        private static T Get<T>(string path, params object[] args) =>
            JsonConvert.DeserializeObject<T>(GetWXJson(WeChatApi + path, System.Array.ConvertAll(args, a => (object)WebUtility.UrlEncode(a.ConvertStr()))));

        public static string GetSmsUrl(int cid) => APIFunc.DB.GetSysVar(3602, cid);

        public static string GetJsonStr(Dictionary<string, string> jsonDict) => JsonConvert.SerializeObject(jsonDict);
    }

    public class wx_authtoken
    {
        public string access_token;
        public string openid;
    }

    public class wx_authuser
    {
        public string openid;
        public string nickname;
    }
}
