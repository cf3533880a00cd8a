/*
 * Describes a verification response: a list of Verify_resultsItem entries, each with a numeric
 * result, a message and several ids and codes, plus a top-level error_code and description.
 */
using System.Collections.Generic;

namespace DYGroupBuyApi
{
    public class Verify_resultsItem
    {
        public int result { get; set; }
        public string verify_id { get; set; }
        public string account_id { get; set; }
        public string certificate_id { get; set; }
        public string code { get; set; }
        public string msg { get; set; }
        public string order_id { get; set; }
        public string origin_code { get; set; }
    }

    public class VerifyResponse
    {
        public List<Verify_resultsItem> verify_results { get; set; }
        /// <summary>
        /// Declared as long here, while QueryPoiInfo declares its error_code as int.
        /// </summary>
        public long error_code { get; set; }
        public string description { get; set; }
    }

}
