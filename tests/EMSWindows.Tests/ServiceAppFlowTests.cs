/*
 * Drives flows in which the service, the NotificationsHub process from ServiceWorld and a mobile
 * app process exchange messages, each checked by waiting for lines in their shared output.
 * AppWorld extends ServiceWorld with the app. StartApp launches the app through a renamed copy of
 * the Mono runtime, Type feeds it a command and waits for its done line, and Dispose kills it
 * before the base cleanup. The tests share one AppWorld and run in name order through the ByName
 * orderer. Later steps depend on earlier ones, such as chart 3 taking its web PRID in Step3 before
 * Step7 uses it.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace EMSWindows.Tests
{
    /// <summary>The service's world with the mobile app stand-in (stubs/MobileApp) run under the process name of its config.</summary>
    public class AppWorld : ServiceWorld, System.IDisposable
    {
        /// <summary>
        /// Null until StartApp runs. The test constructor starts the app again whenever it is
        /// missing or has exited, as it has after Step8's shutdowns.
        /// </summary>
        public Process App;

        public AppWorld() : base("2918")
        {
        }

        /// <summary>A name of its own: no other world's service sees this app running.</summary>
        protected override string AppProcess { get { return "evteZaWindows2918"; } }

        /// <summary>Starts the app stand-in through a copy of the Mono runtime named like the process.</summary>
        public void StartApp(string arguments)
        {
            // The runtime copy is named after AppProcess, so the app runs under the process name
            // the service checks for. It is copied once per Dir and reused afterwards.
            string runtime = Path.Combine(Dir, AppProcess);
            if (!File.Exists(runtime))
                Process.Start("sh", "-c 'cp \"$(readlink -f \"$(command -v mono)\")\" " + runtime + "'").WaitForExit();
            // WaitFor ignores output lines before this count, so a ready line from an earlier app
            // run cannot satisfy the wait.
            int from = Count;
            // The app gets a port made by appending 5 to Ports and the service's own database
            // path, and its output goes into the shared lines list.
            App = Start(runtime, Path.Combine(Root, "stubs", "MobileApp", "bin", Config, "net48", "MobileApp.exe") + " --url=http://localhost:" + Ports + "5/ --db=" + DbPath + " " + arguments, Dir, lines);
            // AutoFlush sends every typed line to the app at once instead of leaving it in the
            // writer's buffer.
            App.StandardInput.AutoFlush = true;
            WaitFor("[MobileApp] type:", from);
        }

        /// <summary>Types a line into the app stand-in and waits until it is done.</summary>
        public void Type(string line)
        {
            int from = Count;
            App.StandardInput.WriteLine(line);
            // The awaited done line carries the trimmed command, so a line typed with surrounding
            // spaces still matches.
            WaitFor("[MobileApp] done: " + line.Trim(), from);
        }

        /// <summary>
        /// AppWorld lists IDisposable again, so a call through IDisposable reaches this method. It
        /// kills a running app and then runs the base cleanup.
        /// </summary>
        public new void Dispose()
        {
            if (App != null && !App.HasExited) App.Kill();
            base.Dispose();
        }
    }

    /// <summary>
    /// The jobs that branch on the mobile app running and a user logged in, typed into the NotificationsHub stand-in and
    /// answered by the app stand-in through MyHub and the local database; in name order (charts 1-3 are used up).
    /// </summary>
    [TestCaseOrderer("EMSWindows.Tests.ByName", "EMSWindows.Tests")]
    public class ServiceAppFlowTests : IClassFixture<AppWorld>
    {
        readonly AppWorld world;

        public ServiceAppFlowTests(AppWorld world)
        {
            this.world = world;
            // Starts the app logged in as ADMIN whenever it is not running, so each step begins
            // with a logged-in app.
            if (world.App == null || world.App.HasExited) world.StartApp("--login=ADMIN");
        }

        [Fact]
        public void Step1_CodeTablesAreUpdatedWhenTheAppHasStoppedForIt()
        {
            int from = world.Count;
            Assert.Contains("Code Table sync done successfully", world.Command("ForceCodetableSync 1 5 g-a2 ADMIN c-2", "ForceCodetableSyncFromWS", "g-a2"));
            world.WaitFor("[MobileApp] SendStartedConfigDBUpdateToMobileFromWPF called", from);
            world.WaitFor("[MobileApp] ReceiveStopConfigDBUpdateToMobile", from);
        }

        [Fact]
        public void Step2_GetLoggedInUserDetailsNamesTheLoggedInUserAndTheTime()
        {
            string reply = world.Command("GetLoggedInUserDetails 1 g-a12 ADMIN 5", "GetLoggedInUserDetailsFromWS", "g-a12");
            Assert.Matches(@"GetLoginUsername\\"":\\""ADMIN\\"",\\""GetLoginDate\\"":\\""\d{4}-\d\d-\d\d \d\d:\d\d", reply);
        }

        [Fact]
        public void Step3_PartialUploadAsksTheAppForItsOpenCharts()
        {
            // While the app answers CANCEL, the partial upload is refused because the chart is
            // being edited. After the answer becomes OPEN and chart 3 is marked open, a new guid
            // repeats the request and the upload succeeds.
            world.Type("answer CANCEL");
            Assert.Contains("Chart is currently being edited", world.Command("ForceChartPartialUpload 3 1 g-a5 ADMIN 5 c-5", "ForceChartPartialUploadFromWS", "g-a5"));
            world.Type("answer OPEN");
            world.Type("open 3");
            int from = world.Count;
            Assert.Contains("Chart # 3 has been uploaded successfully.", world.Command("ForceChartPartialUpload 3 1 g-a5b ADMIN 5 c-5", "ForceChartPartialUploadFromWS", "g-a5b"));
            world.WaitFor("[MobileApp] answered PARTIALOPENCHART g-a5b: PARTIALOPENCHART 3", from);
        }

        [Fact]
        public void Step4_RoomAndChatReachTheAppAndItsChatComesBack()
        {
            int from = world.Count;
            world.Command("AssignRoomNumber 1 R7 g-a15 HOSPITAL", "AssignRoomFromWS", "mobile notified");
            world.WaitFor("[MobileApp] answered ASSIGNROOM", from, "1|R7|HOSPITAL");
            // Writes straight to the NotificationsHub process's input, then waits for the app to
            // receive the message for chart 1.
            world.StandIn.StandardInput.WriteLine("SendMsgToMobileApp 1 hello-app");
            world.WaitFor("[MobileApp] ReceiveSendMsgToMobileAppFromWPF", from, "\"ChartId\":\"1\"", "\"Data\":\"hello-app\"");
            world.Type("chat hi from app");
            world.WaitFor("[NotificationsHub] ReceiveMSgFromMobileFromWPF [\"hi from app\"]", from);
        }

        [Fact]
        public void Step5_PatientGridRefreshGoesBothWays()
        {
            int from = world.Count;
            world.StandIn.StandardInput.WriteLine("RefreshMobileAppPatientGrid 1 5 c-17");
            world.WaitFor("[MobileApp] ReceiveRefreshMobileAppPatientGridFromWS [\"1\",\"5\",\"c-17\"]", from);
            world.Type("refresh 1 5 c-17b");
            world.WaitFor("[NotificationsHub] RefreshMobileAppPatientGridFromWS [\"1\",\"5\",\"c-17b\"]", from);
        }

        /// <summary>
        /// Sets the app's answer and open charts, then sends ForceChartUpload and waits for the
        /// reply that carries guid. admin is the last field, for example TRUE|OK.
        /// </summary>
        string Upload(string answer, string open, string charts, string openCharts, string admin, string guid)
        {
            world.Type("answer " + answer);
            world.Type("open " + open);
            return world.Command("ForceChartUpload " + charts + " \"" + openCharts + "\" 1|c-4 " + guid + " ADMIN 5 " + admin, "ForceChartUploadFromWS", guid);
        }

        [Fact]
        public void Step7_FullUploadFollowsTheAppsAnswers()
        {
            // chart 3 has the web PRID as its local one since its partial upload (Step3)
            string x = Regex.Match(string.Join("\n", world.Since(0)), @"local PRID 3 -> web PRID (\d+)").Groups[1].Value;
            Assert.Contains("Chart # 2 has been deleted from local database after successful upload.", Upload("ALLCHARTSCLOSED", "", "2", "", "TRUE|OK", "g-a4"));
            Assert.Contains("No Chart processed for upload as mobile user cancelled close chart request", Upload("CHARTCLOSEDCANCEL", "1", "1", "", "TRUE|OK", "g-a4b"));
            // With the app answering CHARTOPEN for chart x, the reply echoes the request starting
            // with x*1. When openCharts is 1 and admin is TRUE|CANCEL, the next request deletes
            // the chart.
            Assert.Contains("[\"" + x + "*1\",\"1\",\"1\",", Upload("CHARTOPEN", "1", x + "*1", "", "TRUE|OK", "g-a4c"));
            Assert.Contains("Chart # " + x + " has been deleted", Upload("CHARTOPEN", "1", x + "*1", "1", "TRUE|CANCEL", "g-a4d"));
            Assert.Contains("Chart # 1 has been deleted", Upload("CHARTCLOSEDOK", "1", "1", "", "TRUE|OK", "g-a4e"));
        }

        [Fact]
        public void Step6_ChatReachesTheAppAgainAfterTheHubReconnects()
        {
            // Stops the hub process and starts a new one after a 50-second pause, so the chat must
            // reach the app over the new connection.
            world.StandIn.StandardInput.WriteLine("quit");
            world.StandIn.WaitForExit();
            System.Threading.Thread.Sleep(50000);
            int from = world.Count;
            world.StartStandIn();
            world.WaitFor("[NotificationsHub] connected", from);
            world.StandIn.StandardInput.WriteLine("SendMsgToMobileApp 1 hello-again");
            world.WaitFor("[MobileApp] ReceiveSendMsgToMobileAppFromWPF", from, "\"Data\":\"hello-again\"");
        }

        [Fact]
        public void Step8_ShutDownAppAlertAsksTheLoggedInUserElseEndsTheApp()
        {
            // With ADMIN logged in, the reply says the user shut the app down. After the app
            // restarts logged out, the reply says it ended because no user was logged in. Each
            // time the app must exit within 30 seconds.
            Assert.Contains("Application shutdown done by the user.", world.Command("ShutDownAppAlert 1 5 g-a14 ADMIN c-14", "ShutDownAppAlertFromWS", "g-a14"));
            Assert.True(world.App.WaitForExit(30000));
            world.StartApp("--logout");
            Assert.Contains("Application shutdown done as user is not logged in.", world.Command("ShutDownAppAlert 1 5 g-a14b ADMIN c-14", "ShutDownAppAlertFromWS", "g-a14b"));
            Assert.True(world.App.WaitForExit(30000));
        }
    }
}
