using LitJson;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The Aliyun market express-tracking API (setting AliyunExpressApi, default https://wuliu.market.alicloudapi.com/kdi,
    /// with the AppCode of setting AliyunAppCode).
    /// </summary>
    public static partial class AliYun
    {
        /// <summary>The parcel's trace: {result: the API's result, delivery_code: the carrier's code}; an API error throws its msg.</summary>
        public static JsonData GetTrafficJson(string type, string no, string mobil)
        {
            JsonData js = JsonMapper.ToObject(GetTraffic(type, no, mobil));
            if (APIFunc.GetJsonVal(js, "status") != "0") Func.ThrowExp(APIFunc.GetJsonVal(js, "msg"));
            var ret = new JsonData();
            ret["result"] = js["result"];
            ret["delivery_code"] = APIFunc.GetJsonVal(js["result"], "type");
            return ret;
        }
    }
}
