// Stand-in helper: serves an HttpListener prefix on its own threads for the stand-in servers.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIn
{
    static class Http
    {
        public static void Serve(string prefix, string name, Action<HttpListenerContext, string> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("[" + name + "] listening on " + prefix);
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    new Thread(() =>
                    {
                        try
                        {
                            string body;
                            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                            handle(ctx, body);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("[" + name + "] error: " + e.Message);
                            try { Reply(ctx, 500, "{\"error\":" + Newtonsoft.Json.JsonConvert.ToString(e.Message) + "}"); } catch (Exception) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Reply(HttpListenerContext ctx, int status, string text, string contentType = "application/json")
        {
            Reply(ctx, status, Encoding.UTF8.GetBytes(text), contentType);
        }

        public static void Reply(HttpListenerContext ctx, int status, byte[] bytes, string contentType)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
