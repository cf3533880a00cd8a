/*
 * GetRate builds a GET URL from the configured base address (or DefaultUrl), the escaped currency
 * code, the fixed target CNY and the configured key. It downloads the reply as UTF-8 and
 * deserializes it into RateResult and RateItem, whose field names match the reply's JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The exchange-rate web API: GET {RateApiUrl}?from=X&amp;to=CNY&amp;key={RateApiKey} answering
    /// {error_code, reason, result:[{currencyF, currencyT, exchange, ...}]}.
    /// </summary>
    public static class RateApi
    {
        public const string DefaultUrl = "http://op.juhe.cn/onebox/exchange/currency";

        public static string Url => ConfigurationManager.AppSettings["RateApiUrl"] ?? DefaultUrl;

        /// <summary>The rate of one unit of <paramref name="from"/> in yuan.</summary>
        public static RateResult GetRate(string from)
        {
            string url = Url + "?from=" + Uri.EscapeDataString(from) + "&to=CNY&key="
                + Uri.EscapeDataString(ConfigurationManager.AppSettings["RateApiKey"] ?? "");
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return JsonConvert.DeserializeObject<RateResult>(web.DownloadString(url));
        }
    }

    public class RateResult
    {
        public int error_code;
        public string reason;
        public List<RateItem> result;
    }

    public class RateItem
    {
        public string currencyF;
        public string currencyF_Name;
        public string currencyT;
        public string currencyT_Name;
        public string currencyFD;
        public decimal exchange;
        public string updateTime;
    }
}
