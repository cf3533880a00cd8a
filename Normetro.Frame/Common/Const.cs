using System;
using System.Threading;

namespace Normetro.Frame.Common
{
    public static class Const
    {
        private static long last;

        /// <summary>A "now" suffix (yyyyMMddHHmmssfff, then a counter) that is new on every read.</summary>
        public static string NOWEXT
        {
            get
            {
                long now = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff")), prev, next;
                do { prev = Interlocked.Read(ref last); next = Math.Max(now, prev + 1); }
                while (Interlocked.CompareExchange(ref last, next, prev) != prev);
                return next.ToString();
            }
        }
    }
}
