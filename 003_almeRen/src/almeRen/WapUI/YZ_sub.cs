/*
 * Declares response and request shapes for YZ interface calls. Older results derive from
 * yz_baseout and report errors in error_response; newer ones derive from yz_baseout2 and carry a
 * data payload. Item, SKU, courier and VIP results hold both data and response of one type, and
 * their ToString moves data into response before serializing, so logged text always shows the
 * payload under response. FansEntity describes a points change from a push message.
 */
using System;
using Normetro.Frame.Common;

namespace  almeRen.WapUI
{
    #region 获取Token
    public class yz_error_response
    {
        public int code;
        public string msg;
    }
    #endregion

    #region 获取Code

    /// <summary>
    /// Older envelope: failures arrive in error_response instead of the code, success and message
    /// fields of yz_baseout2.
    /// </summary>
    public class yz_baseout
    {
        public yz_error_response error_response;
        public override string ToString() { return Func.Serialize(this); }
    }

    #endregion

    #region 获取门店
    public class yz_store : yz_baseout
    {
        public yz_storeList[] storeList;
    }
    public class yz_storeList
    {
        /// <summary>
        /// storeId is an int here but a string in yz_stockinSku, so values must be converted
        /// between them.
        /// </summary>
        public int storeId;
        public string storeName;
        public string extCode;
    }
    #endregion

    #region 获取商品
    public class yz_style : yz_baseout2
    {
        public yz_styleresponse data;
        public yz_styleresponse response;
         /// <summary>
         /// ToString changes the object: afterwards data is null and the payload sits in response,
         /// so read data before logging. A second call serializes the same payload, because it
         /// finds data already null.
         /// </summary>
         public override string ToString() { if(data!=null) { response=data;data=null;} return Func.Serialize(this); }
    }
    public class yz_styleresponse
    {
        /// <summary>
        /// count is its own field; nothing here ties it to the length of items.
        /// </summary>
        public int count;
        public yz_styleitem[] items;
    }
    public class yz_styleitem
    {
        public int item_id;
        public string item_no;
        public string title;
        public string created_time;
        public string update_time;
    }
    #endregion

    #region 获取规格
    public class yz_sku : yz_baseout2
    {
        public yz_skuresponse data;
        public yz_skuresponse response;
         /// <summary>
         /// Same data-to-response move as yz_style, which also clears data.
         /// </summary>
         public override string ToString() { if (data != null) { response = data; data = null; } return Func.Serialize(this); }
    }
    public class yz_skuresponse
    {
        public yz_skuitem item;
    }
    public class yz_skuitem
    {
        public int item_id;
        public string item_no;
        public string title;
        public yz_skus[] skus;
    }
    public class yz_skus
    {
        public int sku_id;
        public string item_no;
        public string modified;
    }
    #endregion

    #region 获取快递公司
    public class yz_exp : yz_baseout2
    {
        public yz_expresponse data;
        public yz_expresponse response;
        /// <summary>
        /// Same move again; the courier list is in allExpress.
        /// </summary>
        public override string ToString() { if (data != null) { response = data; data = null; } return Func.Serialize(this); }
    }
    public class yz_expresponse
    {
        public yz_exps[] allExpress;
    }
    public class yz_exps
    {
        public int id;
        public string name;
        public int display;
    }
    #endregion

    #region 获取VIP
    public class yz_vip : yz_baseout2
    {
        public yz_vipresponse data;
        public yz_vipresponse response;
        /// <summary>
        /// Same move; the records arrive in record_list.
        /// </summary>
        public override string ToString() { if (data != null) { response = data; data = null; } return Func.Serialize(this); }
    }
    public class yz_vipresponse
    {
        public yz_vips[] record_list;
    }
    public class yz_vips
    {
        public int gender;
        public string name;
        public string mobile;
    }
    #endregion

