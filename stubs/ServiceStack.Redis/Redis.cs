// Stands in for ServiceStack.Redis (PooledRedisClientManager, RedisClientManagerConfig, IRedisClient): only the
// members that RedisHelper calls, handed to StackExchange.Redis. Hosts are written as ServiceStack wrote them,
// "password@host:port?db=N". Values are stored as ServiceStack stored them: a string as itself, anything else as JSON.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    public class RedisClientManagerConfig
    {
        public int? MaxWritePoolSize { get; set; }
        public int? MaxReadPoolSize { get; set; }
        public bool AutoStart { get; set; }
    }

    /// <summary>Clients for the write hosts and the read-only hosts, handed out in turn.</summary>
    public class PooledRedisClientManager
    {
        private static readonly ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>> connections =
            new ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>>();
        private readonly RedisEndpoint[] write, read;
        private int nextWrite, nextRead;

        /// <summary>
        /// The config is ignored, so clients are neither pooled nor capped; ServiceStack keeps at
        /// most MaxWritePoolSize and MaxReadPoolSize clients and starts the pool when AutoStart is
        /// set.
        /// </summary>
        public PooledRedisClientManager(string[] readWriteHosts, string[] readOnlyHosts, RedisClientManagerConfig config)
        {
            write = readWriteHosts.Select(RedisEndpoint.Parse).ToArray();
            read = (readOnlyHosts ?? readWriteHosts).Select(RedisEndpoint.Parse).ToArray();
        }

        public IRedisClient GetClient() => Client(write, ref nextWrite);

        public IRedisClient GetReadOnlyClient() => Client(read, ref nextRead);

        private static IRedisClient Client(RedisEndpoint[] hosts, ref int next)
        {
            RedisEndpoint host = hosts[(int)((uint)System.Threading.Interlocked.Increment(ref next) % hosts.Length)];
            ConnectionMultiplexer mux = connections.GetOrAdd(host.Configuration,
                c => new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(c))).Value;
            return new RedisClient(mux, host.Db);
        }
    }

    internal class RedisEndpoint
    {
        public string Configuration;
        public int Db;

        /// <summary>"[password@]host[:port][?db=N]" into a StackExchange configuration and a database number.</summary>
        public static RedisEndpoint Parse(string text)
        {
            // Only the db option is read from the query string; other options that ServiceStack
            // reads, such as ssl, are dropped.
            string s = text.Trim(), password = null;
            int db = 0, q = s.IndexOf('?');
            if (q >= 0)
            {
                foreach (string kv in s.Substring(q + 1).Split('&'))
                    if (kv.StartsWith("db=", StringComparison.OrdinalIgnoreCase)) db = int.Parse(kv.Substring(3));
                s = s.Substring(0, q);
            }
            int at = s.LastIndexOf('@');
            if (at >= 0) { password = s.Substring(0, at); s = s.Substring(at + 1); }
            if (s.IndexOf(':') < 0) s += ":6379";
            var options = ConfigurationOptions.Parse(s);
            options.Password = password;
            options.AbortOnConnectFail = false;
            options.AllowAdmin = true;
            return new RedisEndpoint { Configuration = options.ToString(true), Db = db };
        }
    }

    public interface IRedisClient : IDisposable
    {
        int SendTimeout { get; set; }
        List<string> SearchKeys(string pattern);
        bool Set<T>(string key, T value);
        bool Set<T>(string key, T value, TimeSpan expiresIn);
        T Get<T>(string key);
        bool ContainsKey(string key);
        bool Remove(string key);
        bool ExpireEntryIn(string key, TimeSpan expireIn);
        string GetValueFromHash(string hashId, string key);
        void SetRangeInHash(string hashId, IEnumerable<KeyValuePair<string, string>> keyValuePairs);
        bool SetEntryInHash(string hashId, string key, string value);
        bool RemoveEntryFromHash(string hashId, string key);
    }

    internal class RedisClient : IRedisClient
    {
        private readonly ConnectionMultiplexer mux;
        private readonly IDatabase db;
        private readonly int dbNumber;

        public RedisClient(ConnectionMultiplexer mux, int dbNumber)
        {
            this.mux = mux;
            this.dbNumber = dbNumber;
            db = mux.GetDatabase(dbNumber);
        }

        /// <summary>Milliseconds a command may wait; applied to each call below.</summary>
        public int SendTimeout { get; set; }

        private T Wait<T>(System.Threading.Tasks.Task<T> task) { Wait((System.Threading.Tasks.Task)task); return task.Result; }

        private void Wait(System.Threading.Tasks.Task task)
        {
            // SendTimeout here bounds the whole command, sending and waiting for the answer, and 0
            // falls back to the connection's timeout; in ServiceStack it is only the socket's send
            // timeout.
            if (SendTimeout > 0 ? !task.Wait(SendTimeout) : !task.Wait(mux.TimeoutMilliseconds))
                throw new TimeoutException("Redis did not answer in time");
        }

        /// <summary>The keys matching a glob pattern, on every server of the connection (SCAN).</summary>
        public List<string> SearchKeys(string pattern)
        {
            var keys = new List<string>();
            // ServiceStack asks only the client's own host, but this gathers keys from every
            // endpoint of the shared connection and then drops duplicates.
            foreach (var ep in mux.GetEndPoints())
                keys.AddRange(mux.GetServer(ep).Keys(dbNumber, pattern).Select(k => (string)k));
            return keys.Distinct().ToList();
        }

        private static RedisValue ToValue<T>(T value) =>
            value is string s ? (RedisValue)s : (RedisValue)JsonConvert.SerializeObject(value);

        public bool Set<T>(string key, T value) => Wait(db.StringSetAsync(key, ToValue(value), null, When.Always));

        public bool Set<T>(string key, T value, TimeSpan expiresIn) => Wait(db.StringSetAsync(key, ToValue(value), expiresIn, When.Always));

        public T Get<T>(string key)
        {
            RedisValue v = Wait(db.StringGetAsync(key));
            if (v.IsNull) return default(T);
            if (typeof(T) == typeof(string)) return (T)(object)(string)v;
            return JsonConvert.DeserializeObject<T>(v);
        }

        public bool ContainsKey(string key) => Wait(db.KeyExistsAsync(key));

        public bool Remove(string key) => Wait(db.KeyDeleteAsync(key));

        public bool ExpireEntryIn(string key, TimeSpan expireIn) => Wait(db.KeyExpireAsync(key, expireIn));

        public string GetValueFromHash(string hashId, string key) => Wait(db.HashGetAsync(hashId, key));

        public void SetRangeInHash(string hashId, IEnumerable<KeyValuePair<string, string>> keyValuePairs) =>
            Wait(db.HashSetAsync(hashId, keyValuePairs.Select(kv => new HashEntry(kv.Key, kv.Value)).ToArray()));

        public bool SetEntryInHash(string hashId, string key, string value) => Wait(db.HashSetAsync(hashId, key, value, When.Always));

        public bool RemoveEntryFromHash(string hashId, string key) => Wait(db.HashDeleteAsync(hashId, key));

        /// <summary>The connection is shared and stays open; a client holds nothing of its own.</summary>
        public void Dispose() { }
    }
}
