/*
 * Runs the data-access classes against a SQLite file made for each test instance. xUnit builds a
 * new instance per fact, so no two facts share rows. The constructor creates only the tables and
 * columns the tested methods touch, seeded with device 7 and service 42. Dispose releases pooled
 * connections and deletes the file. Several facts call a method twice, because what they check is
 * that a command, reply or response is handled only once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using EMSWindowsDataAccess;
using EMSWindowsPropertyLayer;
using evteZaWindows.Framework.Data.Sqlite;
using Xunit;

namespace EMSWindows.Tests
{
    /// <summary>DALSettings on a temporary encrypted database (appSettings from App.config).</summary>
    public class DataAccessTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps each instance's database apart in the shared temp folder.
        /// </summary>
        readonly string dbPath = Path.Combine(Path.GetTempPath(), "dal-" + Guid.NewGuid().ToString("N") + ".db");
        readonly ConnectionManagerSQLite cm;
        readonly DALSettings dal;

        public DataAccessTests()
        {
            cm = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(dbPath, "test-pw"));
            // SQLite accepts the untyped columns of NOTIFICATIONDETAILS and the other log tables.
            // The DeviceID 7 and SERVICE_ID 42 seeded here are the values the first fact expects
            // back as text.
            Sql("CREATE TABLE mobiledb_info (DeviceID int); INSERT INTO mobiledb_info VALUES (7);" +
                "CREATE TABLE SERVICES (SERVICE_ID int); INSERT INTO SERVICES VALUES (42);" +
                "CREATE TABLE NOTIFICATIONDETAILS (DEVICEID, SERVICEID, GUID, USERNAME, REQUESTERADDRESS, ACTION, ACTIONDESC, RESPONDED, NOTIFICATIONSTATUS);" +
                "CREATE TABLE NOTIFICATIONRESPONSES (GUID, ACTION, RESPONSE, ACTIONVALUE);" +
                "CREATE TABLE CONNLOGDETAILS (DEVICEID, SERVICEID, COMMANDID, MESSAGE);");
            // DALSettings and its CommonCRUD share one connection manager, so both work on this
            // same file.
            dal = new DALSettings(cm, new CommonCRUD(cm));
        }

        /// <summary>
        /// The whole semicolon-separated batch runs in one ExecuteNonQuery, on a connection that
        /// the using blocks close after each call.
        /// </summary>
        void Sql(string text)
        {
            using (DbConnection conn = cm.OpenConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = text;
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Pooled connections would keep the file open, and Windows cannot delete an open file,
            // so the pools are cleared before File.Delete.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(dbPath);
        }

        [Fact]
        public void IdsComeFromTheDatabaseElseFromTheConfig()
        {
            Assert.Equal("7", dal.GetDeviceIddbOrCnfg());
            Assert.Equal("42", dal.GetServiceIddbOrCnfg());
            // This manager points at a path where no database was made. Its DALSettings is
            // expected to fall back to "D9" and "99" instead of database values.
            var missing = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(dbPath + ".none", "test-pw"));
            var noDb = new DALSettings(missing, new CommonCRUD(missing));
            Assert.Equal("D9", noDb.GetDeviceIddbOrCnfg());
            Assert.Equal("99", noDb.GetServiceIddbOrCnfg());
        }

        [Fact]
        public void ACommandIsAnsweredOnce()
        {
            var command = new HubService { GUID = "g-1", MethodName = "DeleteDatabase", DeviceId = "7", ServiceId = "42", UserName = "ADMIN" };
            // The first check of GUID g-1 gives 0 and the repeat gives 1, so the first call must
            // record the command. A new GUID, g-2, still gives 0.
            Assert.Equal(0, dal.CheckServiceCommandResponded(command));
            Assert.Equal(1, dal.CheckServiceCommandResponded(command));
            Assert.Equal(0, dal.CheckServiceCommandResponded(new HubService { GUID = "g-2", MethodName = "GetAllPatients" }));
        }

        [Fact]
        public void ASavedReplyIsReplayedOnce()
        {
            var reply = new HubService { GUID = "g-3", MethodName = "DeleteDatabase", DeviceId = "7", ServiceId = "42", UserName = "ADMIN", Status = true, InputParam = "7,42" };
            // The same reply is saved twice, yet Assert.Single below expects one saved row, so a
            // second save of GUID g-3 must not add another.
            dal.InsertConnFailureData(reply);
            dal.InsertConnFailureData(reply);
            Assert.Equal("", dal.GetCommandsonReconnect(out List<HubService> saved).CustomMessage);
            var again = Assert.Single(saved);
            // Response is expected to be "True", the text form of Status = true.
            Assert.Equal(new[] { "g-3", "DeleteDatabase", "7,42", "ADMIN", "True" }, new[] { again.GUID, again.MethodName, again.InputParam, again.UserName, again.Response });
            // The second read comes back empty, so handing out a saved reply also clears it.
            dal.GetCommandsonReconnect(out saved);
            Assert.Empty(saved);
        }

        [Fact]
        public void ANotificationResponseIsReadAndMarked()
        {
            // This registers notification g-4 for ADMIN; the out flag is not checked. With no
            // response row yet, the read below gives an empty Response.
            Assert.Equal("", dal.MobileNotificationAlert("7", "42", "g-4", "ADMIN", "SHUTDOWN", "SHUTDOWN", out bool running).CustomMessage);
            dal.ReadNotificationResponse(out NotificationResponse none, "SHUTDOWN");
            Assert.Equal("", none.Response);
            Sql("INSERT INTO NOTIFICATIONRESPONSES VALUES ('g-4', 'SHUTDOWN', 'SHUTDOWN', 'closed by user')");
            dal.ReadNotificationResponse(out NotificationResponse resp, "SHUTDOWN");
            // ResponseDesc must come from ACTIONVALUE ('closed by user'). UserName "ADMIN" exists
            // only in the notification row, so the read must bring the two g-4 rows together.
            Assert.Equal(new[] { "SHUTDOWN", "closed by user", "SHUTDOWN", "ADMIN", "g-4" }, new[] { resp.Response, resp.ResponseDesc, resp.Request, resp.UserName, resp.GUID });
            // Once the response is marked, the same read gives an empty Response again, so each
            // response is read only once.
            Assert.Equal("", dal.UpdateNotificationResponse("SHUTDOWN").CustomMessage);
            dal.ReadNotificationResponse(out resp, "SHUTDOWN");
            Assert.Equal("", resp.Response);
        }

        [Fact]
        public void AFileIsSentWholeAndOnlyFromItsFolder()
        {
            // The test's own database file, named without a folder, is expected back byte for byte
            // as a single FileInformation entry.
            Assert.Equal("", dal.SendLogDbFiles("7", "42", Path.GetFileName(dbPath), out HubService sent).CustomMessage);
            Assert.Equal(File.ReadAllBytes(dbPath), Assert.Single(sent.FileNByteList.FileInformation).Data);
            // A name climbing out of the folder with "../" must give a non-empty CustomMessage
            // instead of a file.
            Assert.NotEqual("", dal.SendLogDbFiles("7", "42", "../etc/passwd", out sent).CustomMessage);
        }

        [Fact]
        public void AnUploadedChartIsDeletedFromEveryTableWithPrid()
        {
            // Two chart tables hold PRIDs 5 and 6. After chart 5 is deleted, each keeps only 6,
            // while SERVICES, which has no PRID column, keeps its one row.
            Sql("CREATE TABLE PR_MAIN (PRID INTEGER, PTID INTEGER); INSERT INTO PR_MAIN VALUES (5, NULL), (6, NULL);" +
                "CREATE TABLE PR_VITALS (PRID INTEGER, BP INTEGER); INSERT INTO PR_VITALS VALUES (5, 120), (6, 110);");
            new DALCharts(cm, new CommonCRUD(cm)).DeleteChartForPRID(5);
            using (DbConnection conn = cm.OpenConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                // The three results are joined with '/' into one scalar, "6/6/1", so one assert
                // covers all the tables.
                cmd.CommandText = "SELECT (SELECT group_concat(PRID) FROM PR_MAIN) || '/' || (SELECT group_concat(PRID) FROM PR_VITALS) || '/' || (SELECT COUNT(*) FROM SERVICES)";
                Assert.Equal("6/6/1", cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void LookUpQueriesUseTheirOwnTablesAndRows()
        {
            // PATIENTHISTORY has rows 1 and 2 for PRID 1 and row 3 for PRID 2. The newest row of
            // patient 1 is row 2 (ANN LEE), while the newest row of the whole table is row 3 (BOB
            // RAY).
            Sql("CREATE TABLE PATIENT (PRID INTEGER, PATIENTID INTEGER); INSERT INTO PATIENT VALUES (1, 11), (2, 12);" +
                "CREATE TABLE PATIENTHISTORY (PATIENTHISTORID INTEGER, PRID INTEGER, FIRSTNAME TEXT, LASTNAME TEXT); INSERT INTO PATIENTHISTORY VALUES (1, 1, 'ANN', 'OLD'), (2, 1, 'ANN', 'LEE'), (3, 2, 'BOB', 'RAY');" +
                "CREATE TABLE ASSIGNROOM (PRID INTEGER, ID, PATIENTID, PROVIDERID, PROVIDERNAME, PROVIDERROLE, TRANSFERTOROOMID, TRANSFERTOROOM, TRANSFERTOSTATUS, TRANSFERTOCOMMENTS, TRANSFERTOUSERID," +
                " TRANSFERFROMROOMID, TRANSFERFROMROOM, TRANSFERFROMSTATUS, TRANSFERFROMCOMMENTS, TRANSFERFROMUSERID, RESPONSE, COMMENTS, INSERT_USERID, INSERT_DATE, UPDATE_USERID, UPDATE_DATE);" +
                "INSERT INTO NOTIFICATIONDETAILS (GUID, NOTIFICATIONSTATUS) VALUES ('g-5', 'OPEN')");
            // the newest history row of this patient, not of the whole table
            Assert.Equal("ANN  LEE", dal.GetPatientName("1"));
            // The SQL is loaded by name from the LookUpQuery resource in the DAL's assembly, so
            // the exact stored text is what gets run.
            var queries = new System.Resources.ResourceManager("EMSWindowsDataAccess.LookUpQuery", typeof(DALSettings).Assembly);
            using (DbConnection conn = cm.OpenConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                // The g-5 row seeded with status OPEN must be the first row that
                // SelectServiceCommands returns for that status.
                cmd.CommandText = queries.GetString("SelectServiceCommands");
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@NOTIFICATIONSTATUS", "OPEN"));
                using (DbDataReader pending = cmd.ExecuteReader())
                    Assert.True(pending.Read() && pending["GUID"].Equals("g-5"));
                cmd.CommandText = queries.GetString("InsertAssignRoom");
                cmd.Parameters.Clear();
                // Each @name found in InsertAssignRoom's text is bound to its own name as its
                // value. Every column therefore holds the name of the parameter that filled it.
                foreach (System.Text.RegularExpressions.Match name in System.Text.RegularExpressions.Regex.Matches(cmd.CommandText, "@\\w+"))
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter(name.Value, name.Value));
                cmd.ExecuteNonQuery();
                cmd.CommandText = "SELECT PRID || TRANSFERTOROOM FROM ASSIGNROOM";
                // "@PRID@TRANSFERTOROOM" shows that PRID and TRANSFERTOROOM each received their
                // own parameter rather than a shifted one.
                Assert.Equal("@PRID@TRANSFERTOROOM", cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void ADeletedDatabaseIsNotMadeAgainByAQuery()
        {
            // After the delete, GetDeviceId must give "" and the file must stay gone. A plain
            // SQLite open would make a missing file again.
            dal.DeleteDatabase("7", out HubService deleted);
            Assert.Equal("", dal.GetDeviceId());
            Assert.False(File.Exists(dbPath));
        }
    }
}
