/*
 * Answers hub commands about the device and keeps their bookkeeping in the local SQLite database.
 * SQL text comes from the LookUpQuery resources by key. Reads run through the injected ICommonCRUD
 * and writes through the IConnectionManager. Most public methods return an ExceptionMessage whose
 * Status and CustomMessage give the outcome, with data in an out HubService; caught errors go
 * through Failed, which fills the message and logs it. Single gives null when the database file is
 * missing, while Rows and Execute throw. Replies the hub could not take are saved by
 * InsertConnFailureData and handed back once by GetCommandsonReconnect.
 */
using EMSWindowsCommon;
using EMSWindowsCommon.Log;
using EMSWindowsPropertyLayer;
using evteZaWindows.Framework.Data.Sqlite;
using MDTComm;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Singleton = EMSWindowsCommon.Log4Net.Singleton;

namespace EMSWindowsDataAccess
{
    /// <summary>
    /// Device settings and hub-command bookkeeping over the local database, the service's
    /// appSettings and the files beside the service.
    /// </summary>
    public class DALSettings : ISettingsDataAccessLayer
    {
        /// <summary>
        /// Used for every date this class writes or returns; invariant culture keeps the text the
        /// same on any regional setting.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Upper-case command names whose saved reply GetCommandsonReconnect forces to "True" or
        /// "False" text.
        /// </summary>
        private static readonly string[] BooleanReplies = { "FINDANDKILLPROCESS", "SHUTDOWNAPPALERT", "DELETEDATABASE", "REINSTALLDATABASE", "UNINSTALLAPPLICATION" };

        private readonly ICommonCRUD _objcommon;
        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Taken from Singleton, so all DALSettings instances write through the same logger.
        /// </summary>
        private readonly Singleton _logservice = Singleton.GetObject(typeof(DALSettings));

        public DALSettings(IConnectionManager connectionManager, ICommonCRUD commonCRUD)
        {
            // Both dependencies are required; a null one fails here rather than at the first
            // query.
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            _objcommon = commonCRUD ?? throw new ArgumentNullException(nameof(commonCRUD));
        }

        /// <summary>The database file the connection manager opens (appSetting DatabasePath otherwise).</summary>
        private string DatabasePath
        {
            get
            {
                // For any other connection manager the cast gives null and the appSetting path is
                // used; every file-existence check in this class uses this path.
                ConnectionManagerSQLite sqlite = _connectionManager as ConnectionManagerSQLite;
                return sqlite != null ? sqlite.Configuration.Path : ConfigurationManager.AppSettings.Get("DatabasePath");
            }
        }

        #region Helpers

        private static string Query(string key)
        {
            // Each key names a resource string holding SQL text.
            return LookUpQuery.ResourceManager.GetString(key);
        }

        private static List<DatabaseParam> Params(params string[] nameValues)
        {
            // Arguments alternate name and value: Params("@A", "1", "@B", "2") gives two
            // parameters. Values are text, so callers convert numbers with ToString.
            List<DatabaseParam> lstdbparam = new List<DatabaseParam>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                lstdbparam.Add(new DatabaseParam(nameValues[i], nameValues[i + 1]));
            }
            return lstdbparam;
        }

        /// <summary>Opening a missing database would create an empty one, so queries need the file.</summary>
        private void ThrowIfNoDatabase()
        {
            if (!File.Exists(DatabasePath))
                throw new FileNotFoundException("Database file is not found.", DatabasePath);
        }

        private object Single(string key, List<DatabaseParam> lstdbparam)
        {
            // Returns null instead of throwing when the file is missing; callers turn that null
            // into "" or 0 through ToSafeString and IntValue.
            return File.Exists(DatabasePath) ? _objcommon.GetSingleRow(Query(key), lstdbparam) : null;
        }

        private DataTable Rows(string key, List<DatabaseParam> lstdbparam)
        {
            ThrowIfNoDatabase();
            // Only the first table of the returned data set is used.
            return _objcommon.GetData(Query(key), lstdbparam).Tables[0];
        }

        private int Execute(string key, List<DatabaseParam> lstdbparam)
        {
            ThrowIfNoDatabase();
            // Opens a new connection for each statement and disposes it afterwards. The returned
            // count of changed rows lets UpdateMobileDbInfo choose between update and insert.
            using (DbConnection conn = _connectionManager.OpenConnection())
            using (DbCommand cmd = _connectionManager.CreateCommand(conn))
            {
                cmd.CommandText = Query(key);
                foreach (DatabaseParam param in lstdbparam)
                {
                    _connectionManager.AddParameter(cmd, param.ParameterName, param.ParameterValue);
                }
                return cmd.ExecuteNonQuery();
            }
        }

