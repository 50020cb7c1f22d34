/*
 * Merges a patient record, received as a DataSet, into the local SQLite database.
 * ProcessPatientImport walks a private copy of that set in a fixed table order. Each import method
 * loads the matching local rows, then overwrites them, marks them deleted, or appends new rows. It
 * stages the result as a DataTable in newPatientInfo and records its SELECT text under
 * ExtendedProperties["SQL"]. Each table is removed from the copy once handled, so the final loop
 * sees only leftovers. CommitChanges then writes every staged table through adapters rebuilt from
 * that SELECT, after which pr_main gets the new patient id and the subscriber flag. SetPRID must
 * be called with a nonzero PRID first, or GetPRID throws.
 */
using meldaRel.MobileServer;
using evteZaWindows.Common;
using evteZaWindows.Common.Logger;
using evteZaWindows.Database;
using evteZaWindows.Framework.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace meldaRel
{
    public class PatientImportHandler
    {
        IConnectionManager _connectionManager;
        DataSet webDS;
        /// <summary>
        /// The pattern is unanchored, so it matches any column name containing SQL followed by
        /// letters or underscores and then ID; such columns receive values computed by
        /// GetNextIdentity rather than incoming values.
        /// </summary>
        Regex identityRegex = new Regex("SQL[A-Za-z_]+ID");
        /// <summary>
        /// Read from the first incoming PT_MAIN row, and written into pr_main once the import
        /// succeeds.
        /// </summary>
        ulong newPTID;
        /// <summary>
        /// Chooses between two layouts: per-chart PR_PTMAIN and PR_PTRELATIVES rows when true, and
        /// shared PT_MAIN rows with PT_RELATIVES when false.
        /// </summary>
        bool PR_PTMAIN_ACTIVE = false;
        int patientPrid;
        /// <summary>
        /// A DataSet rejects a second table with the same name, so each staged table name can be
        /// added only once per import.
        /// </summary>
        DataSet newPatientInfo = new DataSet();
        HashSet<string> otherPTImportTables = new HashSet<string>()
        {
            "PT_IMMUNE"
        };

        public PatientImportHandler(IConnectionManager connectionManager, DataSet mDS, string DLLversion) : base()
        {
            _connectionManager = connectionManager;
            webDS = mDS.Copy();

            Version localVersion = Assembly.GetEntryAssembly().GetName().Version;
            if (ConfigurationManager.AppSettings["PR_PTMAIN_VERSION"] != null && localVersion.CompareTo(new Version(ConfigurationManager.AppSettings["PR_PTMAIN_VERSION"].ToString())) >= 0)
            {
                this.PR_PTMAIN_ACTIVE = true;
            }
        }
        public void SetPRID(int prid)
        {
            patientPrid = prid;
        }
        /// <summary>
        /// Zero is the default of an int field, so a zero PRID means SetPRID was never called with
        /// a real id.
        /// </summary>
        public int GetPRID()
        {
            if (patientPrid == 0) throw new ComConfigurationException("Patient PRID is zero");
            else
                return patientPrid;
        }

        /// <summary>
        /// The ptid parameter scopes the child tables, while newPTID from the data scopes PT_MAIN
        /// and pr_main. The method returns true on success; any failure is rethrown as
        /// ComConfigurationException carrying the last stage label and the XML of everything staged
        /// so far.
        /// </summary>
        public bool ProcessPatientImport(int ptid, int isSubscriber)
        {
            string curStatement = "";
            try
            {

                bool isRelative = false;
                bool isTableRelativeMain = false;

                int currentPRID = GetPRID();

                // This throws if PT_MAIN is missing or empty, and the outer catch wraps that
                // failure.
                newPTID = Convert.ToUInt64(webDS.Tables["PT_MAIN"].Rows[0]["PTID"].ToString());

                // Process PR_PTMAIN
                curStatement = "convert ptid";
                if (PR_PTMAIN_ACTIVE)
                {
                    ImportPRPTMain();
                }
                else
                {
                    ImportPTMain();
                }

                // PT_MAIN is removed once staged, so the leftover loop below never handles it.
                webDS.Tables.Remove("PT_MAIN");

                if (webDS.Tables.Contains("PT_RELATIVES") && webDS.Tables["PT_RELATIVES"].Rows.Count > 0)
                {
                    isRelative = true;
                }

                if (webDS.Tables.Contains("PT_MAIN_RELATIVES") && webDS.Tables["PT_MAIN_RELATIVES"].Rows.Count > 0)
                {
                    isTableRelativeMain = true;
                }

                // In PR_PTMAIN mode, relatives are imported only when PT_RELATIVES has rows, and
                // both relative tables are then dropped together because ImportPRPTRelatives reads
                // both.
                if (PR_PTMAIN_ACTIVE)

                {
                    if (isRelative)
                    {
                        //Process pr_ptrelatives joined with pt_main_relatives

                        curStatement = "import new pr pt relatives";
                        ImportPRPTRelatives();

                        webDS.Tables.Remove("PT_RELATIVES");
                        webDS.Tables.Remove("PT_MAIN_RELATIVES");
                    }
                }
                else

                {
                    //Process PT_main_relative
                    if (isTableRelativeMain)
                    {

                        curStatement = "import relative main";
                        // This staging has to run before PT_MAIN_RELATIVES is removed on the next
                        // line, because ImportRelativeMain and GetExistingRelatives both read that
                        // table from webDS.
                        ImportRelativeMain();
                        webDS.Tables.Remove("PT_MAIN_RELATIVES");
                    }

                    //Process pt_relatives
                    if (isRelative)
                    {

                        curStatement = "import relative " + ptid.ToString();
                        // The PT scope filters and stamps rows by ptid only, so the zero passed as
                        // prid is never used.
                        ImportBasic("PT_RELATIVES", ptid, 0, "PT");
                        webDS.Tables.Remove("PT_RELATIVES");

                    }
                }

                if (webDS.Tables.Contains("PT_MEDS") && webDS.Tables["PT_MEDS"].Rows.Count > 0)
                {
                    // Process PT_MEDS
                    curStatement = "import meds";
                    // The PRPT scope replaces every local row that matches both this chart's PRID
                    // and the ptid.
                    ImportBasic("PT_MEDS", ptid, currentPRID, "PRPT");
                    webDS.Tables.Remove("PT_MEDS");
                }

                // Process PT_ALLERGIES
                if (webDS.Tables.Contains("PT_ALLERGIES") && webDS.Tables["PT_ALLERGIES"].Rows.Count > 0)
                {
                    curStatement = "import allergies";
                    ImportBasic("PT_ALLERGIES", ptid, currentPRID, "PRPT");
                    webDS.Tables.Remove("PT_ALLERGIES");
                }

                // Process PT_PMHX
                if (webDS.Tables.Contains("PT_PMHX") && webDS.Tables["PT_PMHX"].Rows.Count > 0)
                {
                    curStatement = "import pmhx";
                    ImportBasic("PT_PMHX", ptid, currentPRID, "PRPT");
                    webDS.Tables.Remove("PT_PMHX");
                }

                if (webDS.Tables.Contains("PT_PMHX_ICD9") && webDS.Tables["PT_PMHX_ICD9"].Rows.Count > 0)
                {
                    // Process PT_PMHX_ICD9
                    curStatement = "import icd9";
                    // The PR scope keys the ICD9 rows by chart only, so no PTID is written and the
                    // zero ptid is ignored.
                    ImportBasic("PT_PMHX_ICD9", 0, currentPRID, "PR");
                    webDS.Tables.Remove("PT_PMHX_ICD9");
                }

                if (webDS.Tables.Contains("PT_BILLING") && webDS.Tables["PT_BILLING"].Rows.Count > 0)
                {
                    // Process PT_BILLING
                    curStatement = "import ptbilling";
                    ImportBasic("PT_BILLING", ptid, currentPRID, "PRPT");
                    webDS.Tables.Remove("PT_BILLING");
                }

                //Process all table pieces
                foreach (DataTable tablePieces in webDS.Tables)
                {
                    var tableName = tablePieces.TableName;
                    if (this.otherPTImportTables.Contains(tableName) && !this.newPatientInfo.Tables.Contains(tableName.ToUpper()))
                    {
                        curStatement = "import other " + tableName;
                        bool hasPRID = (tablePieces.Columns.Contains("PRID"));
                        if (hasPRID)
                        {
                            ImportBasic(tableName, ptid, currentPRID, "PRPT");
                        }
                        else
                        {
                            ImportBasic(tableName, ptid, 0, "PT");
                        }
                    }
                }


                // Committing first means pr_main is repointed only after all staged tables are
                // saved; if a later table fails, the ones already written stay written, because
                // each table is saved on its own connection.
                CommitChanges();

                curStatement = "update prmain";
                // The PTID is concatenated and the PRID is filled by {0}; for example, newPTID 57
                // and PRID 12 give "update pr_main set ptid = 57 where prid = 12".
                DataAccessHelper.ExecuteNonQuery(_connectionManager, string.Format("update pr_main set ptid = " + this.newPTID + " where prid = {0}", currentPRID));

                curStatement = "update subscriber";
                DataAccessHelper.ExecuteNonQuery(_connectionManager, string.Format("update pr_main set subscriber = " + isSubscriber + " WHERE prid = {0}", currentPRID));
            }
            catch (Exception ex)
            {
                throw new ComConfigurationException(ex.ToString() + Environment.NewLine + curStatement + Environment.NewLine + this.newPatientInfo.GetXml());
            }
            return true;
        }

        /// <summary>
        /// For each staged table, rebuilds a data adapter from the stored SELECT text and lets a
        /// command builder derive the INSERT, UPDATE and DELETE commands that Update then runs
        /// against the staged rows.
        /// </summary>
        void CommitChanges()
        {
            var cStatement = "";
            foreach (DataTable table in this.newPatientInfo.Tables)
            {
                using (var conn = _connectionManager.GetOpenConnection())
                {
                    using (var cmd = _connectionManager.CreateCommand(conn))
                    {
                        using (var da = _connectionManager.CreateDataAdapter(table.ExtendedProperties["SQL"].ToString(), this._connectionManager))
                        {

                            DbCommandBuilder cBuilder = _connectionManager.CreateCommandBuilder(da);

                            DataTable dt = new DataTable(table.TableName);
                            da.Fill(dt);
                            dt.Merge(table, false, MissingSchemaAction.Add);

                            // The builder's INSERT is used as is unless the table carries
                            // IDENTITYSET, in which case that column is spliced into a separate
                            // command.
                            var insertCommand = cBuilder.GetInsertCommand();
                            cStatement = cBuilder.GetInsertCommand().CommandText;
                            try
                            {
                                if (table.ExtendedProperties.Contains("IDENTITYSET"))
                                {

                                    cmd.CommandText = cBuilder.GetInsertCommand().CommandText;
                                    string identityColumnName = table.ExtendedProperties["IDENTITYSET"].ToString();

                                    // Relies on the builder text having "] (" after the bracketed
                                    // table name and "VALUES (" before the values; for example,
                                    // "INSERT INTO [T] ([A]) VALUES (@p1)" becomes "INSERT INTO
                                    // [T] ([C], [A]) VALUES (@C, @p1)" for identity column C.
                                    cmd.CommandText = cmd.CommandText.Replace("] (", "] ([" + identityColumnName + "], ");
                                    cmd.CommandText = cmd.CommandText.Replace("VALUES (", "VALUES (@" + identityColumnName + ", ");

                                    cStatement = cmd.CommandText;

                                    var identityParamName = "@" + identityColumnName;
                                    _connectionManager.AddParameter(cmd, identityParamName, null);
                                    // The explicit cast in foreach throws InvalidCastException if
                                    // the builder yields parameters that are not SQLiteParameter.
                                    // Any builder parameter already named after the identity
                                    // column is skipped, so it is not added twice.
                                    foreach (SQLiteParameter param in insertCommand.Parameters)
                                    {
                                        if (!param.ParameterName.Equals(identityParamName))
                                        {
                                            cmd.Parameters.Add(param);
                                        }
                                    }

                                    // The builder's command is emptied once its parameters have
                                    // been moved to cmd, which now serves as the adapter's insert
                                    // command.
                                    insertCommand.Parameters.Clear();

                                    cStatement = cmd.CommandText;
                                    da.InsertCommand = cmd;
                                }
                                // Update issues a DELETE for rows marked Deleted, an INSERT for
                                // added rows and an UPDATE for modified ones, so the deletions
                                // made during staging take effect here.
                                da.Update(table);
                            }
                            catch (Exception ex)
                            {
                                // The message carries the staged table as XML plus the last SQL
                                // text built, so the failing rows can be identified.
                                throw new ComCommunicationsException("Problem saving: " + ConvertDataTableToString(table) + ":" + cStatement + ":" + ex.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns max+1 of the column, and ifnull makes an empty table yield 1; for example, a
        /// current maximum of 41 returns 42.
        /// </summary>
        ulong GetNextIdentity(string colName, string TableName)
        {
            ulong NextIdentity = 0;
            using (var conn = _connectionManager.GetOpenConnection())
            {
                using (var cmd = _connectionManager.CreateCommand(conn))
                {
                    cmd.CommandText = "select ifnull(max(" + colName + "), 0) + 1 from " + TableName;

                    NextIdentity = Convert.ToUInt64(cmd.ExecuteScalar().ToString());
                }
            }
            return NextIdentity;
        }

        /// <summary>
        /// Loads this chart's PR_PTMAIN row, or creates one, copies the incoming PT_MAIN values
        /// whose column names match, and then forces PT_FROM_WEB, PTID and PRID. Because the forced
        /// values are set after the copy, they win over incoming values. An existing row becomes an
        /// UPDATE at commit and a new row becomes an INSERT.
        /// </summary>
        void ImportPRPTMain()
        {
            DataTable dt = new DataTable("PR_PTMAIN");
            string sSql = string.Format("SELECT * FROM PR_PTMAIN WHERE PRID = {0}", this.GetPRID());
            dt.ExtendedProperties["SQL"] = sSql;

            using (var conn = _connectionManager.GetOpenConnection())
            {
                using (var da = _connectionManager.CreateDataAdapter(sSql, this._connectionManager))
                {
                    da.Fill(dt);
                }
            }

            // Only the first local row and the first incoming row are ever used.
            DataRow newRow = dt.Rows.Count > 0 ? dt.Rows[0] : dt.NewRow();

            foreach (DataColumn sqlCol in dt.Columns)
            {
                if (webDS.Tables["PT_MAIN"].Columns.Contains(sqlCol.ColumnName))
                {
                    newRow[sqlCol.ColumnName] = webDS.Tables["PT_MAIN"].Rows[0][sqlCol.ColumnName];
                }
            }
            newRow["PT_FROM_WEB"] = 1;
            newRow["PTID"] = newPTID;
            newRow["PRID"] = this.GetPRID();
            if (dt.Rows.Count == 0) dt.Rows.Add(newRow);
            newPatientInfo.Tables.Add(dt);
        }

        /// <summary>
        /// Same overwrite-or-create logic as ImportPRPTMain, keyed by newPTID in PT_MAIN; PTID and
        /// PRID are not forced here, so only PT_FROM_WEB is stamped.
        /// </summary>
        void ImportPTMain()
        {
            DataTable dt = new DataTable("PT_MAIN");
            string sSql = string.Format("SELECT * FROM PT_MAIN WHERE PTID = {0}", this.newPTID);
            dt.ExtendedProperties["SQL"] = sSql;

            using (var conn = _connectionManager.GetOpenConnection())
            {
                using (var da = _connectionManager.CreateDataAdapter(sSql, this._connectionManager))
                {
                    da.Fill(dt);
                }
            }

            DataRow newRow = dt.Rows.Count > 0 ? dt.Rows[0] : dt.NewRow();

            foreach (DataColumn sqlCol in dt.Columns)
            {
                if (webDS.Tables["PT_MAIN"].Columns.Contains(sqlCol.ColumnName))
                {
                    newRow[sqlCol.ColumnName] = webDS.Tables["PT_MAIN"].Rows[0][sqlCol.ColumnName];
                }
            }
            newRow["PT_FROM_WEB"] = 1;
            if (dt.Rows.Count == 0) dt.Rows.Add(newRow);
            newPatientInfo.Tables.Add(dt);
        }

        /// <summary>
        /// The type selects the WHERE clause: PR filters by prid, PT by ptid, PRPT by both; any
        /// other value leaves it empty, so the whole table is loaded. The matching local rows are
        /// then replaced by the incoming rows.
        /// </summary>
        void ImportBasic(string tableName, int ptid, int prid, string type)
        {
            string upperTableName = tableName.ToUpper();
            DataTable tableData = webDS.Tables[upperTableName];
            ulong NextIdentity = 0;

            string sSql = "SELECT * FROM " + tableName;
            string sWhere = "";
            switch (type)
            {
                case "PR":
                    sWhere = sWhere + " WHERE prid = " + prid.ToString();
                    break;
                case "PT":
                    sWhere = sWhere + " WHERE ptid = " + ptid.ToString();
                    break;
                case "PRPT":
                    sWhere = sWhere + " WHERE prid = " + prid.ToString() + " AND ptid = " + ptid.ToString();
                    break;
            }

            sSql = sSql + sWhere;

            DataTable sqlTable = new DataTable(upperTableName);
            sqlTable.ExtendedProperties["SQL"] = sSql;

            using (var conn = _connectionManager.GetOpenConnection())
            {
                using (var da = _connectionManager.CreateDataAdapter(sSql, this._connectionManager))
                {
                    da.Fill(sqlTable);
                }
            }

            // Rows are marked deleted rather than removed, so they stay in the table and
            // CommitChanges turns them into DELETE statements.
            foreach (DataRow row in sqlTable.Rows)
            {
                row.Delete();
            }

            try
            {

                // ToTable(true) keeps only distinct rows across all columns, so two identical
                // PT_IMMUNE rows become one.
                if (tableData.TableName == "PT_IMMUNE")
                {
                    tableData = tableData.DefaultView.ToTable(true);
                }

                foreach (DataRow rowData in tableData.Rows)
                {

                    DataRow newRow = sqlTable.NewRow();

                    foreach (DataColumn sqlCol in sqlTable.Columns)
                    {

                        if (webDS.Tables[upperTableName].Columns.Contains(sqlCol.ColumnName))
                        {
                            newRow[sqlCol.ColumnName.ToUpper()] = rowData[sqlCol.ColumnName.ToUpper()];
                        }

                        // The first identity value comes from the database, and later rows add 1
                        // locally; for example, a maximum of 41 gives 42, 43 and 44 for three
                        // rows. This runs after the copy, so it overwrites any incoming value.
                        if (identityRegex.Match(sqlCol.ColumnName).Success)
                        {
                            if (NextIdentity == 0)
                            {
                                NextIdentity = this.GetNextIdentity(sqlCol.ColumnName, sqlCol.Table.TableName);
                            }
                            else
                            {
                                NextIdentity = NextIdentity + 1;
                            }
                            newRow[sqlCol.ColumnName] = NextIdentity;
                            // Records the column that CommitChanges must splice into the INSERT;
                            // if several columns match, the last one wins.
                            sqlTable.ExtendedProperties["IDENTITYSET"] = sqlCol.ColumnName;
                        }
                    }
                    // The scope ids are set after the column copy, so they override whatever PRID
                    // or PTID the incoming row carried.
                    if (type.Equals("PR") || type.Equals("PRPT")) newRow["PRID"] = prid;
                    if (newRow.Table.Columns.Contains("PT_FROM_WEB"))
                    {
                        newRow["PT_FROM_WEB"] = 1;
                    }
                    if (type.Equals("PT") || type.Equals("PRPT")) newRow["PTID"] = ptid;

                    sqlTable.Rows.Add(newRow);
                }

                newPatientInfo.Tables.Add(sqlTable);

            }
            catch (Exception ex)
            {
                // The table is wrapped in a fresh DataSet only so GetXml can include its partly
                // built rows in the error.
                DataSet dsTable = new DataSet();
                dsTable.Tables.Add(sqlTable);
                throw new ComConfigurationException(ex.ToString() + System.Environment.NewLine + dsTable.GetXml());
            }


        }

        /// <summary>
        /// Marks every PR_PTRELATIVES row for this chart deleted, then adds one row per
        /// PT_MAIN_RELATIVES row. Each new row merges that row with the first PT_RELATIVES row
        /// whose PTID or RELATED_PTID equals the relative's PTID. PT_RELATIVES values are copied
        /// second, so they win where both tables share a column.
        /// </summary>
        void ImportPRPTRelatives()
        {
            ulong NextIdentity = 0;
            using (DataTable relativeMainTable = GetExistingRelatives("PR_PTRELATIVES"))
            {

                foreach (var r in relativeMainTable.Rows)
                {
                    ((DataRow)r).Delete();
                }

                foreach (DataRow row in webDS.Tables["PT_MAIN_RELATIVES"].Rows)
                {

                    DataRow newRow = relativeMainTable.NewRow();

                    // Indexing [0] throws IndexOutOfRangeException when no PT_RELATIVES row
                    // matches, which aborts the whole import through the outer catch.
                    DataRow relativeInfo = webDS.Tables["PT_RELATIVES"].Select("PTID = " + row["PTID"]?.ToString() + " OR RELATED_PTID = " + row["PTID"]?.ToString())[0];

                    foreach (DataColumn sqlCol in relativeMainTable.Columns)
                    {
                        if (webDS.Tables["PT_MAIN_RELATIVES"].Columns.Contains(sqlCol.ColumnName))
                        {
                            newRow[sqlCol.ColumnName] = row[sqlCol.ColumnName];
                        }

                        if (webDS.Tables["PT_RELATIVES"].Columns.Contains(sqlCol.ColumnName))
                        {
                            newRow[sqlCol.ColumnName] = relativeInfo[sqlCol.ColumnName];
                        }

                        // Identity values are assigned as in ImportBasic: the first row asks the
                        // database for max+1, and later rows add 1.
                        if (identityRegex.Match(sqlCol.ColumnName).Success)
                        {
                            if (NextIdentity == 0)
                            {
                                NextIdentity = this.GetNextIdentity(sqlCol.ColumnName, sqlCol.Table.TableName);
                            }
                            else
                            {
                                NextIdentity = NextIdentity + 1;
                            }
                            newRow[sqlCol.ColumnName] = NextIdentity;
                            relativeMainTable.ExtendedProperties["IDENTITYSET"] = sqlCol.ColumnName;
                        }

                    }

                    newRow["PT_FROM_WEB"] = 1;
                    // RELATED_PTID is set to the relative's own PTID, overriding any copied value.
                    newRow["RELATED_PTID"] = row["PTID"];
                    newRow["PRID"] = this.GetPRID();
                    relativeMainTable.Rows.Add(newRow);
                }

                this.newPatientInfo.Tables.Add(relativeMainTable);
            }
        }
        /// <summary>
        /// Updates or inserts one PT_MAIN row per incoming relative, matched by PTID; local rows
        /// without an incoming match are left untouched. The staged table is named
        /// PT_MAIN_RELATIVES, which avoids a name clash with the PT_MAIN table from ImportPTMain,
        /// while its stored SELECT still targets PT_MAIN, so commits write to PT_MAIN.
        /// </summary>
        void ImportRelativeMain()
        {

            using (DataTable relativeMainTable = GetExistingRelatives("PT_MAIN"))
            {
                foreach (DataRow row in webDS.Tables["PT_MAIN_RELATIVES"].Rows)
                {

                    DataRow[] existingRow = relativeMainTable.Select("PTID = " + row["PTID"].ToString());

                    DataRow newRow = existingRow.Length > 0 ? existingRow[0] : relativeMainTable.NewRow();

                    foreach (DataColumn sqlCol in relativeMainTable.Columns)
                    {

                        if (webDS.Tables["PT_MAIN_RELATIVES"].Columns.Contains(sqlCol.ColumnName))
                        {
                            newRow[sqlCol.ColumnName] = row[sqlCol.ColumnName];
                        }
                    }

                    newRow["PT_FROM_WEB"] = 1;

                    // An existing row is already in the table and now counts as modified, so only
                    // new rows are added.
                    if (existingRow.Length == 0)
                        relativeMainTable.Rows.Add(newRow);
                }

                this.newPatientInfo.Tables.Add(relativeMainTable);
            }
        }
        /// <summary>
        /// Converts datatable to string
        /// </summary>
        /// <param name="dt">Datatable</param>
        /// <returns>Datatable converted to xml string</returns>
        private static string ConvertDataTableToString(DataTable dt)
        {
            System.IO.StringWriter writer = new System.IO.StringWriter();
            dt.WriteXml(writer);
            return writer.ToString();
        }

        /// <summary>
        /// Convert.ToInt64 turns each PTID into plain integer text before it is joined into SQL; a
        /// DBNull PTID throws InvalidCastException.
        /// </summary>
        private string[] ExtractRelatedPTIDList(DataTable dt)
        {
            List<string> ptidList = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                ptidList.Add(Convert.ToInt64(row["PTID"]).ToString());
            }

            return ptidList.ToArray();
        }

        /// <summary>
        /// For PR_PTRELATIVES, filters by this chart's PRID. Otherwise it selects the relatives'
        /// PT_MAIN rows, for example PTIDs 5 and 9 give "PTID IN (5,9)", and an empty list falls
        /// back to "PTID = 0" so no empty IN list is produced.
        /// </summary>
        private DataTable GetExistingRelatives(string relativeMainTable)
        {
            string sSql = "SELECT * FROM " + relativeMainTable + " WHERE ";

            if (relativeMainTable.Equals("PR_PTRELATIVES"))
                sSql = sSql + " PRID = " + this.GetPRID().ToString();
            else

            {
                string[] ptidArr = ExtractRelatedPTIDList(webDS.Tables["PT_MAIN_RELATIVES"]);
                sSql += ptidArr.Length > 0 ? ("PTID IN (" + string.Join(",", ptidArr) + ")") : "PTID = 0";
                relativeMainTable = "PT_MAIN_RELATIVES";
            }

            var relTable = new DataTable(relativeMainTable);

            relTable.ExtendedProperties["SQL"] = sSql;

            using (var conn = _connectionManager.GetOpenConnection())
            {
                using (var da = _connectionManager.CreateDataAdapter(sSql, this._connectionManager))
                {
                    da.Fill(relTable);
                }
            }

            return relTable;
        }

    }
}
