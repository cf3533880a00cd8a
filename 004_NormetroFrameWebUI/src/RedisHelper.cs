/*
 * Wraps a ServiceStack pooled Redis manager in static methods for storing, reading and removing
 * string, typed and hash values. The pool is built once in the static constructor, with one write
 * server and read servers optionally taken from the RedisSlaves app setting. Each call takes a
 * client from the pool and returns it through using: writes, removes and hash reads use GetClient,
 * while Get and Exists use a read-only client. Failures are handled per method: some rethrow,
 * others swallow the error and return a default. The int-minute Add and the JsonData overloads
 * route into the TimeSpan and no-expiry Add overloads.
 */
using LitJson;
using ServiceStack.Redis;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// Redis服务封装类
    /// </summary>
    public class RedisHelper
    {
        //创建管理连接池
        private static PooledRedisClientManager pool = null;
        /// <summary>
        /// The write list always stays at the built-in default. A RedisSlaves value such as
        /// "a:6379,b:6379" replaces only the read list. Both pools hold up to 50 clients and start
        /// immediately.
        /// </summary>
        static RedisHelper()
        {
            //default master and slaves config for local test host
            string[] WriteServerList ;
            string[] ReadServerList;
            string slaves;

            WriteServerList = new string[] { "REDIS_PASSWORD@127.0.0.1:6379?db=1" };
            ReadServerList = new string[] { "REDIS_PASSWORD@127.0.0.1:6379?db=1" };

            //get server list from Web.config 
            slaves = ConfigurationManager.AppSettings["RedisSlaves"];
            if (slaves != null) ReadServerList = slaves.Split(',');

            //支持读写分离均衡负载 
            pool = new PooledRedisClientManager(WriteServerList, ReadServerList,
                new RedisClientManagerConfig
                {
                    MaxWritePoolSize = 50,
                    MaxReadPoolSize = 50,
                    AutoStart = true,
                });
        }

        #region ICacheClient 成员

        /// <summary>
        /// 查找匹配pattern的key
        /// </summary>
        /// <param name="pattern">pattern</param>
        public static List<string> SearchKeys(string pattern)
        {
            // Returns an empty list rather than null when there is no pool or client; errors are
            // rethrown.
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            return redis.SearchKeys(pattern);
                        }
                    }
                }
                return new List<string>();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 添加 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void Add<T>(string key, T value)
        {
            // Null values are ignored without touching any existing entry; the value is stored
            // with no expiry.
            if (value == null) return;
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            // One-second send timeout for this write.
                            redis.SendTimeout = 1000;
                            redis.Set<T>(key, value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 添加无滑动过期
        /// </summary>
        /// <param name="key"></param>
        /// <param name="expiry"></param>
        public static void Add<T>(string key, T value, DateTime expiry)
        {
            if (value == null) return;
            try
            {
                // An expiry already past removes the key instead. Otherwise the time to live is
                // expiry minus now, so an expiry 10 minutes ahead stores with a 10-minute TTL.
                if (expiry <= DateTime.Now)
                {
                    Remove(key);
                    return;
                }
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            redis.SendTimeout = 1000;
                            redis.Set<T>(key, value, expiry - DateTime.Now);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 添加无滑动过期
        /// </summary>
        /// <param name="key"></param>
        /// <param name="tspan"></param>
        public static void Add<T>(string key, T value, TimeSpan slidingExpiration)
        {
            if (value == null) return;
            // A zero or negative span removes the key. Otherwise the span is passed to Set as a
            // fixed time to live; storage errors are swallowed.
            if (slidingExpiration.TotalSeconds <= 0)
            {
                Remove(key);
                return;
            }
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            redis.SendTimeout = 1000;
                            redis.Set<T>(key, value, slidingExpiration);
                        }
                    }
                }
            }
            catch (Exception)
            {
                string log = string.Format("{0}:{1}发生异常!{2}", "cache", "存储", key);
            }
        }

        /// <summary>
        /// cache is in minutes. Negative stores with no expiry, positive stores with that TTL (30
        /// gives 30 minutes), and 0 stores nothing.
        /// </summary>
        public static void Add(string key, string value, int cache)
        {
            if (cache < 0)
                Add<string>(key, value);
            else if (cache > 0)
                Add<string>(key, value, new TimeSpan(0, cache, 0));
        }

        public static void Add(string key, JsonData value, int cache)
        {
            // The JSON is serialised with ToJson and stored as a plain string under the same
            // minute rules.
            Add(key, value.ToJson(), cache);
        }

        public static string GetHash(string key,string k)
        {
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            // Returns the field value. With no pool or client the method returns
                            // null; errors are rethrown.
                            return redis.GetValueFromHash(key, k);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return null;
        }
        /// <summary>
        /// 添加hash表
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="cache"></param>
        public static void AddHash(string key, Dictionary<string, string> value, int cache)
        {
            // A null dictionary is ignored. Otherwise all fields are written, then a TTL of cache
            // minutes is set on the whole key in a separate command, which also renews the TTL of
            // an existing hash.
            if (value == null) return;
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            redis.SendTimeout = 1000;
                            redis.SetRangeInHash(key, value);
                            redis.ExpireEntryIn(key, new TimeSpan(0, cache, 0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// 添加hash表元素
        /// </summary>
        /// <param name="key"></param>
        /// <param name="k"></param>
        /// <param name="v"></param>
        public static void AddHashItem(string key, string k, string v)
        {
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            // Sets one field without touching the key's expiry.
                            redis.SetEntryInHash(key, k, v);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public static void RemoveHashItem(string key, string k)
        {
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            // Removes one field; errors are rethrown.
                            redis.RemoveEntryFromHash(key, k);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static JsonData Get(string key)
        {
            // Reads the raw string through Get<string> and parses it with LitJson.
            return JsonMapper.ToObject(Get<string>(key));
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetStr(string key)
        {
            // Same read as Get<string>, so a miss and a read failure both give null.
            return Get<string>(key);
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T Get<T>(string key)
        {
            // An empty key returns default without a round trip. Read errors are swallowed, so a
            // failure looks the same as a missing key.
            if (string.IsNullOrEmpty(key)) return default(T);
            T t = default(T);
            try
            {
                if (pool != null)
                {
                    // Reads go to the read-only pool, that is, the RedisSlaves servers when
                    // configured.
                    using (var redis = pool.GetReadOnlyClient())
                    {
                        if (redis != null)
                        {
                            redis.SendTimeout = 1000;
                            t = redis.Get<T>(key);
                        }
                    }
                }
            }
            catch (Exception)
            {
                string log = string.Format("{0}:{1}发生异常!{2}", "cache", "获取", key);
            }
            return t;
        }

        /// <summary>
        /// 移除指定数据 
        /// </summary>
        public static void Remove(string key)
        {
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            redis.SendTimeout = 1000;
                            // Checks existence before removing, which costs two round trips;
                            // errors are swallowed.
                            if (redis.ContainsKey(key)) redis.Remove(key);
                        }
                    }
                }
            }
            catch (Exception)
            {
                string log = string.Format("{0}:{1}发生异常!{2}", "cache", "删除", key);
            }
        }

        /// <summary>
        /// 移除指定数据 
        /// </summary>
        public static void Remove(List<string> keys)
        {
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetClient())
                    {
                        if (redis != null)
                        {
                            // Uses a longer ten-second timeout for the batch. Keys are removed one
                            // at a time, and an error part-way stops the remaining removals
                            // silently.
                            redis.SendTimeout = 10000;
                            foreach (string key in keys) if (redis.ContainsKey(key)) redis.Remove(key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string log = string.Format("{0}:{1}发生异常!{2}", "cache", "删除", ex.Message);
            }
        }


        /// <summary>
        /// 检测是否存在
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool Exists(string key)
        {
            try
            {
                if (pool != null)
                {
                    using (var redis = pool.GetReadOnlyClient())
                    {
                        if (redis != null)
                        {
                            redis.SendTimeout = 1000;
                            // Returns false both for a missing key and for any failure.
                            return redis.ContainsKey(key);
                        }
                    }
                }
            }
            catch (Exception)
            {
                string log = string.Format("{0}:{1}发生异常!{2}", "cache", "是否存在", key);
            }
            return false;
        }

        #endregion ICacheClient 成员
    }
}
