/*
 * Checks two helpers the handlers rely on: ums.CreateSignature, whose exact input string is
 * rebuilt here, and RedisHelper's expiry rules, read back through a direct connection to Redis
 * database 1.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Normetro.Frame.WebUI;
using StackExchange.Redis;
using Xunit;

namespace Enterprise.Tests.Site
{
    /// <summary>The rules the site's handlers rest on: the ChinaUMS signature and the Redis cache's expiry.</summary>
    public class SiteRuleTests
    {
        [Fact]
        public void Ums_signature_is_md5_base64_upper_of_the_present_fields_in_name_order_then_the_key()
        {
            var u = new ums();
            u.OrderInfo.OrderID = "O1";
            u.PayeeInfo.MerInfo.MerID = "M1";
            u.OrderInfo.Query.QueryDisplay = "应付1元";
            u.CreateSignature("K9");
            // Present fields in name order as name=value joined by &, then the key. Fields the
            // test never set still appear with the values the ums object carries by default.
            string plain = "AcqID=48021000&AmtModify=0&MerID=M1&OrderID=O1&QueryDisplay=应付1元&RespCode=00&RespMsg=OK&key=K9";
            using (var md5 = MD5.Create())
                Assert.Equal(Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(plain))).ToUpper(), u.Signature);
        }

        [Fact]
        public void Redis_hash_gets_its_expiry_and_strings_are_kept_for_their_minutes_or_not_at_all()
        {
            string key = "site-test:" + DateTime.Now.Ticks;
            RedisHelper.AddHash(key, new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }, 5);
            Assert.Equal("2", RedisHelper.GetHash(key, "b"));
            // Bypasses the helper to read the TTL directly; a missing expiry counts as 0 and falls
            // outside 4.9 to 5 minutes.
            using (var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379,password=REDIS_PASSWORD"))
                Assert.InRange(redis.GetDatabase(1).KeyTimeToLive(key)?.TotalMinutes ?? 0, 4.9, 5);

            RedisHelper.Add(key + ":s", "值", 1);
            // A lifetime of 0 minutes stores nothing, so Exists is false.
            RedisHelper.Add(key + ":none", "x", 0);
            Assert.Equal(("值", false), (RedisHelper.GetStr(key + ":s"), RedisHelper.Exists(key + ":none")));
            RedisHelper.Remove(new List<string> { key, key + ":s" });
            Assert.False(RedisHelper.Exists(key + ":s") || RedisHelper.Exists(key));
        }
    }
}
