/*
 * Serves as an ASP.NET HTTP handler for a JSON API whose work is done by stored procedures. Each
 * request's body, or failing that its URL-decoded query string, is parsed once to choose a path:
 * requests with an api field go through APIFunc.Request and are answered as LitJson data, and all
 * others are dispatched on their method string in ProcessOld. There, each method either runs a
 * write procedure or calls a reader that turns the procedure's DataSet into typed response
 * objects. Readers take header rows from the first table and attach child rows whose masterid (or
 * styleid) equals the header's ID. On the method path, answers are serialized without null members
 * and logged through APILOG_ADD after being written.
 */
using System.Collections.Generic;

using System.Linq;
using System.Web;
using System;
using System.IO;


using System.Xml;
using System.Collections;
using System.Data;
using Normetro.Frame.Common;
using LitJson;
using FineUI;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// Handler with no instance fields. Every database call goes through the DB property, so all
    /// per-request state lives in locals and parameters passed between the methods below.
    /// </summary>
    public class ebossapi : System.Web.IHttpHandler
    {
        #region Basic 
        /// <summary>
        /// Entry point. It reads the payload, parses only the shared base fields to choose between
        /// the two protocols, and hands the raw text on so the chosen path can parse it again into
        /// whatever type it needs.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // The body is read fully into a string because it is parsed several more times later:
            // by Newtonsoft into api_basein and then into a concrete subtype, by LitJson on the
            // new path, or by Func.JSON2XML on the default path.
            StreamReader sr = new StreamReader(context.Request.InputStream);
            String request = sr.ReadToEnd();
            sr.Close();
            // A call without a body falls back to the query string. Its text form is URL-encoded,
            // which is why it is decoded afterwards. When both the body and the query string are
            // empty, the method returns without writing anything, so the client gets an empty
            // response.
            if (request == null || request.Length == 0)
            {
                request = context.Request.QueryString.ToString();
                if (request == null || request.Length == 0)
                {
                    return;
                }
                request = context.Server.UrlDecode(request);
            }
            // The api field decides the protocol. When it is null the request goes to the
            // method-based ProcessOld, which also receives the typed object so it can switch on
            // method without parsing again. Any non-null value, even an empty string, sends it to
            // ProcessNew.
            api_basein jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_basein>(request);
            if (jsin.api == null)
                this.ProcessOld(request, jsin);
            else
                this.ProcessNew(request);
        }

        /// <summary>
        /// New-protocol path. The request is handled as a loose LitJson tree, APIFunc.Request does
        /// the work, and this method only adjusts the result's status keys and writes it.
        /// </summary>
        public void ProcessNew(string req)
        {
            JsonData jsout = new JsonData();
            try
            {
                var jsin = JsonMapper.ToObject(req);
                // The caller's appid is copied into ccode before the tree is passed on, so code
                // downstream of APIFunc.Request finds the caller's id under ccode as well as
                // appid.
                jsin["ccode"] = jsin["appid"];

                // tolow defaults to true. It is false only when the caller supplies a value that
                // Func.ConvertFlg reads as false; an empty value, as GetJsonVal returns it, keeps
                // the default.
                bool tolow = false;
                string tolows = APIFunc.GetJsonVal(jsin, "tolow");
                if (tolows == "")
                    tolow = true;
                else
                    tolow = Func.ConvertFlg(tolows);

                // APIFunc.Request returns a triple: the request as an XmlDocument (Item1), the
                // response as JsonData (Item2), and a flag (Item3). When the flag is true, this
                // method turns it into an error whose text ends with the api value read back from
                // the XML.
                var ret = APIFunc.Request(jsin, tolow);
                var xmlin = ret.Item1;
                // jsout is replaced before the flag is checked. An error raised for Item3 is
                // therefore added to the JsonData that Request built, not to an empty object, and
                // any keys Request placed there stay in the reply.
                jsout = ret.Item2;
                if (ret.Item3 == true)
                {
                    Func.ThrowExp("缺少查询类型 " + GetXmlStr(xmlin, "api"));
                }

                // success is set only after Request returned without the flag. code and msg are
                // then stripped through JsonData's IDictionary view, and the Contains checks let
                // the removals run whether or not Request set those keys.
                jsout["success"] = true;

                var rs = jsout as IDictionary;
                if (rs.Contains("code")) rs.Remove("code");
                if (rs.Contains("msg")) rs.Remove("msg");

                this.ResponseJson(jsout);
            }
            catch (Exception ex)
            {
                // On any failure, jsout (empty, or Request's result if it was already assigned)
                // gets success false and the text from Func.GetErrMsg. This path writes the reply
                // but, unlike ProcessOld, records no APILOG_ADD entry.
                jsout["success"] = false;
                jsout["error"] = Func.GetErrMsg(ex);
                this.ResponseJson(jsout);
            }
        }
        /// <summary>
        /// Static pass-through to APIFunc.GetXmlStr, used above to name the api value in the error
        /// message.
        /// </summary>
        public static string GetXmlStr(XmlDocument xmlin, string key)
        {
            return APIFunc.GetXmlStr(xmlin, key);
        }

        /// <summary>
        /// Writes through HttpContext.Current rather than a context passed in, so it only works
        /// while a request is being processed on that context. The LitJson text is written
        /// unindented, unlike the Newtonsoft overloads used by ProcessOld.
        /// </summary>
        public void ResponseJson(JsonData jsout)
        {
            System.Web.HttpContext.Current.Response.ContentType = "application/json";
            System.Web.HttpContext.Current.Response.Write(JsonMapper.ToJson(jsout));
        }


        /// <summary>
        /// Method-protocol path. One switch maps each method string either to a write procedure
        /// called with the re-parsed request or to a reader that builds jsout. Every outcome except
        /// the default case is written and logged once at the end.
        /// </summary>
        public void ProcessOld(string req, api_basein jsin)
        {
            var jsout = new api_baseout();
            try
            {
                // Reassigning jsin in the write cases matters. The final ResponseJson logs
                // jsin.ToString() and tests jsin for api_login, so the log records the subtype's
                // string form rather than the base fields alone.
                switch (jsin.method)
                {
                    // All seven update methods share one procedure, api_update, called with the
                    // api_udpate object's string form. The case label itself is not passed as a
                    // separate argument.
                    case "almeren.drp.style.update":
                    case "almeren.drp.vip.update":
                    case "almeren.def.dep.update":
                    case "almeren.def.emp.update":
                    case "almeren.def.buyer.update":
                    case "almeren.def.provide.update":
                    case "almeren.def.store.update":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_udpate>(req);
                            api_update(jsin);
                        }
                        break;
                    // Readers return an api_baseout subtype. Only its serialized form, produced at
                    // the end of this method, reaches the client.
                    case "almeren.drp.style.get":
                        {
                            jsout = apistyle_get(jsin);
                        }
                        break;
                    // Write methods send nothing back from the database: jsout stays the default
                    // api_baseout created above. A failing procedure throws, and the catch reports
                    // the error instead.
                    case "almeren.drp.style.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_style>(req);
                            DB.ExecuteNonQuery("apistyle_add", jsin.ToString());
                        }
                        break;
                    // sku.add deserializes into api_style, the same type style.add uses, but calls
                    // the apisku_add procedure.
                    case "almeren.drp.sku.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_style>(req);
                            DB.ExecuteNonQuery("apisku_add", jsin.ToString());
                        }
                        break;
                    // The stock and fob readers receive the raw request instead of jsin, because
                    // they parse it into their own input types, api_stockin and api_fobin.
                    case "almeren.drp.stock.get":
                        {
                            jsout = apistock_get(req);
                        }
                        break;
                    case "almeren.drp.stockext.sync":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_stockexts>(req);
                            DB.ExecuteNonQuery("apistockext_sync", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.vip.get":
                        {
                            jsout = apivip_get(jsin);
                        }
                        break;
                    case "almeren.drp.vip.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_vip>(req);
                            DB.ExecuteNonQuery("apivip_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.retail.get":
                        {
                            jsout = apiretail_get(jsin);
                        }
                        break;
                    case "almeren.drp.retail.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_retail>(req);
                            DB.ExecuteNonQuery("apiretail_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.count.get":
                        {
                            jsout = apicount_get(jsin);
                        }
                        break;
                    case "almeren.drp.count.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_count>(req);
                            DB.ExecuteNonQuery("apicount_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.sale.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_sale>(req);
                            DB.ExecuteNonQuery("apisale_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.sale.get":
                        {
                            jsout = apisale_get(jsin);
                        }
                        break;
                    case "almeren.drp.salein.get":
                        {
                            jsout = apisalein_get(jsin);
                        }
                        break;
                    case "almeren.drp.salret.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_salret>(req);
                            DB.ExecuteNonQuery("apisalret_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.salret.get":
                        {
                            jsout = apisalret_get(jsin);
                        }
                        break;
                    case "almeren.drp.salretout.get":
                        {
                            jsout = apisalretout_get(jsin);
                        }
                        break;
                    case "almeren.drp.pur.get":
                        {
                            jsout = apipur_get(jsin);
                        }
                        break;
                    case "almeren.drp.purret.get":
                        {
                            jsout = apipurret_get(jsin);
                        }
                        break;
                    // The buyer account methods map add and min onto one reader, with a flag that
                    // selects between two procedures. The provide methods below do the same with
                    // their own pair of procedures.
                    case "almeren.acc.buyeradd.get":
                        {
                            jsout = apiaccbuyer_get(jsin, true);
                        }
                        break;
                    case "almeren.acc.buyermin.get":
                        {
                            jsout = apiaccbuyer_get(jsin, false);
                        }
                        break;
                    case "almeren.acc.provideadd.get":
                        {
                            jsout = apiaccprovide_get(jsin, true);
                        }
                        break;
                    case "almeren.acc.providemin.get":
                        {
                            jsout = apiaccprovide_get(jsin, false);
                        }
                        break;
                    case "almeren.acc.fob.get":
                        {
                            jsout = apifob_get(req);
                        }
                        break;
                    case "almeren.def.dep.get":
                        {
                            jsout = apidep_get(jsin);
                        }
                        break;
                    case "almeren.def.emp.get":
                        {
                            jsout = apiemp_get(jsin);
                        }
                        break;
                    case "almeren.def.buyer.get":
                        {
                            jsout = apibuyer_get(jsin);
                        }
                        break;
                    case "almeren.def.provide.get":
                        {
                            jsout = apiprovide_get(jsin);
                        }
                        break;
                    case "almeren.def.store.get":
                        {
                            jsout = apistore_get(jsin);
                        }
                        break;
                    case "almeren.def.paytype.get":
                        {
                            jsout = apipaytype_get(jsin);
                        }
                        break;
                    case "almeren.def.feetype.get":
                        {
                            jsout = apifeetype_get(jsin);
                        }
                        break;

                    // Transfer add follows the write pattern. Reading uses two methods, tran.get
                    // and tranin.get, that share one reader and differ only in the procedure name.
                    case "almeren.drp.tran.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_tran>(req);
                            DB.ExecuteNonQuery("apitran_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.tran.get":
                        {
                            jsout = apitran_get(jsin);
                        }
                        break;
                    case "almeren.drp.tranin.get":
                        {
                            jsout = apitranin_get(jsin);
                        }
                        break;

                    case "almeren.def.giftdt.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_defgiftdt>(req);
                            DB.ExecuteNonQuery("apigiftdt_add", jsin.ToString());
                        }
                        break;

                    case "almeren.def.gift.get":
                        {
                            jsout = apigift_get(jsin);
                        }
                        break;

                    case "almeren.def.giftdt.get":
                        {
                            jsout = apigiftdt_get(jsin);
                        }
                        break;

                    case "almeren.drp.adj.add":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_adj>(req);
                            DB.ExecuteNonQuery("apiadj_add", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.adj.get":
                        {
                            jsout = apiadj_get(jsin);
                        }
                        break;
                    case "almeren.drp.pand.get":
                        {
                            jsout = apipand_get(jsin);
                        }
                        break;
                    case "almeren.vip.adjlog.get":
                        {
                            jsout = apivip_adjlog_get(jsin);
                        }
                        break;
                    // out.update and in.update both parse into api_outin, the same type the out
                    // and in readers return, and differ only in the procedure they call.
                    case "almeren.drp.out.update":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_outin>(req);
                            DB.ExecuteNonQuery("apiout_update", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.out.get":
                        {
                            jsout = apiout_get(jsin);
                        }
                        break;
                    case "almeren.drp.in.update":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_outin>(req);
                            DB.ExecuteNonQuery("apiin_update", jsin.ToString());
                        }
                        break;
                    case "almeren.drp.in.get":
                        {
                            jsout = apiin_get(jsin);
                        }
                        break;
                    // Login is the only reader that needs the concrete subtype. The cast is valid
                    // because jsin was replaced with the api_login object on the line before.
                    case "almeren.sys.login":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_login>(req);
                            jsout = api_login((api_login)jsin);
                        }
                        break;
                    case "almeren.sys.execute":
                        {
                            jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_execute>(req);
                            DB.ExecuteNonQuery("api_execute", jsin.ToString());
                        }
                        break;
                    // The caller's id is looked up with api_getcid from the base object's string
                    // form and converted with Func.ConvertInt. The token fetched for that id is
                    // returned in msg. When Func.IsNull reports it empty, success becomes false,
                    // but no error text is added.
                    case "almeren.sys.wxtoken":
                        {
                            int cid = Func.ConvertInt(DB.ExecuteScalar("api_getcid", jsin.ToString()));
                            jsout.msg = APIFunc.GetAppToken(cid);
                            if (Func.IsNull(jsout.msg))
                                jsout.success = false;
                        }
                        break;
                    case "almeren.sys.encrypt":
                        {
                            // Encrypt and decrypt use only the code field of the base object and
                            // return the result in msg. No database call is made for either.
                            jsout.msg = Func.EncryptImp(jsin.code);
                        }
                        break;
                    case "almeren.sys.decrypt":
                        {
                            jsout.msg = Func.DecryptImp(jsin.code);
                        }
                        break;
                    default:
                        {
                            // For unlisted methods, the procedure name comes from the last two
                            // dotted segments: the inner LastIndexOf finds the dot before the last
                            // one. For "x.drp.order.list" the dots are at 1, 5 and 11; the search
                            // from 10 finds 5, Substring(6) gives "order.list", and proc becomes
                            // "api_order_list". With a single dot, the inner search returns -1 and
                            // the whole name is used. A name with no dot makes the inner call
                            // throw, and the catch reports it.
                            int m = jsin.method.LastIndexOf('.', jsin.method.LastIndexOf('.') - 1);
                            string proc = jsin.method.Substring(m + 1);
                            proc = "api_" + proc.Replace(".", "_");
                            // The generated name must consist only of word characters before it is
                            // used as a procedure name. A method such as "a.b-c.d" produces
                            // "api_b-c_d", fails the check and is answered with the error.
                            if (!System.Text.RegularExpressions.Regex.IsMatch(proc, @"^\w+$"))
                                Func.ThrowExp("invalid method " + jsin.method);
                            // Unlike the named cases, this path passes the raw request through
                            // Func.JSON2XML rather than an object's string form, and it reads only
                            // the first table of the result.
                            var dt = DB.ExecuteTrans(proc, Func.JSON2XML(req)).Tables[0];

                            // The reply is built as LitJson data rather than an api_baseout. It
                            // holds success plus docs, the first table with names lowered by
                            // Func.DT2LOWER and converted by Func.DT2JSON, and the final text is
                            // passed through Func.JSONFORMAT.
                            var jsout2 = new JsonData();
                            jsout2["success"] = true;
                            jsout2["docs"] = Func.DT2JSON(Func.DT2LOWER(dt), true, false);
                            string jsout_str = Func.JSONFORMAT(JsonMapper.ToJson(jsout2));
                            // The string overload writes and logs this text directly. Returning
                            // here skips the final ResponseJson, which would otherwise write a
                            // second JSON body after this one.
                            ResponseJson(req, jsin, jsout_str);
                            return;
                        }
                }
            }
            catch (Exception ex)
            {
                // Errors from any case, including malformed method names in the default branch,
                // end here. jsout is whatever object existed before the failure, usually the
                // default one; it gains success false and the message, and is then written and
                // logged like a normal result.
                jsout.success = false;
                jsout.error = Func.GetErrMsg(ex);
            }
            ResponseJson(req, jsin, jsout);
        }

        /// <summary>
        /// Runs the login procedure with an encrypted password and returns an empty api_baseout.
        /// The only way this method reports a rejected login is an exception from ExecuteNonQuery.
        /// </summary>
        private api_baseout api_login(api_login jsin)
        {
            string org_pwd = jsin.password;
            // The procedure sees only the Func.Encrypt form of the password. The plain value is
            // put back afterwards, so the object holds what the caller sent until ResponseJson
            // blanks the password before logging.
            jsin.password = Func.Encrypt(jsin.password);
            DB.ExecuteNonQuery("api_login", jsin.ToString());
            jsin.password = org_pwd;
            return new api_baseout();
        }

        /// <summary>
        /// Stock reader: parses the request into api_stockin, runs apistock_get, and returns one
        /// api_stock per row of the first table.
        /// </summary>
        private api_baseout apistock_get(string req)
        {
            var jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_stockin>(req);
            var ds = DB.ExecuteTrans("apistock_get", jsin.ToString());
            var list = new List<api_stock>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var stock = new api_stock();
                // x1 to x3 go through the local name-based ConvertRow and are null when absent, so
                // the procedure may omit them. store, sku, qty, qtyout and qtyin are read
                // directly; if any is missing, the DataRow indexer throws and the whole call
                // fails.
                stock.x1 = ConvertRow(dr, "x1");
                stock.x2 = ConvertRow(dr, "x2");
                stock.x3 = ConvertRow(dr, "x3");
                stock.store = Func.ConvertRow(dr["store"]);
                stock.sku = Func.ConvertRow(dr["sku"]);
                // style is copied only when the result set has that column. Otherwise it stays
                // unset and is left out of the serialized reply.
                if (dr.Table.Columns.Contains("style")) stock.style = Func.ConvertRow(dr["style"]);
                stock.qty = Func.ConvertInt(dr["qty"]);
                stock.qtyout = Func.ConvertInt(dr["qtyout"]);
                stock.qtyin = Func.ConvertInt(dr["qtyin"]);
                list.Add(stock);
            }

            return new api_stocks { stocks = list.ToArray() }; ;
        }

        /// <summary>
        /// Fob reader: parses the request into api_fobin and maps each row of apifob_get's first
        /// table to a style, buyer and money value through Func.ConvertMoney.
        /// </summary>
        private api_baseout apifob_get(string req)
        {
            var jsin = Newtonsoft.Json.JsonConvert.DeserializeObject<api_fobin>(req);
            var ds = DB.ExecuteTrans("apifob_get", jsin.ToString());
            var list = new List<api_fob>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var fob = new api_fob();
                fob.style = Func.ConvertRow(dr["style"]);
                fob.buyer = Func.ConvertRow(dr["buyer"]);
                fob.fob = Func.ConvertMoney(dr["fob"]);
                list.Add(fob);
            }

            return new api_fobs { fobs = list.ToArray() }; ;
        }
        

        /// <summary>
        /// Count reader: one api_count per row of apicount_get's first table, with no child tables.
        /// </summary>
        private api_baseout apicount_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apicount_get", jsin.ToString());
            var list = new List<api_count>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_count();
                // This resolves to the api_basein overload, because ProcessOld stores an api_count
                // in jsin, which is declared as api_basein. x1 to x20 are therefore filled before
                // the named columns are read.
                ConvertRow(dr, api);
                api.masterid = Func.ConvertRow(dr["masterid"]);
                api.billdate = Func.ConvertRow(dr["billdate"]);
                api.vipno = Func.ConvertRow(dr["vipno"]);
                api.counttype = Func.ConvertRow(dr["counttype"]);
                api.fcost = Func.ConvertMoney(dr["fcost"]);
                api.fscale = Func.ConvertMoney(dr["fscale"]);
                api.fcount = Func.ConvertMoney(dr["fcount"]);
                api.famount = Func.ConvertMoney(dr["famount"]);
                api.remark = Func.ConvertRow(dr["remark"]);
                api.retailno = Func.ConvertRow(dr["retailno"]);
                api.submiter = Func.ConvertRow(dr["submiter"]);
                api.submitdate = Func.ConvertRow(dr["submitdate"]);
                list.Add(api);
            }
            return new api_counts { counts = list.ToArray() };
        }

        /// <summary>
        /// VIP reader: one api_vip per row. Money columns go through ConvertMoney, flag columns
        /// through ConvertFlg, and the rest through ConvertRow.
        /// </summary>
        private api_baseout apivip_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apivip_get", jsin.ToString());
            var list = new List<api_vip>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_vip();
                ConvertRow(dr, api);
                api.vipno = Func.ConvertRow(dr["vipno"]);
                api.vipname = Func.ConvertRow(dr["vipname"]);
                api.discount = Func.ConvertMoney(dr["discount"]);
                api.expdis = Func.ConvertMoney(dr["expdis"]);
                api.viptype = Func.ConvertRow(dr["viptype"]);
                api.viptypename = Func.ConvertRow(dr["viptypename"]);
                api.store = Func.ConvertRow(dr["store"]);
                api.storename = Func.ConvertRow(dr["storename"]);
                api.vipfrom = Func.ConvertRow(dr["vipfrom"]);
                api.sex = Func.ConvertRow(dr["sex"]);
                api.cardno = Func.ConvertRow(dr["cardno"]);
                api.birthday = Func.ConvertRow(dr["birthday"]);
                api.adddate = Func.ConvertRow(dr["adddate"]);
                api.validdate = Func.ConvertRow(dr["validdate"]);
                api.tamount = Func.ConvertMoney(dr["tamount"]);
                api.phone = Func.ConvertRow(dr["phone"]);
                api.mobil = Func.ConvertRow(dr["mobil"]);
                api.email = Func.ConvertRow(dr["email"]);
                api.post = Func.ConvertRow(dr["post"]);
                api.address = Func.ConvertRow(dr["address"]);
                api.emp = Func.ConvertRow(dr["emp"]);
                api.empname = Func.ConvertRow(dr["empname"]);
                api.canretail = Func.ConvertFlg(dr["canretail"]);
                api.canbatch = Func.ConvertFlg(dr["canbatch"]);
                api.freeze = Func.ConvertFlg(dr["freeze"]);
                api.totlecost = Func.ConvertMoney(dr["totlecost"]);
                api.totlecount = Func.ConvertMoney(dr["totlecount"]);
                api.totlecountadd = Func.ConvertMoney(dr["totlecountadd"]);
                api.totleamount = Func.ConvertMoney(dr["totleamount"]);
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                // These trailing columns are optional, each checked on its own, so a result set
                // may carry any subset of firstretail, ecname, lastday, createid, modifyid, isdel
                // and tcnt.
                if (Exists(dr, "firstretail")) api.firstretail = Func.ConvertRow(dr["firstretail"]);
                if (Exists(dr, "ecname")) api.ecname = Func.ConvertRow(dr["ecname"]);
                if (Exists(dr, "lastday")) api.lastday = Func.ConvertRow(dr["lastday"]);

                if (Exists(dr, "createid")) api.createid = Func.ConvertRow(dr["createid"]);
                if (Exists(dr, "modifyid")) api.modifyid = Func.ConvertRow(dr["modifyid"]);
                if (Exists(dr, "isdel")) api.isdel = Func.ConvertFlg(dr["isdel"]);
                if (Exists(dr, "tcnt")) api.tcnt = Func.ConvertMoney(dr["tcnt"]);
                list.Add(api);
            }
            return new api_vips { vips = list.ToArray() };
        }

        /// <summary>
        /// Fills the twenty extension fields of a header object from columns x1 to x20 through the
        /// name-based overload, so each field is null when the result set lacks that column. A
        /// procedure may return any subset of them, and the Newtonsoft serializer in ResponseJson
        /// later drops the null ones from the reply.
        /// </summary>
        private void ConvertRow(DataRow dr, api_basein api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
            api.x11 = ConvertRow(dr, "x11");
            api.x12 = ConvertRow(dr, "x12");
            api.x13 = ConvertRow(dr, "x13");
            api.x14 = ConvertRow(dr, "x14");
            api.x15 = ConvertRow(dr, "x15");
            api.x16 = ConvertRow(dr, "x16");
            api.x17 = ConvertRow(dr, "x17");
            api.x18 = ConvertRow(dr, "x18");
            api.x19 = ConvertRow(dr, "x19");
            api.x20 = ConvertRow(dr, "x20");
        }
        /// <summary>
        /// Detail-line version with ten extension fields, used for sale, sale-return, purchase and
        /// purchase-return lines. The overloads below repeat the same copy, and the compiler picks
        /// one from the static type of the line object.
        /// </summary>
        private void ConvertRow(DataRow dr, api_dt api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
        }
        /// <summary>
        /// Ten-field fill for api_dt2 lines, as read by the adjustment and transfer readers.
        /// </summary>
        private void ConvertRow(DataRow dr, api_dt2 api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
        }
        /// <summary>
        /// Ten-field fill for api_dt3 lines, as read by the pand reader.
        /// </summary>
        private void ConvertRow(DataRow dr, api_dt3 api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
        }
        /// <summary>
        /// Ten-field fill for api_retaildt lines, as read by the retail reader.
        /// </summary>
        private void ConvertRow(DataRow dr, api_retaildt api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
        }
        /// <summary>
        /// Ten-field fill for api_outdt lines, as read by the out reader.
        /// </summary>
        private void ConvertRow(DataRow dr, api_outdt api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
        }
        /// <summary>
        /// Ten-field fill for api_indt lines, as read by the in reader.
        /// </summary>
        private void ConvertRow(DataRow dr, api_indt api)
        {
            api.x1 = ConvertRow(dr, "x1");
            api.x2 = ConvertRow(dr, "x2");
            api.x3 = ConvertRow(dr, "x3");
            api.x4 = ConvertRow(dr, "x4");
            api.x5 = ConvertRow(dr, "x5");
            api.x6 = ConvertRow(dr, "x6");
            api.x7 = ConvertRow(dr, "x7");
            api.x8 = ConvertRow(dr, "x8");
            api.x9 = ConvertRow(dr, "x9");
            api.x10 = ConvertRow(dr, "x10");
        }
        /// <summary>
        /// Lookup used for optional columns. It returns null without reading the row when the
        /// column is missing, and otherwise returns Func.ConvertRow's conversion of the value.
        /// DataColumnCollection.Contains matches names case-insensitively, so a column "X1"
        /// satisfies "x1".
        /// </summary>
        private string ConvertRow(DataRow dr, string name)
        {
            if (dr.Table.Columns.Contains(name))
                return Func.ConvertRow(dr[name]);
            else
                return null;
        }
        /// <summary>
        /// Column-presence test. The readers use it to gate single optional fields or whole groups
        /// of columns on one marker column.
        /// </summary>
        private bool Exists(DataRow dr, string name)
        {
            return dr.Table.Columns.Contains(name);
        }
        /// <summary>
        /// Shared write for every update method. The procedure receives the request object's string
        /// form and returns nothing to the client.
        /// </summary>
        private void api_update(api_basein jsin)
        {
            DB.ExecuteNonQuery("api_update", jsin.ToString());
        }

        /// <summary>
        /// Style reader: builds one api_style per row of the first table and attaches its SKUs from
        /// the second table.
        /// </summary>
        private api_baseout apistyle_get(api_basein jsin)
        {
            var ds = DB.ExecuteTransMT("apistyle_get", 2, jsin.ToString());
            var styles = new List<api_style>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var style = new api_style();
                ConvertRow(dr, style);
                // style and stylename use ToString, which turns a DBNull into an empty string. The
                // other text columns go through Func.ConvertRow instead.
                style.style = dr["style"].ToString();
                style.stylename = dr["stylename"].ToString();
                style.serialno = Func.ConvertRow(dr["serialno"]);
                style.provide = Func.ConvertRow(dr["provide"]);
                style.attrib1 = Func.ConvertRow(dr["attrib1"]);
                style.attrib2 = Func.ConvertRow(dr["attrib2"]);
                style.attrib3 = Func.ConvertRow(dr["attrib3"]);
                style.attrib4 = Func.ConvertRow(dr["attrib4"]);
                style.attrib5 = Func.ConvertRow(dr["attrib5"]);
                style.attrib6 = Func.ConvertRow(dr["attrib6"]);
                style.attrib7 = Func.ConvertRow(dr["attrib7"]);
                style.attrib8 = Func.ConvertRow(dr["attrib8"]);
                style.attrib9 = Func.ConvertRow(dr["attrib9"]);

                // attrib10 acts as the marker for a whole block. When it exists, attrib10 to
                // attrib20 and attrib1code to attrib20code are all read, so a result set with
                // attrib10 but without any of the others throws on the first missing one.
                if (Exists(dr, "attrib10"))
                {
                    style.attrib10 = Func.ConvertRow(dr["attrib10"]);
                    style.attrib11 = Func.ConvertRow(dr["attrib11"]);
                    style.attrib12 = Func.ConvertRow(dr["attrib12"]);
                    style.attrib13 = Func.ConvertRow(dr["attrib13"]);
                    style.attrib14 = Func.ConvertRow(dr["attrib14"]);
                    style.attrib15 = Func.ConvertRow(dr["attrib15"]);
                    style.attrib16 = Func.ConvertRow(dr["attrib16"]);
                    style.attrib17 = Func.ConvertRow(dr["attrib17"]);
                    style.attrib18 = Func.ConvertRow(dr["attrib18"]);
                    style.attrib19 = Func.ConvertRow(dr["attrib19"]);
                    style.attrib20 = Func.ConvertRow(dr["attrib20"]);

                    style.attrib1code = Func.ConvertRow(dr["attrib1code"]);
                    style.attrib2code = Func.ConvertRow(dr["attrib2code"]);
                    style.attrib3code = Func.ConvertRow(dr["attrib3code"]);
                    style.attrib4code = Func.ConvertRow(dr["attrib4code"]);
                    style.attrib5code = Func.ConvertRow(dr["attrib5code"]);
                    style.attrib6code = Func.ConvertRow(dr["attrib6code"]);
                    style.attrib7code = Func.ConvertRow(dr["attrib7code"]);
                    style.attrib8code = Func.ConvertRow(dr["attrib8code"]);
                    style.attrib9code = Func.ConvertRow(dr["attrib9code"]);
                    style.attrib10code = Func.ConvertRow(dr["attrib10code"]);
                    style.attrib11code = Func.ConvertRow(dr["attrib11code"]);
                    style.attrib12code = Func.ConvertRow(dr["attrib12code"]);
                    style.attrib13code = Func.ConvertRow(dr["attrib13code"]);
                    style.attrib14code = Func.ConvertRow(dr["attrib14code"]);
                    style.attrib15code = Func.ConvertRow(dr["attrib15code"]);
                    style.attrib16code = Func.ConvertRow(dr["attrib16code"]);
                    style.attrib17code = Func.ConvertRow(dr["attrib17code"]);
                    style.attrib18code = Func.ConvertRow(dr["attrib18code"]);
                    style.attrib19code = Func.ConvertRow(dr["attrib19code"]);
                    style.attrib20code = Func.ConvertRow(dr["attrib20code"]);
                }

                style.dprice = Func.ConvertMoney(dr["dprice"]);
                style.dprice2 = Func.ConvertMoney(dr["dprice2"]);
                style.unit = Func.ConvertRow(dr["unit"]);
                style.marketdate = Func.ConvertRow(dr["marketdate"]);
                style.createtime = Func.ConvertRow(dr["createtime"]);
                style.modifytime = Func.ConvertRow(dr["modifytime"]);

                // isdel marks another block, createid through isdel. Its presence means fob,
                // purprice, remark and the rest are read too and must exist.
                if (Exists(dr, "isdel"))
                {
                    style.createid = Func.ConvertRow(dr["createid"]);
                    style.modifyid = Func.ConvertRow(dr["modifyid"]);
                    style.styletypename = Func.ConvertRow(dr["styletypename"]);
                    style.sizegname = Func.ConvertRow(dr["sizegname"]);
                    style.fob = Func.ConvertMoney(dr["fob"]);
                    style.purprice = Func.ConvertMoney(dr["purprice"]);
                    style.remark = Func.ConvertRow(dr["remark"]);
                    style.nostock = Func.ConvertFlg(dr["nostock"]);
                    style.isms = Func.ConvertFlg(dr["isms"]);
                    style.isdel = Func.ConvertFlg(dr["isdel"]);
                }
                // isec gates the block from isec through image1 in the same way.
                if (Exists(dr, "isec"))
                {
                    style.isec = Func.ConvertFlg(dr["isec"]);
                    style.noprice = Func.ConvertFlg(dr["noprice"]);
                    style.fab1 = Func.ConvertRow(dr["fab1"]);
                    style.fab2 = Func.ConvertRow(dr["fab2"]);
                    style.fab3 = Func.ConvertRow(dr["fab3"]);
                    style.qbcode = Func.ConvertRow(dr["qbcode"]);
                    style.gbcode = Func.ConvertRow(dr["gbcode"]);
                    style.barcode = Func.ConvertRow(dr["barcode"]);
                    style.image1 = Func.ConvertRow(dr["image1"]);
                }

                var skus = new List<api_sku>();
                // Each style's SKUs are the Tables[1] rows whose styleid equals this row's ID,
                // matched with a DataTable.Select filter built by concatenation; for ID 42 the
                // filter is "styleid=42". A style with no matching rows gets an empty skus array,
                // not null.
                foreach (DataRow dr2 in ds.Tables[1].Select("styleid=" + dr["ID"]))
                {
                    var sku = new api_sku();
                    sku.sku = dr2["sku"].ToString();
                    sku.clrcode = dr2["clrcode"].ToString();
                    sku.clrname = dr2["clrname"].ToString();
                    sku.sizecode = dr2["sizecode"].ToString();
                    sku.sizename = dr2["sizename"].ToString();
                    sku.skuout = Func.ConvertRow(dr2["skuout"]);
                    skus.Add(sku);
                }
                style.skus = skus.ToArray();
                styles.Add(style);
            }

            return new api_styles { styles = styles.ToArray() }; ;
        }

        /// <summary>
        /// Retail reader: builds complete retail documents, each header with its lines, payments,
        /// codes and employees, from one call to apiretail_get2.
        /// </summary>
        private api_baseout apiretail_get(api_basein jsin)
        {
            // Five tables are read in this order: 0 headers, 1 lines, 2 payments, 3 codes for
            // GetMS, 4 employees. Every child table is joined to its header by masterid equal to
            // the header's ID.
            var ds = DB.ExecuteTransMT("apiretail_get2", 5, jsin.ToString());
            var retails = new List<api_retail>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var retail = new api_retail();
                ConvertRow(dr, retail);
                // masterid and billdate use ToString, so NULL becomes an empty string. The
                // header's own key for joining is the separate ID column, which is never copied
                // into the reply.
                retail.masterid = dr["masterid"].ToString();
                retail.billdate = dr["billdate"].ToString();
                retail.store = Func.ConvertRow(dr["store"]);
                retail.storename = Func.ConvertRow(dr["storename"]);
                retail.vipno = Func.ConvertRow(dr["vipno"]);
                retail.vipname = Func.ConvertRow(dr["vipname"]);
                retail.mobil = Func.ConvertRow(dr["mobil"]);
                retail.qty = Func.ConvertInt(dr["qty"]);
                retail.ramount = Func.ConvertMoney(dr["ramount"]);
                retail.famount = Func.ConvertMoney(dr["famount"]);
                retail.remark = Func.ConvertRow(dr["remark"]);
                retail.statusret = Func.ConvertRow(dr["statusret"]);
                retail.isanti = Func.ConvertFlg(dr["isanti"]);
                retail.isbatch = Func.ConvertFlg(dr["isbatch"]);
                retail.orgno = Func.ConvertRow(dr["orgno"]);
                retail.emps = Func.ConvertRow(dr["emps"]);
                retail.postfee = Func.ConvertMoney(dr["postfee"]);

                retail.emp = Func.ConvertRow(dr["emp"]);
                retail.empname = Func.ConvertRow(dr["empname"]);
                retail.dep = Func.ConvertRow(dr["dep"]);
                retail.depname = Func.ConvertRow(dr["depname"]);
                retail.createtime = Func.ConvertRow(dr["createtime"]);
                retail.submiter = Func.ConvertRow(dr["submiter"]);
                retail.submitdate = Func.ConvertRow(dr["submitdate"]);
                // code and antino are optional header columns, each checked on its own.
                if (Exists(dr, "code")) retail.code = Func.ConvertRow(dr["code"]);
                if (Exists(dr, "antino")) retail.antino = Func.ConvertRow(dr["antino"]);

                var dts = new List<api_retaildt>();
                // Lines for this header. The same masterid filter is used for the payment and
                // employee tables below, so a header without children gets empty arrays.
                foreach (var row in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_retaildt();
                    ConvertRow(row, api);
                    api.sku = row["sku"].ToString();
                    api.style = row["style"].ToString();
                    api.stylename = row["stylename"].ToString();
                    api.qty = Func.ConvertInt(row["qty"]);
                    api.rprice = Func.ConvertMoney(row["rprice"]);
                    api.fprice = Func.ConvertMoney(row["fprice"]);
                    api.ramount = Func.ConvertMoney(row["ramount"]);
                    api.famount = Func.ConvertMoney(row["famount"]);
                    api.status = Func.ConvertRow(row["status"]);
                    // Line createtime is optional, so the lines table may omit it.
                    if (Exists(row, "createtime"))api.createtime = Func.ConvertRow(row["createtime"]);
                    dts.Add(api);
                }
                retail.dts = dts.ToArray();

                // Payment rows: paytype and paytypename via ToString, amount as money, docno
                // through Func.ConvertRow.
                var paytype = new List<api_retailpay>();
                foreach (var row in ds.Tables[2].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_retailpay();
                    api.paytype = row["paytype"].ToString();
                    api.paytypename = row["paytypename"].ToString();
                    api.amount = Func.ConvertMoney(row["amount"]);
                    api.docno = Func.ConvertRow(row["docno"]);
                    paytype.Add(api);
                }
                retail.pays = paytype.ToArray();

                // Codes come from Tables[3] through the shared GetMS helper, which the other
                // document readers call with their own table index.
                retail.ms = GetMS(ds.Tables[3], dr["ID"]);

                // Employee rows with a per-employee discount, read as money.
                var empx = new List<api_retailemp>();
                foreach (var row in ds.Tables[4].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_retailemp();
                    api.emp = row["emp"].ToString();
                    api.empname = row["empname"].ToString();
                    api.discount = Func.ConvertMoney(row["discount"]);
                    empx.Add(api);
                }
                retail.empx = empx.ToArray();

                retails.Add(retail);
            }

            return new api_retails { retails = retails.ToArray() }; ;
        }

        /// <summary>
        /// Collects the code rows of one document: every row of dt whose masterid equals id.
        /// createtime is copied only when the table has it. The result is an empty array when
        /// nothing matches, and id is concatenated into the filter as in the other readers.
        /// </summary>
        private api_ms[] GetMS(DataTable dt,object id)
        {
            var list = new List<api_ms>();
            foreach (var dr2 in dt.Select("masterid=" + id))
            {
                var api = new api_ms();
                api.sku = dr2["sku"].ToString();
                api.mastercode = dr2["mastercode"].ToString();
                api.mastercode2 = dr2["mastercode2"].ToString();
                if (Exists(dr2, "createtime"))api.createtime = Func.ConvertRow(dr2["createtime"]);
                list.Add(api);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Pand reader: headers and lines only. It reads Tables[0] and Tables[1] of apipand_get and
        /// attaches no code rows.
        /// </summary>
        private api_baseout apipand_get(api_basein jsin)
        {
            var ds = DB.ExecuteTransMT("apipand_get", 3, jsin.ToString());
            var docs = new List<api_pand>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var doc = new api_pand();
                ConvertRow(dr, doc);
                doc.masterid = dr["masterid"].ToString();
                doc.billdate = dr["billdate"].ToString();
                doc.pandtype = dr["pandtype"].ToString();
                doc.store = Func.ConvertRow(dr["store"]);
                doc.storename = Func.ConvertRow(dr["storename"]);
                doc.qty = Func.ConvertInt(dr["qty"]);
                doc.amount = Func.ConvertMoney(dr["amount"]);
                doc.remark = Func.ConvertRow(dr["remark"]);
                doc.isanti = Func.ConvertFlg(dr["isanti"]);
                doc.createtime = Func.ConvertRow(dr["createtime"]);
                doc.submiter = Func.ConvertRow(dr["submiter"]);
                doc.submitdate = Func.ConvertRow(dr["submitdate"]);

                // Pand lines carry paired quantities and amounts (qty, qtydoc, qtypand, and
                // amount, amountdoc, amountpand) plus price and fob, all read as required columns.
                var dts = new List<api_dt3>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt3();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.qtydoc = Func.ConvertInt(dr1["qtydoc"]);
                    api.qtypand = Func.ConvertInt(dr1["qtypand"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.amountdoc = Func.ConvertMoney(dr1["amountdoc"]);
                    api.amountpand = Func.ConvertMoney(dr1["amountpand"]);
                    api.fob = Func.ConvertMoney(dr1["fob"]);
                    dts.Add(api);
                }
                doc.dts = dts.ToArray();
                docs.Add(doc);
            }

            return new api_pands { pands = docs.ToArray() };
        }

        /// <summary>
        /// Adjustment reader: headers from Tables[0], api_dt2 lines with cost from Tables[1], codes
        /// from Tables[2].
        /// </summary>
        private api_baseout apiadj_get(api_basein jsin)
        {
            var ds = DB.ExecuteTransMT("apiadj_get", 3, jsin.ToString());
            var docs = new List<api_adj>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var doc = new api_adj();
                ConvertRow(dr, doc);
                doc.masterid = dr["masterid"].ToString();
                doc.billdate = dr["billdate"].ToString();
                doc.adjtype = dr["adjtype"].ToString();
                doc.store = Func.ConvertRow(dr["store"]);
                doc.storename = Func.ConvertRow(dr["storename"]);
                doc.qty = Func.ConvertInt(dr["qty"]);
                doc.amount = Func.ConvertMoney(dr["amount"]);
                doc.remark = Func.ConvertRow(dr["remark"]);
                doc.isanti = Func.ConvertFlg(dr["isanti"]);
                doc.createtime = Func.ConvertRow(dr["createtime"]);
                doc.submiter = Func.ConvertRow(dr["submiter"]);
                doc.submitdate = Func.ConvertRow(dr["submitdate"]);

                var dts = new List<api_dt2>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt2();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.cost = Func.ConvertMoney(dr1["cost"]);
                    dts.Add(api);
                }
                doc.dts = dts.ToArray();

                doc.ms = GetMS(ds.Tables[2], dr["ID"]);

                docs.Add(doc);
            }

            return new api_adjs { adjs = docs.ToArray() };
        }
        /// <summary>
        /// Transfer-out reading through the shared transfer reader, using the apitran_get
        /// procedure.
        /// </summary>
        private api_baseout apitran_get(api_basein jsin)
        {
            return apitran(jsin, "apitran_get");
        }
        /// <summary>
        /// Transfer-in reading through the same reader, using the apitranin_get procedure, so both
        /// return the same document shape.
        /// </summary>
        private api_baseout apitranin_get(api_basein jsin)
        {
            return apitran(jsin, "apitranin_get");
        }
        /// <summary>
        /// Shared transfer reader. The procedure name is the only difference between its callers,
        /// so the two procedures must return the same columns in the same three-table layout.
        /// </summary>
        private api_baseout apitran(api_basein jsin, string proc)
        {
            // The header carries both dates (dateout, datein) and the submit, charge and accept
            // stamps, all read as required columns.
            var ds = DB.ExecuteTransMT(proc, 3, jsin.ToString());
            var docs = new List<api_tran>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var doc = new api_tran();
                ConvertRow(dr, doc);
                doc.masterid = dr["masterid"].ToString();
                doc.billdate = dr["billdate"].ToString();
                doc.dateout = dr["dateout"].ToString();
                doc.datein = dr["datein"].ToString();

                doc.trantype = dr["trantype"].ToString();
                doc.bespeak = dr["bespeak"].ToString();
                doc.orig = Func.ConvertRow(dr["orig"]);
                doc.origname = Func.ConvertRow(dr["origname"]);
                doc.dest = Func.ConvertRow(dr["dest"]);
                doc.destname = Func.ConvertRow(dr["destname"]);
                doc.qty = Func.ConvertInt(dr["qty"]);
                doc.amount = Func.ConvertMoney(dr["amount"]);
                doc.remark = Func.ConvertRow(dr["remark"]);
                doc.diffremark = Func.ConvertRow(dr["diffremark"]);
                doc.diffremarkin = Func.ConvertRow(dr["diffremarkin"]);
                doc.trafficremark = Func.ConvertRow(dr["trafficremark"]);
                doc.traffic = Func.ConvertRow(dr["traffic"]);
                doc.trafficno = Func.ConvertRow(dr["trafficno"]);
                doc.status = Func.ConvertRow(dr["status"]);
                doc.isanti = Func.ConvertFlg(dr["isanti"]);
                doc.emp = Func.ConvertRow(dr["emp"]);
                doc.empname = Func.ConvertRow(dr["empname"]);
                doc.dep = Func.ConvertRow(dr["dep"]);
                doc.depname = Func.ConvertRow(dr["depname"]);
                doc.createtime = Func.ConvertRow(dr["createtime"]);
                doc.submiter = Func.ConvertRow(dr["submiter"]);
                doc.submitdate = Func.ConvertRow(dr["submitdate"]);
                doc.chargeer = Func.ConvertRow(dr["chargeer"]);
                doc.chargedate = Func.ConvertRow(dr["chargedate"]);
                doc.accepter = Func.ConvertRow(dr["accepter"]);
                doc.acceptdate = Func.ConvertRow(dr["acceptdate"]);

                // Lines are api_dt2 with cost, taken from Tables[1]; codes come from Tables[2].
                var dts = new List<api_dt2>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt2();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.cost = Func.ConvertMoney(dr1["cost"]);
                    dts.Add(api);
                }
                doc.dts = dts.ToArray();

                doc.ms = GetMS(ds.Tables[2], dr["ID"]);

                docs.Add(doc);
            }

            return new api_trans { trans = docs.ToArray() };
        }
        /// <summary>
        /// Out-document reading through apioutin, selecting the out variant by the procedure name.
        /// </summary>
        private api_baseout apiout_get(api_basein jsin)
        {
            return apioutin(jsin, "apiout_get");
        }
        /// <summary>
        /// In-document reading through apioutin; any procedure name other than apiout_get selects
        /// the in variant.
        /// </summary>
        private api_baseout apiin_get(api_basein jsin)
        {
            return apioutin(jsin, "apiin_get");
        }
        /// <summary>
        /// Shared out/in reader. The procedure name decides the header fields read, the detail type
        /// built, and the wrapper type returned.
        /// </summary>
        private api_baseout apioutin(api_basein jsin, string proc)
        {
            // isout is true only for the exact name apiout_get. Any other name, including a
            // misspelt one, is treated as the in variant.
            bool isout = proc == "apiout_get";
            var ds = DB.ExecuteTransMT(proc, 3, jsin.ToString());
            var docs = new List<api_outin>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var doc = new api_outin();
                ConvertRow(dr, doc);
                doc.doctype = dr["doctype"].ToString();
                doc.masterid = dr["masterid"].ToString();
                doc.billdate = dr["billdate"].ToString();
                doc.refno = Func.ConvertRow(dr["refno"]);
                doc.orig = Func.ConvertRow(dr["orig"]);
                doc.origname = Func.ConvertRow(dr["origname"]);
                doc.dest = Func.ConvertRow(dr["dest"]);
                doc.destname = Func.ConvertRow(dr["destname"]);
                doc.qty = Func.ConvertInt(dr["qty"]);
                doc.amount = Func.ConvertMoney(dr["amount"]);
                // Header quantities and amounts for each direction go through Func.ConvertRow
                // rather than ConvertInt or ConvertMoney, so they are returned as text. Only the
                // columns of the chosen direction need to exist.
                if (isout)
                {
                    doc.dateout = Func.ConvertRow(dr["dateout"]);
                    doc.qtyout = Func.ConvertRow(dr["qtyout"]);
                    doc.amountout = Func.ConvertRow(dr["amountout"]);
                }
                else
                {
                    doc.datein = Func.ConvertRow(dr["datein"]);
                    doc.qtyin = Func.ConvertRow(dr["qtyin"]);
                    doc.amountin = Func.ConvertRow(dr["amountin"]);
                }
                doc.remark = Func.ConvertRow(dr["remark"]);
                doc.diffremark = Func.ConvertRow(dr["diffremark"]);
                doc.diffremarkin = Func.ConvertRow(dr["diffremarkin"]);
                doc.trafficremark = Func.ConvertRow(dr["trafficremark"]);
                doc.traffic = Func.ConvertRow(dr["traffic"]);
                doc.trafficno = Func.ConvertRow(dr["trafficno"]);
                doc.status = Func.ConvertRow(dr["status"]);
                doc.picked = Func.ConvertRow(dr["picked"]);
                doc.isanti = Func.ConvertFlg(dr["isanti"]);
                doc.createtime = Func.ConvertRow(dr["createtime"]);
                doc.modifytime = Func.ConvertRow(dr["modifytime"]);
                doc.submiter = Func.ConvertRow(dr["submiter"]);
                doc.submitdate = Func.ConvertRow(dr["submitdate"]);
                doc.chargeer = Func.ConvertRow(dr["chargeer"]);
                doc.chargedate = Func.ConvertRow(dr["chargedate"]);
                doc.accepter = Func.ConvertRow(dr["accepter"]);
                doc.acceptdate = Func.ConvertRow(dr["acceptdate"]);

                // Details are typed per direction. Out lines carry qtyout and amountout, in lines
                // carry qtyin and amountin, and each array is stored in its own property (outdts
                // or indts).
                if (isout)
                {
                    var dts = new List<api_outdt>();
                    foreach (var row in ds.Tables[1].Select("masterid=" + dr["ID"]))
                    {
                        var api = new api_outdt();
                        ConvertRow(row, api);
                        api.sku = row["sku"].ToString();
                        api.style = row["style"].ToString();
                        api.stylename = row["stylename"].ToString();
                        api.dprice = Func.ConvertMoney(row["dprice"]);
                        api.qty = Func.ConvertInt(row["qty"]);
                        api.amount = Func.ConvertMoney(row["amount"]);
                        api.qtyout = Func.ConvertInt(row["qtyout"]);
                        api.amountout = Func.ConvertMoney(row["amountout"]);
                        // remark uses the tolerant lookup, so line tables may leave it out.
                        api.remark = ConvertRow(row, "remark");
                        dts.Add(api);
                    }
                    doc.outdts = dts.ToArray();
                }
                else
                {
                    var dts = new List<api_indt>();
                    foreach (var row in ds.Tables[1].Select("masterid=" + dr["ID"]))
                    {
                        var api = new api_indt();
                        ConvertRow(row, api);
                        api.sku = row["sku"].ToString();
                        api.style = row["style"].ToString();
                        api.stylename = row["stylename"].ToString();
                        api.dprice = Func.ConvertMoney(row["dprice"]);
                        api.qty = Func.ConvertInt(row["qty"]);
                        api.amount = Func.ConvertMoney(row["amount"]);
                        api.qtyin = Func.ConvertInt(row["qtyin"]);
                        api.amountin = Func.ConvertMoney(row["amountin"]);
                        api.remark = ConvertRow(row, "remark");
                        dts.Add(api);
                    }
                    doc.indts = dts.ToArray();
                }
                doc.ms = GetMS(ds.Tables[2], dr["ID"]);
                docs.Add(doc);
            }

            // The wrapper follows isout, so callers get api_outs or api_ins even though both
            // contain api_outin documents.
            if (isout)
            {
                return new api_outs { outs = docs.ToArray() };
            }
            else
            {
                return new api_ins { ins = docs.ToArray() };
            }
        }

        /// <summary>
        /// Sale reading through the shared sale reader with apisale_get.
        /// </summary>
        private api_baseout apisale_get(api_basein jsin)
        {
            return apisale(jsin, "apisale_get");
        }
        /// <summary>
        /// Sale-in reading through the same reader with apisalein_get, giving the same document
        /// shape.
        /// </summary>
        private api_baseout apisalein_get(api_basein jsin)
        {
            return apisale(jsin, "apisalein_get");
        }
        /// <summary>
        /// Shared sale reader: headers from Tables[0], api_dt lines from Tables[1], codes from
        /// Tables[2]. Both procedures must return the columns read here.
        /// </summary>
        private api_baseout apisale(api_basein jsin, string proc)
        {
            var ds = DB.ExecuteTransMT(proc, 3, jsin.ToString());
            var sales = new List<api_sale>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var sale = new api_sale();
                ConvertRow(dr, sale);
                sale.masterid = dr["masterid"].ToString();
                sale.billdate = dr["billdate"].ToString();
                sale.dateout = dr["dateout"].ToString();
                sale.datein = dr["datein"].ToString();
                sale.saletype = dr["saletype"].ToString();
                sale.distype = dr["distype"].ToString();
                sale.bespeak = dr["bespeak"].ToString();

                sale.orig = Func.ConvertRow(dr["orig"]);
                sale.origname = Func.ConvertRow(dr["origname"]);
                sale.dest = Func.ConvertRow(dr["dest"]);
                sale.destname = Func.ConvertRow(dr["destname"]);
                sale.qty = Func.ConvertInt(dr["qty"]);
                sale.amount = Func.ConvertMoney(dr["amount"]);
                sale.famount = Func.ConvertMoney(dr["famount"]);
                sale.remark = Func.ConvertRow(dr["remark"]);
                sale.diffremark = Func.ConvertRow(dr["diffremark"]);
                sale.trafficremark = Func.ConvertRow(dr["trafficremark"]);
                sale.traffic = Func.ConvertRow(dr["traffic"]);
                sale.trafficno = Func.ConvertRow(dr["trafficno"]);
                sale.status = Func.ConvertRow(dr["status"]);
                sale.isanti = Func.ConvertFlg(dr["isanti"]);
                sale.emp = Func.ConvertRow(dr["emp"]);
                sale.empname = Func.ConvertRow(dr["empname"]);
                sale.dep = Func.ConvertRow(dr["dep"]);
                sale.depname = Func.ConvertRow(dr["depname"]);
                sale.createtime = Func.ConvertRow(dr["createtime"]);
                sale.submiter = Func.ConvertRow(dr["submiter"]);
                sale.submitdate = Func.ConvertRow(dr["submitdate"]);
                sale.chargeer = Func.ConvertRow(dr["chargeer"]);
                sale.chargedate = Func.ConvertRow(dr["chargedate"]);

                var dts = new List<api_dt>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.fprice = Func.ConvertMoney(dr1["fprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.famount = Func.ConvertMoney(dr1["famount"]);
                    api.cost = Func.ConvertMoney(dr1["cost"]);
                    // Line remark is optional here, unlike the sale-return and purchase readers,
                    // which do not read it.
                    api.remark = ConvertRow(dr1, "remark");
                    dts.Add(api);
                }
                sale.dts = dts.ToArray();

                sale.ms = GetMS(ds.Tables[2], dr["ID"]);
                sales.Add(sale);
            }
            return new api_sales { sales = sales.ToArray() };
        }

        /// <summary>
        /// Sale-return reading with apisalret_get through the shared reader.
        /// </summary>
        private api_baseout apisalret_get(api_basein jsin)
        {
            return apisalret(jsin, "apisalret_get");
        }
        /// <summary>
        /// Sale-return reading with apisalretout_get through the same reader.
        /// </summary>
        private api_baseout apisalretout_get(api_basein jsin)
        {
            return apisalret(jsin, "apisalretout_get");
        }
        /// <summary>
        /// Shared sale-return reader. Compared with the sale reader, it also requires diffremarkin
        /// and the accept stamps on the header, and it has no line remark.
        /// </summary>
        private api_baseout apisalret(api_basein jsin, string proc)
        {
            var ds = DB.ExecuteTransMT(proc, 3, jsin.ToString());
            var sales = new List<api_salret>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var sale = new api_salret();
                ConvertRow(dr, sale);
                sale.masterid = dr["masterid"].ToString();
                sale.billdate = dr["billdate"].ToString();
                sale.dateout = dr["dateout"].ToString();
                sale.datein = dr["datein"].ToString();
                sale.salrettype = dr["salrettype"].ToString();
                sale.distype = dr["distype"].ToString();
                sale.bespeak = dr["bespeak"].ToString();

                sale.orig = Func.ConvertRow(dr["orig"]);
                sale.origname = Func.ConvertRow(dr["origname"]);
                sale.dest = Func.ConvertRow(dr["dest"]);
                sale.destname = Func.ConvertRow(dr["destname"]);
                sale.qty = Func.ConvertInt(dr["qty"]);
                sale.amount = Func.ConvertMoney(dr["amount"]);
                sale.famount = Func.ConvertMoney(dr["famount"]);
                sale.remark = Func.ConvertRow(dr["remark"]);
                sale.diffremark = Func.ConvertRow(dr["diffremark"]);
                sale.diffremarkin = Func.ConvertRow(dr["diffremarkin"]);
                sale.trafficremark = Func.ConvertRow(dr["trafficremark"]);
                sale.traffic = Func.ConvertRow(dr["traffic"]);
                sale.trafficno = Func.ConvertRow(dr["trafficno"]);
                sale.status = Func.ConvertRow(dr["status"]);
                sale.isanti = Func.ConvertFlg(dr["isanti"]);
                sale.emp = Func.ConvertRow(dr["emp"]);
                sale.empname = Func.ConvertRow(dr["empname"]);
                sale.dep = Func.ConvertRow(dr["dep"]);
                sale.depname = Func.ConvertRow(dr["depname"]);
                sale.createtime = Func.ConvertRow(dr["createtime"]);
                sale.submiter = Func.ConvertRow(dr["submiter"]);
                sale.submitdate = Func.ConvertRow(dr["submitdate"]);
                sale.chargeer = Func.ConvertRow(dr["chargeer"]);
                sale.chargedate = Func.ConvertRow(dr["chargedate"]);
                sale.accepter = Func.ConvertRow(dr["accepter"]);
                sale.acceptdate = Func.ConvertRow(dr["acceptdate"]);

                var dts = new List<api_dt>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.fprice = Func.ConvertMoney(dr1["fprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.famount = Func.ConvertMoney(dr1["famount"]);
                    api.cost = Func.ConvertMoney(dr1["cost"]);
                    dts.Add(api);
                }
                sale.dts = dts.ToArray();

                sale.ms = GetMS(ds.Tables[2], dr["ID"]);
                sales.Add(sale);
            }
            return new api_salrets { salrets = sales.ToArray() };
        }

        /// <summary>
        /// Purchase reader: the header has datein and accept stamps but no charge stamps. Lines are
        /// api_dt and codes come from Tables[2].
        /// </summary>
        private api_baseout apipur_get(api_basein jsin)
        {
            var ds = DB.ExecuteTransMT("apipur_get", 3, jsin.ToString());
            var docs = new List<api_pur>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var doc = new api_pur();
                ConvertRow(dr, doc);
                doc.masterid = dr["masterid"].ToString();
                doc.billdate = dr["billdate"].ToString();
                doc.datein = dr["datein"].ToString();
                doc.purtype = dr["purtype"].ToString();
                doc.plan = dr["plan"].ToString();
                doc.provide = Func.ConvertRow(dr["provide"]);
                doc.providename = Func.ConvertRow(dr["providename"]);
                doc.store = Func.ConvertRow(dr["store"]);
                doc.storename = Func.ConvertRow(dr["storename"]);
                doc.qty = Func.ConvertInt(dr["qty"]);
                doc.amount = Func.ConvertMoney(dr["amount"]);
                doc.famount = Func.ConvertMoney(dr["famount"]);
                doc.remark = Func.ConvertRow(dr["remark"]);
                doc.diffremarkin = Func.ConvertRow(dr["diffremarkin"]);
                doc.trafficremark = Func.ConvertRow(dr["trafficremark"]);
                doc.traffic = Func.ConvertRow(dr["traffic"]);
                doc.trafficno = Func.ConvertRow(dr["trafficno"]);
                doc.isanti = Func.ConvertFlg(dr["isanti"]);
                doc.emp = Func.ConvertRow(dr["emp"]);
                doc.empname = Func.ConvertRow(dr["empname"]);
                doc.dep = Func.ConvertRow(dr["dep"]);
                doc.depname = Func.ConvertRow(dr["depname"]);
                doc.createtime = Func.ConvertRow(dr["createtime"]);
                doc.submiter = Func.ConvertRow(dr["submiter"]);
                doc.submitdate = Func.ConvertRow(dr["submitdate"]);

                doc.accepter = Func.ConvertRow(dr["accepter"]);
                doc.acceptdate = Func.ConvertRow(dr["acceptdate"]);


                var dts = new List<api_dt>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.fprice = Func.ConvertMoney(dr1["fprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.famount = Func.ConvertMoney(dr1["famount"]);
                    api.cost = Func.ConvertMoney(dr1["cost"]);
                    dts.Add(api);
                }
                doc.dts = dts.ToArray();

                doc.ms = GetMS(ds.Tables[2], dr["ID"]);

                docs.Add(doc);
            }
            return new api_purs { purs = docs.ToArray() };
        }
        /// <summary>
        /// Purchase-return reader: it mirrors the purchase reader with dateout and charge stamps in
        /// place of datein and accept stamps.
        /// </summary>
        private api_baseout apipurret_get(api_basein jsin)
        {
            var ds = DB.ExecuteTransMT("apipurret_get", 3, jsin.ToString());
            var docs = new List<api_purret>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var doc = new api_purret();
                ConvertRow(dr, doc);
                doc.masterid = dr["masterid"].ToString();
                doc.billdate = dr["billdate"].ToString();
                doc.dateout = dr["dateout"].ToString();
                doc.purrettype = dr["purrettype"].ToString();
                doc.plan = dr["plan"].ToString();
                doc.provide = Func.ConvertRow(dr["provide"]);
                doc.providename = Func.ConvertRow(dr["providename"]);
                doc.store = Func.ConvertRow(dr["store"]);
                doc.storename = Func.ConvertRow(dr["storename"]);
                doc.qty = Func.ConvertInt(dr["qty"]);
                doc.amount = Func.ConvertMoney(dr["amount"]);
                doc.famount = Func.ConvertMoney(dr["famount"]);
                doc.remark = Func.ConvertRow(dr["remark"]);
                doc.diffremark = Func.ConvertRow(dr["diffremark"]);
                doc.trafficremark = Func.ConvertRow(dr["trafficremark"]);
                doc.traffic = Func.ConvertRow(dr["traffic"]);
                doc.trafficno = Func.ConvertRow(dr["trafficno"]);
                doc.isanti = Func.ConvertFlg(dr["isanti"]);
                doc.emp = Func.ConvertRow(dr["emp"]);
                doc.empname = Func.ConvertRow(dr["empname"]);
                doc.dep = Func.ConvertRow(dr["dep"]);
                doc.depname = Func.ConvertRow(dr["depname"]);
                doc.createtime = Func.ConvertRow(dr["createtime"]);
                doc.submiter = Func.ConvertRow(dr["submiter"]);
                doc.submitdate = Func.ConvertRow(dr["submitdate"]);

                doc.chargeer = Func.ConvertRow(dr["chargeer"]);
                doc.chargedate = Func.ConvertRow(dr["chargedate"]);


                var dts = new List<api_dt>();
                foreach (var dr1 in ds.Tables[1].Select("masterid=" + dr["ID"]))
                {
                    var api = new api_dt();
                    ConvertRow(dr1, api);
                    api.sku = dr1["sku"].ToString();
                    api.style = dr1["style"].ToString();
                    api.stylename = dr1["stylename"].ToString();
                    api.qty = Func.ConvertInt(dr1["qty"]);
                    api.dprice = Func.ConvertMoney(dr1["dprice"]);
                    api.fprice = Func.ConvertMoney(dr1["fprice"]);
                    api.amount = Func.ConvertMoney(dr1["amount"]);
                    api.famount = Func.ConvertMoney(dr1["famount"]);
                    api.cost = Func.ConvertMoney(dr1["cost"]);
                    dts.Add(api);
                }
                doc.dts = dts.ToArray();

                doc.ms = GetMS(ds.Tables[2], dr["ID"]);

                docs.Add(doc);
            }
            return new api_purrets { purrets = docs.ToArray() };
        }

        /// <summary>
        /// Buyer account reader for both add and min documents. isadd chooses the procedure, and
        /// only the first table is read.
        /// </summary>
        private api_baseout apiaccbuyer_get(api_basein jsin, bool isadd)
        {
            string proc = isadd ? "apibuyeradd_get" : "apibuyermin_get";
            var ds = DB.ExecuteTrans(proc, jsin.ToString());
            var list = new List<api_accbuyer>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_accbuyer();
                ConvertRow(dr, api);
                api.masterid = dr["masterid"].ToString();
                api.billdate = dr["billdate"].ToString();
                api.buyer = dr["buyer"].ToString();
                api.buyername = dr["buyername"].ToString();
                api.feetype = dr["feetype"].ToString();
                api.feetypename = dr["feetypename"].ToString();
                api.paytype = dr["paytype"].ToString();
                api.paytypename = dr["paytypename"].ToString();
                api.amount = Func.ConvertMoney(dr["amount"]);
                // orderamount and the orig fields are specific to buyer documents; the provide
                // reader below has no counterpart.
                api.orderamount = Func.ConvertMoney(dr["orderamount"]);
                api.store = Func.ConvertRow(dr["store"]);
                api.storename = Func.ConvertRow(dr["storename"]);
                api.origpaytype = Func.ConvertRow(dr["origpaytype"]);
                api.origpaytypename = Func.ConvertRow(dr["origpaytypename"]);
                api.orig = Func.ConvertRow(dr["orig"]);
                api.origname = Func.ConvertRow(dr["origname"]);
                api.distype = Func.ConvertRow(dr["distype"]);
                api.remark = Func.ConvertRow(dr["remark"]);
                api.isanti = Func.ConvertFlg(dr["isanti"]);
                api.emp = Func.ConvertRow(dr["emp"]);
                api.empname = Func.ConvertRow(dr["empname"]);
                api.dep = Func.ConvertRow(dr["dep"]);
                api.depname = Func.ConvertRow(dr["depname"]);
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.submiter = Func.ConvertRow(dr["submiter"]);
                api.submitdate = Func.ConvertRow(dr["submitdate"]);

                list.Add(api);
            }

            return new api_accbuyers { buyers = list.ToArray() }; ;
        }

        /// <summary>
        /// Provider account reader, paired with the buyer reader above. isadd chooses between
        /// apiprovideadd_get and apiprovidemin_get.
        /// </summary>
        private api_baseout apiaccprovide_get(api_basein jsin, bool isadd)
        {
            string proc = isadd ? "apiprovideadd_get" : "apiprovidemin_get";
            var ds = DB.ExecuteTrans(proc, jsin.ToString());
            var list = new List<api_accprovide>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_accprovide();
                ConvertRow(dr, api);
                api.masterid = dr["masterid"].ToString();
                api.billdate = dr["billdate"].ToString();
                api.provide = dr["provide"].ToString();
                api.providename = dr["providename"].ToString();
                api.feetype = dr["feetype"].ToString();
                api.feetypename = dr["feetypename"].ToString();
                api.paytype = dr["paytype"].ToString();
                api.paytypename = dr["paytypename"].ToString();
                api.amount = Func.ConvertMoney(dr["amount"]);
                api.store = Func.ConvertRow(dr["store"]);
                api.storename = Func.ConvertRow(dr["storename"]);
                api.remark = Func.ConvertRow(dr["remark"]);
                api.isanti = Func.ConvertFlg(dr["isanti"]);
                api.emp = Func.ConvertRow(dr["emp"]);
                api.empname = Func.ConvertRow(dr["empname"]);
                api.dep = Func.ConvertRow(dr["dep"]);
                api.depname = Func.ConvertRow(dr["depname"]);
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.submiter = Func.ConvertRow(dr["submiter"]);
                api.submitdate = Func.ConvertRow(dr["submitdate"]);

                list.Add(api);
            }

            return new api_accprovides { provides = list.ToArray() }; ;
        }

        /// <summary>
        /// Department reader. Like the other reference readers, it reads text columns with
        /// ToString, so NULL becomes an empty string, and only createtime and modifytime go through
        /// Func.ConvertRow.
        /// </summary>
        private api_baseout apidep_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apidep_get", jsin.ToString());
            var list = new List<api_defdep>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defdep();
                ConvertRow(dr, api);
                api.dep = dr["dep"].ToString();
                api.depname = dr["depname"].ToString();
                api.pdep = dr["pdep"].ToString();
                api.pdepname = dr["pdepname"].ToString();
                api.emp = dr["emp"].ToString();
                api.empname = dr["empname"].ToString();
                api.ass = dr["ass"].ToString();
                api.assname = dr["assname"].ToString();
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                list.Add(api);
            }

            return new api_defdeps { deps = list.ToArray() }; ;
        }

        /// <summary>
        /// Employee reader. The three flags go through ConvertFlg, and dates such as birthday and
        /// adddate stay as ToString text.
        /// </summary>
        private api_baseout apiemp_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apiemp_get", jsin.ToString());
            var list = new List<api_defemp>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defemp();
                ConvertRow(dr, api);
                api.emp = dr["emp"].ToString();
                api.empname = dr["empname"].ToString();
                api.dep = dr["dep"].ToString();
                api.depname = dr["depname"].ToString();
                api.buyer = dr["buyer"].ToString();
                api.buyername = dr["buyername"].ToString();
                api.store = dr["store"].ToString();
                api.storename = dr["storename"].ToString();
                api.duty = dr["duty"].ToString();
                api.birthday = dr["birthday"].ToString();
                api.sex = dr["sex"].ToString();
                api.issaler = Func.ConvertFlg(dr["issaler"]);
                api.isgm = Func.ConvertFlg(dr["isgm"]);
                api.adddate = dr["adddate"].ToString();
                api.turndate = dr["turndate"].ToString();
                api.isleft = Func.ConvertFlg(dr["isleft"]);
                api.mobil = dr["mobil"].ToString();
                api.post = dr["post"].ToString();
                api.remark = dr["remark"].ToString();

                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                list.Add(api);
            }

            return new api_defemps { emps = list.ToArray() }; ;
        }

        /// <summary>
        /// Buyer reference reader, including the parent buyer code and name.
        /// </summary>
        private api_baseout apibuyer_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apibuyer_get", jsin.ToString());
            var list = new List<api_defbuyer>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defbuyer();
                ConvertRow(dr, api);
                api.buyer = dr["buyer"].ToString();
                api.buyername = dr["buyername"].ToString();
                api.orgtype = dr["orgtype"].ToString();
                api.fullname = dr["fullname"].ToString();
                api.buyertype = dr["buyertype"].ToString();
                api.buyertypename = dr["buyertypename"].ToString();
                api.pbuyer = dr["pbuyer"].ToString();
                api.pbuyername = dr["pbuyername"].ToString();
                api.remark = dr["remark"].ToString();
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                list.Add(api);
            }

            return new api_defbuyers { buyers = list.ToArray() }; ;
        }

        /// <summary>
        /// Provider reference reader: contact fields are read as text.
        /// </summary>
        private api_baseout apiprovide_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apiprovide_get", jsin.ToString());
            var list = new List<api_defprovide>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defprovide();
                ConvertRow(dr, api);
                api.provide = dr["provide"].ToString();
                api.providename = dr["providename"].ToString();
                api.providetype = dr["providetype"].ToString();
                api.providetypename = dr["providetypename"].ToString();
                api.address = dr["address"].ToString();
                api.phone = dr["phone"].ToString();
                api.linkman = dr["linkman"].ToString();
                api.remark = dr["remark"].ToString();
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                list.Add(api);
            }

            return new api_defprovides { provides = list.ToArray() }; 
        }
        /// <summary>
        /// Store reader. The required columns come first; two optional groups follow, each gated on
        /// one marker column.
        /// </summary>
        private api_baseout apistore_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apistore_get", jsin.ToString());
            var list = new List<api_defstore>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defstore();
                ConvertRow(dr, api);
                api.store = dr["store"].ToString();
                api.storename = dr["storename"].ToString();
                api.buyer = dr["buyer"].ToString();
                api.buyername = dr["buyername"].ToString();
                api.storetype = dr["storetype"].ToString();
                api.storetypename = dr["storetypename"].ToString();
                api.storeflag = dr["storeflag"].ToString();
                api.storeflagname = dr["storeflagname"].ToString();
                api.area = dr["area"].ToString();
                api.areaname = dr["areaname"].ToString();
                api.city = dr["city"].ToString();
                api.cityname = dr["cityname"].ToString();
                api.address = dr["address"].ToString();
                api.phone = dr["phone"].ToString();
                api.linkman = dr["linkman"].ToString();
                api.remark = dr["remark"].ToString();
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                // district marks the province and district group. All four columns are read when
                // it exists.
                if (Exists(dr, "district"))
                {
                    api.province = Func.ConvertRow(dr["province"]);
                    api.provincename = Func.ConvertRow(dr["provincename"]);
                    api.district = Func.ConvertRow(dr["district"]);
                    api.districtname = Func.ConvertRow(dr["districtname"]);
                }
                // dep marks the department pair.
                if (Exists(dr, "dep"))
                {
                    api.dep = Func.ConvertRow(dr["dep"]);
                    api.depname = Func.ConvertRow(dr["depname"]);
                }
                list.Add(api);
            }

            return new api_defstores { stores = list.ToArray() }; 
        }

        /// <summary>
        /// Payment-type reader. Its type is never passed to ConvertRow, so no extension fields are
        /// filled.
        /// </summary>
        private api_baseout apipaytype_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apipaytype_get", jsin.ToString());
            var list = new List<api_defpaytype>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defpaytype();
                api.paytype = dr["paytype"].ToString();
                api.paytypename = dr["paytypename"].ToString();
                api.isacc = Func.ConvertFlg(dr["isacc"]);
                api.ispos = Func.ConvertFlg(dr["ispos"]);
                api.isinn = Func.ConvertFlg(dr["isinn"]);
                api.iscount = Func.ConvertFlg(dr["iscount"]);
                api.isbonus = Func.ConvertFlg(dr["isbonus"]);
                api.isret = Func.ConvertFlg(dr["isret"]);
                api.issystem = Func.ConvertFlg(dr["issystem"]);
                api.extcode = dr["extcode"].ToString();
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                list.Add(api);
            }

            return new api_defpaytypes { paytypes = list.ToArray() }; 
        }

        /// <summary>
        /// Fee-type reader, also without extension fields.
        /// </summary>
        private api_baseout apifeetype_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apifeetype_get", jsin.ToString());
            var list = new List<api_deffeetype>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_deffeetype();
                api.feetype = dr["feetype"].ToString();
                api.feetypename = dr["feetypename"].ToString();
                api.isadd = Func.ConvertFlg(dr["isadd"]);
                api.ismin = Func.ConvertFlg(dr["ismin"]);
                api.issystem = Func.ConvertFlg(dr["issystem"]);
                api.feetypegrp = dr["feetypegrp"].ToString();
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                list.Add(api);
            }

            return new api_deffeetypes { feetypes = list.ToArray() }; 
        }
        /// <summary>
        /// Gift reader. billdate and dateend go through ConvertInt, so these dates come back as
        /// integers, unlike the text dates in the other readers.
        /// </summary>
        private api_baseout apigift_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apigift_get", jsin.ToString());
            var list = new List<api_defgift>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defgift();
                ConvertRow(dr, api);
                api.masterid = dr["masterid"].ToString();
                api.amount = Func.ConvertMoney(dr["amount"]);
                api.qty = Func.ConvertInt(dr["qty"]);
                api.receiver = Func.ConvertStr(dr["receiver"]);
                api.billdate = Func.ConvertInt(dr["billdate"]);
                api.dateend = Func.ConvertInt(dr["dateend"]);
                api.mindis = Func.ConvertMoney(dr["mindis"]);
                api.lefts = Func.ConvertInt(dr["lefts"]);
                api.remark = Func.ConvertStr(dr["remark"]);
                api.mincnt = Func.ConvertMoney(dr["mincnt"]);
                api.minfamt = Func.ConvertMoney(dr["minfamt"]);
                api.status = Func.ConvertInt(dr["status"]);
                api.createtime = Func.ConvertRow(dr["createtime"]);
                api.modifytime = Func.ConvertRow(dr["modifytime"]);
                api.createid = Func.ConvertRow(dr["createid"]);
                api.modifyid = Func.ConvertRow(dr["modifyid"]);
                api.isdel = Func.ConvertFlg(dr["isdel"]);
                list.Add(api);
            }
            return new api_defgifts { defgifts = list.ToArray() };
        }
        /// <summary>
        /// Gift-detail reader. The DocNo lookup depends on DataTable's case-insensitive column
        /// matching, so a column named docno is also found.
        /// </summary>
        private api_baseout apigiftdt_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apigiftdt_get", jsin.ToString());
            var list = new List<api_defgiftdt>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_defgiftdt();
                ConvertRow(dr, api);
                api.docno = Func.ConvertStr(dr["DocNo"]);
                api.innno = Func.ConvertStr(dr["innno"]);
                api.masterid = dr["masterid"].ToString();
                api.amount = Func.ConvertMoney(dr["amount"]);
                api.vipno = Func.ConvertStr(dr["vipno"]);
                api.retail = Func.ConvertStr(dr["retail"]);
                api.locked = Func.ConvertFlg(dr["locked"]);
                api.createid = Func.ConvertRow(dr["createid"]);
                api.createdate = Func.ConvertRow(dr["createdate"]);
                api.memo = Func.ConvertRow(dr["memo"]);
                api.isdel = Func.ConvertFlg(dr["isdel"]);
                list.Add(api);
            }
            return new api_defgiftdts { defgiftdts = list.ToArray() };
        }

        /// <summary>
        /// VIP log reader: four fields per row plus createtime, without extension fields.
        /// </summary>
        private api_baseout apivip_adjlog_get(api_basein jsin)
        {
            var ds = DB.ExecuteTrans("apivip_adjlog_get", jsin.ToString());
            var list = new List<api_viplog>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var api = new api_viplog();
                api.vipno = dr["vipno"].ToString();
                api.origviptype = dr["origviptype"].ToString();
                api.destviptype = Func.ConvertStr(dr["destviptype"]);
                api.retailno = Func.ConvertStr(dr["retailno"]);
                api.createtime = Func.ConvertRow(dr["createtime"]);
                list.Add(api);
            }
            return new api_viplogs { viplogs = list.ToArray() };
        }

        /// <summary>
        /// Serializes a typed reply with Newtonsoft, indented and with null members omitted, so
        /// unset optional fields and absent extension columns do not appear. A failure here is
        /// caught and not rethrown, so nothing is written or logged for that request.
        /// </summary>
        public void ResponseJson(string req, api_basein jsin, api_baseout jsout)
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsout, Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
                ResponseJson(req, jsin, json);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        /// <summary>
        /// Writes the reply text first and only then logs it, so a failing log call cannot change
        /// what the client already received. Exceptions from either step are caught and not
        /// rethrown.
        /// </summary>
        public void ResponseJson(string req, api_basein jsin, string res)
        {
            try
            {
                System.Web.HttpContext.Current.Response.ContentType = "application/json";
                System.Web.HttpContext.Current.Response.Write(res);
                // For a login, the password is cleared and req is replaced by the login object's
                // string form. The log then stores the login without its password instead of the
                // raw body.
                var login = jsin as api_login;
                if (login != null)
                {
                    login.password = "";
                    req = login.ToString();
                }
                // The log entry receives the request text, the reply text and the string form of
                // the typed request, in that order.
                DB.ExecuteNonQuery("APILOG_ADD", req, res, jsin.ToString());
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        #endregion

        #region ProcessRequest
        /// <summary>
        /// false tells ASP.NET not to reuse this handler instance for another request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
        
        /// <summary>
        /// Each access returns APIFunc.DB, the provider every procedure call in this handler goes
        /// through.
        /// </summary>
        public IDataProvider DB
        {
            get { return APIFunc.DB; ; }
        }
        #endregion
    }
}
