// Example: runs meldaRel's library jobs against the stand-in servers (stubs/StandIn) through
// meldaRel.Communications and EMSWindowsDataAccess.Communications, printing each job's result. It creates
// the local database the service (EMSWindowsService) runs on, and leaves charts in it for the service.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using evteZaWindows.Framework.Data.Sqlite;
using Microsoft.Win32;
using Lib = meldaRel.Communications;

namespace MeldaRelExample
{
    /// <summary>
    /// The jobs run in order and share state. The communications singleton keeps the verified user,
    /// CurrentServiceId and the registration, and later jobs read the database file and charts made
    /// by earlier ones. A failed early job can therefore make later ones fail too.
    /// </summary>
    static class Program
    {
        // The password EMSMobileService.OpenLocalDBConnection opens the database with.
        const string DatabasePassword = "DATABASE_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Set once in Main before any job runs. Exec, Scalar, MakeChart and the library calls that
        /// take db all use it.
        /// </summary>
        static IConnectionManager db;
        /// <summary>
        /// Job increments this for each exception, and Main turns it into the exit code.
        /// </summary>
        static int failed;

        static int Main()
        {
            // Settings come from the application's appSettings; a missing key reads as null.
            string dbPath = ConfigurationManager.AppSettings["DatabasePath"];
            string user = ConfigurationManager.AppSettings["Username"], password = ConfigurationManager.AppSettings["Password"];
            db = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(dbPath, DatabasePassword));
            var comm = EMSWindowsDataAccess.Communications.GetInstanceOfEmsCommunication;
            // Handing the singleton this manager makes the library work on the same file that the
            // helpers below query.
            comm.ConnectionManager = db;
            // Each run makes the database anew (meldaRel keeps a complete one, and its sample charts and imports would repeat).
            if (File.Exists(dbPath)) File.Delete(dbPath);
            Console.WriteLine("Database: " + dbPath);
            // meldaRel downloads and extracts the NEMSIS files into the current folder: "work" beside the program, made anew too.
            string work = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work");
            // The folder is deleted recursively first, so files from an earlier run are not listed
            // among this run's downloads.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            // With work as the current directory, relative paths resolve inside it. That covers
            // the metaDataSet.xml checks and the "." listing in the database job.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(work).FullName);

