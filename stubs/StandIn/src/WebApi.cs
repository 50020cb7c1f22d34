// Stand-in for the web API the service posts device details to (appSetting WebAPIUrl), and for the
// connectivity probe of meldaRel's Communications.Open(): any GET here answers 200.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    class WebApi
    {
        readonly Dictionary<string, JObject> devices = new Dictionary<string, JObject>();
        int received;

        public void Start(string prefix)
        {
            Http.Serve(prefix, "WebAPI", Handle);
        }

        void Handle(HttpListenerContext ctx, string body)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" || ctx.Request.HttpMethod == "HEAD")
            {
                Console.WriteLine("[Probe] " + ctx.Request.HttpMethod + " " + path + " -> 200");
                Http.Reply(ctx, 200, "probe ok " + path, "text/plain");
                return;
            }
            Console.WriteLine("[WebAPI] " + ctx.Request.HttpMethod + " " + path + " " + body);
            JObject detail;
            try { detail = (JObject)Store.Json(body); }
            catch (Exception e)
            {
                Http.Reply(ctx, 400, new JObject { ["Status"] = "Rejected", ["Message"] = e.Message }.ToString(Formatting.None));
                return;
            }
            string[] expected = { "LAST_OS", "LAST_VERSION", "LAST_SERVICE", "LAST_USER", "LAST_LOGIN", "LAST_LOGOUT", "NUMBER_OF_CHARTS_ON_DEVICE" };
            string key = detail.Value<string>("LAST_SERVICE") + "/" + (ctx.Request.QueryString["DeviceID"] ?? detail.Value<string>("LAST_USER"));
            int count;
            lock (devices)
            {
                devices[key] = detail;
                count = ++received;
            }
            var ack = new JObject
            {
                ["Status"] = "OK",
                ["Received"] = count,
                ["Key"] = key,
                ["Fields"] = new JArray(detail.Properties().Select(p => p.Name).Intersect(expected)),
                ["Missing"] = new JArray(expected.Except(detail.Properties().Select(p => p.Name))),
                ["ReceivedAt"] = DateTime.UtcNow.ToString("O")
            };
            Http.Reply(ctx, 200, ack.ToString(Formatting.None));
        }
    }
}
