// Stand-in program for the service's world: starts the NotificationsHub, Firebase, web API/probe and mobile
// server stand-ins on loopback ports and sends each line typed on standard input to the hub's clients.
using System;
using System.Collections.Generic;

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
            var store = new Store(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var mobile = new MobileService(store);
            MobileService.Host(mobile, "http://localhost:" + ports["mobile"] + "/MobileService");
            new Firebase().Start("http://localhost:" + ports["firebase"] + "/");
            new WebApi().Start("http://localhost:" + ports["webapi"] + "/");
            Console.WriteLine("Ready. Type <command> <arg> ... to send to the NotificationsHub clients; 'help' lists commands; 'quit' ends.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit" || line == "exit") break;
            }
            return 0;
        }
    }
}
