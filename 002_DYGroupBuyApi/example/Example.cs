// A short example of 002_DYGroupBuyApi's library calls: the Douyin order sync (yesterday's orders of the
// accounts of sysparm 5102 into dyorders) and the Douyin and Kuaishou voucher wrappers (prepare, verify, cancel).
// usage: DYGroupBuyExample.exe [douyinCode [kuaishouCode [poiId]]]
using System;
using System.Collections.Generic;
using AlmerenGroupBuyHelper;
using DYGroupBuyApi;
using Newtonsoft.Json.Linq;
using Normetro.Frame.WinUI;

namespace DYGroupBuyExample
{
    public static class Example
    {
        public static int Main(string[] args)
        {
            Program.SignIn();
            new GetOrderInfo().GetAllOrder();
            // Counts this account's dyorders rows with update_order_time in yesterday's half-open
            // range [today - 1 day, today).
            Console.WriteLine("orders of yesterday in dyorders: " + FormBase.LoginDB.ExecuteScalarStr(
                "select count(*) from dyorders where cid=:1 and update_order_time >= :2 and update_order_time < :3",
                FormBase.LoginCID, DateTime.Today.AddDays(-1), DateTime.Today));

            // Each argument falls back to a sample value when fewer are given.
            string poi = args.Length > 2 ? args[2] : "POI7001";
            Voucher("Douyin", DYVerify.parpareVerify, DYVerify.GetVerify, DYVerify.VerifyRefund, args.Length > 0 ? args[0] : "DY0001", poi);
            Voucher("Kuaishou", KSVerify.parpareVerify, KSVerify.GetVerify, KSVerify.VerifyRefund, args.Length > 1 ? args[1] : "KS0004", poi);
            return 0;
        }

        /// <summary>
        /// Runs prepare, verify and cancel in turn for one voucher code; each step stops the chain
        /// when the previous reply lacks what the next one needs.
        /// </summary>
        private static void Voucher(string platform, Func<Dictionary<string, string>, string> prepare,
            Func<Dictionary<string, object>, string> verify, Func<Dictionary<string, string>, string> cancel, string code, string poi)
        {
            string reply = prepare(new Dictionary<string, string> { { "code", code }, { "poi_id", poi } });
            Console.WriteLine(platform + " prepare " + code + ": " + reply);
            JToken data = JObject.Parse(reply)["data"];
            // A non-zero error_code from prepare ends the chain before verify.
            if ((int)data["error_code"] != 0)
                return;
            var verifyArgs = new Dictionary<string, object>
            {
                { "verify_token", (string)data["verify_token"] }, { "poi_id", poi },
                { "encrypted_codes", new List<string> { (string)data["certificates"][0]["encrypted_code"] } },
            };
            // order_id is passed on only when the prepare reply contains one.
            if (data["order_id"] != null)
                verifyArgs.Add("order_id", (string)data["order_id"]);
            reply = verify(verifyArgs);
            Console.WriteLine(platform + " verify: " + reply);
            // When the verify reply has no verify_results, result is null and cancel is skipped.
            JToken result = JObject.Parse(reply)["data"]["verify_results"]?[0];
            if (result == null)
                return;
            // Cancels with the certificate_id and verify_id of the first verify result.
            reply = cancel(new Dictionary<string, string> { { "certificate_id", (string)result["certificate_id"] }, { "verify_id", (string)result["verify_id"] } });
            Console.WriteLine(platform + " cancel: " + reply);
        }
    }
}
