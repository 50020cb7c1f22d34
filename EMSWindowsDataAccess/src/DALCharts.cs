/*
 * Uploads locally stored charts to a remote service through a Communications object and then
 * reconciles the local SQLite database, and answers patient, chart-count and login-count queries
 * for a hub service. A full upload clears the chart's partial flag, uploads, and when a positive
 * new PRID comes back it records that id, re-parents child charts and deletes every row of the
 * chart and its patient. A partial upload sets the flag, uploads and, on success, rewrites the
 * chart's PRID in every table that has one to the new id. One ExceptionMessage instance is shared
 * by all methods and returned by most of them, so its fields carry over from call to call unless a
 * method resets them. User credentials for each upload are looked up from the USERS table and a
 * stored encrypted password.
 */
using EMSWindowsCommon;
using EMSWindowsCommon.Log4Net;
using EMSWindowsPropertyLayer;
using meldaRel;
using evteZaWindows.Framework.Data.Sqlite;
using MDTComm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Singleton = EMSWindowsCommon.Log4Net.Singleton;

namespace EMSWindowsDataAccess
{
    /// <summary>
    /// Reaches the database in two ways: raw DbCommands from the connection manager for writes and
    /// the user lookup, and ICommonCRUD for queries whose SQL comes from the LookUpQuery resources.
    /// </summary>
    public class DALCharts : IChartsDataAccessLayer

    {
        /// <summary>
        /// Runs the named lookup queries (ServiceId, PatientId, AllTablesWithPRID, AllColumns,
        /// Evtezaprid and others); a null DataSet result is treated as "no data" by the callers.
        /// </summary>
        private readonly ICommonCRUD _objcommon;
        private readonly Singleton _logservice = Singleton.GetObject(typeof(DALCharts));
        /// <summary>
        /// Returned by the upload and query methods and reused across calls; successful paths set
        /// CustomMessage to empty, failure paths put an error text in it before rethrowing.
        /// </summary>
        private readonly ExceptionMessage _objExceptionMessage = new ExceptionMessage();
        private readonly Communications _communication;
        /// <summary>
        /// Holds the last id passed to NewEMSChartPRID by the Communications NewEmsChartIdEvent;
        /// the upload methods read _communication.NewPrid instead.
        /// </summary>
        private int _newPrid;
        public int NewPrid
        {
            get { return _newPrid; }
            set { _newPrid = value; }
        }
        /// <summary>
        /// Used only to read a user's stored password and username by numeric user id.
        /// </summary>
        private readonly MobileDatabaseSQLite _database;
        private readonly IConnectionManager _connectionManager;

        /// <summary>
        /// Re-raised by NewEMSChartPRID so callers of this layer receive the new chart id that the
        /// Communications object reports.
        /// </summary>
        public event meldaRel.Communications.newEMSChartIDHandler NewEmsChartIdEvent;

        #region Constructors

        /// <summary>
        /// Both arguments are required and an ArgumentNullException is thrown for either null; each
        /// new instance also adds its own handlers to the Communications object.
        /// </summary>
        public DALCharts(IConnectionManager connectionManager, ICommonCRUD commonCRUD)
        {
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            // Built over the same connection manager, so password lookups read the same database
            // as the rest of the class.
            _database = new MobileDatabaseSQLite(_connectionManager);
            _objcommon = commonCRUD ?? throw new ArgumentNullException(nameof(commonCRUD));
            // The instance comes from a static property, and its ConnectionManager is set to this
            // class's connection manager before any upload uses it.
            _communication = Communications.GetInstanceOfEmsCommunication;
            _communication.ConnectionManager = connectionManager;
            _communication.ConfigDownloadProgressEvent += new Communications.ConfigDownloadProgressEventHandler(communication_ConfigDownloadProgressEvent);
            _communication.ChartUploadProgressEvent += new Communications.ChartUploadProgressEventHandler(communication_ChartUploadProgressEvent);
            // Links the Communications new-id event to NewEMSChartPRID, which stores the id and
            // forwards it to this class's own NewEmsChartIdEvent.
            _communication.NewEmsChartIdEvent += new meldaRel.Communications.newEMSChartIDHandler(NewEMSChartPRID);
        }

