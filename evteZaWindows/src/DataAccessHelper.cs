/*
 * Runs SQL text through an IConnectionManager, with each call on its own connection that is
 * disposed before the method returns. The SQL runs exactly as given, with no parameters.
 */
using System.Data;
using System.Data.Common;
using evteZaWindows.Framework.Data.Sqlite;

namespace evteZaWindows.Database
{
    public static class DataAccessHelper
    {
        public static void Fill(IConnectionManager connectionManager, string sql, DataTable table)
        {
            // With ConnectionManagerSQLite, disposing the adapter also disposes its connection.
            using (DbDataAdapter adapter = connectionManager.CreateDataAdapter(sql, connectionManager))
                adapter.Fill(table);
        }

        public static object ExecuteScalar(IConnectionManager connectionManager, string sql)
        {
            using (DbConnection connection = connectionManager.OpenConnection())
            using (DbCommand command = connectionManager.CreateCommand(connection))
            {
                command.CommandText = sql;
                // Returns the first column of the first row, or null when the query yields no
                // rows.
                return command.ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(IConnectionManager connectionManager, string sql)
        {
            using (DbConnection connection = connectionManager.OpenConnection())
            using (DbCommand command = connectionManager.CreateCommand(connection))
            {
                command.CommandText = sql;
                return command.ExecuteNonQuery();
            }
        }
    }
}
