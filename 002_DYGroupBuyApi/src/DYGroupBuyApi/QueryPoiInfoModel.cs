/*
 * Describes the shape of a POI query result. QueryPoiInfo carries a list of PoisItem together with
 * total, error_code and description. Each PoisItem links a Poi, an Account that wraps a
 * Poi_account, and a Root_account. Poi_account and Root_account declare the same three string
 * fields.
 */
using System.Collections.Generic;

namespace DYGroupBuyApi
{

    public class Poi_account
    {
        public string account_id { get; set; }
        public string account_name { get; set; }
        public string account_type { get; set; }
    }

    public class Account
    {
        public Poi_account poi_account { get; set; }
    }

    public class Root_account
    {
        public string account_id { get; set; }
        public string account_name { get; set; }
        public string account_type { get; set; }
    }

    public class PoisItem
    {
        public Account account { get; set; }
        public Poi poi { get; set; }
        public Root_account root_account { get; set; }
    }

    public class QueryPoiInfo
    {
        public List<PoisItem> pois { get; set; }
        public int total { get; set; }
        public int error_code { get; set; }
        public string description { get; set; }
    }

}
