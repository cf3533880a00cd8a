// Stands in for the exchange-rate web API that rateapi.ashx calls through Normetro.Frame.Common.RateApi:
// GET /onebox/exchange/currency?from=X&to=CNY&key=K answers {reason, result:[{currencyF, currencyT, exchange, ...}], error_code}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;

namespace OpenApiServer
{
    public static class ExchangeRate
    {
        /// <summary>Yuan for one unit of each currency.</summary>
        private static readonly Dictionary<string, decimal> yuan = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["CNY"] = 1m, ["USD"] = 7.1045m, ["EUR"] = 7.7312m, ["HKD"] = 0.9128m, ["JPY"] = 0.0478m, ["GBP"] = 8.9921m,
        };

        [Route("/onebox/exchange/currency")]
        static void Currency(HttpListenerContext ctx)
        {
            string from = ctx.Request.QueryString["from"], to = ctx.Request.QueryString["to"];
            object answer;
            if (string.IsNullOrEmpty(ctx.Request.QueryString["key"]))
                answer = new { reason = "错误的请求KEY", result = (object)null, error_code = 10001 };
            else if (from == null || to == null || !yuan.ContainsKey(from) || !yuan.ContainsKey(to))
                answer = new { reason = "不支持的货币", result = (object)null, error_code = 208001 };
            else
                answer = new
                {
                    reason = "查询成功!",
                    result = new[] { Item(from, to), Item(to, from) },
                    error_code = 0,
                };
            Program.Reply(ctx, JsonConvert.SerializeObject(answer));
        }

        /// <summary>
        /// The rate comes from the fixed yuan table, so it never changes, unlike the live rates of
        /// the real service, and updateTime is just the current time.
        /// </summary>
        private static object Item(string f, string t) => new
        {
            currencyF = f.ToUpperInvariant(), currencyT = t.ToUpperInvariant(), currencyFD = "1",
            exchange = Math.Round(yuan[f] / yuan[t], 4).ToString(CultureInfo.InvariantCulture),
            updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
    }
}
