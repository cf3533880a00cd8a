/*
 * Declares the JSON shapes that ebossapi reads and writes with Newtonsoft. Requests and head rows
 * derive from api_basein, replies derive from api_baseout and each hold one row array, and detail
 * rows are plain classes nested in the heads. Each public field maps to a JSON property of the
 * same name, so renaming a field changes the wire format. Numeric and bool fields are value types,
 * so an absent property reads as 0 or false and is written back that way rather than left out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// A request of ebossapi and the base of the rows it answers. ToString() is the object's own JSON, which every
    /// procedure receives; fields the class does not name (the filters of a get, the appid, an update's values) are
    /// kept as sent.
    /// </summary>
    public class api_basein
    {
        /// <summary>
        /// Together with x1 to x20, these are the request's named fields; any other property lands
        /// in more.
        /// </summary>
        public string api, method, code, status;
        /// <summary>
        /// Heads and requests get twenty string slots; the detail rows below carry only x1 to x10.
        /// </summary>
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10, x11, x12, x13, x14, x15, x16, x17, x18, x19, x20;
        /// <summary>
        /// JsonExtensionData makes Newtonsoft fill this dictionary with the properties that match
        /// no field, even though it is private, and write them back as top-level properties when
        /// serializing.
        /// </summary>
        [JsonExtensionData] private IDictionary<string, JToken> more;

        /// <summary>
        /// Null fields are dropped but value types are not: {"api":"vip","x1":"a","appid":"z"} read
        /// as api_basein gives back those three properties, but read as api_vip it also writes
        /// discount as 0 and freeze as false.
        /// </summary>
        public override string ToString() =>
            JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    /// <summary>
    /// success starts true, so a reply reports failure only when code sets it false; error and msg
    /// stay null until set.
    /// </summary>
    public class api_baseout
    {
        public bool success = true;
        public string error, msg;
    }

    /// <summary>
    /// These add no fields, so every property beyond the base ones is kept in the extension data
    /// and passed through by ToString.
    /// </summary>
    public class api_udpate : api_basein { }
    public class api_execute : api_basein { }
    public class api_stockexts : api_basein { }
    public class api_stockin : api_basein { }
    public class api_fobin : api_basein { }
    /// <summary>
    /// password is a named field, so ToString includes it whenever it is non-null.
    /// </summary>
    public class api_login : api_basein { public string password; }

    public class api_style : api_basein
    {
        public string style, stylename, serialno, provide, unit, marketdate, createtime, modifytime, createid, modifyid,
            styletypename, sizegname, remark, fab1, fab2, fab3, qbcode, gbcode, barcode, image1;
        public string attrib1, attrib2, attrib3, attrib4, attrib5, attrib6, attrib7, attrib8, attrib9, attrib10,
            attrib11, attrib12, attrib13, attrib14, attrib15, attrib16, attrib17, attrib18, attrib19, attrib20;
        public string attrib1code, attrib2code, attrib3code, attrib4code, attrib5code, attrib6code, attrib7code,
            attrib8code, attrib9code, attrib10code, attrib11code, attrib12code, attrib13code, attrib14code,
            attrib15code, attrib16code, attrib17code, attrib18code, attrib19code, attrib20code;
        /// <summary>
        /// These decimals read as 0 when absent, so ToString cannot tell a missing price from a
        /// zero one.
        /// </summary>
        public decimal dprice, dprice2, fob, purprice;
        public bool nostock, isms, isdel, isec, noprice;
        /// <summary>
        /// skus nests api_sku rows; those have no extension data, so unknown properties inside a
        /// row are dropped when read.
        /// </summary>
        public api_sku[] skus;
    }

    public class api_vip : api_basein
    {
        public string vipno, vipname, viptype, viptypename, store, storename, vipfrom, sex, cardno, birthday, adddate,
            validdate, phone, mobil, email, post, address, emp, empname, createtime, modifytime, firstretail, ecname,
            lastday, createid, modifyid;
        public decimal discount, expdis, tamount, totlecost, totlecount, totlecountadd, totleamount, tcnt;
        /// <summary>
        /// An omitted canretail, canbatch, freeze or isdel reads as false and is sent on as false,
        /// so an absent flag and an explicit false look the same downstream.
        /// </summary>
        public bool canretail, canbatch, freeze, isdel;
    }

    public class api_count : api_basein
    {
        public string masterid, billdate, vipno, counttype, remark, retailno, submiter, submitdate;
        /// <summary>
        /// The four amounts default to 0, like the decimals on the other heads.
        /// </summary>
        public decimal fcost, fscale, fcount, famount;
    }

    public class api_retail : api_basein
    {
        public string masterid, billdate, store, storename, vipno, vipname, mobil, remark, statusret, orgno, emps, emp,
            empname, dep, depname, createtime, submiter, submitdate, antino;
        /// <summary>
        /// qty is an int on the heads, while the amounts are decimal.
        /// </summary>
        public int qty;
        public decimal ramount, famount, postfee;
        public bool isanti, isbatch;
        /// <summary>
        /// Each of the four row arrays is left out of ToString when null and written as [] when
        /// empty.
        /// </summary>
        public api_retaildt[] dts;
        public api_retailpay[] pays;
        public api_ms[] ms;
        public api_retailemp[] empx;
    }

    public class api_pand : api_basein
    {
        public string masterid, billdate, pandtype, store, storename, remark, createtime, submiter, submitdate;
        public int qty;
        public decimal amount;
        public bool isanti;
        /// <summary>
        /// Only this head uses api_dt3, whose rows pair qty and amount with doc and pand
        /// counterparts.
        /// </summary>
        public api_dt3[] dts;
    }

    public class api_adj : api_basein
    {
        public string masterid, billdate, adjtype, store, storename, remark, createtime, submiter, submitdate;
        public int qty;
        public decimal amount;
        public bool isanti;
        /// <summary>
        /// api_adj and api_tran share api_dt2 rows, and both also carry ms.
        /// </summary>
        public api_dt2[] dts;
        public api_ms[] ms;
    }

    public class api_tran : api_basein
    {
        public string masterid, billdate, dateout, datein, trantype, bespeak, orig, origname, dest, destname, remark,
            diffremark, diffremarkin, trafficremark, traffic, trafficno, emp, empname, dep, depname, createtime,
            submiter, submitdate, chargeer, chargedate, accepter, acceptdate;
        public int qty;
        public decimal amount;
        public bool isanti;
        public api_dt2[] dts;
        public api_ms[] ms;
    }

    /// <summary>
    /// This one head serves both api_outs and api_ins, with outdts and indts side by side; qtyout,
    /// amountout, qtyin and amountin are strings here but numbers on api_outdt and api_indt.
    /// </summary>
    public class api_outin : api_basein
    {
        public string doctype, masterid, billdate, refno, orig, origname, dest, destname, dateout, qtyout, amountout,
            datein, qtyin, amountin, remark, diffremark, diffremarkin, trafficremark, traffic, trafficno, picked,
            createtime, modifytime, submiter, submitdate, chargeer, chargedate, accepter, acceptdate;
        public int qty;
        public decimal amount;
        public bool isanti;
        public api_outdt[] outdts;
        public api_indt[] indts;
        public api_ms[] ms;
    }

    /// <summary>
    /// api_sale, api_salret, api_pur and api_purret all use api_dt rows and ms, and differ only in
    /// the head fields they name.
    /// </summary>
    public class api_sale : api_basein
    {
        public string masterid, billdate, dateout, datein, saletype, distype, bespeak, orig, origname, dest, destname,
            remark, diffremark, trafficremark, traffic, trafficno, emp, empname, dep, depname, createtime, submiter,
            submitdate, chargeer, chargedate;
        public int qty;
        public decimal amount, famount;
        public bool isanti;
        public api_dt[] dts;
        public api_ms[] ms;
    }

    public class api_salret : api_basein
    {
        public string masterid, billdate, dateout, datein, salrettype, distype, bespeak, orig, origname, dest,
            destname, remark, diffremark, diffremarkin, trafficremark, traffic, trafficno, emp, empname, dep, depname,
            createtime, submiter, submitdate, chargeer, chargedate, accepter, acceptdate;
        public int qty;
        public decimal amount, famount;
        public bool isanti;
        public api_dt[] dts;
        public api_ms[] ms;
    }

    public class api_pur : api_basein
    {
        public string masterid, billdate, datein, purtype, plan, provide, providename, store, storename, remark,
            diffremarkin, trafficremark, traffic, trafficno, emp, empname, dep, depname, createtime, submiter,
            submitdate, accepter, acceptdate;
        public int qty;
        public decimal amount, famount;
        public bool isanti;
        public api_dt[] dts;
        public api_ms[] ms;
    }

    public class api_purret : api_basein
    {
        public string masterid, billdate, dateout, purrettype, plan, provide, providename, store, storename, remark,
            diffremark, trafficremark, traffic, trafficno, emp, empname, dep, depname, createtime, submiter,
            submitdate, chargeer, chargedate;
        public int qty;
        public decimal amount, famount;
        public bool isanti;
        public api_dt[] dts;
        public api_ms[] ms;
    }

    /// <summary>
    /// api_accbuyer and api_accprovide carry no row arrays.
    /// </summary>
    public class api_accbuyer : api_basein
    {
        public string masterid, billdate, buyer, buyername, feetype, feetypename, paytype, paytypename, store,
            storename, origpaytype, origpaytypename, orig, origname, distype, remark, emp, empname, dep, depname,
            createtime, submiter, submitdate;
        public decimal amount, orderamount;
        public bool isanti;
    }

    public class api_accprovide : api_basein
    {
        public string masterid, billdate, provide, providename, feetype, feetypename, paytype, paytypename, store,
            storename, remark, emp, empname, dep, depname, createtime, submiter, submitdate;
        public decimal amount;
        public bool isanti;
    }

    public class api_defdep : api_basein
    {
        public string dep, depname, pdep, pdepname, emp, empname, ass, assname, createtime, modifytime;
    }

    public class api_defemp : api_basein
    {
        public string emp, empname, dep, depname, buyer, buyername, store, storename, duty, birthday, sex, adddate,
            turndate, mobil, post, remark, createtime, modifytime;
        public bool issaler, isgm, isleft;
    }

    public class api_defbuyer : api_basein
    {
        public string buyer, buyername, orgtype, fullname, buyertype, buyertypename, pbuyer, pbuyername, remark,
            createtime, modifytime;
    }

    public class api_defprovide : api_basein
    {
        public string provide, providename, providetype, providetypename, address, phone, linkman, remark, createtime,
            modifytime;
    }

    public class api_defstore : api_basein
    {
        public string store, storename, buyer, buyername, storetype, storetypename, storeflag, storeflagname, area,
            areaname, city, cityname, address, phone, linkman, remark, createtime, modifytime, province, provincename,
            district, districtname, dep, depname;
    }

    public class api_defgift : api_basein
    {
        public string masterid, receiver, remark, createtime, modifytime, createid, modifyid;
        public decimal amount, mindis, mincnt, minfamt;
        /// <summary>
        /// billdate and dateend are ints here, unlike the string dates on the other heads.
        /// </summary>
        public int qty, billdate, dateend, lefts;
        /// <summary>
        /// new hides the base's string status: code typed as api_defgift sees this int, while code
        /// typed as api_basein sees the string field.
        /// </summary>
        public new int status;
        public bool isdel;
    }

    public class api_defgiftdt : api_basein
    {
        public string docno, innno, masterid, vipno, retail, createid, createdate, memo;
        public decimal amount;
        public bool locked, isdel;
    }

    /// <summary>
    /// api_stock and the row types that follow do not derive from api_basein, so they keep no
    /// unknown properties and have no ToString override.
    /// </summary>
    public class api_stock { public string x1, x2, x3, store, sku, style; public int qty, qtyout, qtyin; }
    public class api_fob { public string style, buyer; public decimal fob; }
    public class api_sku { public string sku, clrcode, clrname, sizecode, sizename, skuout; }
    public class api_ms { public string sku, mastercode, mastercode2, createtime; }
    public class api_retailpay { public string paytype, paytypename, docno; public decimal amount; }
    public class api_retailemp { public string emp, empname; public decimal discount; }
    public class api_viplog { public string vipno, origviptype, destviptype, retailno, createtime; }

    public class api_defpaytype
    {
        public string paytype, paytypename, extcode, createtime, modifytime;
        /// <summary>
        /// Each of these flags reads as false when absent.
        /// </summary>
        public bool isacc, ispos, isinn, iscount, isbonus, isret, issystem;
    }

    public class api_deffeetype
    {
        public string feetype, feetypename, feetypegrp, createtime, modifytime;
        public bool isadd, ismin, issystem;
    }

    /// <summary>
    /// api_dt adds fprice and famount to the dprice, amount and cost that api_dt2 also has.
    /// </summary>
    public class api_dt
    {
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10;
        public string sku, style, stylename, remark;
        public int qty;
        public decimal dprice, fprice, amount, famount, cost;
    }

    public class api_dt2
    {
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10;
        public string sku, style, stylename;
        public int qty;
        public decimal dprice, amount, cost;
    }

    public class api_dt3
    {
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10;
        public string sku, style, stylename;
        public int qty, qtydoc, qtypand;
        public decimal dprice, amount, amountdoc, amountpand, fob;
    }

    /// <summary>
    /// Retail detail rows price with rprice and ramount instead of dprice and amount, and carry
    /// their own status string.
    /// </summary>
    public class api_retaildt
    {
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10;
        public string sku, style, stylename, status, createtime;
        public int qty;
        public decimal rprice, fprice, ramount, famount;
    }

    /// <summary>
    /// api_outdt and api_indt differ only in qtyout and amountout against qtyin and amountin.
    /// </summary>
    public class api_outdt
    {
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10;
        public string sku, style, stylename, remark;
        public int qty, qtyout;
        public decimal dprice, amount, amountout;
    }

    public class api_indt
    {
        public string x1, x2, x3, x4, x5, x6, x7, x8, x9, x10;
        public string sku, style, stylename, remark;
        public int qty, qtyin;
        public decimal dprice, amount, amountin;
    }

    /// <summary>
    /// Each reply puts its rows under the field's name, e.g. api_vips under vips.
    /// </summary>
    public class api_stocks : api_baseout { public api_stock[] stocks; }
    public class api_fobs : api_baseout { public api_fob[] fobs; }
    public class api_counts : api_baseout { public api_count[] counts; }
    public class api_vips : api_baseout { public api_vip[] vips; }
    public class api_styles : api_baseout { public api_style[] styles; }
    public class api_retails : api_baseout { public api_retail[] retails; }
    public class api_pands : api_baseout { public api_pand[] pands; }
    public class api_adjs : api_baseout { public api_adj[] adjs; }
    public class api_trans : api_baseout { public api_tran[] trans; }
    public class api_outs : api_baseout { public api_outin[] outs; }
    /// <summary>
    /// api_outs and api_ins both hold api_outin rows, under outs and under ins.
    /// </summary>
    public class api_ins : api_baseout { public api_outin[] ins; }
    public class api_sales : api_baseout { public api_sale[] sales; }
    public class api_salrets : api_baseout { public api_salret[] salrets; }
    public class api_purs : api_baseout { public api_pur[] purs; }
    public class api_purrets : api_baseout { public api_purret[] purrets; }
    /// <summary>
    /// api_accbuyers and api_defbuyers both use the key buyers, and the two provide replies both
    /// use provides, so the key alone does not tell which row type follows.
    /// </summary>
    public class api_accbuyers : api_baseout { public api_accbuyer[] buyers; }
    public class api_accprovides : api_baseout { public api_accprovide[] provides; }
    public class api_defdeps : api_baseout { public api_defdep[] deps; }
    public class api_defemps : api_baseout { public api_defemp[] emps; }
    public class api_defbuyers : api_baseout { public api_defbuyer[] buyers; }
    public class api_defprovides : api_baseout { public api_defprovide[] provides; }
    public class api_defstores : api_baseout { public api_defstore[] stores; }
    public class api_defpaytypes : api_baseout { public api_defpaytype[] paytypes; }
    public class api_deffeetypes : api_baseout { public api_deffeetype[] feetypes; }
    public class api_defgifts : api_baseout { public api_defgift[] defgifts; }
    public class api_defgiftdts : api_baseout { public api_defgiftdt[] defgiftdts; }
    public class api_viplogs : api_baseout { public api_viplog[] viplogs; }
}