        private static string DateText(object value)
        {
            // A DateTime at 9:05 pm formats its time as "21:05:00"; any other value passes through
            // ToSafeString, so DBNull and null give "".
            if (value is DateTime)
                return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            return value.ToSafeString();
        }

        private static DateTimeOffset? DateValue(object value)
        {
            DateTimeOffset parsed;
            // A DateTime takes the local offset unless its Kind is Utc.
            if (value is DateTime)
                return new DateTimeOffset((DateTime)value);
            // Text without an offset is read as local time. DBNull, empty or unparsable text gives
            // null, which the filters in GetUserDetails use to skip a row.
            return DateTimeOffset.TryParse(value.ToSafeString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed) ? parsed : (DateTimeOffset?)null;
        }

        private static int? IntValue(object value)
        {
            int parsed;
            // "1" gives 1, while DBNull, "" or "1.5" give null.
            return int.TryParse(value.ToSafeString(), out parsed) ? parsed : (int?)null;
        }

        private ExceptionMessage Failed(ExceptionMessage objExceptionMessage, string method, string messageKey, Exception ex)
        {
            objExceptionMessage.Status = false;
            objExceptionMessage.Message = ex.Message;
            objExceptionMessage.StackTrace = ex.StackTrace;
            objExceptionMessage.MethodName = method;
            objExceptionMessage.ProjectName = "DataLayer";
            // The resource text is formatted with the exception message as both {0} and {1}.
            objExceptionMessage.CustomMessage = string.Format(Messages.ResourceManager.GetString(messageKey), ex.Message, ex.Message);
            // The log line names the project "EMSWindowsDataLayer" and holds the full exception
            // text, while the returned message says "DataLayer".
            _logservice.Fatal("EMSWindowsDataLayer", method, ex.ToString());
            return objExceptionMessage;
        }

        private static Process[] MobileAppProcesses()
        {
            string name = ConfigurationManager.AppSettings.Get("Process");
            // Process names here have no ".exe". A missing or empty setting gives an empty array,
            // so callers see "not running" instead of a lookup by empty name.
            return string.IsNullOrEmpty(name) ? new Process[0] : Process.GetProcessesByName(name);
        }

