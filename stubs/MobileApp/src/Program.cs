// Stand-in for the mobile application (the process the service's appSetting Process names): connects to the
// service's MyHub, prints each message it receives and answers the service's requests as the application's user
// would, as chosen by --answer or a typed "answer X": its answer rows go into the local database
// (NOTIFICATIONRESPONSES, NOTIFICATIONDETAILS) and the matching MyHub ...FromWPF method is called.
// Started through a copy of the Mono runtime named like the process, the service sees it running (README).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using EMSWindowsPropertyLayer;
using evteZaWindows.Framework.Data.Sqlite;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileApp
{
    static class Program
    {
        /// <summary>The local database's password as the service gives it (EMSMobileService.OpenLocalDBConnection).</summary>
        const string Password = "DATABASE_PASSWORD_PLACEHOLDER";

        static readonly string[] ChartAnswers = { "CHARTOPEN", "CHARTCLOSEDOK", "CHARTCLOSEDCANCEL", "ALLCHARTSCLOSED", "CHARTUSERNOTLOGGEDIN" };

        static HubConnection connection;
        static IHubProxy hub;
        static IConnectionManager db;
        static string answer = "", service;
        static string[] open = new string[0];

        static int Main(string[] args)
        {
            string url = "http://localhost:8085/", path = "/tmp/EMSWindows/Database/evteZaWindows.db";
            var typed = new List<string>();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                string name = (eq < 0 ? arg : arg.Substring(0, eq)).TrimStart('-'), value = eq < 0 ? "" : arg.Substring(eq + 1);
                if (name == "url") url = value;
                else if (name == "db") path = value;
                else if (name == "service") service = value;
                else typed.Add(name + " " + value);
            }
            db = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(path, Password));
            service = service ?? Scalar("SELECT SERVICE_ID FROM SERVICES");

            connection = new HubConnection(url);
            hub = connection.CreateHubProxy("MyHub");
            On("ReceiveMessageForServiceIDFromWS", a => Answer(a[0], "SERVICEID", "SERVICEID", service, a[0].Value<string>("ReqAction"), "SendServiceIDFromWPF"));
            On("ReceiveMessageForFullChartUploadFromWS", a =>
            {
                string opened = Opened(a[0]);
                string response = ChartAnswers.Contains(answer) ? answer : opened == "" ? "ALLCHARTSCLOSED" : "CHARTOPEN";
                Answer(a[0], "CHARTOPEN", response, response == "ALLCHARTSCLOSED" ? "" : opened, a[0].Value<string>("MessageParam"), "SendFullChartUploadFromWPF");
            });
            On("ReceiveMessageForPartialChartUploadFromWS", a => Answer(a[0], "PARTIALOPENCHART", "PARTIALOPENCHART", answer == "CANCEL" ? "CANCEL" : Opened(a[0]), a[0].Value<string>("MessageParam"), "SendPartialChartUploadFromWPF"));
            On("ReceiveMessageForShutdownFromWS", a =>
            {
                bool cancel = answer == "SHUTDOWNCANCEL";
                Task told = Answer(a[0], "SHUTDOWN", "SHUTDOWN", cancel ? "Application shutdown cancelled by the user." : "Application shutdown done by the user.", a[0].Value<string>("ReqActionDesc"), "SendShutdownFromWPF");
                if (!cancel) told.ContinueWith(t => Do("quit"));
            });
            On("ReceiveAssignRoomFromWPF", a =>
            {
                Answer(a[0], "ASSIGNROOM", "ASSIGNROOM", a[0].Value<string>("ReqActionDesc"), a[0].Value<string>("ReqActionDesc"), null);
                Call("SendAssignRoomDoneFromWPF");
            });
            On("ReceiveStartConfigDBUpdateToMobile", a => Call("SendStartedConfigDBUpdateToMobileFromWPF", a[0].ToObject<HubService>()));
            foreach (string method in new[] { "ReceiveStopConfigDBUpdateToMobile", "ReceiveRefreshMobileAppPatientGridFromWS", "ReceiveSendMsgToMobileAppFromWPF", "ReceiveMessageForPartialChartUploadOFFFromWS" })
                On(method, null);
            connection.Start().Wait();
            Console.WriteLine("[MobileApp] connected to " + url + " (service " + service + ")");
            typed.ForEach(Do);
            Console.WriteLine("[MobileApp] type: answer <" + string.Join("|", ChartAnswers) + "|CANCEL|SHUTDOWNCANCEL> | open <chart*chart> | login <USERNAME> | logout | chat <text> | refresh <DeviceId> <ServiceId> <ConnectionID> | quit");
            string line;
            while ((line = Console.ReadLine()) != null)
                Do(line);
            Do("quit");
            return 0;
        }

        /// <summary>One typed command.</summary>
        static void Do(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "answer": answer = rest.ToUpperInvariant(); break;
                    case "open": open = rest.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries); break;
                    case "login": Console.WriteLine("[MobileApp] logged in: " + Execute("UPDATE USERS SET LOGGEDIN = 1, LOGIN_DATE = @NOW WHERE USERNAME = @USERNAME", "@USERNAME", rest, "@NOW", Now())); break;
                    case "logout": Console.WriteLine("[MobileApp] logged out: " + Execute("UPDATE USERS SET LOGGEDIN = 0, LOGOUT_DATE = @NOW WHERE LOGGEDIN = 1", "@NOW", Now())); break;
                    case "chat": hub.Invoke("SendMsgFromMobileFromWPF", rest).Wait(); break;
                    case "refresh": hub.Invoke("SendRefreshMobileAppPatientGridFromWPF", rest.Split(' ').Cast<object>().ToArray()).Wait(); break;
                    case "quit": connection.Stop(); Console.WriteLine("[MobileApp] quit"); Environment.Exit(0); break;
                    case "": return;
                    default: Console.WriteLine("[MobileApp] unknown command " + parts[0]); return;
                }
                Console.WriteLine("[MobileApp] done: " + line.Trim());
            }
            catch (Exception e)
            {
                Console.WriteLine("[MobileApp] error: " + e.GetBaseException().Message);
            }
        }

        /// <summary>Prints each call of method, then answers it.</summary>
        static void On(string method, Action<IList<JToken>> reply)
        {
            hub.Subscribe(method).Received += a =>
            {
                Console.WriteLine("[MobileApp] " + method + " " + new JArray(a).ToString(Formatting.None));
                try
                {
                    reply?.Invoke(a);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[MobileApp] error: " + e.GetBaseException().Message);
                }
            };
        }

        /// <summary>The requested charts (MessageParam) that are open in the application.</summary>
        static string Opened(JToken request)
        {
            return string.Join("*", (request.Value<string>("MessageParam") ?? "").Split('*').Intersect(open));
        }

        /// <summary>Writes the answer to the request of kind action and tells the service through MyHub.</summary>
        static Task Answer(JToken request, string action, string response, string value, string requestValue, string method)
        {
            string guid = request.Value<string>("GUID");
            Execute("INSERT INTO NOTIFICATIONRESPONSES (GUID, ACTION, RESPONSE, ACTIONVALUE) VALUES (@GUID, @ACTION, @RESPONSE, @VALUE)",
                "@GUID", guid, "@ACTION", action, "@RESPONSE", response, "@VALUE", value);
            Execute("INSERT INTO NOTIFICATIONDETAILS (GUID, USERNAME, ACTION, ACTIONDESC) SELECT @GUID, @USERNAME, @ACTION, @DESC WHERE NOT EXISTS (SELECT 1 FROM NOTIFICATIONDETAILS WHERE GUID = @GUID AND ACTION = @ACTION)",
                "@GUID", guid, "@USERNAME", request.Value<string>("UserName"), "@ACTION", action, "@DESC", requestValue);
            Console.WriteLine("[MobileApp] answered " + action + " " + guid + ": " + response + " " + value);
            return method == null ? null : Call(method, request.ToObject<HubService>());
        }

        /// <summary>Calls a MyHub method without waiting: a handler that waits holds up the messages that answer it.</summary>
        static Task Call(string method, params object[] args)
        {
            return hub.Invoke(method, args).ContinueWith(t => Console.WriteLine("[MobileApp] " + method + (t.IsFaulted ? " failed: " + t.Exception.GetBaseException().Message : " called")));
        }

        static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        static int Execute(string sql, params string[] nameValues)
        {
            using (DbConnection conn = db.OpenConnection())
            using (DbCommand cmd = db.CreateCommand(conn))
            {
                cmd.CommandText = sql;
                for (int i = 0; i < nameValues.Length; i += 2)
                    db.AddParameter(cmd, nameValues[i], (object)nameValues[i + 1] ?? DBNull.Value);
                return cmd.ExecuteNonQuery();
            }
        }

        static string Scalar(string sql)
        {
            using (DbConnection conn = db.OpenConnection())
            using (DbCommand cmd = db.CreateCommand(conn))
            {
                cmd.CommandText = sql;
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }
    }
}
