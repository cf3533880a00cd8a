/*
 * Implements a point-of-sale payment card that checks and redeems group-buy vouchers through
 * AlmerenGroupBuyHelper.KSVerify, and reverses a redemption when a payment is refunded or fails to
 * submit. btChk_Click only runs the prepare call, to show the voucher value and cap the usable
 * amount. GetVerify runs prepare and then verify, and writes the result through the
 * KSVerifyRecord_add procedure. Negative amounts passed to GetVerify, and failed submits, go to
 * VerifyRefund. VerifyRefund finds an open record by the scanned code and cancels it through
 * CancelVerify. The store's DYPOIID column supplies the poi_id that the prepare and verify
 * requests need, and the classes after the form model a paged order-list JSON response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Normetro.Frame.Common;
using Normetro.Frame.WinUI;
using DYGroupBuyApi.GroupBuyHelper;
using AlmerenGroupBuyHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DYGroupBuyApi
{
    /// <summary>
    /// Payment card form for group-buy vouchers; it inherits posPay, needPay, maxPrice, nPrice,
    /// txDocNo, btOK and lbRst from PosCard.
    /// </summary>
    public class KSVerification : PosCard, IPosCard
    {
        private System.ComponentModel.IContainer components = null;

        public KSVerification()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Relabels the inherited card UI for vouchers and keeps the typed code case as entered,
        /// because codes and URLs are sent to the service unchanged.
        /// </summary>
        public override void OnLoad()
        {
            base.OnLoad();
            lbPrice.Text = "面值：";
            btChk.Text = "核销";
            txDocNo.CharacterCasing = CharacterCasing.Normal;
        }

        /// <summary>
        /// Check button: validates the entered code against the service without redeeming it, then
        /// enables OK with the usable amount filled in.
        /// </summary>
        protected override void btChk_Click(object sender, EventArgs e)
        {

            try
            {
                int iTag = Func.ConvertInt(posPay.SelPayType.Tag);
                // Rejects a second voucher of this pay type on the same bill, and a code already
                // present among the bill's paid lines (Triobject.Second holds the code).
                if (posPay != null && posPay.ArPayed != null && posPay.ArPayed.Count > 0)
                {
                    foreach (Triobject t in posPay.ArPayed)
                    {
                        if (Func.ConvertInt(t.Tag) == iTag)
                        {
                            ShowMessage("一单只能使用一张快手团购券");
                            return;
                        }
                    }
                    foreach (Triobject t in posPay.ArPayed)
                    {
                        if (txDocNo.Text.Equals(t.Second))
                        {
                            ShowMessage("本单快手团购券已用");
                            return;
                        }
                    }
                }

                PosMain pos = PosMain.Instance;
                string sql = "select DYPOIID from DEFSTORE where  cid=:1  and Id=:2";
                // The store's poi_id is required by the prepare request; without it the check
                // stops before any network call.
                string poi_id = DB.ExecuteScalarStr(sql, new object[] { CID, pos.StoreId });

                if (string.IsNullOrEmpty(poi_id))
                {
                    ShowMessage("请先到店仓维护中配置抖音门店Id");
                    return;
                }

                txDocNo.CharacterCasing = CharacterCasing.Normal;
                List<string> ls_encrypted_codes = new List<string>();
                Dictionary<string, string> Param = new Dictionary<string, string>();
                string code = txDocNo.Text;
                // A scanned link is resolved by DouyinHttpHelper.GetUrl into encrypted_data, and
                // anything else is sent as a plain code. The match here is case-sensitive, so a
                // code starting with "HTTP" is sent as a plain code. If GetUrl returns empty,
                // neither key is added and only poi_id is sent.
                if (!string.IsNullOrEmpty(code) && code.StartsWith("http", StringComparison.Ordinal))
                {
                    string encrypted_data = DouyinHttpHelper.GetUrl(code);
                    if (!string.IsNullOrEmpty(encrypted_data))
                        Param.Add("encrypted_data", encrypted_data);
                }
                else
                    Param.Add("code", code);

                Param.Add("poi_id", poi_id);
                string requestResult = AlmerenGroupBuyHelper.KSVerify.parpareVerify(Param);
                //Json解析结果


                var prepareResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CommonResponse<Data>>(requestResult);
                // error_code 0 means the prepare call succeeded; any other value shows the
                // service's description.
                if (prepareResponse.data.error_code == 0)
                {
                    // Only the first certificate is used, because the loop returns at its end.
                    // market_price is in cents: 2990 becomes 29.90, and with needPay of 20 the
                    // usable amount is capped to 20.
                    foreach (CertificatesItem cer in prepareResponse.data.certificates)
                    {
                        ls_encrypted_codes.Add(cer.encrypted_code);
                        decimal price = Func.ConvertMoney(cer.sku.market_price);
                        price = price / 100;
                        // When the voucher exceeds what is still owed, maxPrice and the amount box
                        // are limited to needPay, so the voucher is used only up to the bill
                        // total.
                        if (needPay < price)
                        {
                            ShowMessage("代金券的金额大于实际支付金额！使用后核销代金券金额");
                            maxPrice = needPay;
                            nPrice.Value = needPay;
                        }
                        else
                        {
                            maxPrice = price;
                            nPrice.Value = price;
                        }
                        string note = "此团购券为代金券：" + price.ToString() + "元";
                        btOK.Visible = true;
                        btOK.Focus();
                        AcceptButton = btOK;
                        lbRst.Text = "可以使用," + note;
                        lbRst.ForeColor = Color.Black;
                        return;
                    }
                    // Reached only when the certificate list is empty, since a non-empty list
                    // returns inside the loop.
                    if (ls_encrypted_codes.Count == 0)
                    {
                        ShowMessage("没有可用代金券");
                    }
                }
                else
                {
                    ShowMessage("核销失败" + prepareResponse.data.description);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown through Func.ThrowExp with the full exception text
                // prefixed, rather than being swallowed.
                Func.ThrowExp("快手团购券校验核销异常：" + ex.ToString());

            }
        }

        /// <summary>
        /// 实际使用金额
        /// </summary>
        /// <param name="amt"></param>
        /// <param name="docNo"></param>
        /// <returns></returns>
        public override bool GetVerify(decimal amt, string docNo)
        {
            if (amt == 0)
                return true;
            else if (amt < 0)
            {
                return VerifyRefund(amt, docNo);
            }

            try
            {
                PosMain pos = PosMain.Instance;
                string sql = "select DYPOIID from DEFSTORE where  cid=:1  and Id=:2";
                string poi_id = DB.ExecuteScalarStr(sql, new object[] { CID, pos.StoreId });

                if (string.IsNullOrEmpty(poi_id))
                {
                    ShowMessage("请先到店仓维护中配置抖音门店Id");
                    return false;
                }

                List<string> ls_encrypted_codes = new List<string>();
                Dictionary<string, string> Param = new Dictionary<string, string>();
                string code = docNo;
                if (!string.IsNullOrEmpty(code) && code.ToLower().StartsWith("http", StringComparison.Ordinal))
                {
                    string encrypted_data = DouyinHttpHelper.GetUrl(code);
                    if (!string.IsNullOrEmpty(encrypted_data))
                        Param.Add("encrypted_data", encrypted_data);
                }
                else
                    Param.Add("code", code);

                Param.Add("poi_id", poi_id);
                string requestResult = AlmerenGroupBuyHelper.KSVerify.parpareVerify(Param);
                //Json解析结果
                var prepareResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CommonResponse<KSParpareResponse>>(requestResult);
                if (prepareResponse.data.error_code == 0)
                {
                    // verify_token from this prepare response must be passed to the verify call,
                    // so both requests have to run in this order.
                    if (prepareResponse.data.certificates.Count > 0)
                    {
                        string verify_token = prepareResponse.data.verify_token;
                        // Only the first certificate is taken, because of the break, so
                        // encrypted_codes carries exactly one code. Its full market price (cents /
                        // 100) is set without the needPay cap used in btChk_Click.
                        foreach (CertificatesItem cer in prepareResponse.data.certificates)
                        {
                            ls_encrypted_codes.Add(cer.encrypted_code);
                            decimal price = Func.ConvertMoney(cer.sku.market_price);
                            price = price / 100;
                            maxPrice = price;
                            nPrice.Value = price;
                            string note = "此团购券为代金券：" + price.ToString() + "元";
                            btOK.Visible = true;
                            btOK.Focus();
                            AcceptButton = btOK;
                            lbRst.Text = "可以使用," + note;
                            lbRst.ForeColor = Color.Black;
                            break;
                        }

                        Dictionary<string, object> returnParam = new Dictionary<string, object>();
                        returnParam.Add(@"verify_token", verify_token);
                        returnParam.Add(@"poi_id", poi_id);
                        returnParam.Add(@"encrypted_codes", ls_encrypted_codes);
                        returnParam.Add(@"order_id", prepareResponse.data.order_id);
                        // Second request: actually redeems the voucher using the prepare token,
                        // poi_id, the encrypted code and the order_id.
                        requestResult = AlmerenGroupBuyHelper.KSVerify.GetVerify(returnParam);
                        //Json解析结果
                        var verifyResponse = JsonConvert.DeserializeObject<CommonResponse<VerifyResponse>>(requestResult);
                        // Success requires error_code 0 and at least one verify result; only
                        // result [0] is logged and stored.
                        if (verifyResponse.data.error_code == 0 && verifyResponse.data.verify_results.Count > 0)
                        {
                            Logger(531, "快手验券成功", verifyResponse.data.verify_results[0].origin_code + "-" + verifyResponse.data.verify_results[0].certificate_id + "-" + verifyResponse.data.verify_results[0].verify_id);
                            // Persists the redemption. Every amount field is converted from cents
                            // to yuan as a double, with zero kept as 0: pay_amount 1500 is stored
                            // as 15. docNo is stored as the code the cashier entered, and the
                            // record also holds the operator MasterId.
                            DB.ExecuteNonQuery("KSVerifyRecord_add",
                                new object[] {
                                    CID,
                                    poi_id,
                                    docNo,
                                    verifyResponse.data.verify_results[0].origin_code,
                                    verifyResponse.data.verify_results[0].certificate_id,
                                    verifyResponse.data.verify_results[0].verify_id,
                                    prepareResponse.data.certificates[0].amount.pay_amount == 0?0: (double)prepareResponse.data.certificates[0].amount.pay_amount/100,
                                    prepareResponse.data.certificates[0].sku.market_price == 0 ? 0 : (double)prepareResponse.data.certificates[0].sku.market_price / 100,
                                    prepareResponse.data.certificates[0].sku.title,
                                    verifyResponse.data.verify_results[0].account_id,
                                    verifyResponse.data.verify_results[0].order_id,
                                    prepareResponse.data.certificates[0].sku.sku_id,
                                    prepareResponse.data.certificates[0].amount.original_amount ==0 ? 0: (double)prepareResponse.data.certificates[0].amount.original_amount /100,
                                    prepareResponse.data.verify_token,
                                    prepareResponse.data.certificates[0].amount.merchant_ticket_amount == 0 ? 0 : (double)prepareResponse.data.certificates[0].amount.merchant_ticket_amount / 100,
                                    prepareResponse.data.certificates[0].amount.payment_discount_amount == 0 ? 0 : (double)prepareResponse.data.certificates[0].amount.payment_discount_amount / 100,
                                    prepareResponse.data.certificates[0].amount.coupon_pay_amount == 0 ? 0 : (double)prepareResponse.data.certificates[0].amount.coupon_pay_amount / 100,
                                    prepareResponse.data.certificates[0].amount.platform_discount_amount==0 ? 0 : (double)prepareResponse.data.certificates[0].amount.platform_discount_amount / 100,
                                    prepareResponse.data.certificates[0].encrypted_code,
                                    pos.MasterId
                                });
                            return true;
                        }
                        else
                        {
                            Logger(531, "快手验券失败", requestResult);
                            ShowMessage("快手验券失败:" + verifyResponse.data.description);
                        }
                    }
                    else
                        ShowMessage("没有找到可用的代金券");
                }
                // Reached when prepare returns a non-zero error_code (with no message shown), when
                // there are no certificates, or when verify fails.
                return false;
            }
            catch (Exception ex)
            {
                // Func.ThrowExp is followed by return false so every path of this bool method
                // returns a value.
                Func.ThrowExp("快手团购券核销失败：" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 校验成功，无需处理
        /// </summary>
        /// <param name="amt"></param>
        /// <param name="docNo"></param>
        /// <returns></returns>
        public virtual bool GetSubmitSuccessVerify(decimal amt, string docNo)
        {
            return true;
        }

        /// <summary>
        /// 校验失败，退回核销记录
        /// </summary>
        /// <param name="amt"></param>
        /// <param name="docNo"></param>
        /// <returns></returns>
        public virtual bool GetSubmitFailedVerify(decimal amt, string docNo)
        {
            return VerifyRefund(amt * -1, docNo);
        }

        /// <summary>
        /// Undoes a redemption for the code in docNo. Only negative amounts proceed: zero counts as
        /// success with nothing to do, and a positive amount returns false.
        /// </summary>
        private bool VerifyRefund(decimal amt, string docNo)
        {
            try
            {
                if (amt == 0)
                    return true;
                if (amt > 0)
                {
                    return false;
                }
                // Looks up a record with statue=0 for this company and origin_code. If several
                // match, only the row returned by ExecuteDataRowStr is cancelled.
                string sql = "select  * from dyVerifyRecord where statue=0  and cid=:1  and origin_code=:2";
                DataRow dr = DB.ExecuteDataRowStr(sql, new object[] { CID, docNo });
                if (dr != null)
                {
                    string certificate_id = dr["certificate_id"].ToString();
                    string verify_id = dr["verify_id"].ToString();
                    // Both certificate_id and verify_id are needed by the cancel request, so a
                    // record missing either cannot be reversed.
                    if (!string.IsNullOrEmpty(certificate_id) && !string.IsNullOrEmpty(verify_id))
                    {
                        if (CancelVerify(certificate_id, verify_id))
                        {
                            PosMain pos = PosMain.Instance;
                            // The record is marked through dyVerifyRecord_update only after the
                            // service confirms cancellation, so a failed cancel leaves it open for
                            // another attempt.
                            pos.DB.ExecuteNonQuery("dyVerifyRecord_update", new object[] { CID, docNo });
                            return true;
                        }
                    }
                    else
                    {
                        ShowMessage("没有查询到可退的代金券");
                    }
                }
                else
                {
                    ShowMessage("没有查询到可退的代金券");
                }
                return false;

            }
            catch (Exception e)
            {
                // Unlike GetVerify, errors here are shown as a warning and reported as false
                // instead of being rethrown.
                ShowWarning(e);
                return false;
            }
        }

        /// <summary>
        /// 快手验券撤销
        /// </summary>
        public bool CancelVerify(string certificate_id, string verify_id)
        {
            Dictionary<string, string> Param = new Dictionary<string, string>();
            Param.Add("certificate_id", certificate_id);
            Param.Add("verify_id", verify_id);
            string response = AlmerenGroupBuyHelper.KSVerify.VerifyRefund(Param);
            var json = JObject.Parse(response);
            if (json["data"]["error_code"].ToString() == "0")
            {
                return true;
            }
            else
            {
                Logger(531, "快手验券失败", response);
                ShowWarning("快手退券失败：" + json["data"]["description"].ToString());
                return false;
            }
        }

        /// <summary>
        /// 释放资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup for the form itself; the controls the card uses come from PosCard.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "KSVerification";
        }
    }

    #region JSon解析
    /// <summary>
    /// Product attribute block nested inside a product snapshot; only the display channel is
    /// mapped.
    /// </summary>
    public class Product_attr
    {
        public int show_channel
        {
            get;
            set;
        }
    }

    public class Snapshot_product
    {
        public string tag_info_list
        {
            get;
            set;
        }
        public Product_attr product_attr
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One product line of an order. Setting snapshot_product copies product_attr.show_channel into
    /// show_channel, so whichever of the two is assigned last decides the value.
    /// </summary>
    public class ProductsItem
    {
        public int num
        {
            get;
            set;
        }
        public string product_id
        {
            get;
            set;
        }
        public string product_name
        {
            get;
            set;
        }
        public string sku_id
        {
            get;
            set;
        }
        public int show_channel
        {
            get;
            set;
        }
        public Snapshot_product snapshot_product
        {
            get
            {
                return snapshot_Product;
            }
            set
            {
                snapshot_Product = value;
                if (snapshot_Product != null)
                {
                    // This assumes a non-null snapshot always carries product_attr; the copy runs
                    // every time a non-null snapshot is assigned.
                    show_channel = snapshot_Product.product_attr.show_channel;
                }
            }
        }
        private Snapshot_product snapshot_Product = null;
    }

    /// <summary>
    /// Per-certificate status within an order: refund time and amount, item status and update time,
    /// linked by order_item_id and combination_id.
    /// </summary>
    public class CertificateItem
    {
        public int refund_time
        {
            get;
            set;
        }
        public string certificate_id
        {
            get;
            set;
        }
        public string combination_id
        {
            get;
            set;
        }
        public int item_status
        {
            get;
            set;
        }
        public int item_update_time
        {
            get;
            set;
        }
        public string order_item_id
        {
            get;
            set;
        }
        public int refund_amount
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Amount breakdown for one sub-order, keyed by sub_order_id and combination_id, with origin,
    /// pay, receipt and discount amounts as integers.
    /// </summary>
    public class Sub_order_amount_infosItem
    {
        public int origin_amount
        {
            get;
            set;
        }
        public int pay_amount
        {
            get;
            set;
        }
        public int receipt_amount
        {
            get;
            set;
        }
        public string sub_order_id
        {
            get;
            set;
        }
        public int sub_order_type
        {
            get;
            set;
        }
        public string combination_id
        {
            get;
            set;
        }
        public int discount_amount
        {
            get;
            set;
        }
    }

    public class ContactsItem
    {
        public string phone
        {
            get;
            set;
        }
        public string name
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One order from the order list: products, certificates, sub-order amounts and contacts, plus
    /// integer times, statuses and amounts exactly as they appear in the JSON.
    /// </summary>
    public class OrderInfoModel
    {
        public string third_sku_id
        {
            get;
            set;
        }
        public int pay_time
        {
            get;
            set;
        }
        public List<ProductsItem> products
        {
            get;
            set;
        }
        public List<CertificateItem> certificate
        {
            get;
            set;
        }
        public string sku_name
        {
            get;
            set;
        }
        public List<Sub_order_amount_infosItem> sub_order_amount_infos
        {
            get;
            set;
        }
        public int update_order_time
        {
            get;
            set;
        }
        public string order_id
        {
            get;
            set;
        }
        public int order_status
        {
            get;
            set;
        }
        public int original_amount
        {
            get;
            set;
        }
        public int count
        {
            get;
            set;
        }
        public string open_id
        {
            get;
            set;
        }
        public int receipt_amount
        {
            get;
            set;
        }
        public string intention_poi_id
        {
            get;
            set;
        }
        public int order_type
        {
            get;
            set;
        }
        public int pay_amount
        {
            get;
            set;
        }
        public string sku_id
        {
            get;
            set;
        }
        public List<ContactsItem> contacts
        {
            get;
            set;
        }
        public int create_order_time
        {
            get;
            set;
        }
        public int discount_amount
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Paging information returned alongside an order list: the page number, the page size and the
    /// total count.
    /// </summary>
    public class PageOrder
    {
        public int page_num
        {
            get;
            set;
        }
        public int page_size
        {
            get;
            set;
        }
        public int total
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Root of the paged order-list data: the orders on this page plus the paging block.
    /// </summary>
    public class Orders
    {
        //多层json解析
        public List<OrderInfoModel> orders
        {
            get;
            set;
        }

        public PageOrder page
        {
            get;
            set;
        }
    }
    #endregion

}
