/*
 * Implements the local chart database on SQLite through an injected connection manager. The
 * private helpers Scalar, NonQuery and TableInfo each open their own connection, bind positional
 * @p0, @p1 … parameters and dispose everything before returning. Create makes the file and a
 * one-row mobiledb_info table, which SetMachineId updates without a WHERE clause, so that table
 * must keep exactly one row. Downloads come in through SpecialCaseCorrectTable, which relaxes the
 * DataSet, and ImportLocalDataFromTable, which writes one table's rows in one transaction. NEMSIS
 * download results are appended to MOBILE_EXPORT_STATUS and read back from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using evteZaWindows.Database;

namespace evteZaWindows.Framework.Data.Sqlite
{
    /// <summary>The local chart database (SQLite) and its bookkeeping table mobiledb_info.</summary>
    public class MobileDatabaseSQLite : IMobileDatabase
    {
        /// <summary>
        /// EnsureExportStatusTable creates this table on demand, and each UpdateMobileExportStatus
        /// call appends one row to it.
        /// </summary>
        private const string ExportStatusTable = "MOBILE_EXPORT_STATUS";
        private readonly IConnectionManager connectionManager;

        public MobileDatabaseSQLite(IConnectionManager connectionManager)
        {
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        }

        /// <summary>
        /// Null when the manager is not a ConnectionManagerSQLite. Create then skips the file
        /// steps, and DatabaseExists relies on the table check alone.
        /// </summary>
        private string DatabasePath
        {
            get { return (connectionManager as ConnectionManagerSQLite)?.Configuration.Path; }
        }

        /// <summary>
        /// Brackets an identifier for SQLite and doubles any closing bracket inside it, so "a]b"
        /// becomes "[a]]b]" and cannot end the quoted name early.
        /// </summary>
        internal static string Quote(string identifier)
        {
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        private object Scalar(string sql, params object[] values)
        {
            using (DbConnection connection = connectionManager.OpenConnection())
            using (DbCommand command = connectionManager.CreateCommand(connection))
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    connectionManager.AddParameter(command, "@p" + i, values[i]);
                object result = command.ExecuteScalar();
                return result == DBNull.Value ? null : result;
            }
        }

        /// <summary>
        /// Binds values the same way as Scalar, for statements whose result is not read.
        /// </summary>
        private void NonQuery(string sql, params object[] values)
        {
            using (DbConnection connection = connectionManager.OpenConnection())
            using (DbCommand command = connectionManager.CreateCommand(connection))
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    connectionManager.AddParameter(command, "@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        private DataTable Query(string tableName, string sql)
        {
            var table = new DataTable(tableName);
            DataAccessHelper.Fill(connectionManager, sql, table);
            return table;
        }

        /// <summary>
        /// Views count as tables here, and the name matches case-insensitively, so "users" finds
        /// USERS.
        /// </summary>
        private bool TableExists(string tableName)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type IN ('table', 'view') AND name = @p0 COLLATE NOCASE", tableName)) > 0;
        }

        /// <summary>
        /// Gives one entry per column as {name, declared type, pk}. pk is "0" outside the primary
        /// key and the column's 1-based position within the key otherwise. A table that does not
        /// exist gives an empty list.
        /// </summary>
        private List<string[]> TableInfo(string tableName)
        {
            var columns = new List<string[]>();   // name, type, pk
            using (DbConnection connection = connectionManager.OpenConnection())
            using (DbCommand command = connectionManager.CreateCommand(connection))
            {
                command.CommandText = "PRAGMA table_info(" + Quote(tableName) + ")";
                using (DbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        columns.Add(new[] { reader["name"].ToString(), reader["type"].ToString(), reader["pk"].ToString() });
            }
            return columns;
        }

        /// <summary>
        /// Makes the database file and the one-row mobiledb_info table. With overwrite an existing file
        /// is deleted first; without it an existing database is kept.
        /// </summary>
        public void Create(bool overwrite)
        {
            string path = DatabasePath;
            if (!string.IsNullOrEmpty(path))
            {
                if (overwrite && File.Exists(path))
                {
                    // Pooled connections can keep the file open; releasing them lets File.Delete
                    // succeed.
                    System.Data.SQLite.SQLiteConnection.ClearAllPools();
                    File.Delete(path);
                }
                // GetFullPath lets a bare file name still yield a directory. CreateDirectory does
                // nothing when the directory already exists.
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
            }
            NonQuery("CREATE TABLE IF NOT EXISTS mobiledb_info (DatabaseCreated TEXT, NextTable TEXT, NextScript TEXT, LastUpdate TEXT, PercentComplete TEXT, DeviceID TEXT, MachineID TEXT)");
            // The row is inserted only when the table is empty, so repeated calls still leave
            // exactly one row.
            NonQuery("INSERT INTO mobiledb_info (DatabaseCreated) SELECT '0' WHERE NOT EXISTS (SELECT 1 FROM mobiledb_info)");
        }

        public bool DatabaseExists()
        {
            string path = DatabasePath;
            // A null path skips the file test. Otherwise a missing file returns false before any
            // connection is opened.
            if (path != null && !File.Exists(path))
                return false;
            return TableExists("mobiledb_info");
        }

        public void ThrowIfNotExists()
        {
            if (!DatabaseExists())
                throw new FileNotFoundException("The local database does not exist.", DatabasePath);
        }

        /// <summary>True when one of the user's roles (SEC_ROLE_USER) holds the privilege (SEC_ROLE_PRIV).</summary>
        public bool CheckPermission(int privilegeId, int userId)
        {
            // Joins the user's roles to their privileges. Any matching pair counts, so a privilege
            // granted through several roles still gives true.
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM SEC_ROLE_USER ru INNER JOIN SEC_ROLE_PRIV rp ON rp.ROLE_ID = ru.ROLE_ID WHERE ru.USER_ID = @p0 AND rp.PRIV_ID = @p1", userId, privilegeId)) > 0;
        }

        public bool ColumnExists(string tableName, string columnName)
        {
            // Matches case-insensitively; a missing table has no columns and gives false.
            return TableInfo(tableName).Any(c => c[0].Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }

        public void CreateColumn(string tableName, string columnName, string sqlType)
        {
            // sqlType is appended unquoted, so it must be valid SQLite column-definition text such
            // as "INTEGER" or "TEXT".
            NonQuery("ALTER TABLE " + Quote(tableName) + " ADD COLUMN " + Quote(columnName) + " " + sqlType);
        }

        /// <summary>
        /// Reads the column from the SERVICES row with the lowest SERVICE_ID; an empty table or a
        /// NULL value gives 0. column is concatenated unquoted, so it must be a plain column name.
        /// </summary>
        private int ServiceValue(string column)
        {
            object value = Scalar("SELECT " + column + " FROM SERVICES ORDER BY SERVICE_ID LIMIT 1");
            return value == null ? 0 : Convert.ToInt32(value);
        }

        public int GetServiceID() { return ServiceValue("SERVICE_ID"); }

        public int GetCommandID() { return ServiceValue("CMDFAC_ID"); }

        public int GetRegionID() { return ServiceValue("REGION_ID"); }

        public void SetMachineId(string machineId)
        {
            // Without a WHERE clause this updates every row, which is the single row Create makes.
            NonQuery("UPDATE mobiledb_info SET MachineID = @p0", machineId);
        }

        public string GetMachineId()
        {
            // Convert.ToString turns a null result into "", so a missing row or an unset MachineID
            // reads as "".
            return Convert.ToString(Scalar("SELECT MachineID FROM mobiledb_info"));
        }

        /// <summary>The user who logged in last (USERS.LOGIN_DATE), 0 when none.</summary>
        public int GetLastUser()
        {
            // NULL and empty login dates are skipped. The first row by descending LOGIN_DATE, as
            // SQLite compares the stored values, is taken.
            object value = Scalar("SELECT USER_ID FROM USERS WHERE LOGIN_DATE IS NOT NULL AND LOGIN_DATE <> '' ORDER BY LOGIN_DATE DESC LIMIT 1");
            return value == null ? 0 : Convert.ToInt32(value);
        }

        public int GetChartCount()
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM PR_MAIN"));
        }

        public string GetLoginTime(int userId)
        {
            // Gives "" when the user does not exist or the value is NULL.
            return Convert.ToString(Scalar("SELECT LOGIN_DATE FROM USERS WHERE USER_ID = @p0", userId));
        }

        public string GetLogoutTime(int userId)
        {
            return Convert.ToString(Scalar("SELECT LOGOUT_DATE FROM USERS WHERE USER_ID = @p0", userId));
        }

        public string GetUsername(int userId)
        {
            // Widens to decimal and delegates, so both overloads run one query.
            return GetUsername((decimal)userId);
        }

        public string GetUsername(decimal userId)
        {
            return Convert.ToString(Scalar("SELECT USERNAME FROM USERS WHERE USER_ID = @p0", userId));
        }

        /// <summary>The user's stored password: base64 of its tripleDES encryption (USERS.PASSWORD).</summary>
        public string GetSecurePassword(decimal userId)
        {
            return Convert.ToString(Scalar("SELECT PASSWORD FROM USERS WHERE USER_ID = @p0", userId));
        }

        public bool ChartExists(ulong prid)
        {
            // The ulong is bound as a signed long; under default unchecked arithmetic a PRID above
            // long.MaxValue becomes negative.
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM PR_MAIN WHERE PRID = @p0", (long)prid)) > 0;
        }

        /// <summary>The local table's single primary key column, or "" when it has none (or a composite one).</summary>
        public string GetIdColumn(string tableName)
        {
            // Keeps columns whose pk flag is not "0". A table keyed by ID gives "ID". A table
            // keyed by (PRID, ID) gives two entries and so "", as does a table with no key or no
            // such table.
            string[][] keys = TableInfo(tableName).Where(c => c[2] != "0").ToArray();
            return keys.Length == 1 ? keys[0][0] : "";
        }

        public DataColumnCollection GetColumnsFromLocalTable(string tableName)
        {
            var table = new DataTable(tableName);
            // FillSchema reads column names, types and key information without fetching any rows.
            using (DbDataAdapter adapter = connectionManager.CreateDataAdapter("SELECT * FROM " + Quote(tableName), connectionManager))
                adapter.FillSchema(table, SchemaType.Source);
            return table.Columns;
        }

        /// <summary>
        /// Writes the downloaded rows into the local table of the same name (insert or replace by key),
        /// using the columns both share. A table the local schema lacks is made from the rows' columns (ID as key).
        /// </summary>
        public void ImportLocalDataFromTable(DataTable table)
        {
            // A table missing locally is created from the incoming columns' CLR types through
            // SqlType.
            if (!TableExists(table.TableName))
            {
                // Only a column named exactly "ID" becomes the primary key, since == compares
                // case-sensitively.
                var defs = table.Columns.Cast<DataColumn>().Select(c => Quote(c.ColumnName) + " " + SqlType(c.DataType) + (c.ColumnName == "ID" ? " PRIMARY KEY" : ""));
                NonQuery("CREATE TABLE " + Quote(table.TableName) + " (" + string.Join(", ", defs) + ")");
            }
            // Local column names go in a case-insensitive set, so "Name" in the download matches
            // NAME locally.
            var local = new HashSet<string>(TableInfo(table.TableName).Select(c => c[0]), StringComparer.OrdinalIgnoreCase);
            // Example: incoming ID, NAME, EXTRA against local ID, NAME keeps ID and NAME, and
            // EXTRA is dropped.
            DataColumn[] columns = table.Columns.Cast<DataColumn>().Where(c => local.Contains(c.ColumnName)).ToArray();
            // With no shared column there is nothing to write, and no transaction is opened.
            if (columns.Length == 0)
                return;
            // Parameters follow the order of columns, giving for the example above "INSERT OR
            // REPLACE INTO [T] ([ID], [NAME]) VALUES (@p0, @p1)". A row clashing on a key or
            // unique column replaces the existing one.
            string sql = "INSERT OR REPLACE INTO " + Quote(table.TableName) + " (" + string.Join(", ", columns.Select(c => Quote(c.ColumnName))) +
                ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            using (DbConnection connection = connectionManager.OpenConnection())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                foreach (DataRow row in table.Rows)
                {
                    // A deleted row's current values cannot be read, so the row is skipped instead
                    // of written.
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    using (DbCommand command = connectionManager.CreateCommand(connection))
                    {
                        command.Transaction = transaction;
                        command.CommandText = sql;
                        for (int i = 0; i < columns.Length; i++)
                            connectionManager.AddParameter(command, "@p" + i, row[columns[i]]);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Maps CLR types to SQLite type names; every other type, including string, DateTime and
        /// Guid, becomes TEXT.
        /// </summary>
        private static string SqlType(Type type)
        {
            if (type == typeof(byte[]))
                return "BLOB";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(bool)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte))
                return "INTEGER";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                return "NUMERIC";
            return "TEXT";
        }

        /// <summary>
        /// Readies a downloaded schema before its rows are read: the rows go to SQLite table by table,
        /// so the DataSet does not hold them to the server's keys and relations.
        /// </summary>
        public void SpecialCaseCorrectTable(DataSet dataSet)
        {
            // With constraints off, the DataSet accepts rows that break the downloaded keys or
            // relations while it is being filled.
            dataSet.EnforceConstraints = false;
        }

        public DataRow[] Lookup(string tableName, string filter)
        {
            // filter is placed verbatim after WHERE, so it must be SQLite expression text.
            // Select() with no argument returns every row the query filled.
            return Query(tableName, "SELECT * FROM " + Quote(tableName) + " WHERE " + filter).Select();
        }

        private void EnsureExportStatusTable()
        {
            NonQuery("CREATE TABLE IF NOT EXISTS " + ExportStatusTable + " (UPDATE_TIME TEXT, SUCCESS INTEGER, VERSION TEXT)");
        }

        /// <summary>Time of the last successful NEMSIS download for the version (any version when null).</summary>
        public DateTime? GetLastNEMSISSuccessfulUpdate(Version version)
        {
            // Ensuring the table first means a database that never recorded a download returns
            // null instead of failing.
            EnsureExportStatusTable();
            // MAX over the stored text finds the latest time, because the yyyy-MM-dd HH:mm:ss.fff
            // format sorts in time order. Rows whose VERSION is NULL never satisfy VERSION = @p0.
            object value = version == null
                ? Scalar("SELECT MAX(UPDATE_TIME) FROM " + ExportStatusTable + " WHERE SUCCESS = 1")
                : Scalar("SELECT MAX(UPDATE_TIME) FROM " + ExportStatusTable + " WHERE SUCCESS = 1 AND VERSION = @p0", version.ToString());
            if (value == null)
                return null;
            // Parses the same format UpdateMobileExportStatus writes; a value in any other format
            // throws FormatException.
            return DateTime.ParseExact(value.ToString(), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public void UpdateMobileExportStatus(DateTime updateTime, int success, Version version)
        {
            EnsureExportStatusTable();
            // Each call appends a row rather than updating one. A null version is passed on as a
            // null parameter value.
            NonQuery("INSERT INTO " + ExportStatusTable + " (UPDATE_TIME, SUCCESS, VERSION) VALUES (@p0, @p1, @p2)",
                updateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), success, version?.ToString());
        }

        /// <summary>The service's mobile settings (SERVICE_MDT_CONFIG), e.g. PRINT_EXAM_DRAWINGS.</summary>
        public DataTable GetServiceSettings()
        {
            return GetDataTable("SERVICE_MDT_CONFIG");
        }

        public DataTable GetDataTable(string tableName)
        {
            // Reads the whole table; the returned DataTable is named after it.
            return Query(tableName, "SELECT * FROM " + Quote(tableName));
        }
    }
}
