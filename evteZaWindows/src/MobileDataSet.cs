/*
 * Builds one chart's DataSet entirely in the constructor. It lists every table with a PRID column,
 * with PR_MAIN first, skips the image tables, and keeps each table that has rows for the chart.
 * PR_MAIN is always kept. It then adds the patient's PT_MAIN rows. View data for reporting is read
 * lazily on the first GetViewData call. Every query goes through its own adapter or connection
 * from the connection manager. Dispose frees both DataSets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using evteZaWindows.Framework.Data.Sqlite;

namespace evteZaWindows.Database
{
    /// <summary>
    /// One chart (PRID) read from the local database into a DataSet named "PCR": PR_MAIN, the
    /// patient's PT_MAIN and every other table with rows for the chart. Image tables are left out;
    /// GetImageTables lists them for separate upload.
    /// </summary>
    public class MobileDataSet : IDisposable
    {
        /// <summary>
        /// Matched case-insensitively against table names; GetImageTables returns these spellings,
        /// not the database's.
        /// </summary>
        private static readonly string[] ImageTables =
            { "PR_INKNOTES", "PR_FORMS_SIGNATURE", "PR_FORM_STANDARD_SIG", "PR_BLOB", "PR_BURNS_ANNOTATION", "PR_EXAM_DRAWING", "PR_FORMS_CUSTOM_PDF" };

        private readonly ulong prid;
        private readonly IConnectionManager connectionManager;
        private readonly DataSet chart = new DataSet("PCR");
        private DataSet viewData;

        public MobileDataSet(ulong prid, IConnectionManager connectionManager)
        {
            this.prid = prid;
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            foreach (string table in ObjectsWithColumn("table", "PRID"))
            {
                if (ImageTables.Contains(table, StringComparer.OrdinalIgnoreCase))
                    continue;
                DataTable data = LoadTableData(table, prid, "R");
                // PR_MAIN is kept even with zero rows, so GetPRMain returns a table and
                // ValidateChart reports the chart as not found.
                if (data.Rows.Count > 0 || table.Equals("PR_MAIN", StringComparison.OrdinalIgnoreCase))
                    chart.Tables.Add(data);
            }
            DataTable main = chart.Tables["PR_MAIN"];
            // The patient is read only when the first PR_MAIN row has a non-null PTID.
            if (main != null && main.Rows.Count > 0 && main.Columns.Contains("PTID") && main.Rows[0]["PTID"] != DBNull.Value)
            {
                var patient = new DataTable("PT_MAIN");
                Fill("SELECT * FROM PT_MAIN WHERE PTID = @id", main.Rows[0]["PTID"], patient);
                // PT_MAIN may already be loaded if it has a PRID column. Merging avoids adding a
                // second table with the same name, which Tables.Add would reject.
                if (chart.Tables.Contains("PT_MAIN"))
                    chart.Tables["PT_MAIN"].Merge(patient);
                else
                    chart.Tables.Add(patient);
            }
        }

        /// <summary>Names of the local tables (or views) that have the column.</summary>
        private List<string> ObjectsWithColumn(string type, string column)
        {
            var names = new List<string>();
            using (DbConnection connection = connectionManager.OpenConnection())
            {
                using (DbCommand command = connectionManager.CreateCommand(connection))
                {
                    // UPPER(name) <> 'PR_MAIN' is 0 for PR_MAIN and 1 for the rest, so PR_MAIN
                    // sorts first and the others follow by name. For example, PR_VITALS, PR_MAIN
                    // and PR_CREW come out as PR_MAIN, PR_CREW, PR_VITALS.
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type = @type ORDER BY UPPER(name) <> 'PR_MAIN', name";
                    connectionManager.AddParameter(command, "@type", type);
                    using (DbDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            names.Add(reader.GetString(0));
                }
                return names.Where(name =>
                {
                    using (DbCommand command = connectionManager.CreateCommand(connection))
                    {
                        command.CommandText = "PRAGMA table_info(" + MobileDatabaseSQLite.Quote(name) + ")";
                        using (DbDataReader reader = command.ExecuteReader())
                            while (reader.Read())
                                if (reader["name"].ToString().Equals(column, StringComparison.OrdinalIgnoreCase))
                                    return true;
                    }
                    return false;
                }).ToList();
            }
        }

        /// <summary>Throws unless the chart has exactly one PR_MAIN row.</summary>
        public void ValidateChart()
        {
            // A missing PR_MAIN table counts as zero rows.
            int rows = chart.Tables["PR_MAIN"]?.Rows.Count ?? 0;
            if (rows != 1)
                throw new InvalidOperationException(rows == 0
                    ? "Chart " + prid + " was not found in the local database."
                    : "Chart " + prid + " has " + rows + " PR_MAIN rows.");
        }

        public string[] GetImageTables()
        {
            // Lists only image tables that actually exist locally with a PRID column.
            var existing = new HashSet<string>(ObjectsWithColumn("table", "PRID"), StringComparer.OrdinalIgnoreCase);
            return ImageTables.Where(existing.Contains).ToArray();
        }

        public DataSet GetDataSet()
        {
            return chart;
        }

        /// <summary>The device's offset from UTC, e.g. "-05:00".</summary>
        public string GetUTCOffset()
        {
            // Uses the offset in force now, so daylight saving time is included. TimeSpan formats
            // carry no sign, so the sign is added by hand: for example, -4 hours gives "-04:00".
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
        }

        /// <summary>Reads the chart's rows from the views that have a PRID column, for the printed report.</summary>
        public void InitializeReporting()
        {
            // Calling this again disposes the previous view data and rereads it.
            viewData?.Dispose();
            viewData = new DataSet("PCR");
            foreach (string view in ObjectsWithColumn("view", "PRID"))
            {
                DataTable data = LoadTableData(view, prid, "R");
                // Views with a byte[] column are marked through the WRITEIMAGEDATA extended
                // property.
                if (data.Columns.Cast<DataColumn>().Any(c => c.DataType == typeof(byte[])))
                    data.ExtendedProperties["WRITEIMAGEDATA"] = true;
                viewData.Tables.Add(data);
            }
        }

        public DataSet GetViewData()
        {
            // Reads the views only on first use. Later calls return the same DataSet until
            // InitializeReporting runs again.
            if (viewData == null)
                InitializeReporting();
            return viewData;
        }

        /// <summary>The chart's PARENT_PRID, or its own PRID when it has no parent.</summary>
        public ulong GetParentPRID()
        {
            // Requires at least one PR_MAIN row, which ValidateChart checks.
            DataRow main = GetPRMain().Rows[0];
            object parent = main.Table.Columns.Contains("PARENT_PRID") ? main["PARENT_PRID"] : DBNull.Value;
            // A null or empty PARENT_PRID falls back to PRID. For example, PRID 900 with
            // PARENT_PRID 850 gives 850, and with PARENT_PRID NULL gives 900.
            return Convert.ToUInt64(parent == DBNull.Value || parent.ToString() == "" ? main["PRID"] : parent);
        }

        public DataTable GetPRMain()
        {
            return chart.Tables["PR_MAIN"];
        }

        /// <summary>Rows of the table for an id; idType picks the column, "R" gives PRID.</summary>
        public DataTable LoadTableData(string tableName, ulong id, string idType)
        {
            var table = new DataTable(tableName);
            // The column is "P" + idType + "ID", so "R" gives PRID and "T" gives PTID. The id is
            // passed as a signed 64-bit long, the width of a SQLite integer.
            Fill("SELECT * FROM " + MobileDatabaseSQLite.Quote(tableName) + " WHERE P" + idType + "ID = @id", (long)id, table);
            return table;
        }

        private void Fill(string sql, object id, DataTable table)
        {
            using (DbDataAdapter adapter = connectionManager.CreateDataAdapter(sql, connectionManager))
            {
                // The parameter must be on SelectCommand before Fill. The adapter opens its
                // connection itself for the fill.
                connectionManager.AddParameter(adapter.SelectCommand, "@id", id);
                adapter.Fill(table);
            }
        }

        private DataTable Vitals(string name, bool first)
        {
            // Needs PR_VITALS in the chart, which the constructor adds only when the chart has
            // vitals rows.
            DataTable vitals = chart.Tables["PR_VITALS"];
            // Clone copies the columns but no rows, so the result keeps the PR_VITALS schema under
            // the new name.
            DataTable result = vitals.Clone();
            result.TableName = name;
            // Sorts by DT_VITAL when present, otherwise by the first column.
            string order = vitals.Columns.Contains("DT_VITAL") ? "DT_VITAL" : vitals.Columns[0].ColumnName;
            // An empty filter selects all rows. With no vitals the row is null and the result
            // stays empty.
            DataRow row = vitals.Select("", order + (first ? " ASC" : " DESC")).FirstOrDefault();
            if (row != null)
                result.ImportRow(row);
            return result;
        }

        /// <summary>The chart's earliest set of vitals (by DT_VITAL), as table VITALS_FIRST.</summary>
        public DataTable GetVitalsFirst() { return Vitals("VITALS_FIRST", true); }

        /// <summary>
        /// The chart's latest set of vitals, as table VITALS_LAST.
        /// </summary>
        public DataTable GetVitalsLast() { return Vitals("VITALS_LAST", false); }

        /// <summary>Adds NAME (the user's name) to the elements that hold a crew member's user id.</summary>
        public void AddAttributes(XmlDocument document)
        {
            // Matches names such as CREW, CREW2, CREW_ID and CREATED_BY, but not CREW_NAME.
            var crew = new Regex("^(CREW\\d*|CREW_ID|CREATED_BY)$");
            var names = new Dictionary<string, string>();
            // The elements are copied to a list before the loop changes their attributes.
            foreach (XmlElement element in document.GetElementsByTagName("*").Cast<XmlElement>().ToList())
            {
                long userId;
                // Skips elements whose text is not a whole number.
                if (!crew.IsMatch(element.Name) || !long.TryParse(element.InnerText, out userId))
                    continue;
                string name;
                // Caches names by id text, so each user is queried once. An unknown user is cached
                // as "" and gets no attribute.
                if (!names.TryGetValue(element.InnerText, out name))
                {
                    var user = new DataTable("USERS");
                    Fill("SELECT FIRST_NAME, LAST_NAME FROM USERS WHERE USER_ID = @id", userId, user);
                    // DBNull parts concatenate as empty text and Trim drops the extra space. For
                    // example, "Ann" with a NULL last name gives "Ann".
                    name = user.Rows.Count == 0 ? "" : (user.Rows[0]["FIRST_NAME"] + " " + user.Rows[0]["LAST_NAME"]).Trim();
                    names[element.InnerText] = name;
                }
                if (name != "")
                    element.SetAttribute("NAME", name);
            }
        }

        public void Dispose()
        {
            // Frees the chart and any view data read for reporting.
            chart.Dispose();
            viewData?.Dispose();
        }
    }
}
