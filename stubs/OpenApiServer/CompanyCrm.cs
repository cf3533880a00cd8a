// Stands in for the company's CRM (sysparm 4810 + /route.ashx; the sample company's 4810 is <stand-in>/crm.example),
// which relays to WeCom: POST {api, ccode, access_token=ccode, ...}. QYSendMsg and wsc_addcard are kept in memory
// (GET /crm.example/kept?ccode= lists them), wsc_userAdd answers the customer's external_userid, QYJSCODE exchanges a
// code of the WeChat stand-in's wx.login like jscode2session, CLEAR_CRMREDIS answers ok.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class CompanyCrm
    {
        private static readonly List<JObject> Kept = new List<JObject>();

        [Route("/crm.example/route.ashx")]
        static void Route(HttpListenerContext ctx)
        {
            JObject q = JObject.Parse(Program.Body(ctx));
            string ccode = (string)q["ccode"], api = (string)q["api"];
            var ok = new JObject { ["errcode"] = 0, ["errmsg"] = "ok" };
            if (string.IsNullOrEmpty(ccode) || (string)q["access_token"] != ccode)
                ok = new JObject { ["errcode"] = 40001, ["errmsg"] = "invalid access_token" };
            else if (api == "QYSendMsg" || api == "wsc_addcard")
                lock (Kept) { Kept.Add(q); ok["id"] = Kept.Count; }
            else if (api == "wsc_userAdd" && !string.IsNullOrEmpty((string)q["openid"]))
                ok["external_userid"] = "wm" + ((string)q["unionid"] ?? (string)q["openid"]);
            else if (api == "QYJSCODE")
                ok = JObject.Parse(WeChat.Session(WeChat.TakeCode((string)q["query"], null)));
            else if (api != "CLEAR_CRMREDIS")
                ok = new JObject { ["errcode"] = 40058, ["errmsg"] = "unknown api " + api };
            Program.Reply(ctx, ok.ToString());
        }

        [Route("/crm.example/kept")]
        static void List(HttpListenerContext ctx)
        {
            lock (Kept)
                Program.Reply(ctx, new JArray(Kept.Where(k => (string)k["ccode"] == ctx.Request.QueryString["ccode"])).ToString());
        }
    }
}
