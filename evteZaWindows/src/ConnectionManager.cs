/*
 * Opens SQLite connections to the file named in a ConnectionManagerConfiguration, adding the
 * password when one is set. It also hands out commands, data adapters, command builders and
 * parameters for those connections. No connection is shared. Every OpenConnection or
 * GetOpenConnection call returns a new open connection that the caller must dispose. Each data
 * adapter gets its own unopened connection, which is disposed along with the adapter.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace evteZaWindows.Framework.Data.Sqlite
{
    public interface IConnectionManager
    {
        DbConnection OpenConnection();
        DbConnection GetOpenConnection();
        DbCommand CreateCommand(DbConnection connection);
        DbDataAdapter CreateDataAdapter(string sql, IConnectionManager connectionManager);
        DbCommandBuilder CreateCommandBuilder(DbDataAdapter adapter);
        void AddParameter(DbCommand command, string name, object value);
    }

    public class ConnectionManagerConfiguration
    {
        public ConnectionManagerConfiguration(string path, string password)
        {
            Path = path;
            Password = password;
        }

        public string Path { get; private set; }
        public string Password { get; private set; }
    }

    /// <summary>SQLite (SQLCipher) connections to the local database file.</summary>
    public class ConnectionManagerSQLite : IConnectionManager
    {
        private readonly ConnectionManagerConfiguration configuration;

        public ConnectionManagerSQLite(ConnectionManagerConfiguration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public ConnectionManagerConfiguration Configuration { get { return configuration; } }

        public string ConnectionString
        {
            get
            {
                var builder = new SQLiteConnectionStringBuilder { DataSource = configuration.Path };
                // A null or empty password is left out of the connection string, so the file is
                // opened without a key.
                if (!string.IsNullOrEmpty(configuration.Password))
                    builder.Password = configuration.Password;
                return builder.ConnectionString;
            }
        }

        public DbConnection OpenConnection()
        {
            var connection = new SQLiteConnection(ConnectionString);
            try
            {
                connection.Open();
            }
            catch
            {
                // Disposes the connection when Open fails, so a bad path or password leaves no
                // open handle before the exception is rethrown.
                connection.Dispose();
                throw;
            }
            return connection;
        }

        public DbConnection GetOpenConnection()
        {
            // Behaves like OpenConnection: a fresh connection on each call, not a cached one.
            return OpenConnection();
        }

        public DbCommand CreateCommand(DbConnection connection)
        {
            return connection.CreateCommand();
        }

        /// <summary>The adapter owns its connection; it opens it when it fills or updates.</summary>
        public DbDataAdapter CreateDataAdapter(string sql, IConnectionManager connectionManager)
        {
            // Uses the other manager's connection string when it is a ConnectionManagerSQLite; any
            // other implementation makes the `as` yield null, so this manager's string is used.
            var connection = new SQLiteConnection((connectionManager as ConnectionManagerSQLite ?? this).ConnectionString);
            var adapter = new SQLiteDataAdapter(new SQLiteCommand(sql, connection));
            // Ties the connection's lifetime to the adapter, so callers must dispose the adapter
            // to release the file.
            adapter.Disposed += (s, e) => connection.Dispose();
            return adapter;
        }

        public DbCommandBuilder CreateCommandBuilder(DbDataAdapter adapter)
        {
            // The cast throws InvalidCastException for any adapter that is not a
            // SQLiteDataAdapter.
            return new SQLiteCommandBuilder((SQLiteDataAdapter)adapter);
        }

        public void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value becomes DBNull.Value so that the parameter binds as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
