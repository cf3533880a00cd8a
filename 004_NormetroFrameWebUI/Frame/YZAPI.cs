using System.Configuration;
using System.Data;
using System.Net;
using System.Text;
using System.Xml;
using LitJson;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The 运众 (YZ) self-checkout service: POST {YZApiUrl}/{method} with the company's shop (sysparm 8801) in the
    /// JSON body, answering {success, message, data}.
    /// </summary>
    public static class YZAPI
    {
        public static string Url => ConfigurationManager.AppSettings["YZApiUrl"];

        /// <summary>Forwards the kiosk's request as it is to the method, with the shop of the token's company.</summary>
        public static JsonData PostYZ(IDataProvider DB, string json, string method, string token)
        {
            JsonData req = JsonMapper.ToObject(json);
            req["shop"] = DB.ExecuteScalar("apos_yzshop", token);
            return Post(method, req);
        }

        /// <summary>Checks a gift card or coupon (of the type, when given) and puts it on the sale; answers the gift.</summary>
        public static JsonData CheckGift(IDataProvider DB, string id, string no, string type, string token)
        {
            var req = new JsonData();
            req["shop"] = DB.ExecuteScalar("apos_yzshop", token);
            req["no"] = no;
            req["type"] = type;
            JsonData gift = Data(Post("gift.check", req));
            DB.ExecuteNonQuery("apos_addgift", id, no, gift["type"].ToString(), gift["amount"].ToString());
            return gift;
        }

        /// <summary>The sale's gifts become those of the comma list, each checked.</summary>
        public static void CheckGifts(IDataProvider DB, string id, string nos, string token)
        {
            DB.ExecuteNonQuery("apos_cleargift", id);
            foreach (string no in nos.Split(','))
                if (no.Trim().Length > 0) CheckGift(DB, id, no.Trim(), "", token);
        }

        /// <summary>Posts the paid sale (field id) with its gifts when its company uses 运众, then closes it with the payment's reference.</summary>
        public static void UploadYZ(IDataProvider DB, XmlDocument xmlin, JsonOut pay)
        {
            string id = APIFunc.GetXmlStr(xmlin, "id");
            DataSet ds = DB.ExecuteDataSetMT("apos_sale", 2, id);
            DataRow sale = ds.Tables[0].Rows[0];
            if (!Func.IsNull(sale["yzshop"]))
            {
                var req = new JsonData();
                req["shop"] = sale["yzshop"].ToString();
                req["masterid"] = sale["masterid"].ToString();
                req["famount"] = sale["famount"].ToString();
                req["vipno"] = sale["vipno"].ConvertStr();
                req["payno"] = pay.scale;
                req["gifts"] = new JsonData();
                req["gifts"].SetJsonType(JsonType.Array);
                foreach (DataRow g in ds.Tables[1].Rows)
                {
                    var gift = new JsonData();
                    gift["no"] = g["no"].ToString();
                    gift["amount"] = g["amount"].ToString();
                    req["gifts"].Add(gift);
                }
                Data(Post("sale.upload", req));
            }
            DB.ExecuteNonQuery("apos_finish", id, pay.scale);
        }

        private static JsonData Post(string method, JsonData req)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JsonMapper.ToObject(web.UploadString(Url + "/" + method, req.ToJson()));
            }
        }

        private static JsonData Data(JsonData res)
        {
            if (!(bool)res["success"]) Func.ThrowExp(res["message"].ToString());
            return res["data"];
        }
    }
}
