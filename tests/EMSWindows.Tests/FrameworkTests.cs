using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using evteZaWindows.Common.Compression;
using evteZaWindows.Database;
using evteZaWindows.Framework.Data.Sqlite;
using MDTComm;
using Xunit;

namespace EMSWindows.Tests
{
    public class FrameworkTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "fw" + Guid.NewGuid().ToString("N"));
        private readonly ConnectionManagerSQLite db;

        public FrameworkTests()
        {
            Directory.CreateDirectory(dir);
            db = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(Path.Combine(dir, "local.db"), "secret"));
            new MobileDatabaseSQLite(db).Create(true);
        }

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private void Sql(params string[] statements)
        {
            foreach (string sql in statements)
                DataAccessHelper.ExecuteNonQuery(db, sql);
        }

        [Fact]
        public void CreatedDatabaseOpensOnlyWithItsPassword()
        {
            Assert.True(new MobileDatabaseSQLite(db).DatabaseExists());
            Assert.Equal("0", DataAccessHelper.ExecuteScalar(db, "SELECT DatabaseCreated FROM mobiledb_info"));
            var wrong = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(Path.Combine(dir, "local.db"), "other"));
            var e = Assert.ThrowsAny<DbException>(() => DataAccessHelper.ExecuteScalar(wrong, "SELECT COUNT(*) FROM mobiledb_info"));
            Assert.Contains("file is encrypted or is not a database", e.Message);
        }

        [Fact]
        public void TripleDesRoundTrips()
        {
            byte[] cipher = new tripleDES().Encrypt("pa55-wörd", false);
            Assert.NotEqual(System.Text.Encoding.UTF8.GetBytes("pa55-wörd"), cipher);
            Assert.Equal("pa55-wörd", new tripleDES().Decrypt(cipher));
        }

        [Fact]
        public void ZipExtractsIntoDirectory()
        {
            string zip = Path.Combine(dir, "a.zip");
            Directory.CreateDirectory(Path.Combine(dir, "in", "sub"));
            File.WriteAllText(Path.Combine(dir, "in", "sub", "x.txt"), "hello");
            ZipFile.CreateFromDirectory(Path.Combine(dir, "in"), zip);
            Assert.Equal(ArchiveResults.Archive_OK, new CompressionArchive().ExtractToDirectory(zip, Path.Combine(dir, "out")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "out", "sub", "x.txt")));
        }

        [Fact]
        public void PermissionComesFromTheUsersRoles()
        {
            Sql("CREATE TABLE SEC_ROLE_USER (ROLE_ID INTEGER, USER_ID INTEGER)", "CREATE TABLE SEC_ROLE_PRIV (ROLE_ID INTEGER, PRIV_ID INTEGER)",
                "INSERT INTO SEC_ROLE_USER VALUES (2, 7)", "INSERT INTO SEC_ROLE_PRIV VALUES (2, 352)", "INSERT INTO SEC_ROLE_PRIV VALUES (3, 422)");
            var mobile = new MobileDatabaseSQLite(db);
            Assert.True(mobile.CheckPermission(352, 7));
            Assert.False(mobile.CheckPermission(422, 7));
            Assert.False(mobile.CheckPermission(352, 8));
        }

        [Fact]
        public void IdColumnIsTheSingleKey()
        {
            Sql("CREATE TABLE TB_A (CODE TEXT PRIMARY KEY, NAME TEXT)", "CREATE TABLE TB_B (ROLE_ID INTEGER, PRIV_ID INTEGER)");
            var mobile = new MobileDatabaseSQLite(db);
            Assert.Equal("CODE", mobile.GetIdColumn("TB_A"));
            Assert.Equal("", mobile.GetIdColumn("TB_B"));
        }

        [Fact]
        public void DownloadedTableImportsByKey()
        {
            Sql("CREATE TABLE TB_FIPS (ID INTEGER PRIMARY KEY, FIPS_CODE TEXT, STATE TEXT)");
            DataTable fips = evteZaData.evteZaData.LoadData("tb_fips.xml").Tables[0];
            var mobile = new MobileDatabaseSQLite(db);
            mobile.ImportLocalDataFromTable(fips);
            mobile.ImportLocalDataFromTable(fips);
            Assert.Equal((long)fips.Rows.Count, DataAccessHelper.ExecuteScalar(db, "SELECT COUNT(*) FROM TB_FIPS"));
            Assert.Equal("06", mobile.Lookup("TB_FIPS", "STATE = 'CA'")[0]["FIPS_CODE"]);
        }

        [Fact]
        public void ChartLoadsAsPcrWithItsImageTables()
        {
            Sql("CREATE TABLE PR_MAIN (PRID INTEGER PRIMARY KEY, PTID INTEGER, PARENT_PRID INTEGER, CREW1 INTEGER)",
                "CREATE TABLE PT_MAIN (PTID INTEGER PRIMARY KEY, LAST_NAME TEXT)",
                "CREATE TABLE PR_VITALS (ID INTEGER PRIMARY KEY, PRID INTEGER, DT_VITAL TEXT, PULSE INTEGER)",
                "CREATE TABLE PR_INKNOTES (ID INTEGER PRIMARY KEY, PRID INTEGER, IMAGEDATA BLOB)",
                "CREATE TABLE USERS (USER_ID INTEGER PRIMARY KEY, FIRST_NAME TEXT, LAST_NAME TEXT)",
                "INSERT INTO PR_MAIN VALUES (1, 5, NULL, 9)", "INSERT INTO PR_MAIN VALUES (2, 6, 1, 9)",
                "INSERT INTO PT_MAIN VALUES (5, 'DOE')", "INSERT INTO PT_MAIN VALUES (6, 'ROE')", "INSERT INTO USERS VALUES (9, 'Pat', 'Medic')",
                "INSERT INTO PR_VITALS VALUES (1, 1, '2026-01-01 10:05', 80)", "INSERT INTO PR_VITALS VALUES (2, 1, '2026-01-01 10:00', 90)",
                "INSERT INTO PR_VITALS VALUES (3, 2, '2026-01-01 09:00', 70)", "INSERT INTO PR_INKNOTES VALUES (1, 1, x'00')");
            using (var chart = new MobileDataSet(1, db))
            {
                chart.ValidateChart();
                DataSet pcr = chart.GetDataSet();
                Assert.Equal("PCR", pcr.DataSetName);
                Assert.Equal("DOE", pcr.Tables["PT_MAIN"].Rows[0]["LAST_NAME"]);
                Assert.Equal(2, pcr.Tables["PR_VITALS"].Rows.Count);
                Assert.False(pcr.Tables.Contains("PR_INKNOTES"));
                Assert.Equal(new[] { "PR_INKNOTES" }, chart.GetImageTables());
                Assert.Equal(1, chart.LoadTableData("PR_INKNOTES", 1, "R").Rows.Count);
                Assert.Equal(90L, chart.GetVitalsFirst().Rows[0]["PULSE"]);
                Assert.Equal(1UL, chart.GetParentPRID());
                var xml = new System.Xml.XmlDocument();
                xml.LoadXml(pcr.GetXml());
                chart.AddAttributes(xml);
                Assert.Equal("Pat Medic", xml.SelectSingleNode("/PCR/PR_MAIN/CREW1/@NAME").Value);
            }
            Assert.Throws<InvalidOperationException>(() => new MobileDataSet(3, db).ValidateChart());
        }
    }
}
