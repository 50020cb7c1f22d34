/*
 * Exercises framework pieces against an encrypted SQLite database that each test instance creates
 * in its own temporary folder and deletes afterwards. The constructor builds the database through
 * MobileDatabaseSQLite.Create, so every test starts with mobiledb_info in place. Sql runs extra
 * setup statements one at a time through DataAccessHelper before a test asks MobileDatabaseSQLite
 * about permissions or key columns. The remaining tests round-trip a string through tripleDES and
 * extract a zip with CompressionArchive, keeping their files in the same folder.
 */
using System;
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
        /// <summary>
        /// A new GUID per instance gives each test its own folder and database, because xUnit
        /// builds a new instance of the class for every test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "fw" + Guid.NewGuid().ToString("N"));
        private readonly ConnectionManagerSQLite db;

        public FrameworkTests()
        {
            Directory.CreateDirectory(dir);
            // The second argument is the database password.
            // CreatedDatabaseOpensOnlyWithItsPassword relies on the file being unreadable when it
            // is opened with a different password.
            db = new ConnectionManagerSQLite(new ConnectionManagerConfiguration(Path.Combine(dir, "local.db"), "secret"));
            new MobileDatabaseSQLite(db).Create(true);
        }

        public void Dispose()
        {
            // Pooled connections can keep the database file open, so the pools are cleared before
            // the folder is deleted. A delete that still fails with IOException is ignored so that
            // cleanup does not fail the test.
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
            // User 7 holds role 2, and role 2 grants privilege 352. Privilege 422 belongs only to
            // role 3, which no user holds. So 422 for user 7 is refused, and 352 for user 8, who
            // has no role, is refused too.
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
            // TB_B declares no primary key, so GetIdColumn returns an empty string for it.
            Assert.Equal("", mobile.GetIdColumn("TB_B"));
        }
    }
}