        #endregion Constructors

        #region Event Handlers

        private void communication_ChartUploadProgressEvent(int status, string message)
        {
        }

        private void communication_NewEmsChartIdEvent(int id)
        {
        }

        private void communication_ConfigDownloadProgressEvent(int status, string message)
        {
        }
        /*Added New Prid in New DataAccess and if event is there then event is invoked*/
        private void NewEMSChartPRID(int prid)
        {
            // Stored first so NewPrid already holds the id when subscribers run; the
            // null-conditional call skips forwarding when nothing is subscribed.
            NewPrid = prid;
            NewEmsChartIdEvent?.Invoke(prid);
        }

        #endregion Event Handlers

        //executes a query and returns a dataset object
        public DataSet GetData(string query, List<DatabaseParam> lstdbparam)
        {
            // On success the DataSet holds one table per result set of the query; on any failure
            // the error is logged and null is returned instead of throwing.
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection conn = _connectionManager.OpenConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // A null list means the query runs with no parameters; each name must match a
                    // placeholder such as @PRID in the query text.
                    if (lstdbparam != null)
                    {
                        for (int i = 0; i < lstdbparam.Count; i++)
                        {

                            cmd.Parameters.Add(new SQLiteParameter(lstdbparam[i].ParameterName, lstdbparam[i].ParameterValue));
                        }
                    }
                    cmd.CommandText = query;
                    cmd.Connection = conn;

                    // The cast needs the connection manager to produce SQLite connections; any
                    // other provider raises an exception here, which the catch turns into a null
                    // result.
                    DbDataAdapter adapter = new SQLiteDataAdapter((SQLiteCommand)cmd);
                    adapter.Fill(ds);
                }
                return ds;
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "GetData", ex.ToString());
                return null;
            }
        }

        //delete data from tables
        public void DeleteData(string tableName, string whereClause)
        {
            // Both parts are inserted verbatim, so callers pass a complete condition;
            // DeleteChartForPRID passes "PRID =42" for table PR_MAIN, giving "DELETE FROM PR_MAIN
            // WHERE PRID =42".
            string query = "DELETE FROM " + tableName + " WHERE " + whereClause;
            try
            {
                using (DbConnection conn = _connectionManager.OpenConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "DeleteData", ex.ToString());
                throw ex;
            }
        }

        //method to delete a physical path of a file when needed
        public void DeleteFile(string FileNamePath)
        {
            try
            {
                // A path that does not exist, or a null path, makes File.Exists false, so nothing
                // is deleted and no exception is raised.
                if (File.Exists(FileNamePath))
                {
                    File.Delete(FileNamePath);
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "DeleteFile", ex.ToString());
                throw ex;
            }
        }

        //Methods to upload a chart from the App
        public ExceptionMessage UploadCharts(int ChartId, string DeviceId, string ServiceId, string Username, out string status)
        {
            // status stays empty when the connection cannot be opened; otherwise it gets exactly
            // one success or error sentence.
            status = string.Empty;
            string id;
            // These two calls sit outside the try, so a missing user or an undecodable stored
            // password ends the method without logging or touching the shared message.
            id = GetUserId(Username);
            _communication.VerifyUserAccount(Username, GetLoggedInDecryptedPassword(id));
            try
            {
                // When the connection does not open, nothing is uploaded or changed locally and
                // the method still returns with an empty CustomMessage.
                if (_communication.OpenConnection())
                {
                    // Reads ServiceId from the first row of the first table; when no DataSet comes
                    // back, CurrentServiceId keeps whatever value it held before.
                    DataSet dsSid = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("ServiceId"), null);
                    if (dsSid != null)
                    {
                        _communication.CurrentServiceId = Convert.ToInt32(dsSid.Tables[0].Rows[0]["ServiceId"]);
                    }
                    _communication.CurrentUserId = Convert.ToInt32(id);
                    // Marks the chart as a full upload (PARTIAL_CHART NULL) before sending it, so
                    // the uploaded data carries the full-upload state.
                    UpdateIsPartial(ChartId, "F");
                    _logservice.Info("EMSWindowsDataLayer", "UploadCharts", "Before Chart Device");
                    // After this call the Communications object exposes the server-assigned id in
                    // NewPrid; a value of zero or less means no id was generated.
                    _communication.UploadChart(ChartId, GlobalInfo.strDBPath);
                    _logservice.Info("EMSWindowsDataLayer", "UploadCharts", "After Chart Device");
                    _logservice.Info("EMSWindowsDataLayer", "UploadCharts", "Before New Chart Id Generation");
                    communication_NewEmsChartIdEvent(_communication.NewPrid);
                    _logservice.Info("EMSWindowsDataLayer", "UploadCharts", "After New Chart Id Generation");
                    // Example: local chart 42 receives 9001, so PR_MAIN row 42 gets EVTEZA_PRID
                    // 9001, charts with PARENT_PRID 42 are re-pointed to 9001, then every row with
                    // PRID 42 and its patient's rows are deleted.
                    if (_communication.NewPrid > 0)
                    {
                        UpdateEVTEZAPRID(_communication.NewPrid, ChartId);
                        UpdateParentPrid("PR_MAIN", _communication.NewPrid, ChartId);
                        // Runs after re-parenting, so child charts keep a link to the server id
                        // once the parent's local rows are gone.
                        DeleteChartForPRID(ChartId);
                        // Reset so a later upload that gets no new id is not taken as a success
                        // through this stale value.
                        _communication.NewPrid = 0;
                        status += "Chart # " + ChartId.ToString() + " has been deleted from local database after successful upload.";
                    }
                    else
                    {
                        status = status + "Error occurred while generating Chart # " + ChartId.ToString();
                    }
                }
                _objExceptionMessage.CustomMessage = string.Empty;
                return _objExceptionMessage;
            }
            catch (Exception ex)
            {
                // The message is left on the shared object before rethrowing, so a caller that
                // later reads it sees this error until a successful call clears it.
                _objExceptionMessage.CustomMessage = ex.Message;
                _logservice.Fatal("EMSWindowsDataLayer", "UploadCharts", ex.ToString());
                throw ex;
            }
        }

        //update of a chart when a partial upload is done
        public void UpdateIsPartial(int Prid, string UploadType)
        {
            string query = string.Empty;
            try
            {
                // "F" clears the partial flag and "P" sets it to 1; any other value leaves the
                // query empty.
                if (UploadType == "F") { query = "Update PR_MAIN set PARTIAL_CHART = NULL where PRID = " + Prid.ToString(); }
                else if (UploadType == "P") { query = "Update PR_MAIN set PARTIAL_CHART = 1 where PRID = " + Prid.ToString(); }
                using (DbConnection conn = _connectionManager.OpenConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "UpdateEMSCHARTSPRID", ex.ToString());
                throw ex;
            }
        }
        /*Added new method because when partial Upload fails we dont need to update IS_PARTIAL*/
        //update of a chart when a partial upload fails
        public void PartialUploadFails(int Prid, string UploadType)
        {
            string query = string.Empty;
            try
            {
                // Only "P" builds a query; it clears the flag that UpdateIsPartial set to 1 before
                // a partial upload that then failed.
                if (UploadType == "P") { query = "Update PR_MAIN set PARTIAL_CHART = NULL where PRID = " + Prid.ToString(); }
                using (DbConnection conn = _connectionManager.OpenConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "PartialUpload Fails", ex.ToString());
                throw ex;
            }
        }

        //insert the new obtained PRID from EMSCharts into the chart table as a reference to the uploaded charts
        public void UpdateEVTEZAPRID(int newprid, int prid)
        {
            try
            {
                // Records the server-assigned id on the local chart row without changing its PRID,
                // so the local chart can still be found by its old id.
                string query = "Update PR_MAIN set EVTEZA_PRID = " + newprid.ToString() + " where PRID = " + prid.ToString();

                using (DbConnection conn = _connectionManager.OpenConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "UpdateEMSCHARTSPRID", ex.ToString());
                throw ex;
            }
        }

        public void UpdateParentPrid(string tableName, int newParentPrid, int oldParentPrId)
        {
            try
            {
                // tableName is inserted verbatim; every row whose PARENT_PRID equals the old local
                // id is pointed at the new id, and rows with other parents are untouched.
                string query = "UPDATE " + tableName + " SET PARENT_PRID = " + newParentPrid.ToString() + " WHERE PARENT_PRID = " + oldParentPrId.ToString();
                using (DbConnection conn = _connectionManager.OpenConnection())
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "UpdateParentPrid", ex.ToString());
                throw ex;
            }
        }

        /*Delete Chart after successful upload: rows with the PRID in all tables and rows of its patient (PTID) in the patient tables*/
        public void DeleteChartForPRID(int prid)
        {
            // Patient tables keyed by PTID; they are cleared only when the chart's patient id can
            // be found.
            string[] ptidTables = new string[16]
            {
                "PT_MAIN",
                "PT_ADDR",
                "PT_DELIVERY_COMP",
                "PT_DELIVERY_PRESENTATION",
                "PT_EMPLOYER",
                "PT_IMMUNE",
                "PT_MATERNAL_DISEASE",
                "PT_MEDDETAILS",
                "PT_NAME",
                "PT_NEONATAL",
                "PT_NEO_APGAR",
                "PT_NEO_EYECARE",
                "PT_NEO_MEMBRANES",
                "PT_NEO_TOCOLYTICS",
                "PT_RELATIVES",
                "PT_SUBSCRIBE"
            };

            try
            {
                List<DatabaseParam> lstdbparam = new List<DatabaseParam>
                {
                    new DatabaseParam("@PRID", prid.ToString())
                };
                // ptid stays 0 when there is no DataSet, no row, or a value that does not parse,
                // and then the patient tables are skipped.
                DataSet dsPtid = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("PatientId"), lstdbparam);
                int ptid = 0;
                if (dsPtid != null && dsPtid.Tables[0].Rows.Count > 0)
                {
                    int.TryParse(dsPtid.Tables[0].Rows[0]["PTID"].ToString(), out ptid);
                }
                // Each row's tbl_name names one table; a table is cleaned only when its AllColumns
                // query result contains a PRID column.
                DataSet dsAllTables = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("AllTablesWithPRID"), null);
                if (dsAllTables != null)
                {
                    for (int i = 0; i < dsAllTables.Tables[0].Rows.Count; i++)
                    {
                        string strTname = dsAllTables.Tables[0].Rows[i]["tbl_name"].ToString();
                        // The AllColumns text is a format string with the table name at {0}; if
                        // that lookup gives no DataSet, the resulting exception is logged and
                        // rethrown by the catch below.
                        if (!_objcommon.GetData(string.Format(LookUpQuery.ResourceManager.GetString("AllColumns"), strTname), null).Tables[0].Columns.Contains("PRID")) continue;
                        // Each delete uses its own connection and no transaction wraps them, so an
                        // exception partway through leaves the tables already cleaned without the
                        // chart's rows.
                        DeleteData(strTname, "PRID =" + prid.ToString());
                    }
                }
                // Patient rows go after the PRID rows, using the PTID read before any deletion
                // began.
                if (ptid > 0)
                {
                    for (int j = 0; j < ptidTables.Length; j++)
                    {
                        string strptidTname = ptidTables[j];
                        DeleteData(strptidTname, "PTID =" + ptid.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "DeleteCharts", ex.ToString());
                throw ex;
            }
        }

        //Methods to partial upload a chart from the App
        public ExceptionMessage PartialUploadCharts(int ChartId, string DeviceId, string ServiceId, string Username, out string Status)
        {
            // Follows the same steps as UploadCharts, but on success it moves the chart's rows to
            // the new PRID instead of deleting them.
            Status = string.Empty;
            string id;
            id = GetUserId(Username);
            _communication.VerifyUserAccount(Username, GetLoggedInDecryptedPassword(id));
            try
            {
                if (_communication.OpenConnection())
                {
                    DataSet dsSid = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("ServiceId"), null);
                    if (dsSid != null)
                    {
                        _communication.CurrentServiceId = Convert.ToInt32(dsSid.Tables[0].Rows[0]["ServiceId"]);
                    }
                    _communication.CurrentUserId = Convert.ToInt32(id);
                    // Sets PARTIAL_CHART to 1 before the upload; the failure paths below clear it
                    // again for charts that never got a server id.
                    UpdateIsPartial(ChartId, "P");
                    _logservice.Info("EMSWindowsDataLayer", "PartialUploadCharts", "Partial_Chart column is updated to 1 in Sql Db for partial Upload and Null for Full upload");
                    _logservice.Info("EMSWindowsDataLayer", "PartialUploadCharts", "Before Chart Upload");
                    _communication.UploadChart(ChartId, GlobalInfo.strDBPath);
                    _logservice.Info("EMSWindowsDataLayer", "PartialUploadCharts", "After Chart Upload");
                    _logservice.Info("EMSWindowsDataLayer", "PartialUploadCharts", "Before New Chart Id Generation");
                    communication_NewEmsChartIdEvent(_communication.NewPrid);
                    _logservice.Info("EMSWindowsDataLayer", "PartialUploadCharts", "After New Chart Id Generation");
                    if (_communication.NewPrid > 0)
                    {
                        // The order matters: EVTEZA_PRID is written while the row still has the
                        // old PRID, because UpdateChartForPRID then changes that PRID and a later
                        // "where PRID = old" would match nothing.
                        UpdateEVTEZAPRID(_communication.NewPrid, ChartId);
                        UpdateParentPrid("PR_MAIN", _communication.NewPrid, ChartId);
                        // After this, the local chart is keyed by the server id, so chart 42 with
                        // new id 9001 is found as PRID 9001 from now on.
                        UpdateChartForPRID(_communication.NewPrid, ChartId);
                        /*Added to set newly generated PR ID- for Partial Chart Upload*/
                        _objExceptionMessage.NewPRID = Convert.ToString(_communication.NewPrid);
                        _communication.NewPrid = 0;
                        Status += "Chart # " + ChartId.ToString() + " has been uploaded successfully.";
                    }
                    else
                    {
                        Status = Status + "Error occurred while uploading Chart # " + Convert.ToString(ChartId);
                        /*Added For Partial Chart Upload Updataion*/
                        _communication.EmsChartsPrid = string.Empty;
                        _communication.EmsChartsPrid = GetEvteZaPrid(ChartId);
                        if (string.IsNullOrEmpty(_communication.EmsChartsPrid.ToSafeString()))
                        {
                            PartialUploadFails(ChartId, "P");
                        }
                        _logservice.Fatal("EMSWindowsDataLayer", "PartialUploadCharts", "Partial Upload Fails");

                    }
                }
                _objExceptionMessage.CustomMessage = string.Empty;
                return _objExceptionMessage;
            }
            catch (Exception ex)
            {
                // The same partial-flag check runs here; if it throws, that exception leaves the
                // catch in place of the upload's own error.
                _objExceptionMessage.Message = ex.Message;
                _objExceptionMessage.CustomMessage = ex.Message;
                /*Added For Partial Chart Upload Updateion in excepion also*/
                _communication.EmsChartsPrid = string.Empty;
                _communication.EmsChartsPrid = GetEvteZaPrid(ChartId);
                if (string.IsNullOrEmpty(_communication.EmsChartsPrid.ToSafeString()))
                {
                    PartialUploadFails(ChartId, "P");
                }
                _logservice.Fatal("EMSWindowsDataLayer", "PartialUploadCharts", ex.ToString());
                throw ex;
            }

        }

        /*Get EmsCharts Prid for respective Chart
        *  when EmsCharts Prid is blank we can say partial upload fails*/
        public string GetEvteZaPrid(int ChartId)
        {
            // Returns the chart's EVTEZA_PRID as text, or an empty string when no DataSet or row
            // comes back; callers treat empty as "no server id yet".
            List<DatabaseParam> lstdbparam = new List<DatabaseParam>
            {
                new DatabaseParam("@PRID", ChartId.ToString())
            };

            DataSet dsEmsPrid = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("Evtezaprid"), lstdbparam);
            string emschartsPrid = string.Empty;
            if (dsEmsPrid != null && dsEmsPrid.Tables[0].Rows.Count > 0)
            {
                emschartsPrid = dsEmsPrid.Tables[0].Rows[0]["EVTEZA_PRID"].ToSafeString();
            }
            return emschartsPrid;
        }

        //update PRID moving all the underlying tables to the new charts
        public void UpdateChartForPRID(int newPrid, int oldPrId)
        {
            // Unlike the other writers this has no try/catch, so a failure propagates unlogged,
            // and tables already updated keep the new PRID.
            DataSet dsAllTables = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("AllTablesWithPRID"), null);
            if (dsAllTables != null)
            {
                for (int i = 0; i < dsAllTables.Tables[0].Rows.Count; i++)
                {
                    string strTname = dsAllTables.Tables[0].Rows[i]["tbl_name"].ToString();
                    if (!_objcommon.GetData(string.Format(LookUpQuery.ResourceManager.GetString("AllColumns"), strTname), null).Tables[0].Columns.Contains("PRID")) continue;
                    // Example: newPrid 9001 and oldPrId 42 give "Update PR_MAIN set PRID = 9001
                    // where PRID = 42" for each table whose columns include PRID.
                    string query = "Update " + strTname + " set PRID = " + newPrid.ToString() + " where PRID = " + oldPrId.ToString();

                    using (DbConnection conn = _connectionManager.OpenConnection())
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        //method returns all the patients in the database
        public ExceptionMessage getAllPatients(string DeviceId, string ServiceId, out HubService objHubService, SendConfigDetails objSendConfigDetails)
        {
            try
            {
                // The out parameter is assigned first so every return path hands back a
                // HubService, even if its Response stays unset.
                objHubService = new HubService();
                DataSet ds = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("PatientDetails"), null);
                if (ds != null)
                {
                    // A DataSet with no tables matches neither branch and reaches the final return
                    // with Response unset and the shared message unchanged.
                    if (ds.Tables.Count > 0)
                    {
                        objHubService.Response = JsonConvert.SerializeObject(ds);
                        // Cuts the closing brace from the serialized DataSet and appends the
                        // config, so {"Table":[...]} becomes {"Table":[...], "Config":[{...}]}.
                        objHubService.Response = objHubService.Response.Remove(objHubService.Response.Length - 1, 1) + ", \"Config\":[" + JsonConvert.SerializeObject(objSendConfigDetails) + "]}";
                        /*Added to set Sucess Flags
                        * means request type as success*/
                        _objExceptionMessage.CustomMessage = string.Empty;
                        return _objExceptionMessage;
                    }
                }
                else
                {
                    // With no DataSet the response holds only the config array, and the NoPatients
                    // text goes into the shared message's Response.
                    objHubService.Response = "{\"Config\":[" + JsonConvert.SerializeObject(objSendConfigDetails) + "]}";
                    _objExceptionMessage.Response = Messages.ResourceManager.GetString("NoPatients");
                    /*Added to set Sucess Flags
                      * means request type as success*/
                    _objExceptionMessage.CustomMessage = string.Empty;
                    return _objExceptionMessage;
                }
            }

            catch (Exception ex)
            {
                _objExceptionMessage.CustomMessage = Messages.ResourceManager.GetString("PatientListError");
                _logservice.Fatal("EMSWindowsDataLayer", "getAllPatients", ex.ToString());
                throw ex;
            }
            return _objExceptionMessage;
        }

        //this method is only needed for developers, to know if service is running and running that is communicating to database properly and can fetch data
        public string IsWSCommunicatingWithDatabase()
        {
            try
            {
                // Gives "Yes" when the services table has at least one service_ID, "No" when the
                // count is zero, and an empty string when the query fails.
                return Convert.ToInt32(_objcommon.GetData("select count(service_ID) cnt from services", null).Tables[0].Rows[0][0]) > 0 ? "Yes" : "No";
            }
            catch (Exception exp)
            {
                _logservice.Fatal("frmMobileAdminComponentTest", "CheckServiceIDInDatabase", exp.ToString());
                return "";
            }
        }

        //returns the number of of charts on the device
        public ExceptionMessage NoOfChartsOnDevice(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                objHubService = new HubService();
                DataSet ds = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("NoOfCharts"), null);
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        // The count is the first cell of the first row of the first table; an
                        // empty table throws and the catch rethrows after filling the message.
                        objHubService.Response = ds.Tables[0].Rows[0][0].ToSafeString();
                        /*Added to set Sucess Flags
                        * means request type as success*/
                        _objExceptionMessage.CustomMessage = string.Empty;
                        return _objExceptionMessage;
                    }
                }
                else
                {
                    _objExceptionMessage.Response = Messages.ResourceManager.GetString("NoCharts");
                    /*Added to set Sucess Flags
                      * means request type as success*/
                    _objExceptionMessage.CustomMessage = string.Empty;
                    return _objExceptionMessage;
                }
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _objExceptionMessage.CustomMessage = Messages.ResourceManager.GetString("ChartListError");
                _objExceptionMessage.MethodName = "NoOfChartsPerDevice";
                _objExceptionMessage.ProjectName = "DataLayer";
                _logservice.Fatal("EMSWindowsDataLayer", "NoOfChartsPerDevice", ex.ToString());
                throw ex;
            }
            return _objExceptionMessage;
        }

        //returns the number of the currently active logins for that service Id
        public ExceptionMessage CurrentLogin(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                objHubService = new HubService();
                DataSet ds = _objcommon.GetData(LookUpQuery.ResourceManager.GetString("CurrentLoginWS"), null);
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        // Reads the login count the same way as NoOfChartsOnDevice, from the first
                        // cell of the first row.
                        objHubService.Response = ds.Tables[0].Rows[0][0].ToSafeString();
                        /*Added to set Sucess Flags
                        * means request type as success*/
                        _objExceptionMessage.CustomMessage = string.Empty;
                        return _objExceptionMessage;

                    }
                }
                else
                {
                    _objExceptionMessage.Response = Messages.ResourceManager.GetString("NoUsers");
                    /*Added to set Sucess Flags
                      * means request type as success*/
                    _objExceptionMessage.CustomMessage = string.Empty;
                    return _objExceptionMessage;
                }

            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _objExceptionMessage.CustomMessage = Messages.ResourceManager.GetString("CurrentLogInError");
                _objExceptionMessage.MethodName = "CurrentLogIn";
                _objExceptionMessage.ProjectName = "DataLayer";
                _logservice.Fatal("EMSWindowsDataLayer", "CurrentLogInPerDevice", ex.ToString());
                throw ex;
            }
            return _objExceptionMessage;
        }
        private string GetLoggedInDecryptedPassword(string id)
        {
            tripleDES tripleDes = new tripleDES();
            // The stored password is Base64 text of triple-DES ciphertext: it is decoded to bytes,
            // then decrypted to the plain password; an empty or non-numeric id throws at
            // Convert.ToDecimal.
            byte[] EncryptPwd = Convert.FromBase64String(_database.GetSecurePassword(Convert.ToDecimal(id)));
            return tripleDes.Decrypt(EncryptPwd);
        }

        private string GetLoggedInUserName(string id)
        {
            // Reads the username stored for the given numeric user id.
            return _database.GetUsername(Convert.ToDecimal(id));
        }

        private string GetUserId(string username)
        {
            // The username is bound as a parameter, and a null username is sent as an empty
            // string.
            string query = "SELECT USER_ID FROM USERS WHERE USERNAME = @USERNAME";
            using (DbConnection conn = _connectionManager.OpenConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.Parameters.Add(new SQLiteParameter("@USERNAME", username ?? string.Empty));
                // ExecuteScalar returns the USER_ID from the first matching row, or null when no
                // user matches, and that result is converted to a string by ToSafeString.
                return cmd.ExecuteScalar().ToSafeString();
            }
        }
    }
}
