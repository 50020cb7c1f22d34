// Stand-in for the NotificationsHub that commands the service: hosted on the SignalR 2 replacement of stubs/,
// it prints every call the service makes on it and sends commands typed on the console to the connected clients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;
using J = Newtonsoft.Json.Linq.JToken;

namespace StandIn
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.UseCors(CorsOptions.AllowAll);
            app.MapSignalR();
        }
    }

    /// <summary>The methods the service invokes on the hub, one per argument count it uses.</summary>
    public class NotificationsHub : Hub
    {
        static readonly Dictionary<string, string> devices = new Dictionary<string, string>();

        static void Print(string method, params J[] args)
        {
            Console.WriteLine("[NotificationsHub] " + method + " " + new JArray(args).ToString(Formatting.None));
        }

        public override Task OnConnected()
        {
            string device = Context.QueryString["DeviceID"];
            lock (devices) devices[Context.ConnectionId] = device;
            Console.WriteLine("[NotificationsHub] connected: DeviceID=" + device + " connection " + Context.ConnectionId);
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            string device;
            lock (devices) { devices.TryGetValue(Context.ConnectionId, out device); devices.Remove(Context.ConnectionId); }
            Console.WriteLine("[NotificationsHub] disconnected: DeviceID=" + device + " connection " + Context.ConnectionId + (stopCalled ? " (stopped)" : " (timed out)"));
            return base.OnDisconnected(stopCalled);
        }

        public static string Connected()
        {
            lock (devices) return devices.Count == 0 ? "no clients connected" : string.Join(", ", devices.Select(d => "DeviceID=" + d.Value + " (" + d.Key + ")"));
        }

        public void ForceCodetableSyncFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(ForceCodetableSyncFromWS), a, b, c, d, e, f, g);
        public void getAllPatientsFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(getAllPatientsFromWS), a, b, c, d, e, f, g);
        public void ForceChartUploadFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(ForceChartUploadFromWS), a, b, c, d, e, f, g);
        public void ForceChartUploadFromWS(J a, J b, J c, J d, J e, J f, J g, J h) => Print(nameof(ForceChartUploadFromWS), a, b, c, d, e, f, g, h);
        public void getAllFilesOnDiskFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(getAllFilesOnDiskFromWS), a, b, c, d, e, f, g);
        public void ShutDownAppAlertFromWS(J a, J b, J c, J d, J e, J f) => Print(nameof(ShutDownAppAlertFromWS), a, b, c, d, e, f);
        public void ShutDownAppAlertFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(ShutDownAppAlertFromWS), a, b, c, d, e, f, g);
        public void ShutDownAppFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(ShutDownAppFromWS), a, b, c, d, e, f, g);
        public void DeleteDatabaseFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(DeleteDatabaseFromWS), a, b, c, d, e, f, g);
        public void ReinstallDatabaseFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(ReinstallDatabaseFromWS), a, b, c, d, e, f, g);
        public void GetLoggedInUserDetailsFromWS(J a, J b, J c, J d, J e, J f) => Print(nameof(GetLoggedInUserDetailsFromWS), a, b, c, d, e, f);
        public void GetLoggedInUserDetailsFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(GetLoggedInUserDetailsFromWS), a, b, c, d, e, f, g);
        public void UnInstallApplicationFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(UnInstallApplicationFromWS), a, b, c, d, e, f, g);
        public void SendLogDbFilesFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(SendLogDbFilesFromWS), a, b, c, d, e, f, g);
        public void SendLogDbFilesFromWS(J a, J b, J c, J d, J e, J f, J g, J h) => Print(nameof(SendLogDbFilesFromWS), a, b, c, d, e, f, g, h);
        public void GetLogDbFilenameFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(GetLogDbFilenameFromWS), a, b, c, d, e, f, g);
        public void ForceChartPartialUploadFromWS(J a, J b, J c, J d, J e, J f, J g) => Print(nameof(ForceChartPartialUploadFromWS), a, b, c, d, e, f, g);
        public void CheckIfWindowsServiceAliveFromWS(J a, J b, J c, J d, J e) => Print(nameof(CheckIfWindowsServiceAliveFromWS), a, b, c, d, e);
        public void RefreshMobileAppPatientGridFromWS(J a, J b, J c) => Print(nameof(RefreshMobileAppPatientGridFromWS), a, b, c);
        public void RefreshMobileAppPatientGridFromWS(J a, J b, J c, J d) => Print(nameof(RefreshMobileAppPatientGridFromWS), a, b, c, d);
        public void AssignRoomFromWS(J a) => Print(nameof(AssignRoomFromWS), a);
        public void MobileAppNotAccessible(J a) => Print(nameof(MobileAppNotAccessible), a);
        public void ReceiveMSgFromMobileFromWPF(J a) => Print(nameof(ReceiveMSgFromMobileFromWPF), a);
    }

    /// <summary>The commands the service registers (_hub.On), with their parameters, and how a typed line becomes one.</summary>
    static class HubCommands
    {
        const string CommonParameters = "DeviceId GUID UserName ServiceId ConnectionID";

        static readonly Dictionary<string, string> Commands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ForceChartUpload"] = "ChartId OpenChartId DeviceId|ConnectionID GUID UserName ServiceId IsAdminResponded",
            ["ForceChartPartialUpload"] = "ChartId DeviceId GUID UserName ServiceId ConnectionID",
            ["getAllFilesOnDisk"] = CommonParameters,
            ["DeleteDatabase"] = CommonParameters,
            ["ReinstallDatabase"] = CommonParameters,
            ["GetLoggedInUserDetails"] = "DeviceId GUID UserName ServiceId",
            ["UnInstallApplication"] = CommonParameters,
            ["GetAllPatients"] = CommonParameters,
            ["SendLogDbFiles"] = "DeviceId GUID UserName ServiceId fileName ConnectionID",
            ["GetLogDbFilename"] = CommonParameters,
            ["RefreshMobileAppPatientGrid"] = "DeviceId ServiceID ConnectionID",
            ["ShutDownAppAlert"] = "DeviceId ServiceId GUID UserName ConnectionID",
            ["AssignRoomNumber"] = "PatientId:long RoomNo GUID HospitalName",
            ["SendMsgToMobileApp"] = "chartID:long Message",
            ["CheckIfWindowsServiceAlive"] = "DeviceId ServiceId ConnectionID",
            ["ForceCodetableSync"] = "DeviceId ServiceId GUID UserName ConnectionID",
        };

        public static string Help()
        {
            return string.Join("\n", Commands.Select(c => "  " + c.Key + " " + c.Value))
                + "\n  (quote arguments with spaces: \"a b\"; \"\" is an empty string)"
                + "\n  clients | status | table <TABLE> <json row> | deltable <TABLE> <id> | cad <json incident> | help | quit";
        }

        /// <summary>Splits a line on spaces, keeping "quoted text" together.</summary>
        public static List<string> Split(string line)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; any = true; }
                else if (ch == ' ' && !quoted)
                {
                    if (any) parts.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else { current.Append(ch); any = true; }
            }
            if (any) parts.Add(current.ToString());
            return parts;
        }

        /// <summary>Sends the typed command to every connected client; returns what was sent or why not.</summary>
        public static string Send(List<string> parts)
        {
            string name = Commands.Keys.FirstOrDefault(k => k.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (name == null) return "unknown command '" + parts[0] + "' (type help)";
            string[] parameters = Commands[name].Split(' ');
            if (parts.Count - 1 != parameters.Length) return "usage: " + name + " " + Commands[name];
            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].EndsWith(":long")) { args[i] = parts[i + 1]; continue; }
                if (!long.TryParse(parts[i + 1], out long number)) return parameters[i] + " must be a whole number";
                args[i] = number;
            }
            IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<NotificationsHub>();
            ((ClientProxy)hub.Clients.All).Invoke(name, args);
            return "sent " + name + " " + JsonConvert.SerializeObject(args) + " to " + NotificationsHub.Connected();
        }
    }
}
