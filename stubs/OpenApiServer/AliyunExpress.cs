// Stands in for the Aliyun market express-tracking API (https://wuliu.market.alicloudapi.com/kdi, setting
// AliyunExpressApi): GET /kdi?type=&no= with "Authorization: APPCODE x" answers {status, msg, result{number, type,
// list[{time, status}], deliverystatus, issign, expName}}, the trace computed from the number. SF needs no=number:last-4-of-mobile.
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OpenApiServer
{
    public static class AliyunExpress
    {
        [Route("/wuliu.market.alicloudapi.com/kdi")]
        static void Kdi(HttpListenerContext ctx)
        {
            if ((ctx.Request.Headers["Authorization"] ?? "").Trim() == "APPCODE") { Program.Reply(ctx, "{\"message\":\"Invalid AppCode\"}", 401); return; }
            string type = (ctx.Request.QueryString["type"] ?? "AUTO").ToUpperInvariant(), no = ctx.Request.QueryString["no"] ?? "";
            string number = no.Split(':')[0];
            if (type == "AUTO") type = number.StartsWith("SF") ? "SFEXPRESS" : "ZTO";
            if (number.Length < 6) { Program.Reply(ctx, "{\"status\":\"201\",\"msg\":\"快递单号错误\"}"); return; }
            if (type.StartsWith("SF") && !no.Contains(":")) { Program.Reply(ctx, "{\"status\":\"205\",\"msg\":\"顺丰单号需要收件人手机后四位\"}"); return; }
            DateTime sent = DateTime.Today.AddDays(-(number[number.Length - 1] % 3) - 1);
            var list = new JArray(
                new JObject { ["time"] = sent.AddHours(30).ToString("yyyy-MM-dd HH:mm:ss"), ["status"] = "派送中，派件员：李四<13900000000>" },
                new JObject { ["time"] = sent.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss"), ["status"] = "已揽收" });
            var result = new JObject { ["number"] = number, ["type"] = type, ["list"] = list, ["deliverystatus"] = "2", ["issign"] = "0",
                ["expName"] = type.StartsWith("SF") ? "顺丰速运" : "中通快递" };
            Program.Reply(ctx, new JObject { ["status"] = "0", ["msg"] = "ok", ["result"] = result }.ToString());
        }
    }
}
