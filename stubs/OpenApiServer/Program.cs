// Stands in for the outside web APIs the programs call (here: the picture server). One HttpListener on
// 127.0.0.1; each service is a handler class that claims a path prefix. Add yours to Handlers.
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace OpenApiServer
{
    public interface IHandler
    {
        /// <summary>Path prefixes this handler answers, e.g. "/servlets/binserv/".</summary>
        string[] Prefixes { get; }
        void Handle(HttpListenerContext context);
    }

    public static class Program
    {
        private static readonly IHandler[] Handlers = { new PictureServer() };

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("OpenApiServer listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    string path = context.Request.Url.AbsolutePath;
                    var handler = Handlers.FirstOrDefault(h => h.Prefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
                    if (handler == null) Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("no handler for " + path));
                    else handler.Handle(context);
                }
                catch (Exception ex)
                {
                    try { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
                }
            }
        }

        public static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