            // The throw expression turns a failed probe into the stored ConnectionException, so
            // Job reports it instead of printing a result.
            Job("open", () => comm.OpenConnection() ? "mobile server reachable (probe answered)" : throw comm.ConnectionException);
            Job("verify user", () =>
            {
                DataTable services = comm.VerifyUserAccount(user, password);
                // The first returned service is chosen. With no rows Rows[0] throws, and later
                // jobs that need CurrentServiceId cannot succeed.
                comm.CurrentServiceId = Convert.ToInt32(services.Rows[0]["SERVICE_ID"]);
                return user + " is user " + comm.CurrentUserId + "; services " + Rows(services) + "; working for service " + comm.CurrentServiceId;
            });
            Job("register device", () =>
            {
                // Registration happens here before CreateDatabase; the registry key read next is
                // where this job looks for the outcome.
                comm.RegisterDevice(ConfigurationManager.AppSettings["DeviceName"], "");
                // OpenSubKey returns null when the key is absent; key.GetValue then throws, and
                // Job records the failure.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\evteZa\evteZaWindows\4.0");
                return "registry " + key + ": DeviceCommonName " + key.GetValue("DeviceCommonName") + ", DeviceID (encrypted) " + key.GetValue("DeviceID");
            });
            Job("create database, download configuration", () =>
            {
                comm.CreateDatabase(dbPath);
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // SQLite's || operator joins the three counts into one string in a single query.
                // Substring(2) drops the ".\" that Directory.GetFiles(".") puts before each path,
                // so ".\sub\a.xml" prints as "sub\a.xml".
                return "complete " + comm.IsDataBaseComplete(dbPath) + "; " + Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'") + " tables; "
                    + Scalar("SELECT 'users ' || (SELECT COUNT(*) FROM USERS) || ', services ' || (SELECT COUNT(*) FROM SERVICES) || ', FIPS codes ' || (SELECT COUNT(*) FROM TB_FIPS)")
                    + "; documents " + string.Join(",", Files(dir, "refDocs")) + "; print " + string.Join(",", Files(dir, "print")) + "; templates " + string.Join(",", Files(dir, "Template"))
                    + "; NEMSIS files " + string.Join(",", Directory.GetFiles(".", "*", SearchOption.AllDirectories).Select(f => f.Substring(2)).OrderBy(f => f))
                    + ", GNIS cities " + Scalar("SELECT COUNT(*) FROM TB_NEMSIS3_GNIS_CITY") + ", " + ExportStatus();
            });
            Job("NEMSIS tables", () =>
            {
                // What meldaRel does when the server turns NEMSIS validation on: table download restarts, NEMSIS tables only.
                Exec("UPDATE mobiledb_info SET NextTable = ''");
                // Emptying the table first makes the count printed below show only rows this
                // download wrote.
                Exec("DELETE FROM V_NEMSIS3_STATE_ELEMENTS");
                Lib.ContinueConfigDownloadNEMSIS(db);
                return "V_NEMSIS3_STATE_ELEMENTS rows " + Scalar("SELECT COUNT(*) FROM V_NEMSIS3_STATE_ELEMENTS") + ", last table " + Scalar("SELECT NextTable FROM mobiledb_info");
            });
            Job("machine id, device status", () =>
            {
                comm.RegisterDevice(ConfigurationManager.AppSettings["DeviceName"], "");   // with the database: ids stored in it
                Lib.UpdateDeviceStatus();
                // PR_MAIN is counted here because the status report covers the charts stored
                // locally at this point.
                return "machine id " + Lib.GetMachineId(db) + ", server device id " + Scalar("SELECT DeviceID FROM mobiledb_info")
                    + "; status sent: " + Scalar("SELECT COUNT(*) FROM PR_MAIN") + " chart(s) for service " + comm.CurrentServiceId;
            });
            Job("configuration updates", () =>
            {
                // LastUpdate and the metaDataSet.xml write time are captured before the update, so
                // the result line can show what changed.
                string before = Scalar("SELECT LastUpdate FROM mobiledb_info");
                // File.GetLastWriteTime returns a fixed default time rather than throwing when the
                // file is missing, so the comparison still runs.
                DateTime meta = File.GetLastWriteTime("metaDataSet.xml");
                bool ok = comm.StartConfigurationUpdates(dbPath);
                return "updated " + ok + "; LastUpdate " + before + " -> " + Scalar("SELECT LastUpdate FROM mobiledb_info") + ", schema script " + Scalar("SELECT NextScript FROM mobiledb_info")
                    + "; NEMSIS " + (File.GetLastWriteTime("metaDataSet.xml") == meta ? "nothing new (metaDataSet.xml kept)" : "metaDataSet.xml written again") + ", " + ExportStatus();
            });
            Job("upload chart, close chart", () =>
            {
                // Writes chart 1 with patient 1, vitals and a blob straight into the tables before
                // uploading it.
                MakeChart(1, 1, "SMITH", "ANNA", true);
                comm.UploadChart(1, dbPath);
                // Scalar yields "" when EVTEZA_PRID is NULL or the row is missing.
                // Convert.ToInt64("") then throws, failing the job before CloseChart runs.
                long webPrid = Convert.ToInt64(Scalar("SELECT EVTEZA_PRID FROM PR_MAIN WHERE PRID = 1"));
                Lib.CloseChart(user, Lib.CurrentPassword, webPrid, comm.CurrentServiceId.Value, Lib.GetMachineId(db));
                return "local chart 1 uploaded as web PRID " + webPrid + " (event: " + comm.NewPrid + "), closed";
            });
            Job("print chart, chart XML", () =>
            {
                string html = comm.PrintChart(1);
                string file = Path.Combine(Path.GetTempPath(), "chart1.html");
                // The HTML goes to the temp folder under a fixed name and is overwritten on each
                // run.
                File.WriteAllText(file, html);
                XmlDocument xml = comm.GetXmlDocument(1, dbPath);
                return "printed " + html.Length + " chars to " + file + " (" + Between(html, "<title>", "</title>") + "); XML <" + xml.DocumentElement.Name + "> with "
                    + string.Join(",", xml.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name).Distinct());
            });
            Job("patient lookup, info, import", () =>
            {
                DataTable byName = comm.LookupPatientName("DOE"), bySsn = comm.LookupPatientSSN("000-00-0001");
                DataSet info = comm.GetPatientInfo(9001);
                // Chart 2 gets only a PR_MAIN row with no patient, so the PR_PTMAIN row counted
                // below comes from ImportPatient.
                MakeChart(2, null, null, null, false);
                bool imported = comm.ImportPatient(9001, 2, dbPath);
                return "by name DOE: " + Rows(byName, "PTID", "FIRST_NAME") + "; by SSN: " + Rows(bySsn, "PTID", "LAST_NAME") + "; info tables "
                    + string.Join(",", info.Tables.Cast<DataTable>().Select(t => t.TableName)) + "; imported into chart 2: " + imported + ", "
                    + Scalar("SELECT COUNT(*) FROM PR_PTMAIN WHERE PRID = 2") + " PR_PTMAIN row(s): " + Scalar("SELECT LAST_NAME || ', ' || FIRST_NAME FROM PR_PTMAIN WHERE PRID = 2");
            });
            Job("CAD refresh, lookups", () =>
            {
                DataTable changed = null;
                // The handler is attached before RefreshCAD so a table passed during the refresh
                // is captured. changed stays null when the event does not fire, and the handler is
                // never detached.
                Lib.updatedCADData += t => changed = t;
                comm.RefreshCAD();
                return "refresh: " + (changed == null ? "no changes" : Rows(changed, "DISPID", "INCIDENT")) + "; D-1001 modified "
                    + Rows(Lib.GetCADUpdateStatus("D-1001", db), "TS_MODIFIED") + "; row " + Rows(Lib.GetCADRow("D-1001", db), "DISPID", "ADDRESS", "UNIT");
            });
            Job("support ticket", () =>
            {
                // Builds a one-row table with SUBJECT and DESCRIPTION columns as the ticket
                // content.
                var info = new DataTable("SUPPORTINFO");
                info.Columns.Add("SUBJECT");
                info.Columns.Add("DESCRIPTION");
                info.Rows.Add("Example ticket", "Sent by the meldaRel example");
                return "ticket " + comm.SubmitSupportTicket(info, Encoding.UTF8.GetBytes("application log"), Encoding.UTF8.GetBytes("communication log"));
            });
            Job("state data, census tract, automatic update", () =>
            {
                DataTable state = Lib.ImportStateData(db, "IN", "3.4");
                // The second call passes a non-numeric zip, so the output contrasts it with the
                // first call.
                string tract = Lib.GetCensusTract("12 Elm St", "", "Springfield", "IN", "46000"), bad = Lib.GetCensusTract("12 Elm St", "", "Springfield", "IN", "x");
                // The hard cast throws InvalidCastException if the library returns any other type.
                var update = (meldaRel.MobileServer.GenericReturnType)Lib.GetMobileAutomaticUpdateConfig(comm.CurrentServiceId.Value, System.Reflection.Assembly.GetEntryAssembly().GetName().Version);
                // ?. and ?? print "none" when no XML comes back.
                return "state IN: " + Rows(state, "ELEMENTNUMBER", "VALUE") + "; census tract: '" + tract + "' (accepted), bad zip: '" + bad + "'; update: "
                    + (update.ReturnDataXML?.ToString(System.Xml.Linq.SaveOptions.DisableFormatting) ?? "none");
            });
            Job("Charts left for the service", () =>
            {
                // Chart 3 is never uploaded, so it stays in the database with its patient rows.
                MakeChart(3, 3, "JONES", "MARK", true);
                return Scalar("SELECT COUNT(*) FROM PR_MAIN") + " chart(s) (PRIDs " + Scalar("SELECT group_concat(PRID) FROM PR_MAIN") + "), "
                    + Scalar("SELECT COUNT(*) FROM PATIENT") + " PATIENT row(s)";
            });
            Console.WriteLine(failed == 0 ? "All jobs done." : failed + " job(s) failed.");
            // The exit code is 0 only when no job threw, and 1 otherwise.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Catches every exception so one failing job does not stop the rest; only the exception's
        /// type name and message are printed.
        /// </summary>
        static void Job(string name, Func<string> run)
        {
            try
            {
                Console.WriteLine(name + ": " + run());
            }
            catch (Exception e)
            {
                failed++;
                Console.WriteLine(name + ": FAILED " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>The sample chart: a PR_MAIN row (with a vitals set and an image), its patient in PT_MAIN and the service's PATIENT list.</summary>
        static void MakeChart(long prid, long? ptid, string last, string first, bool withData)
        {
            // One timestamp without fractions is used for all of the chart's rows. INSERT OR
            // REPLACE lets MakeChart run again for the same ids by replacing the clashing rows.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // @p0 is reused, so PARENT_PRID equals PRID, and CREW1 records the library's current
            // user.
            Exec("INSERT OR REPLACE INTO PR_MAIN (PRID, PTID, PARENT_PRID, DT_DISP, CREW1) VALUES (@p0, @p1, @p0, @p2, @p3)", prid, ptid, now, Lib.CurrentUserID);
            if (ptid == null) return;
            Exec("INSERT OR REPLACE INTO PT_MAIN (PTID, FIRST_NAME, LAST_NAME, DOB, SEX) VALUES (@p0, @p1, @p2, '1980-02-03', 'F')", ptid, first, last);
            Exec("INSERT OR REPLACE INTO PATIENT (PATIENTID, PRID, ADMITDT, LASTNAME, FIRSTNAME, DOB, SEX) VALUES (@p0, @p1, @p2, @p3, @p4, '1980-02-03', 'F')", ptid, prid, now, last, first);
            // PATIENTHISTORID takes the prid, so each chart has its own history row.
            Exec("INSERT OR REPLACE INTO PATIENTHISTORY (PATIENTHISTORID, PRID, FIRSTNAME, LASTNAME, LEVEL1) VALUES (@p0, @p0, @p1, @p2, 'ESI 3')", prid, first, last);
            if (!withData) return;
            // The vitals and blob rows also use the prid as ID, so running again for the same
            // chart replaces them.
            Exec("INSERT OR REPLACE INTO PR_VITALS (ID, PRID, DT_VITAL, BP_SYS, BP_DIA, PULSE) VALUES (@p0, @p0, @p1, 120, 80, 72)", prid, now);
            Exec("INSERT OR REPLACE INTO PR_BLOB (ID, PRID, NAME, CONTENTS) VALUES (@p0, @p0, 'note.txt', @p1)", prid, Encoding.UTF8.GetBytes("scene photo stand-in"));
        }

        static void Exec(string sql, params object[] values)
        {
            // Each statement opens and disposes its own connection, and values bind as @p0, @p1 …
            // in argument order.
            using (DbConnection c = db.OpenConnection())
            using (DbCommand cmd = db.CreateCommand(c))
            {
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    db.AddParameter(cmd, "@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        static string Scalar(string sql)
        {
            // Convert.ToString turns both null and DBNull into "", so a missing row or a NULL
            // value prints as an empty string.
            return Convert.ToString(evteZaWindows.Database.DataAccessHelper.ExecuteScalar(db, sql));
        }

        /// <summary>meldaRel's latest NEMSIS download record: 1 when all of it succeeded.</summary>
        static string ExportStatus()
        {
            // rowid DESC picks the most recently inserted row. SQLite's || yields NULL when any
            // part is NULL, and Scalar prints that as "".
            return "export status " + Scalar("SELECT SUCCESS || ' at ' || UPDATE_TIME FROM MOBILE_EXPORT_STATUS ORDER BY rowid DESC LIMIT 1");
        }

        static string Rows(DataTable t, params string[] columns)
        {
            if (t == null) return "(none)";
            // With no column names given, every column is printed. Rows are joined with "; " and
            // values with spaces, so two rows of (PTID, LAST_NAME) print as "2 [1 A; 2 B]".
            return t.Rows.Count + " [" + string.Join("; ", t.Rows.Cast<DataRow>().Select(r => string.Join(" ", (columns.Length > 0 ? columns : t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray()).Select(c => r[c])))) + "]";
        }

        static string[] Files(string dir, string folder)
        {
            string path = Path.Combine(dir, folder);
            // A missing folder gives an empty array, and files in subfolders are listed by name
            // only.
            return Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray() : new string[0];
        }

        static string Between(string text, string start, string end)
        {
            // Uses the first occurrence of each marker. A missing marker, or an end before the
            // start, gives "", while "<title> Chart </title>" gives "Chart".
            int a = text.IndexOf(start), b = text.IndexOf(end);
            return a < 0 || b < a ? "" : text.Substring(a + start.Length, b - a - start.Length).Trim();
        }
    }
}
