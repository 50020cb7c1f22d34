/*
 * Drives the service's jobs end to end against one shared ServiceWorld. ByName orders the tests by
 * method name, so the Step01 to Step16 prefixes fix their order, and each step relies on what
 * earlier steps left: Step14 restarts the StandIn process, Step15 deletes the database and Step16
 * makes it again. Most steps type a command line into the StandIn's input through world.Command
 * and assert on the NotificationsHub reply line holding that step's marker. Others call WaitFor on
 * output lines counted from world.Count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace EMSWindows.Tests
{
    /// <summary>Runs the service jobs in name order: the ones that remove the database come last.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Ordinal order holds only because the numbers are padded to two digits: "Step02"
            // sorts before "Step10", whereas "Step2" would sort after "Step10".
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Each job typed into the NotificationsHub stand-in as a user types it, answered by the service under
    /// mono-service on the database the meldaRel example made (device 1 of service 5); the mobile app is not running.
    /// </summary>
    [TestCaseOrderer("EMSWindows.Tests.ByName", "EMSWindows.Tests")]
    public class ServiceJobTests : IClassFixture<ServiceWorld>
    {
        /// <summary>
        /// IClassFixture builds one world per class, so the service, the StandIn process and the
        /// database start once and every step shares them.
        /// </summary>
        readonly ServiceWorld world;

        public ServiceJobTests(ServiceWorld world)
        {
            this.world = world;
        }

        [Fact]
        public void Step01_StartHostsMyHubAndPatchesTheFirebaseDeviceRecord()
        {
            using (var client = new WebClient())
            {
                // The negotiate request for myhub returns a ConnectionToken only when the service
                // hosts SignalR on 29085, which is the ports prefix 2908 followed by 5.
                Assert.Contains("ConnectionToken", client.DownloadString("http://localhost:29085/signalr/negotiate?clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22myhub%22%7D%5D"));
                // Lines are counted before the PUT, so the PATCH waited for below must come after
                // it.
                int from = world.Count;
                // Setting Active to 0 on the firebase port, 29087, should make the service write
                // the record back with Active 1 and its WSversion.
                client.UploadString("http://localhost:29087/Service5/D1/D1.json", "PUT", "{\"Active\":0}");
                string patch = world.WaitFor("[Firebase] PATCH /Service5/D1/D1", from);
                Assert.Contains("\"Active\":1", patch);
                Assert.Contains("WSversion", patch);
                // The service's own PATCH changes the record once more: wait for its answer to that too.
                world.WaitFor("[Firebase] PATCH /Service5/D1/D1", Array.IndexOf(world.Since(from), patch) + from + 1);
            }
        }

        [Fact]
        public void Step02_CodeTablesSyncAtStartAndOnForceCodetableSync()
        {
            // The search starts at index 0 because the start-up sync may have finished before this
            // step runs.
            world.WaitFor("[MobileServer] ContinueConfigurationUpdates2", 0);
            int from = world.Count;
            Assert.Contains("Code Table sync done successfully", world.Command("ForceCodetableSync 1 5 g-s2 ADMIN c-2", "ForceCodetableSyncFromWS", "g-s2"));
            // the update ran to its end: documents and templates written, then the NEMSIS check
            Assert.Contains(world.Since(from), l => l.StartsWith("[MobileServer] GetNemsisFieldMeta"));
            // read from the installed mobile app's evteZaWindows.exe
            string version = FileVersionInfo.GetVersionInfo(Path.Combine(world.AppDir, "evteZaWindows.exe")).ProductVersion;
            // The version in the log must equal the ProductVersion of the exe that ServiceWorld
            // copied into AppDir and registered as the product's InstallLocation.
            Assert.Contains("MobileVersion:- : " + version, File.ReadAllText(Path.Combine(world.Dir, "svc", "Logs", "EMSWindows.log")));
        }

        [Fact]
        public void Step03_DeviceDetailsArePostedToTheWebApi()
        {
            // The search starts at index 0 because the service posts its device details at start,
            // not in answer to a command.
            Assert.Contains("\"LAST_SERVICE\":5", world.WaitFor("[WebAPI] POST /api/DeviceDetails", 0));
        }

        [Fact]
        public void Step04_ForceChartUploadUploadsAndDeletesTheChart()
        {
            // The g-s values in a command come back in its reply, and Command matches on them.
            // This ties each reply to its own step rather than to an earlier reply of the same
            // kind.
            Assert.Contains("Chart # 2 has been deleted from local database after successful upload.",
                world.Command("ForceChartUpload 2 \"\" 1|c-4 g-s4 ADMIN 5 TRUE|OK", "ForceChartUploadFromWS", "g-s4"));
        }

        [Fact]
        public void Step05_ForceChartPartialUploadUploadsTheChart()
        {
            Assert.Contains("Chart # 3 has been uploaded successfully.",
                world.Command("ForceChartPartialUpload 3 1 g-s5 ADMIN 5 c-5", "ForceChartPartialUploadFromWS", "g-s5"));
        }

        [Fact]
        public void Step06_GetAllFilesOnDiskListsTheDatabase()
        {
            Assert.Contains("evteZaWindows.db", world.Command("getAllFilesOnDisk 1 g-s6 ADMIN 5 c-6", "getAllFilesOnDiskFromWS", "g-s6"));
        }

        [Fact]
        public void Step07_GetLogDbFilenameNamesTheLogAndTheDatabase()
        {
            string reply = world.Command("GetLogDbFilename 1 g-s7 ADMIN 5 c-7", "GetLogDbFilenameFromWS", "g-s7");
            Assert.Contains("EMSWindows.log", reply);
            Assert.Contains("evteZaWindows.db", reply);
        }

        [Fact]
        public void Step08_SendLogDbFilesSendsTheFileContents()
        {
            string reply = world.Command("SendLogDbFiles 1 g-s8 ADMIN 5 EMSWindows.log c-8", "SendLogDbFilesFromWS", "g-s8");
            // The regex takes the Base64 Data of the log entry from the JSON reply. Decoding it
            // and finding the log's first line shows that the file's contents were sent, not only
            // its name.
            string data = Regex.Match(reply, "{\"Name\":\"EMSWindows.log\",\"Data\":\"([^\"]+)\"").Groups[1].Value;
            string firstLine = File.ReadLines(Path.Combine(world.Dir, "svc", "Logs", "EMSWindows.log")).First();
            Assert.Contains(firstLine, Encoding.UTF8.GetString(Convert.FromBase64String(data)));
        }

        [Fact]
        public void Step09_UnInstallApplicationStartsTheInstallersUninstallCommand()
        {
            // The mobile app's Windows Installer product gets a plain stand-in command as its UninstallString.
            string done = Path.Combine(world.AppDir, "uninstalled");
            // Running this command creates the done file, which gives the test a visible sign that
            // the service ran the UninstallString.
            world.SetAppProductValue("UninstallString", "/bin/touch " + done);

            Assert.Contains("[\"1\",\"True\",\"\"", world.Command("UnInstallApplication 1 g-s11 ADMIN 5 c-11", "UnInstallApplicationFromWS", "g-s11"));
            // The command may run after the reply, so the test polls for up to 50 × 200 ms = 10
            // seconds.
            for (int i = 0; i < 50 && !File.Exists(done); i++) System.Threading.Thread.Sleep(200);
            Assert.True(File.Exists(done));
        }

        [Fact]
        public void Step10_GetAllPatientsListsTheLocalPatients()
        {
            // the mobile app's config beside its database, with the message URL the installer writes
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(world.DbPath), "evteZaWindows.exe.config"),
                "<configuration><appSettings><add key=\"SignalRMessageURL\" value=\"http://localhost:29185/\" /></appSettings></configuration>");
            string reply = world.Command("GetAllPatients 1 g-s13 ADMIN 5 c-13", "getAllPatientsFromWS", "g-s13");
            Assert.Contains("SMITH", reply);
            // The ports are read from the config written above. The quotes are escaped twice
            // because this JSON travels as a string inside the reply.
            Assert.Contains("WSPortNo\\\":\\\"29085\\\",\\\"MAPortNo\\\":\\\"29185\\\"", reply);
        }

        [Fact]
        public void Step11_AssignRoomNumberIsDoneForALocalPatient()
        {
            // There is no assert here because WaitFor fails the test when no line holding "Assign
            // Room Done" arrives within two minutes.
            world.Command("AssignRoomNumber 1 R12 g-s15 HOSPITAL", "AssignRoomFromWS", "Assign Room Done");
        }

        [Fact]
        public void Step12_SendMsgToMobileAppSaysTheAppIsNotRunning()
        {
            world.Command("SendMsgToMobileApp 1 hello", "MobileAppNotAccessible", "not running");
        }

        [Fact]
        public void Step13_CheckIfWindowsServiceAliveAnswersForThisDeviceOnly()
        {
            int from = world.Count;
            // A request for device 9 is typed first, without waiting for a reply. The check below
            // then shows that no line answers its c-18x with true.
            world.StandIn.StandardInput.WriteLine("CheckIfWindowsServiceAlive 9 5 c-18x");
            Assert.Contains("[\"1\",\"5\",\"c-18\",true,", world.Command("CheckIfWindowsServiceAlive 1 5 c-18", "CheckIfWindowsServiceAliveFromWS", "c-18"));
            Assert.DoesNotContain(world.Since(from), l => l.Contains("\"c-18x\",true"));
        }

        [Fact]
        public void Step14_AReplySavedWhileTheHubIsDownIsSentWhenItIsBack()
        {
            // The first reply is awaited while the hub is up. The StandIn is then quit, so a later
            // reply for g-s19 has nowhere to go until it restarts.
            world.Command("ForceChartUpload 1 \"\" 1|c-19 g-s19 ADMIN 5 TRUE|OK", "ForceChartUploadFromWS", "g-s19");
            world.StandIn.StandardInput.WriteLine("quit");
            world.StandIn.WaitForExit();
            // The 50 seconds give the service time to finish the upload while the hub is down.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(50));
            int from = world.Count;
            // StartStandIn adds to the same lines list and waits for "Ready.", so from still
            // counts the lines correctly.
            world.StartStandIn();
            Assert.Contains("Chart # 1 has been deleted", world.WaitFor("[NotificationsHub] ForceChartUploadFromWS ", from, "g-s19"));
        }

        [Fact]
        public void Step15_DeleteDatabaseRemovesTheFile()
        {
            Assert.Contains("[\"1\",\"True\",\"\"", world.Command("DeleteDatabase 1 g-s9 ADMIN 5 c-9", "DeleteDatabaseFromWS", "g-s9"));
            Assert.False(File.Exists(world.DbPath));
            // Once the file is gone, a job that needs the database is refused with the abort
            // message rather than failing.
            Assert.Contains("No Database found, hence request aborted.", world.Command("GetAllPatients 1 g-s9b ADMIN 5 c-9", "getAllPatientsFromWS", "g-s9b"));
        }

        [Fact]
        public void Step16_ReinstallDatabaseMakesItAgainFromTheServer()
        {
            // The database is made again under MEDIC1, and it must exist at DbPath for Step16 to
            // pass.
            Assert.Contains("[\"1\",\"True\",\"\"", world.Command("ReinstallDatabase 1 g-s10 MEDIC1 5 c-10", "ReinstallDatabaseFromWS", "g-s10"));
            Assert.True(File.Exists(world.DbPath));
        }
    }
}