    #region 获取订单
    /// <summary>
    /// Has no response field and no ToString override, so the base ToString serializes data without
    /// moving it and the object is left intact.
    /// </summary>
    public class yz_retail : yz_baseout2
    {
        public yz_retailresponse data;
    }
    public class yz_retailresponse
    {
        /// <summary>
        /// Each entry wraps one order under full_order_info; total_results is a separate count, not
        /// computed from the list.
        /// </summary>
        public yz_order_full[] full_order_info_list;
        public int total_results;
    }
    public class yz_order_full
    {
        public yz_order full_order_info;
    }
    public class yz_order
    {
        public yz_address_info address_info;
        public yz_remark_info remark_info;
        public yz_buyer_info buyer_info;
        public yz_pay_info pay_info;
        public yz_order_item[] orders;
        public yz_order_info order_info;
        /// <summary>
        /// Serializes a single order with all its sections.
        /// </summary>
        public override string ToString() { return Func.Serialize(this); }
    }
    public class yz_address_info
    {
        public string delivery_address;
        public string delivery_postal_code;
        public string receiver_name;
        public string delivery_province;
        public string delivery_city;
        public string delivery_district;
        public string receiver_tel;
    }
    public class yz_remark_info
    {
        public string buyer_message;
    }
    public class yz_buyer_info
    {
        public string buyer_phone;
        public string fans_nickname;
    }
    public class yz_order_item
    {
        public string oid;
        public string outer_sku_id;
        public string outer_item_id;
        public string title;
        /// <summary>
        /// num is an int while price and payment are strings, so any arithmetic needs parsing
        /// first.
        /// </summary>
        public int num;
        public string price;
        public string payment;
    }
    public class yz_order_info
    {
        public string tid;
        public string status_str;
        public string pay_time;
        public string update_time;
        public int express_type;
    }
    public class yz_pay_info
    {
        public string post_fee;
        public string total_fee;
        public string payment;
    }
    #endregion

    #region 处理推送消息
    /// <summary>
    /// Unlike the yz_ types it has no ToString override; fans_id is 64-bit.
    /// </summary>
    public class FansEntity
    {
        public Int64 fans_id; //粉丝id
        public string mobile;  //手机号
        public string open_user_id; // 用户在微信体系中的标识，
        public int amount;   //积分变化量
        public int total;   //变更后总积分
        public string description;  //积分变化说明
        public string create_time; //积分变动事件对应的时间
        public string client_hash;  //订单客户端标记：pc-PC端 mobile-手机端 weixin-微信公众号 ext-外部渠道
        public int event_type;  // 事件类型.2表示下单增加积分，3表示退款扣减积分
        public string biz_value; // 事件对应业务号。2表示交易tid,3表示交易的退款单号
        public string unique_id;  // 标记该积分流水请求的唯一id,唯一id
        public string third_biz_value;  // 当事件为积分对冲时，biz_value是积分对冲发起方，third_biz_value第三方业务值，记录发起方对应的业务值。积分对冲时，本次在bizValue传1
    }
    #endregion

    #region 修改用户标签
    public class yz_vip1_in
    {
        public string account_id;
        public string account_type;
    }
    public class yz_vip1 : yz_baseout2
    {
        public yz_vip1_info data;
        /// <summary>
        /// Repeats the base ToString and does not move data.
        /// </summary>
        public override string ToString() { return Func.Serialize(this); }
    }
    public class yz_vip1_info
    {
        public string name;
        public int gender;
        public string birthday;
        public string mobile;
        public string remark;
        public bool is_member;
        public string out_user_id;
        /// <summary>
        /// Nested address; area_code is an int and the other parts are strings.
        /// </summary>
        public yz_vip1_address contact_address;
    }
    public class yz_vip1_address
    {
        public int area_code;
        public string province;
        public string city;
        public string county;
        public string address;
    }
    #endregion

    #region 商家止付款订单处理
    /// <summary>
    /// Uses the older envelope, so errors come in error_response while is_success reports the
    /// outcome inside response.
    /// </summary>
    public class yz_selffetch : yz_baseout
    {
        public yz_selffetchresponse response;
    }
    public class yz_selffetchresponse
    {
        public string tid;
        public string code;
        public string status;
        public string extra_info;
        public bool is_success;
    }
    #endregion
}
