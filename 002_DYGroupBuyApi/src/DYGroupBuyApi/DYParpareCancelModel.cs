/*
 * Plain property bags that Newtonsoft fills from JSON, matching the snake_case field names
 * directly. Data holds status fields, a verify_token and a list of CertificatesItem, each bundling
 * a Sku and an Amount. Extra is the status block carried by CommonResponse.
 */
using System.Collections.Generic;

namespace DYGroupBuyApi
{ 
    public class Sku
    {
        public int groupon_type { get; set; }
        public string title { get; set; }
        public string account_id { get; set; }
        public int market_price { get; set; }
        public string sku_id { get; set; }
        public long sold_start_time { get; set; }
        public string third_sku_id { get; set; }
    }

    public class Amount
    {
        public int original_amount { get; set; }
        public int pay_amount { get; set; }
        public int merchant_ticket_amount { get; set; }
        public int payment_discount_amount { get; set; }
        public int coupon_pay_amount { get; set; }
        public int platform_discount_amount { get; set; }
    }

    public class CertificatesItem
    {
        public string encrypted_code { get; set; }
        public long expire_time { get; set; }
        public Sku sku { get; set; }
        public Amount amount { get; set; }
    }

    /// <summary>
    /// Data has its own int error_code and description, separate from the long error_code in Extra.
    /// </summary>
    public class Data
    {
        public int error_code { get; set; }
        public string description { get; set; }
        public string verify_token { get; set; }
        public List<CertificatesItem> certificates { get; set; }
    }

    /// <summary>
    /// GetOrderInfo reads extra.error_code and continues only when it is 0.
    /// </summary>
    public class Extra
    {
        public long error_code { get; set; }
        public string description { get; set; }
        public string logid { get; set; }
        public long now { get; set; }
    }

}
