/*
 * Models verification records. RecordsItem turns numeric status codes into Chinese display text
 * and exposes fields of its nested sku and amount objects through read-only pass-through getters.
 * QueryVerifyRecord wraps a list of these records with a total. The pass-through getters
 * dereference sku and amount directly, so reading any of them while the related object is null
 * throws NullReferenceException.
 */
using System.Collections.Generic;

namespace DYGroupBuyApi
{
    public class RecordsItem
    {
        public string certificate_id { get; set; }
        public int verify_time { get; set; }
        public int cancel_time { get; set; }
        public int status { get; set; }
        /// <summary>
        /// A status of 0 and any value other than 1 or 2 both give empty text. Status 1 means
        /// verified and 2 means revoked.
        /// </summary>
        public string statusString
        {
            get {
                if (status == 0) {
                    return string.Empty;
                }
                else if (status == 1) {
                    return "已核销";
                }
                else if (status == 2) {
                    return "已撤销";
                }
                else
                    return "";
            }
        }
        public string code { get; set; }
        public string cursor { get; set; }
 
        public Sku sku { get; set; }
        /// <summary>
        /// Reads through sku, so sku must be assigned before title, market_price or sku_id is read.
        /// </summary>
        public string title { get {
                return sku.title;
            } }
        public int market_price { get {
                return sku.market_price;
            } }
        public string sku_id { get {
                return sku.sku_id;
            } }
        public int certificate_status { get; set; }
        /// <summary>
        /// Codes 0 to 6 map to initial, unused, used, refund pending review, refund succeeded,
        /// refund failed and refunding. Any other value gives "未知", meaning unknown. For example, 3
        /// returns the pending-review text.
        /// </summary>
        public string certificate_statusString {
            get {
                if (certificate_status == 0) {
                    return "初始状态";
                }
                else if (certificate_status == 1)
                    return "未使用";
                else if (certificate_status == 2)
                    return "已使用";
                else if (certificate_status == 3)
                    return "退款申请中(待审核)";
                else if (certificate_status == 4)
                    return "退款成功";
                else if (certificate_status == 5)
                    return "退款失败";
                else if (certificate_status == 6)
                    return "退款中";
                else
                    return "未知";
            }
        }
        public int verify_type { get; set; }
        /// <summary>
        /// Code 0 and out-of-range codes return two different unknown texts. For example, 7 or -1
        /// gives "未知类型", while 0 gives "未知验券类型". Codes 1 to 6 give the verification method: user
        /// self-check, merchant QR scan, manual code entry, open platform API, the app, and
        /// automatic.
        /// </summary>
        public string verify_typeString {
            get {
                if (verify_type == 0)
                    return "未知验券类型";
                else if (verify_type == 1)
                    return "用户自验券";
                else if (verify_type == 2)
                    return "商家扫二维码验券";
                else if (verify_type == 3)
                    return "商家手动输入券码验券";
                else if (verify_type == 4)
                    return "通过开放平台API验券";
                else if (verify_type == 5)
                    return "抖音来客app核销";
                else if (verify_type == 6)
                    return "自动核销";
                else
                    return "未知类型";
            }
        }
        public string verify_id { get; set; }
        public string can_cancel { get; set; }
        public Amount amount { get; set; }

        /// <summary>
        /// These six getters read through amount, so amount must be assigned first.
        /// </summary>
        public int original_amount { get
            {
                return amount.original_amount;
            } }
        public int pay_amount { get {
                return amount.pay_amount;
            } }
        public int merchant_ticket_amount { get {
                return amount.merchant_ticket_amount;
            } }
        public int payment_discount_amount { get {
                return amount.payment_discount_amount;
            } }
        public int coupon_pay_amount { get {
                return amount.coupon_pay_amount;
            } }
        public int platform_discount_amount { get {
                return amount.platform_discount_amount;
            } }

    }

    /// <summary>
    /// Holds a total count next to the list of RecordsItem.
    /// </summary>
    public class QueryVerifyRecord
    {
        public int total { get; set; }
        public List<RecordsItem> records { get; set; }
    }

}
