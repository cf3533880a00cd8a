// Stand-in for the outside web APIs that the programs call (WeChat, Douyin, Kuaishou, Youzan, the picture
// server, ...). It answers only the endpoints the code calls, keeps its state in memory and computes each
// answer from the request. Each service lives in a file of its own, as static methods marked [Route(path)].
// usage: OpenApiServer.exe [port]   (default 18080, on 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace OpenApiServer
{
    /// <summary>Marks a handler for the requests whose path starts with the given path.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) { Path = path; }
        public string Path { get; }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
            Start(port);
            Console.WriteLine("OpenApiServer on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Starts serving on 127.0.0.1:port in the background; returns the base URL.</summary>
        public static string Start(int port)
        {
            var routes = typeof(Program).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .SelectMany(m => m.GetCustomAttributes<RouteAttribute>().Select(r => (r.Path, m)))
                .OrderByDescending(r => r.Path.Length).ToList();
            var listener = new HttpListener();
            string root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(root);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx, routes));
                }
            }) { IsBackground = true }.Start();
            return root.TrimEnd('/');
        }

        private static void Serve(HttpListenerContext ctx, List<(string Path, MethodInfo Handler)> routes)
        {
            try
            {
                var route = routes.FirstOrDefault(r => ctx.Request.Url.AbsolutePath.StartsWith(r.Path, StringComparison.OrdinalIgnoreCase));
                if (route.Handler == null)
                    Reply(ctx, "{\"error\":\"not found\"}", 404);
                else
                    route.Handler.Invoke(null, new object[] { ctx });
            }
            catch (Exception ex)
            {
                Reply(ctx, "{\"error\":" + Newtonsoft.Json.JsonConvert.SerializeObject((ex.InnerException ?? ex).Message) + "}", 500);
            }
        }

        public static string Body(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static void Reply(HttpListenerContext ctx, string body, int status = 200, string type = "application/json;charset=utf-8") =>
            Reply(ctx, Encoding.UTF8.GetBytes(body), status, type);

        public static void Reply(HttpListenerContext ctx, byte[] body, int status, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
