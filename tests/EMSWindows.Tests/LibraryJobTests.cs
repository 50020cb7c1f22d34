/*
 * Runs meldaRel's Communications jobs end to end against a mobile server hosted in-process from
 * the StandIn assembly and a SQLite database that meldaRel creates itself. LibraryWorld is a
 * collection fixture built once. It hosts the server on its own thread, clears meldaRel's static
 * client and token caches, opens communications, signs in, registers the device and creates the
 * database. Every test in the collection then shares that state. Tests reach the server objects
 * through Call and read its log through Summary, while Chart inserts numbered local charts for the
 * upload, print and import tests.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using evteZaWindows.Database;
using evteZaWindows.Framework.Data.Sqlite;
using meldaRel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EMSWindows.Tests
{
    // meldaRel keeps its state in statics: these jobs run alone, in order of need, against one database.
    [CollectionDefinition("meldaRel library jobs", DisableParallelization = true)]
    public class LibraryJobCollection : ICollectionFixture<LibraryWorld> { }

    /// <summary>The stand-in's mobile server and probe hosted in-process (ports as in App.config), a signed-in user,
    /// a registered device and a database created through meldaRel in a temporary folder.</summary>
    public class LibraryWorld : IDisposable
    {
        /// <summary>
        /// Store and Mobile are typed as object and are reached only by reflection.
        /// </summary>
        public readonly IConnectionManager Db;
        public readonly object Store, Mobile;
        /// <summary>
        /// These are the services returned at sign-in; OpenAndVerifyUser expects service ids 5 and
        /// 6.
        /// </summary>
        public readonly DataTable Services;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "meldaRelJobs" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Counter behind Chart. Each call takes the next id starting at 1, so charts made by
        /// different tests do not collide in the shared database.
        /// </summary>
        int charts;

        public LibraryWorld()
        {
            // Points Mono's registry emulation into the temporary folder, so registry data written
            // during the run lands there and is deleted with it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            // The print folder is created up front; PrintChartAndChartXml later reads the images
            // written into it.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "print"));
            Assembly standIn = Assembly.Load("StandIn");
            // meldaRel reads the program's version from the entry assembly, which a test AppDomain lacks: the stand-in
            // program becomes it (its Main returns at once on an unknown argument).
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(standIn.Location, new[] { "--entry" });
            // The store is built from the data folder beside the test binaries, and the mobile
            // service is constructed over that store.
            Store = Activator.CreateInstance(standIn.GetType("StandIn.Store"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Mobile = Activator.CreateInstance(standIn.GetType("StandIn.MobileService"), Store);
            // On Mono opening a ServiceHost leaves an ambient transaction on the thread (SQLite would enlist in it): own thread.
            Exception failure = null;
            var opener = new Thread(() =>
            {
                // The loop has no end condition of its own. The first 60 failures each wait two
                // seconds before retrying, and the next failure is recorded and ends the thread,
                // so it gives up after about two minutes.
                for (int tries = 0; ; tries++)
                    try
                    {
                        // Host is invoked with a null target, so it is static; the service
                        // instance is passed as its first argument.
                        Mobile.GetType().GetMethod("Host").Invoke(null, new[] { Mobile, "http://localhost:28089/MobileService" });
                        Call(Activator.CreateInstance(standIn.GetType("StandIn.WebApi")), "Start", "http://localhost:28088/");
                        return;
                    }
                    catch (Exception) when (tries < 60) { Thread.Sleep(2000); }   // another test run may hold the ports
                    catch (Exception e) { failure = e; return; }
            });
            opener.Start();
            // Join makes hosting synchronous. A failure captured on the thread is rethrown here,
            // so the fixture fails and with it every test in the collection.
            opener.Join();
            if (failure != null) throw failure;
            // Start from meldaRel's first use: no cached server clients (they keep the user they were made for), no token.
            foreach (FieldInfo f in typeof(Communications).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => f.FieldType == typeof(MobileServerService)))
                f.SetValue(null, null);
            typeof(MobileServerService).GetProperty("TokenData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Db = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(Path.Combine(Dir, "evteZaWindows.db"), "test-password"));
            Communications.Open();
            // The returned services table is kept for OpenAndVerifyUser; the device and database
            // calls below come after this sign-in.
            Services = Communications.VerifyUserAccount("MEDIC2", "medic2-pass");
            // Selects service 5, one of the two returned at sign-in. Later calls such as
            // GetMobileAutomaticUpdateConfig(5, ...) use the same id.
            Communications.CurrentServiceID = 5;
            Communications.RegisterDevice("TEST-DEVICE", Db);
            Communications.CreateDatabase(Db);
            Communications.RegisterDevice("TEST-DEVICE", Db);   // again with the database, as the program does: the ids are stored in it
        }

        /// <summary>
        /// Finds a public method by name and invokes it. A missing or overloaded name throws, and
        /// exceptions raised inside the method arrive wrapped in TargetInvocationException.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method).Invoke(target, args);
        }

        public string Scalar(string sql)
        {
            // Convert.ToString turns a null or DBNull scalar into an empty string, so a missing
            // value compares equal to "".
            return Convert.ToString(DataAccessHelper.ExecuteScalar(Db, sql));
        }

        /// <summary>A new local chart: PR_MAIN, its patient in PT_MAIN and, when asked, an image in PR_BLOB.</summary>
        public int Chart(string lastName, bool image)
        {
            // PRID and PTID share the same number, so chart n's patient is PTID n, and the
            // optional image row also takes id n.
            int prid = ++charts;
            // CREW1 102 matches the CurrentUserID that OpenAndVerifyUser expects after signing in
            // as MEDIC2.
            DataAccessHelper.ExecuteNonQuery(Db, $"INSERT INTO PR_MAIN (PRID, PTID, DT_DISP, CREW1) VALUES ({prid}, {prid}, '2026-12-13 10:00:00', 102)");
            DataAccessHelper.ExecuteNonQuery(Db, $"INSERT INTO PT_MAIN (PTID, FIRST_NAME, LAST_NAME, DOB) VALUES ({prid}, 'ANN', '{lastName}', '1980-02-03')");
            if (image)
                DataAccessHelper.ExecuteNonQuery(Db, $"INSERT INTO PR_BLOB (ID, PRID, NAME, CONTENTS) VALUES ({prid}, {prid}, 'photo', X'0102030405')");
            return prid;
        }

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [Collection("meldaRel library jobs")]
    public class LibraryJobTests
    {
        readonly LibraryWorld w;
        /// <summary>
        /// Reads the mobile service's text log of what it received; tests assert on substrings of
        /// it.
        /// </summary>
        string Summary => (string)LibraryWorld.Call(w.Mobile, "Summary");

        public LibraryJobTests(LibraryWorld world) { w = world; }

        [Fact]
        public void OpenAndVerifyUser()
        {
            Assert.True(Communications.Open());
            Assert.Equal(new[] { "5", "6" }, w.Services.Rows.Cast<DataRow>().Select(r => r["SERVICE_ID"].ToString()));
            // A wrong password raises ComCommunicationsException. Signing in again right after
            // leaves the session valid for the tests that run later.
            Assert.Throws<ComCommunicationsException>(() => Communications.VerifyUserAccount("MEDIC2", "wrong"));
            Communications.VerifyUserAccount("MEDIC2", "medic2-pass");
            Assert.Equal(102, Communications.CurrentUserID);
        }

        [Fact]
        public void DatabaseSchemaCodeTablesDocumentsNemsis()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Assert.True(Communications.DatabaseComplete(w.Db));
            Assert.Equal("MEDIC2", w.Scalar("SELECT USERNAME FROM USERS WHERE USER_ID = 102"));
            Assert.Equal("County EMS", w.Scalar("SELECT NAME FROM SERVICES"));
            Assert.Contains("xsl:stylesheet", File.ReadAllText(Path.Combine(dir, "print", "pcroutput_mobile.xslt")));
            Assert.True(File.Exists(Path.Combine(dir, "refDocs", "1", "protocols.txt")));
            Assert.Contains("handoff", File.ReadAllText(Path.Combine(dir, "Template", "handoff.xml")));
            // Both statements run in one call. Once the table is empty,
            // ContinueConfigDownloadNEMSIS must refill it with the server's two state elements.
            DataAccessHelper.ExecuteNonQuery(w.Db, "DELETE FROM V_NEMSIS3_STATE_ELEMENTS; UPDATE mobiledb_info SET NextTable = ''");
            Communications.ContinueConfigDownloadNEMSIS(w.Db);
            Assert.Equal("2", w.Scalar("SELECT COUNT(*) FROM V_NEMSIS3_STATE_ELEMENTS"));
            var local = new MobileDatabaseSQLite(w.Db);
            Assert.Equal(3, local.Lookup("TB_NEMSIS3_GNIS_CITY", "STATE_FIPS = '18'").Length);
            // In this AppDomain the entry assembly is the StandIn program the fixture executed, so
            // the version passed here is its version.
            Assert.NotNull(local.GetLastNEMSISSuccessfulUpdate(Assembly.GetEntryAssembly().GetName().Version));
        }

        [Fact]
        public void ConfigurationUpdatesBringChangedRows()
        {
            // Changes row 77 in the server's store so the update that follows has a changed row to
            // bring down.
            LibraryWorld.Call(w.Store, "Upsert", "TB_PRCATEGORY", new JObject { ["ID"] = 77, ["NAME"] = "Changed on server" });
            Assert.True(Communications.StartConfigurationUpdates(w.Db));
            Assert.Equal("Changed on server", w.Scalar("SELECT NAME FROM TB_PRCATEGORY WHERE ID = 77"));
        }

        [Fact]
        public void FirstNemsisSetupWithoutFieldMetaOnTheServerSucceeds()
        {
            // The server keeps its NEMSIS payload in a private nemsis field. FIELDMETA is removed
            // for this test and restored in finally, so later tests see the full payload.
            var nemsis = (JObject)w.Mobile.GetType().GetField("nemsis", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Mobile);
            JToken meta = nemsis["FIELDMETA"];
            nemsis.Remove("FIELDMETA");
            try
            {
                // With MOBILE_EXPORT_STATUS emptied, the update runs as the first NEMSIS setup,
                // and GetLastNEMSISSuccessfulUpdate then shows that a success was recorded.
                DataAccessHelper.ExecuteNonQuery(w.Db, "DELETE FROM MOBILE_EXPORT_STATUS");
                Assert.True(Communications.StartConfigurationUpdates(w.Db));
                Assert.NotNull(new MobileDatabaseSQLite(w.Db).GetLastNEMSISSuccessfulUpdate(null));
            }
            finally { nemsis["FIELDMETA"] = meta; }
        }

        [Fact]
        public void AnUpdateThatFailsAfterTheServerAnsweredIsReportedAsFailed()
        {
            // a device folder without Template\: the print templates cannot be written
            string dir = AppDomain.CurrentDomain.BaseDirectory, templates = Path.Combine(dir, "Template");
            // Deleting templatecomplete.xsl and moving Template aside leaves the update no place
            // to write templates. The folder is moved back in finally because other tests read
            // Template/handoff.xml.
            File.Delete(Path.Combine(dir, "templatecomplete.xsl"));
            Directory.Move(templates, templates + ".away");
            try
            {
                Assert.False(Communications.StartConfigurationUpdates(w.Db));
            }
            finally { Directory.Move(templates + ".away", templates); }
        }

        [Fact]
        public void UploadAndCloseChart()
        {
            int prid = w.Chart("UPLOAD", true);
            // The upload stores the web PRID in the chart's EVTEZA_PRID column, and the server's
            // summary lines are keyed by that id.
            Communications.UploadChart(prid, w.Db);
            string web = w.Scalar($"SELECT EVTEZA_PRID FROM PR_MAIN WHERE PRID = {prid}");
            Assert.Contains(web + " from " + Communications.GetMachineId(w.Db) + " finalized 1 image(s)", Summary);
            // CloseChart takes the web PRID, not the local one, together with service 5 and this
            // device's machine id.
            Communications.CloseChart("MEDIC2", Communications.CurrentPassword, long.Parse(web), 5, Communications.GetMachineId(w.Db));
            Assert.Contains(web + " from " + Communications.GetMachineId(w.Db) + " finalized closed", Summary);
        }

        [Fact]
        public void PrintChartAndChartXml()
        {
            int prid = w.Chart("PRINTED", false);
            string html = Communications.PrintChart((ulong)prid, w.Db);
            Assert.Contains("Patient Care Report " + prid, html);
            Assert.Contains("PRINTED, ANN", html);
            Assert.Equal("PRINTED", Communications.GetXMLDocument((ulong)prid, w.Db).SelectSingleNode("/PCR/PT_MAIN/LAST_NAME").InnerText);
            // exam drawing and burn annotation images are written to the print folder
            DataAccessHelper.ExecuteNonQuery(w.Db, $"INSERT INTO PR_EXAM_DRAWING (ID, PRID, IMAGEDATA_TOP) VALUES ({prid}, {prid}, X'0A0B')");
            DataAccessHelper.ExecuteNonQuery(w.Db, $"INSERT INTO PR_BURNS_ANNOTATION (ID, PRID, IMAGEDATA) VALUES ({prid}, {prid}, X'0C0D')");
            Communications.PrintChart((ulong)prid, w.Db);
            string print = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "print");
            // Assert.Single requires exactly one file for each pattern, and its bytes must equal
            // the inserted blob unchanged.
            Assert.Equal(new byte[] { 10, 11 }, File.ReadAllBytes(Assert.Single(Directory.GetFiles(print, "PR_EXAM_DRAWING_IMAGEDATA_TOP*.png"))));
            Assert.Equal(new byte[] { 12, 13 }, File.ReadAllBytes(Assert.Single(Directory.GetFiles(print, "PR_BURNS_ANNOTATION*.png"))));
        }

        [Fact]
        public void PatientLookupInfoAndImport()
        {
            // The names are sorted before comparing, so the order in which the server returns
            // patients does not matter.
            Assert.Equal(new[] { "JOHN", "MARY" }, Communications.LookupPatientName("DOE").Rows.Cast<DataRow>().Select(r => r["FIRST_NAME"].ToString()).OrderBy(n => n));
            Assert.Equal("9002", Communications.LookupPatientSSN("000-00-0002").Rows[0]["PTID"].ToString());
            Assert.Equal("Penicillin", Communications.GetPatientInfo(9001, w.Db).Tables["PT_ALLERGIES"].Rows[0]["NAME"].ToString());
            int prid = w.Chart("LOCAL", false);
            // Copies server patient 9001 into local chart prid; the next two queries check its
            // PT_MAIN row and its allergy.
            Assert.True(Communications.ImportPatient(9001, prid, w.Db));
            Assert.Equal("DOE", w.Scalar($"SELECT LAST_NAME FROM PT_MAIN WHERE PTID = (SELECT PTID FROM PR_MAIN WHERE PRID = {prid})"));
            Assert.Equal("Penicillin", w.Scalar($"SELECT NAME FROM PT_ALLERGIES WHERE PRID = {prid}"));
        }

        [Fact]
        public void CadRefreshAndLookups()
        {
            DataTable changed = null;
            // The handler is removed right after refreshCAD so the static event keeps no reference
            // to this test.
            Communications.updatedCADDataHandler seen = t => changed = t;
            Communications.updatedCADData += seen;
            Communications.refreshCAD(w.Db);
            Communications.updatedCADData -= seen;
            Assert.Equal(new[] { "D-1001", "D-1002" }, changed.Rows.Cast<DataRow>().Select(r => r["DISPID"].ToString()));
            Assert.Equal("Fall", Communications.GetCADRow("D-1002", w.Db).Rows[0]["INCIDENT"].ToString());
            Assert.Equal("2026-12-13T08:15:00", Communications.GetCADUpdateStatus("D-1001", w.Db).Rows[0]["TS_MODIFIED"].ToString());
        }

        [Fact]
        public void DeviceRegistrationMachineIdAndStatus()
        {
            Communications.RegisterDevice("TEST-DEVICE", w.Db);
            string machine = Communications.GetMachineId(w.Db);
            Assert.Contains("1 " + machine + " TEST-DEVICE", Summary);
            Assert.Equal("1", w.Scalar("SELECT DeviceID FROM mobiledb_info"));
            Communications.UpdateDeviceStatus();
            // The status counts every chart in PR_MAIN, including those made by other tests, so
            // the expected count is read from the database.
            Assert.Contains(machine + " TEST-DEVICE user 0, " + w.Scalar("SELECT COUNT(*) FROM PR_MAIN") + " chart(s)", Summary);
        }

        [Fact]
        public void SupportTicket()
        {
            var info = new DataTable("SUPPORTINFO");
            info.Columns.Add("SUBJECT");
            info.Rows.Add("help");
            int ticket = Communications.SubmitSupportTicket(info, Encoding.UTF8.GetBytes("app"), Encoding.UTF8.GetBytes("comm"));
            // The SUPPORTINFO size is matched with \d+. The two logs are 3 and 4 bytes because
            // "app" and "comm" are ASCII in UTF-8.
            Assert.Matches(ticket + @" SUPPORTINFO \d+ bytes, applicationErrorLog.txt 3 bytes, commErrorLog.txt 4 bytes", Summary);
        }

        [Fact]
        public void StateDataCensusTractAutomaticUpdate()
        {
            Assert.Equal("18", Communications.ImportStateData(w.Db, "IN", "3.4").Select("ELEMENTNUMBER = 'sState.01'")[0]["VALUE"].ToString());
            // A well-formed ZIP gives an empty tract, while "4x" gives a message containing "not
            // valid".
            Assert.Equal("", Communications.GetCensusTract("12 Elm St", "", "Springfield", "IN", "46000"));
            Assert.Contains("not valid", Communications.GetCensusTract("12 Elm St", "", "Springfield", "IN", "4x"));
            var offer = (meldaRel.MobileServer.GenericReturnType)Communications.GetMobileAutomaticUpdateConfig(5, new Version(4, 0));
            Assert.Equal("4.1.0.0", offer.ReturnData);
            Assert.Equal("", ((meldaRel.MobileServer.GenericReturnType)Communications.GetMobileAutomaticUpdateConfig(5, new Version(4, 2))).ReturnData);
        }
    }
}