        /// <summary>Log files of the service's logger and the database file, by name.</summary>
        private Dictionary<string, string> LogAndDbFiles()
        {
            // Keys ignore case so a requested name matches in any case. The database is added
            // last, so if its name equals a log file's name, the database path replaces that
            // entry.
            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(LogFiles.Folder))
            {
                foreach (string file in Directory.GetFiles(LogFiles.Folder))
                {
                    files[Path.GetFileName(file)] = file;
                }
            }
            if (File.Exists(DatabasePath))
            {
                files[Path.GetFileName(DatabasePath)] = DatabasePath;
            }
            return files;
        }

        private void InsertRequest(string DeviceId, string ServiceId, string GUID, string UserName, string action, string actionDesc, int responded)
        {
            // Two statements keyed by the GUID: the first records who sent the request, the second
            // stores its action and its responded flag. appSetting SignalRHubPath is passed as
            // @BloodBankAddress.
            Execute("InsertNotificationRequest", Params("@DEVICEID", DeviceId, "@SERVICEID", ServiceId, "@GUID", GUID, "@UserName", UserName,
                "@BloodBankAddress", ConfigurationManager.AppSettings.Get("SignalRHubPath")));
            // responded is 1 for commands the service answers itself and 0 for requests that wait
            // on the mobile application.
            Execute("UpdateNotificationAction", Params("@ACTION", action, "@ACTIONDESC", actionDesc, "@RESPONDED", responded.ToString(), "@GUID", GUID));
        }

        #endregion Helpers

        #region Ids

        public string GetDeviceId()
        {
            // "" when the file is missing, the value is absent or it is DBNull.
            return Single("DeviceId", null).ToSafeString();
        }

        public string GetServiceId()
        {
            return Single("ServiceId", null).ToSafeString();
        }

        /// <summary>The database's device id while the database file exists, else appSetting DeviceId.</summary>
        public string GetDeviceIddbOrCnfg()
        {
            string deviceId = File.Exists(DatabasePath) ? GetDeviceId() : string.Empty;
            // A database value of "" also falls back to the appSetting; a missing appSetting gives
            // "".
            return deviceId.Length > 0 ? deviceId : ConfigurationManager.AppSettings.Get("DeviceId").ToSafeString();
        }

        /// <summary>The database's service id while the database file exists, else appSetting ServiceId.</summary>
        public string GetServiceIddbOrCnfg()
        {
            string serviceId = File.Exists(DatabasePath) ? GetServiceId() : string.Empty;
            return serviceId.Length > 0 ? serviceId : ConfigurationManager.AppSettings.Get("ServiceId").ToSafeString();
        }

        public int GetUserId(string username)
        {
            // 0 when there is no file, no such user or a non-numeric id.
            return IntValue(Single("GetUserId", Params("@USERNAME", username))) ?? 0;
        }

        #endregion Ids

        #region Users

        public bool CheckLoggedInUser()
        {
            try
            {
                // The && skips Rows when the file is missing, so a missing database gives false
                // rather than an exception. Other errors are logged and thrown again.
                return File.Exists(DatabasePath) && Rows("CheckLoggedInUser", null).Rows.Count > 0;
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "CheckLoggedInUser", ex.ToString());
                throw;
            }
        }

        /// <summary>Last login and logout (date and user) and the user now logged in (0 when none).</summary>
        public ExceptionMessage GetUserDetails(out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService();
            try
            {
                // Materialised once so that the three selections below scan the same rows.
                DataRow[] users = Rows("GetUserDetails", null).Rows.Cast<DataRow>().ToArray();
                // Rows whose LOGIN_DATE cannot be parsed are ignored. OrderBy is stable, so among
                // equal dates the later row in the table wins. The login and logout rows are
                // chosen separately and can belong to different users.
                DataRow lastLogin = users.Where(r => DateValue(r["LOGIN_DATE"]) != null).OrderBy(r => DateValue(r["LOGIN_DATE"])).LastOrDefault();
                DataRow lastLogout = users.Where(r => DateValue(r["LOGOUT_DATE"]) != null).OrderBy(r => DateValue(r["LOGOUT_DATE"])).LastOrDefault();
                // The first row whose LOGGEDIN parses to 1 is taken as the current user.
                DataRow current = users.FirstOrDefault(r => IntValue(r["LOGGEDIN"]) == 1);

                // A non-numeric USER_ID gives 0, the same as no user logged in.
                objHubService.GetCurrLoginUserId = current == null ? 0 : IntValue(current["USER_ID"]) ?? 0;
                if (lastLogin != null)
                {
                    objHubService.GetLastLogInDate = DateText(lastLogin["LOGIN_DATE"]);
                    objHubService.GetLoginUsername = lastLogin["USERNAME"].ToSafeString();
                    objHubService.GetLoginDate = objHubService.GetLastLogInDate;
                }
                if (lastLogout != null)
                {
                    objHubService.GetLastLogoutDate = DateText(lastLogout["LOGOUT_DATE"]);
                    objHubService.GetLastLogoutUserId = lastLogout["USER_ID"].ToSafeString();
                    objHubService.GetLogoutUsername = lastLogout["USERNAME"].ToSafeString();
                    objHubService.GetLogoutDate = objHubService.GetLastLogoutDate;
                }
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "GetUserDetails", "LoggedInUserError", ex);
            }
        }

        /// <summary>Response: JSON of the last login and logout user names and dates.</summary>
        public ExceptionMessage GetLoggedInUserDetails(string DeviceId, string ServiceId, out HubService objHubService)
        {
            // GetUserDetails creates the HubService before its try block, so it is never null
            // here, even after a failure.
            ExceptionMessage objExceptionMessage = GetUserDetails(out objHubService);
            objHubService.DeviceId = DeviceId;
            objHubService.ServiceId = ServiceId;
            // JSON names are the HubService property names, e.g.
            // {"GetLoginUsername":…,"GetLoginDate":…}; unset values serialise as null.
            objHubService.Response = JsonConvert.SerializeObject(new
            {
                objHubService.GetLoginUsername,
                objHubService.GetLoginDate,
                objHubService.GetLogoutUsername,
                objHubService.GetLogoutDate
            });
            // After a failure CustomMessage holds the formatted error, so UserNotLoggedIn is added
            // only after a successful read that found no logged-in user.
            if (objExceptionMessage.CustomMessage == string.Empty && objHubService.GetCurrLoginUserId == 0)
            {
                objExceptionMessage.Response = Messages.ResourceManager.GetString("UserNotLoggedIn");
            }
            return objExceptionMessage;
        }

        /// <summary>Snapshot of every user's login state; an empty list when it cannot be read.</summary>
        public void GetUserLoginDetails(out List<SynUsersDetails> objSynUsersDetails)
        {
            objSynUsersDetails = new List<SynUsersDetails>();
            try
            {
                // Errors are logged, not thrown. A missing file leaves the list empty, and rows
                // added before an error stay in it.
                foreach (DataRow row in Rows("GetUserLoginDetails", null).Rows)
                {
                    objSynUsersDetails.Add(new SynUsersDetails
                    {
                        USER_ID = IntValue(row["USER_ID"]),
                        LOGIN_DATE = DateValue(row["LOGIN_DATE"]),
                        LOGOUT_DATE = DateValue(row["LOGOUT_DATE"]),
                        LOGGED_IN = IntValue(row["LOGGEDIN"])
                    });
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "GetUserLoginDetails", ex.ToString());
            }
        }

        /// <summary>Restores the login state taken by GetUserLoginDetails.</summary>
        public void WriteUserLoginDetails(List<SynUsersDetails> objSynUsersDetails)
        {
            try
            {
                // A null list acts as empty, and entries without USER_ID are skipped.
                foreach (SynUsersDetails user in (objSynUsersDetails ?? new List<SynUsersDetails>()).Where(u => u.USER_ID.HasValue))
                {
                    // One statement per user; an error stops the loop, leaves earlier writes in
                    // place, and is thrown again after logging.
                    Execute("WriteUserLoginDetails", Params(
                        "@LOGIN_DATE", user.LOGIN_DATE?.LocalDateTime.ToString(DateFormat, CultureInfo.InvariantCulture),
                        "@LOGOUT_DATE", user.LOGOUT_DATE?.LocalDateTime.ToString(DateFormat, CultureInfo.InvariantCulture),
                        "@LOGGEDIN", user.LOGGED_IN?.ToString(),
                        "@USER_ID", user.USER_ID.ToString()));
                }
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "WriteUserLoginDetails", ex.ToString());
                throw;
            }
        }

        #endregion Users

        #region Hub commands

        /// <summary>
        /// 0 when the command (by GUID) is new: it is recorded as answered; 1 when it was answered
        /// before.
        /// </summary>
        public short CheckServiceCommandResponded(HubService objHubService)
        {
            try
            {
                // An empty GUID gives 0 and records nothing, so such a command counts as new every
                // time.
                if (string.IsNullOrEmpty(objHubService.GUID))
                    return 0;
                // Only a count of exactly 1 means answered. With no database file Single gives
                // null, and InsertRequest below then throws FileNotFoundException, which is logged
                // and thrown again.
                if (IntValue(Single("CheckCommandRespondedByGuid", Params("@GUID", objHubService.GUID))) == 1)
                    return 1;
                // Recording it as responded makes a second arrival of the same GUID return 1. The
                // method name becomes the action and InputParam its description.
                InsertRequest(objHubService.DeviceId, objHubService.ServiceId, objHubService.GUID, objHubService.UserName, objHubService.MethodName, objHubService.InputParam, 1);
                return 0;
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "CheckServiceCommandResponded", ex.ToString());
                throw;
            }
        }

        /// <summary>Number of requests recorded under the command's GUID.</summary>
        public short CheckServiceCommandExists(HubService objHubService)
        {
            // A null or non-numeric result counts as 0.
            return Convert.ToInt16(IntValue(Single("CheckServiceCommandExistsByGuid", Params("@GUID", objHubService.GUID))) ?? 0);
        }

        public void DeleteCommandsonReconnect(HubService objHubService)
        {
            try
            {
                // An empty list rather than null, because Execute loops over the parameters.
                Execute("DeleteServiceCommands", new List<DatabaseParam>());
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "DeleteCommandsonReconnect", ex.ToString());
                throw;
            }
        }

        /// <summary>Saves the reply to a command once, to be sent again when the hub is back.</summary>
        public void InsertConnFailureData(HubService objHubService)
        {
            try
            {
                // Replies without a method name are not saved.
                if (string.IsNullOrEmpty(objHubService.MethodName))
                    return;
                // Only one saved reply per GUID: later calls with the same GUID are ignored. With
                // no file, Single gives null, the test fails, and Execute throws.
                if (IntValue(Single("ConnFailureDataExists", Params("@COMMANDID", objHubService.GUID))) > 0)
                    return;
                // The whole HubService is stored as JSON, and GetCommandsonReconnect reads it back
                // from MESSAGE.
                Execute("INSERTCONNFAILUREPARAM", Params("@DEVICEID", objHubService.DeviceId, "@SERVICEID", objHubService.ServiceId,
                    "@COMMANDID", objHubService.GUID, "@MESSAGE", JsonConvert.SerializeObject(objHubService)));
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "InsertConnFailureData", ex.ToString());
                throw;
            }
        }

        /// <summary>The saved replies not yet sent; each is handed out once.</summary>
        public ExceptionMessage GetCommandsonReconnect(out List<HubService> objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new List<HubService>();
            try
            {
                // A missing file throws from Rows and ends in Failed, with an empty list.
                foreach (DataRow row in Rows("GetConnFailureData", null).Rows)
                {
                    // JSON that fails to parse throws before the row is marked, ends the call in
                    // Failed, and keeps the replies already added.
                    HubService saved = JsonConvert.DeserializeObject<HubService>(row["MESSAGE"].ToSafeString());
                    // Marked sent before the null check, so an empty message is dropped and not
                    // handed out again.
                    Execute("MarkConnFailureDataSent", Params("@ID", row["ID"].ToSafeString()));
                    if (saved == null)
                        continue;
                    bool reply;
                    // Names compare in upper case, and a null name gives "". For example, a saved
                    // DeleteDatabase reply with Response "" and Status false gets "False", while a
                    // Response already "True" is kept.
                    if (BooleanReplies.Contains(saved.MethodName.ToSafeUpperString()) && !bool.TryParse(saved.Response, out reply))
                        saved.Response = saved.Status.ToString();
                    saved.Response = saved.Response ?? string.Empty;
                    // A missing InputParam becomes "DeviceId,ServiceId", e.g. "D1,S1".
                    saved.InputParam = saved.InputParam ?? saved.DeviceId + "," + saved.ServiceId;
                    objHubService.Add(saved);
                }
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "GetCommandsonReconnect", "FetchServiceCommandsError", ex);
            }
        }

        #endregion Hub commands

        #region Mobile application notifications

        /// <summary>Records a request for the mobile application; isProcessRunning tells whether it runs.</summary>
        public ExceptionMessage MobileNotificationAlert(string DeviceId, string ServiceId, string GUID, string UserName, string reqaction, string reqactiondesc, out bool isProcessRunning)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            // Checked before the try block, so isProcessRunning and IsProcessRunning are set even
            // when recording fails.
            isProcessRunning = MobileAppProcesses().Length > 0;
            objExceptionMessage.IsProcessRunning = isProcessRunning;
            try
            {
                // Recorded with responded 0, so it waits for the mobile application's answer,
                // which ReadNotificationResponse reads later.
                InsertRequest(DeviceId, ServiceId, GUID, UserName, reqaction, reqactiondesc, 0);
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "MobileNotificationAlert", "InsertShutdownRequest", ex);
            }
        }

        /// <summary>
        /// The latest unread answer of the mobile application to a request of action reqaction;
        /// Response is "" when there is none.
        /// </summary>
        public ExceptionMessage ReadNotificationResponse(out NotificationResponse objnotifyresp, string reqaction)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objnotifyresp = new NotificationResponse { Response = string.Empty, ResponseDesc = string.Empty, Request = string.Empty, RequestDesc = string.Empty, UserName = string.Empty, GUID = string.Empty };
            try
            {
                // Only the first row is used, so which answer counts as the latest depends on the
                // query's order. A missing file ends in Failed with every field left "".
                DataTable responses = Rows("ReadNotificationResponseByAction", Params("@ACTION", reqaction));
                if (responses.Rows.Count > 0)
                {
                    DataRow row = responses.Rows[0];
                    objnotifyresp.GUID = row["GUID"].ToSafeString();
                    objnotifyresp.UserName = row["USERNAME"].ToSafeString();
                    objnotifyresp.Request = row["REQACTION"].ToSafeString();
                    objnotifyresp.RequestDesc = row["REQUESTDESC"].ToSafeString();
                    objnotifyresp.Response = row["RESPONSE"].ToSafeString();
                    objnotifyresp.ResponseDesc = row["REQACTIONDESC"].ToSafeString();
                }
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "ReadNotificationResponse", "FetchShutdownResponse", ex);
            }
        }

        /// <summary>Marks the answered requests of action reqaction as read.</summary>
        public ExceptionMessage UpdateNotificationResponse(string reqaction)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            try
            {
                // Runs the same query as ReadNotificationResponse, so calling it after a read
                // marks the answers that read could return. Each one is marked by GUID with
                // NOTIFICATIONSTATUS "1".
                foreach (DataRow row in Rows("ReadNotificationResponseByAction", Params("@ACTION", reqaction)).Rows)
                {
                    Execute("UpdateNotificationResponse", Params("@NOTIFICATIONSTATUS", "1", "@GUID", row["GUID"].ToSafeString()));
                }
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "UpdateNotificationResponse", "UpdateShutdownResponse", ex);
            }
        }

        #endregion Mobile application notifications

        #region Patients

        /// <summary>The patient id of the chart when its patient is in the database, else 0.</summary>
        public long GetPatientIdForAssignRoom(long PatientId)
        {
            // Rows throws for a missing file, and nothing here catches it, so the exception
            // reaches the caller.
            DataTable patients = Rows("PatientIdForAssignRoom", Params("@PRID", PatientId.ToString()));
            return patients.Rows.Count > 0 ? Convert.ToInt64(patients.Rows[0]["PATIENTID"]) : 0;
        }

        public string GetPatientName(string PRID)
        {
            // "" when there is no file, no row or a DBNull name.
            return Single("GetPatientName", Params("@PRID", PRID)).ToSafeString();
        }

        public List<Patient> ReadERChatMsgCount(long prid)
        {
            // Only the first row is read; an empty result throws from Rows[0], as does a missing
            // file from Rows.
            DataRow counts = Rows("ERChatMsgCount", Params("@PRID", prid.ToString())).Rows[0];
            return new List<Patient>
            {
                new Patient
                {
                    ID = prid,
                    MessageCount = IntValue(counts["MessageCount"]),
                    UnreadMobileMessageCount = IntValue(counts["UnreadMobileMessageCount"])
                }
            };
        }

        #endregion Patients

        #region Code table sync

        /// <summary>Time of the last code-table sync (invariant text); the minimum date before the first.</summary>
        public string GetLastDbUpdateDate()
        {
            DateTime lastUpdate;
            // A DateTime column value is turned into DateFormat text, text is kept as is, and the
            // null from a missing file becomes "".
            string stored = DateText(Single("LastUpdateSyncDate", null));
            // Empty or unparsable text falls back to DateTime.MinValue, formatted the same way, so
            // callers always get DateFormat text.
            if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out lastUpdate))
                lastUpdate = DateTime.MinValue;
            return lastUpdate.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Records now as the time of the last code-table sync.</summary>
        public void UpdateMobileDbInfo()
        {
            try
            {
                // One timestamp is shared by both tables.
                List<DatabaseParam> lstdbparam = Params("@UPDATEDATETIME", DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
                // Update first and insert only when no row changed; on a new database the update
                // changes 0 rows, so the insert runs.
                if (Execute("UpdateMobileInfo_db", lstdbparam) == 0)
                    Execute("InsertMobileInfo_db", lstdbparam);
                if (Execute("UpdateLastSyncDate", lstdbparam) == 0)
                    Execute("InsertLastSyncDate", lstdbparam);
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsDataLayer", "UpdateMobileDbInfo", ex.ToString());
                throw;
            }
        }

        #endregion Code table sync

        #region Files

        /// <summary>Response: JSON list (name, date, version) of the files in the database's folder.</summary>
        public ExceptionMessage GetListofFiles(string DeviceId, string ServiceId, out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService { DeviceId = DeviceId, ServiceId = ServiceId };
            try
            {
                // GetFullPath resolves a relative path against the current directory; the folder
                // is listed even when the database file itself is missing.
                string folder = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
                if (!Directory.Exists(folder))
                {
                    // Status is not set on this path; CustomMessage carries FilesNotFound.
                    objHubService.Response = string.Empty;
                    objExceptionMessage.CustomMessage = Messages.ResourceManager.GetString("FilesNotFound");
                    return objExceptionMessage;
                }
                // Sorted by full path with the default string comparison. Files without a version
                // resource give "". Any unreadable file fails the whole list, and Response is then
                // "".
                objHubService.Response = JsonConvert.SerializeObject(Directory.GetFiles(folder).OrderBy(f => f).Select(f => new AllFilesOnDisk
                {
                    FileName = Path.GetFileName(f),
                    Date = File.GetLastWriteTime(f).ToString(DateFormat, CultureInfo.InvariantCulture),
                    Version = FileVersionInfo.GetVersionInfo(f).FileVersion ?? string.Empty
                }).ToList());
                objHubService.Status = true;
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                objHubService.Response = string.Empty;
                return Failed(objExceptionMessage, "GetListofFiles", "PhysicalFilesError", ex);
            }
        }

        /// <summary>FileNByteList: the names (no data) of the log files and the database file.</summary>
        public ExceptionMessage GetLogDbFilename(out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            // The list is created before the try block, so it exists even on failure.
            objHubService = new HubService { FileNByteList = new FilesList { FileInformation = new List<FileInformation>() } };
            try
            {
                // Names only, with Data left unset; SendLogDbFiles then fetches one file by name.
                objHubService.FileNByteList.FileInformation.AddRange(LogAndDbFiles().Keys.OrderBy(n => n).Select(n => new FileInformation { Name = n }));
                objHubService.Status = true;
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "GetLogDbFilename", "RemoteDbFilesError", ex);
            }
        }

        /// <summary>FileNByteList: the named log or database file with its bytes.</summary>
        public ExceptionMessage SendLogDbFiles(string DeviceId, string ServiceId, string fileName, out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService { DeviceId = DeviceId, ServiceId = ServiceId, FileNByteList = new FilesList { FileInformation = new List<FileInformation>() } };
            try
            {
                string path;
                // Only names from LogAndDbFiles are served, so a path or an unknown name gets
                // FilesNotFound. The lookup ignores case, so "emswindows.log" matches
                // "EMSWindows.log".
                if (fileName == null || !LogAndDbFiles().TryGetValue(fileName, out path))
                {
                    objExceptionMessage.CustomMessage = Messages.ResourceManager.GetString("FilesNotFound");
                    return objExceptionMessage;
                }
                // ReadWrite and Delete sharing let the file be read while the logger or database
                // still has it open. The whole file is copied into memory.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (MemoryStream data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    objHubService.FileNByteList.FileInformation.Add(new FileInformation { Name = Path.GetFileName(path), Data = data.ToArray() });
                }
                objHubService.Status = true;
                objExceptionMessage.Status = true;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "SendLogDbFiles", "RemoteDbFilesError", ex);
            }
        }

        /// <summary>Deletes the database file; Status tells whether it is gone.</summary>
        public ExceptionMessage DeleteDatabase(string DeviceId, out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService { DeviceId = DeviceId };
            try
            {
                if (!File.Exists(DatabasePath))
                {
                    // Status is not set when there is nothing to delete.
                    objExceptionMessage.CustomMessage = Messages.ResourceManager.GetString("FilesNotFound");
                    return objExceptionMessage;
                }
                // Pooled SQLite connections can keep the file open; clearing them first lets the
                // delete go through.
                SQLiteConnection.ClearAllPools();
                File.Delete(DatabasePath);
                // Status comes from checking again, not from assuming that Delete worked.
                objHubService.Status = !File.Exists(DatabasePath);
                objHubService.Response = objHubService.Status.ToString();
                objExceptionMessage.Status = objHubService.Status;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "DeleteDatabase", "DeleteDatabaseError", ex);
            }
        }

        /// <summary>
        /// Deletes the database and creates it again from the mobile server, signed in as UserName
        /// (password from the old database) for the service of the old database or the config.
        /// </summary>
        public ExceptionMessage ReinstallDatabase(string UserName, string DeviceId, string ServiceId, out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService { DeviceId = DeviceId, ServiceId = ServiceId, UserName = UserName };
            try
            {
                // Read before anything is deleted, because the id may come from the old database.
                // An empty or non-numeric id throws FormatException and ends in Failed with the
                // database untouched.
                int serviceId = Convert.ToInt32(GetServiceIddbOrCnfg());
                string userId = string.Empty;
                string password = null;
                if (File.Exists(DatabasePath))
                {
                    // The user id and stored password are read from the old database before it is
                    // deleted. The password is decoded from base64 and decrypted. An unknown user
                    // leaves the password null, and the database is still deleted.
                    userId = Single("GetUserIdByName", Params("@USERNAME", UserName)).ToSafeString();
                    if (userId.Length > 0)
                        password = new tripleDES().Decrypt(Convert.FromBase64String(new MobileDatabaseSQLite(_connectionManager).GetSecurePassword(Convert.ToDecimal(userId))));
                    SQLiteConnection.ClearAllPools();
                    File.Delete(DatabasePath);
                }

                // The Communications object from GetInstanceOfEmsCommunication is given this
                // class's connection manager before use.
                Communications communication = Communications.GetInstanceOfEmsCommunication;
                communication.ConnectionManager = _connectionManager;
                // The account is verified only when a password was found.
                if (password != null)
                    communication.VerifyUserAccount(UserName, password);
                // A failed connection throws the object's ConnectionException, or
                // InvalidOperationException when that is null. Either ends in Failed after the old
                // database is already gone.
                if (!communication.OpenConnection())
                    throw communication.ConnectionException ?? new InvalidOperationException("No connection to the mobile server.");
                // The service id, and the user id when found, are set before the database is
                // created at the same path.
                communication.CurrentServiceId = serviceId;
                if (userId.Length > 0)
                    communication.CurrentUserId = Convert.ToInt32(userId);

                objHubService.Status = communication.CreateDatabase(DatabasePath);
                objHubService.Response = objHubService.Status.ToString();
                objExceptionMessage.Status = objHubService.Status;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "ReinstallDatabase", "ReinstallDatabaseError", ex);
            }
        }

        #endregion Files

        #region Mobile application process

        /// <summary>Kills the mobile application (appSetting Process); Status tells whether one ran.</summary>
        public ExceptionMessage FindAndKillProcess(string DeviceId, string ServiceId, out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService { DeviceId = DeviceId, ServiceId = ServiceId };
            try
            {
                Process[] processes = MobileAppProcesses();
                foreach (Process process in processes)
                {
                    // Each Kill is followed by a wait of up to 10000 ms. An exception from either
                    // ends the loop and goes to Failed, and processes already killed stay killed.
                    process.Kill();
                    process.WaitForExit(10000);
                }
                // True when at least one process was found; exit is not confirmed for every
                // process.
                objHubService.Status = processes.Length > 0;
                objHubService.Response = objHubService.Status.ToString();
                if (!objHubService.Status)
                    objExceptionMessage.Response = Messages.ResourceManager.GetString("ApplicationNotRunning");
                objExceptionMessage.Status = objHubService.Status;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "FindAndKillProcess", "AppShutdownError", ex);
            }
        }

        /// <summary>
        /// Starts the uninstall command (UninstallString) of the Windows Installer product under
        /// HKLM\{appSetting GetUnInstallPath} that is installed in the mobile application's folder.
        /// </summary>
        public ExceptionMessage UnInstallApplication(string DeviceId, string ServiceId, out HubService objHubService)
        {
            ExceptionMessage objExceptionMessage = new ExceptionMessage();
            objHubService = new HubService { DeviceId = DeviceId, ServiceId = ServiceId };
            try
            {
                // An empty folder leaves products null, so no product is checked, the command
                // stays empty, and the call ends in Failed.
                string installFolder = CommonGlobalInfo.GetInstallPathMobileApp();
                string command = string.Empty;
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey products = installFolder.Length == 0 ? null : machine.OpenSubKey(ConfigurationManager.AppSettings.Get("GetUnInstallPath"), false))
                {
                    foreach (string productCode in products?.GetSubKeyNames() ?? new string[0])
                    {
                        using (RegistryKey properties = products.OpenSubKey(productCode + "\\InstallProperties", false))
                        {
                            // Trailing separators are trimmed on both sides and the paths compared
                            // by exact text, so "C:\App\" equals "C:\App". If several products
                            // match, the last one wins.
                            string location = Convert.ToString(properties?.GetValue("InstallLocation")).TrimEnd('\\', '/');
                            if (location.Length > 0 && location == installFolder.TrimEnd('\\', '/'))
                                command = Convert.ToString(properties.GetValue("UninstallString")).Trim();
                        }
                    }
                }
                if (command.Length == 0)
                    throw new FileNotFoundException("No uninstall command for the mobile application.");

                // A quoted command splits after its closing quote, and an unquoted one at the
                // first space: "msiexec.exe /x code" gives the program "msiexec.exe" and the
                // arguments "/x code". With no space or no closing quote the whole command is the
                // program.
                int split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                string program = (split > 0 ? command.Substring(0, split) : command).Trim('"');
                string arguments = split > 0 ? command.Substring(split).Trim() : string.Empty;
                // UseShellExecute false starts the program directly. Status is true when
                // Process.Start returns a process; the uninstall is not waited for.
                objHubService.Status = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }) != null;
                objHubService.Response = objHubService.Status.ToString();
                objExceptionMessage.Status = objHubService.Status;
                objExceptionMessage.CustomMessage = string.Empty;
                return objExceptionMessage;
            }
            catch (Exception ex)
            {
                return Failed(objExceptionMessage, "UnInstallApplication", "UninstallAppsError", ex);
            }
        }

        #endregion Mobile application process

        /// <summary>
        /// Posts the device details as JSON to appSetting WebAPIUrl (DeviceID in the query string),
        /// waiting at most RestAPITimeout seconds; returns the answer.
        /// </summary>
        public string PostDataUserDetailsUsingAPI(SynDeviceDetailAPI objDeviceDetailAPI)
        {
            // A missing setting throws. Nothing in this method catches exceptions, so they reach
            // the caller.
            string url = ConfigurationManager.AppSettings.Get("WebAPIUrl") ?? throw new ConfigurationErrorsException("WebAPIUrl is missing");
            // A URL without "?" gets "?DeviceID=…" and one that already has a query gets
            // "&DeviceID=…". The device id is escaped.
            url += (url.Contains("?") ? "&" : "?") + "DeviceID=" + Uri.EscapeDataString(GetDeviceIddbOrCnfg());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            int timeout;
            // Given in seconds: "30" gives 30000 ms for both the request and the stream reads and
            // writes. A missing, non-numeric or non-positive value keeps the defaults.
            if (int.TryParse(ConfigurationManager.AppSettings.Get("RestAPITimeout"), out timeout) && timeout > 0)
            {
                request.Timeout = timeout * 1000;
                request.ReadWriteTimeout = timeout * 1000;
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(objDeviceDetailAPI));
            // ContentLength must be set before the body is written.
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // A non-2xx status throws WebException here; the answer is logged at Info level and
            // returned.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string answer = reader.ReadToEnd();
                _logservice.Info("EMSWindowsDataLayer", "PostDataUserDetailsUsingAPI", answer);
                return answer;
            }
        }
    }
}
