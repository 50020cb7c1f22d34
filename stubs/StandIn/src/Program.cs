// Stand-in program for the service's world: starts the NotificationsHub, Firebase, web API/probe and mobile
// server stand-ins on loopback ports and sends each line typed on standard input to the hub's clients.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var ports = new Dictionary<string, int> { ["hub"] = 8086, ["firebase"] = 8087, ["webapi"] = 8088, ["mobile"] = 8089 };
            foreach (string arg in args)
            {
                string[] kv = arg.TrimStart('-').Split('=');
                if (kv.Length != 2 || !ports.ContainsKey(kv[0]) || !int.TryParse(kv[1], out int port))
                {
                    Console.Error.WriteLine("usage: StandIn.exe [--hub=8086] [--firebase=8087] [--webapi=8088] [--mobile=8089]");
                    return 2;
                }
                ports[kv[0]] = port;
            }
            var store = new Store(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var mobile = new MobileService(store);
            MobileService.Host(mobile, "http://localhost:" + ports["mobile"] + "/MobileService");
            new Firebase().Start("http://localhost:" + ports["firebase"] + "/");
            new WebApi().Start("http://localhost:" + ports["webapi"] + "/");
            string hubUrl = "http://localhost:" + ports["hub"] + "/";
            Microsoft.Owin.Hosting.WebApp.Start<Startup>(hubUrl);
            Console.WriteLine("[NotificationsHub] listening on " + hubUrl + "signalr");
            Console.WriteLine("Ready. Type <command> <arg> ... to send to the NotificationsHub clients; 'help' lists commands; 'quit' ends.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                List<string> parts = HubCommands.Split(line.Trim());
                if (parts.Count == 0) continue;
                string rest = line.Trim().Substring(line.Trim().IndexOf(parts[0]) + parts[0].Length).Trim();
                try
                {
                    switch (parts[0].ToLowerInvariant())
                    {
                        case "quit":
                        case "exit":
                            return 0;
                        case "help":
                            Console.WriteLine(HubCommands.Help());
                            break;
                        case "clients":
                            Console.WriteLine(NotificationsHub.Connected());
                            break;
                        case "status":
                            Console.WriteLine(mobile.Summary());
                            break;
                        case "table":
                            string table = rest.Split(' ')[0];
                            Console.WriteLine(store.Upsert(table, (JObject)Store.Json(rest.Substring(table.Length))));
                            break;
                        case "deltable":
                            Console.WriteLine(parts.Count == 3 ? store.Delete(parts[1], parts[2]) : "usage: deltable <TABLE> <id>");
                            break;
                        case "cad":
                            Console.WriteLine(mobile.SetCad((JObject)Store.Json(rest)));
                            break;
                        default:
                            Console.WriteLine(HubCommands.Send(parts));
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            // Standard input closed (started in the background): keep serving.
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
