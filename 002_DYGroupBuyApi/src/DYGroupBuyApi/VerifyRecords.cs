/*
 * Declares a flat verification record as plain settable properties. It holds the same fields that
 * the top-level RecordsItem reaches through sku and amount, without that type's display-text
 * properties. Because it is nested, it is referred to as VerifyRecords.RecordsItem and does not
 * clash with DYGroupBuyApi.RecordsItem.
 */
namespace DYGroupBuyApi
{
    public class VerifyRecords
    {

        public class RecordsItem
        {
            public string certificate_id { get; set; }
            public int verify_time { get; set; }
            public int cancel_time { get; set; }
            public int status { get; set; }
            public string code { get; set; }
            public string cursor { get; set; }
            public string title { get; set; }
            public int market_price { get; set; }
            public string sku_id { get; set; }
            public int certificate_status { get; set; }
            public int verify_type { get; set; }
            public string verify_id { get; set; }
            public string can_cancel { get; set; }
            public int original_amount { get; set; }
            public int pay_amount { get; set; }
            public int merchant_ticket_amount { get; set; }
            public int payment_discount_amount { get; set; }
            public int coupon_pay_amount { get; set; }
            public int platform_discount_amount { get; set; }
        }
    }
}
