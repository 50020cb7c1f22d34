/*
 * Runs SQL through connections that the injected connection manager opens, and disposes each one
 * before the method returns. GetData fills a DataSet through an SQLite data adapter and rethrows
 * after logging. GetSingleRow reads one value with ExecuteScalar and turns any failure into a
 * logged null. Parameters arrive as name/value pairs in DatabaseParam lists, and a null list runs
 * the query without parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

using EMSWindowsCommon.Log4Net;

using EMSWindowsPropertyLayer;

using evteZaWindows.Framework.Data.Sqlite;

namespace EMSWindowsDataAccess
{
    public class CommonCRUD : ICommonCRUD
    {
        /// <summary>
        /// Shared logger for this type; both query methods log failures at Fatal level with the
        /// full exception text, stack trace included.
        /// </summary>
        readonly private Singleton logservice = Singleton.GetObject(typeof(CommonCRUD));

        public IConnectionManager ConnectionManager { get; set; }

        public CommonCRUD(IConnectionManager connectionManager)
        {
            // A null manager is rejected only at construction; the public setter can still replace
            // it afterwards.
            this.ConnectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        }

        public DataSet GetData(string query, List<DatabaseParam> lstdbparam)
        {
            DataSet dataset = new DataSet();
            try
            {
                using (DbConnection connection = this.ConnectionManager.OpenConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Parameters are added in list order and built directly as SQLiteParameter
                        // here, whereas GetSingleRow adds them through the connection manager.
                        if (lstdbparam != null)
                        {
                            for (int i = 0; i < lstdbparam.Count; i++)
                            {
                                command.Parameters.Add(new SQLiteParameter(lstdbparam[i].ParameterName, lstdbparam[i].ParameterValue));
                            }
                        }
                        command.CommandText = query;
                        command.Connection = connection;
                        // The cast succeeds only when the manager's connection creates
                        // SQLiteCommand objects; otherwise the InvalidCastException is logged and
                        // rethrown by the catch below.
                        DbDataAdapter adapter = new SQLiteDataAdapter((SQLiteCommand)command);
                        // Fill adds one DataTable per result set the query returns, named Table,
                        // Table1 and so on.
                        adapter.Fill(dataset);
                    }
                }
                return dataset;
            }
            catch (Exception ex)
            {
                logservice.Fatal("EMSWindowsDataLayer", "GetData", ex.ToString());
                throw ex;
            }
        }

        public object GetSingleRow(string query, List<DatabaseParam> lstdbparam)
        {
            try
            {
                object rowvalue;
                using (DbConnection connection = ConnectionManager.OpenConnection())
                {
                    using (DbCommand command = ConnectionManager.CreateCommand(connection))
                    {
                        command.CommandText = query;
                        if (lstdbparam != null)
                        {
                            for (int i = 0; i < lstdbparam.Count; i++)
                            {
                                ConnectionManager.AddParameter(command, lstdbparam[i].ParameterName, lstdbparam[i].ParameterValue);
                            }
                        }
                        // ExecuteScalar returns null when the query yields no rows, and
                        // DBNull.Value when the first cell of the first row is null.
                        rowvalue = command.ExecuteScalar();
                    }
                }
                return rowvalue;
            }
            catch (Exception ex)
            {
                logservice.Fatal("EMSWindowsDataLayer", "GetSingleRow", ex.ToString());
                // A failure also comes back as null, so callers cannot tell it apart from a query
                // that returned no rows.
                return null;
            }
        }
    }
}
