/*
 * Exposes the static meldaRel.Communications gateway through one lazily created instance. Its
 * private constructor subscribes once to each gateway event, and each handler passes the event on
 * only when this instance has listeners. Connection state is learned solely from the gateway's
 * opened and lost events, so OpenConnection reports what those handlers recorded rather than the
 * result of its own call. Most other methods forward to the gateway, many of them with the
 * connection manager stored on this instance. UploadChart and PrintChart bracket their gateway
 * call with upload-status events and the IsChartUploading flag, and pause at least one second
 * before signalling the end.
 */
using System;
using System.Data;
using System.Threading;
using System.Xml;

using EMSWindowsCommon.Log4Net;

using meldaRel;

using evteZaWindows.Framework.Data.Sqlite;

namespace EMSWindowsDataAccess
{
    /// <summary>
    /// Process-wide wrapper over the static meldaRel gateway. It re-raises the gateway's
    /// static events as instance events and tracks whether the server connection is up.
    /// </summary>
    public class Communications
    {
        /// <summary>
        /// Starts false; only the commOpened handler sets it true and only the commLost handler
        /// sets it false.
        /// </summary>
        private bool isEmsConnectionAvailable;
        /// <summary>
        /// The shared instance, created on the first read of GetInstanceOfEmsCommunication.
        /// </summary>
        private static Communications communication;
        /// <summary>
        /// Holds the exception from the last failed gateway Open call; OpenConnection does not
        /// clear it on later attempts, so an old value can remain.
        /// </summary>
        private  Exception connectionException;
        private IConnectionManager connectionManager;
        private bool isChartUploading;
        /// <summary>
        /// Last id delivered by the gateway's newEMSChartPRID event.
        /// </summary>
        private int newPrid;
        private string emsChartsPrid;

        public event meldaRel.Communications.newEMSChartIDHandler NewEmsChartIdEvent;
        internal delegate void CADLostEventHandler(EventArgs e);
        internal event CADLostEventHandler CommunicationCADLost;

        public event EventHandler CommunicationCADOpen;

        internal delegate void ConfigDownloadProgressEventHandler(int status,string message);
        internal event ConfigDownloadProgressEventHandler ConfigDownloadProgressEvent;

        internal delegate void ChartUploadProgressEventHandler(int  status, string message);
        internal event ChartUploadProgressEventHandler ChartUploadProgressEvent;

        public event EventHandler UpdateFinished;

        public event EventHandler UpdateStarted;

        public event EventHandler EmsConnectionOpened;

        public event EventHandler EmsConnectionLost;

        internal delegate void UploadStatusEventHandler(bool isUploadStarted);
        internal event UploadStatusEventHandler ChartUploadStatusEvent;

        internal delegate void UpdatedCADDataEventHandler(DataTable CADData);
        internal event UpdatedCADDataEventHandler UpdatedCadData;

        public bool IsEmsConnectionAlive
        {
            get { return isEmsConnectionAvailable; }
        }

        /// <summary>
        /// Convert.ToInt32 turns a null Nullable&lt;int&gt; into 0, so assigning null stores 0 in
        /// the gateway.
        /// </summary>
        public Nullable<int> CurrentServiceId
        {
            get { return meldaRel.Communications.CurrentServiceID; }
            set { meldaRel.Communications.CurrentServiceID = Convert.ToInt32(value); }
        }

        /// <summary>
        /// Reads and writes the gateway's static value, so every user of the gateway in the process
        /// sees the same id.
        /// </summary>
        public int CurrentUserId
        {
            get { return meldaRel.Communications.CurrentUserID; }
            set { meldaRel.Communications.CurrentUserID = value; }
        }

        public bool IsChartUploading
        {
            get { return this.isChartUploading; }
            set { this.isChartUploading = value; }
        }

        public int NewPrid
        {
            get { return this.newPrid; }
            set { this.newPrid = value; }
        }

        public string EmsChartsPrid
        {
            get { return this.emsChartsPrid; }
            set { this.emsChartsPrid = value; }
        }

        public Exception ConnectionException
        {
            get { return this.connectionException; }
            set { this.connectionException = value; }
        }

        public IConnectionManager ConnectionManager
        {
            get { return this.connectionManager; }
            set { this.connectionManager = value; }
        }

        /// <summary>
        /// Only the singleton accessor calls this constructor, and the handlers attached here are
        /// never detached.
        /// </summary>
        private Communications()
        {
            meldaRel.Communications.ConfigDownloadProgress += new meldaRel.Communications.ConfigDownloadProgressHandler(Communications_ConfigDownloadProgress);
            // Chart upload progress reuses the gateway's config-download delegate type, since both
            // events carry a status code and a message.
            meldaRel.Communications.ChartUploadProgress += new meldaRel.Communications.ConfigDownloadProgressHandler(Communications_ChartUploadProgress);
            meldaRel.Communications.updateStarted += new EventHandler(Communications_updateStarted);
            meldaRel.Communications.updateFinished += new EventHandler(Communications_updateFinished);
            meldaRel.Communications.updatedCADData += new meldaRel.Communications.updatedCADDataHandler(Communications_UpdatedCADData);
            meldaRel.Communications.commCADLost += new meldaRel.Communications.CADLostHandler(Communications_commCADLost);
            meldaRel.Communications.commCADOpen += new EventHandler(Communications_commCADOpen);
            meldaRel.Communications.newEMSChartPRID += new meldaRel.Communications.newEMSChartIDHandler(NewEMSChartPRID);
            meldaRel.Communications.commOpened += new EventHandler(Communications_commOpened);
            meldaRel.Communications.commLost += new EventHandler(Communications_commLost);
        }

        /// <summary>
        /// Each forwarding handler checks for subscribers first, because raising an event that has
        /// no subscribers would throw NullReferenceException.
        /// </summary>
        private void Communications_ChartUploadProgress(int status, string message)
        {
            if (ChartUploadProgressEvent != null)
            {
                ChartUploadProgressEvent(status, message);
            }

        }

        /// <summary>
        /// The gateway's CADEventArgs is passed on typed as EventArgs, so a listener must cast it
        /// to read its own data.
        /// </summary>
        private void Communications_commCADLost(CADEventArgs e)
        {
            if (CommunicationCADLost != null)
            {
                CommunicationCADLost(e);
            }
        }

        /// <summary>
        /// Listeners receive the gateway's original sender, not this wrapper; the same holds for
        /// the update and connection events below.
        /// </summary>
        private void Communications_commCADOpen(object sender, EventArgs e)
        {
            if (CommunicationCADOpen != null)
            {
                CommunicationCADOpen(sender, e);
            }
        }

        private void Communications_UpdatedCADData(DataTable CADData)
        {
            if (UpdatedCadData != null)
            {
                UpdatedCadData(CADData);
            }
        }

        private void Communications_updateFinished(object sender, EventArgs e)
        {
            if (UpdateFinished != null)
            {
                UpdateFinished(sender, e);
            }
        }

        private void Communications_updateStarted(object sender, EventArgs e)
        {
            if (UpdateStarted != null)
            {
                UpdateStarted(sender, e);
            }
        }

        /// <summary>
        /// The gateway events stay unwired until this property is first read, so notifications
        /// raised before that point reach no one here.
        /// </summary>
        public static Communications GetInstanceOfEmsCommunication
        {
            get
            {
                if (communication == null)
                {
                    communication = new Communications();

                }
                return communication;
            }
        }

        public bool CADAccessAllowed(string databaseFilePath, int userId)
        {
            return meldaRel.Communications.CADAccessAllowed(this.connectionManager, userId);
        }

        void Communications_ConfigDownloadProgress(int status,string message)
        {
            if (ConfigDownloadProgressEvent != null)
            {
                ConfigDownloadProgressEvent(status, message);
            }
        }

        /// <summary>
        /// Gateway exceptions are logged at Fatal level and reported as false, so a false result
        /// covers both a refusal and a failure.
        /// </summary>
        public bool StartConfigurationUpdates(string databaseFilePath)
        {
            try
            {
                return meldaRel.Communications.StartConfigurationUpdates(this.connectionManager);
            }
            catch (Exception ex)
            {
                EMSWindowsCommon.Log4Net.Singleton.GetObject(typeof(Communications)).Fatal("EMSWindowsDataLayer", "StartConfigurationUpdates", ex.ToString());
                return false;
            }
        }

        public bool ContinueConfigDownload(string databaseFilePath)
        {
            return meldaRel.Communications.ContinueConfigDownload(this.connectionManager);
        }

        /// <summary>
        /// Open is attempted only while no opened event has been recorded. The result is true only
        /// if commOpened has fired, for example during Open itself, and an exception from Open is
        /// stored in ConnectionException instead of propagating.
        /// </summary>
        public bool OpenConnection()
        {
            if (!isEmsConnectionAvailable)
            {
                try
                {
                    meldaRel.Communications.Open();
                }
                catch (Exception ex)
                {
                    connectionException = ex;
                }
            }
            return isEmsConnectionAvailable;
        }

        void Communications_commLost(object sender, EventArgs e)
        {
            // The flag is cleared before listeners run, so they already see IsEmsConnectionAlive
            // as false.
            isEmsConnectionAvailable = false;
            if (EmsConnectionLost != null)
            {
                EmsConnectionLost(sender,e);
            }
        }

        void Communications_commOpened(object sender, EventArgs e)
        {
            // The flag is set before listeners run, so OpenConnection and the listeners both see
            // the connection as alive.
            isEmsConnectionAvailable = true;
            if (EmsConnectionOpened != null)
            {
                EmsConnectionOpened(sender,e);
            }
        }

        public bool DatabaseExists()
        {
            return true;
        }
       
        /// <summary>
        /// This overload calls the gateway without a connection manager, while the string overload
        /// passes the stored one.
        /// </summary>
        public bool CreateDatabase()
        {
            return meldaRel.Communications.CreateDatabase();
        }

        public bool CreateDatabase(string connectionString)
        {
          return meldaRel.Communications.CreateDatabase(this.connectionManager);
        }

        public DataTable VerifyUserAccount(string userName, string password)
        {
            return meldaRel.Communications.VerifyUserAccount(userName, password);
        }

        /// <summary>
        /// Listeners get true before the gateway call and false after it, however the call ends.
        /// Because the flag is set first and cleared last, handlers of both notifications see
        /// IsChartUploading as true. A failure surfaces after about two seconds (one in catch, one
        /// in finally), a success after about one.
        /// </summary>
        public void UploadChart(int prid,string databaseFilePath)
        {
            try
            {
                IsChartUploading = true;
                if (ChartUploadStatusEvent != null)
                {
                    ChartUploadStatusEvent(true);
                }
                meldaRel.Communications.UploadChart(prid, this.connectionManager);
            }
            catch
            {
                // The bare throw rethrows after the pause and keeps the original stack trace.
                Thread.Sleep(1000);
                throw;
            }
            finally
            {
                Thread.Sleep(1000);
                if (ChartUploadStatusEvent != null)
                {
                    ChartUploadStatusEvent(false);
                }
                IsChartUploading = false;
            }

        }
       
        /// <summary>
        /// The id is stored before raising the event, so listeners that read NewPrid see the new
        /// value.
        /// </summary>
        void NewEMSChartPRID(int prid)
        {
            NewPrid = prid;
            if (NewEmsChartIdEvent != null)
            {
                NewEmsChartIdEvent(prid);
            }
        }

        public int SubmitSupportTicket(DataTable dtSupportInfo, Byte[] appErrorLog, Byte[] commErrorLog)
        {
            return meldaRel.Communications.SubmitSupportTicket(dtSupportInfo, appErrorLog, commErrorLog);
        }

        /// <summary>
        /// The exception is reset to null first, so afterwards it is non-null only when the gateway
        /// threw; false is then returned.
        /// </summary>
        public bool RegisterDevice(string deviceName, ref System.Exception exception)
        {
            exception = null;
            try
            {
                return meldaRel.Communications.RegisterDevice(deviceName, this.connectionManager);
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Unlike the overload above, this one lets gateway exceptions propagate to the caller.
        /// </summary>
        public bool RegisterDevice(string deviceName, string deviceId)
        {
            return meldaRel.Communications.RegisterDevice(deviceName, deviceId, this.connectionManager);
        }

        /// <summary>
        /// The lookup overloads differ only in how many search fields they send, and all of them
        /// call the gateway without the connection manager.
        /// </summary>
        public DataTable LookupPatientName(string lname, string fname, DateTime dob)
        {
            return meldaRel.Communications.LookupPatientName(lname, fname, dob);
        }

        public DataTable LookupPatientName(string lname, string fname)
        {
            return meldaRel.Communications.LookupPatientName(lname, fname);
        }

        public DataTable LookupPatientName(string lname)
        {
            return meldaRel.Communications.LookupPatientName(lname);
        }

        public DataTable LookupPatientSSN(string ssn, string lname, string fname, DateTime dob)
        {
            return meldaRel.Communications.LookupPatientSSN(ssn, lname, fname, dob);
        }

        public DataTable LookupPatientSSN(string ssn, string lname, string fname)
        {
            return meldaRel.Communications.LookupPatientSSN(ssn, lname, fname);
        }

        public DataTable LookupPatientSSN(string ssn)
        {
            return meldaRel.Communications.LookupPatientSSN(ssn);
        }

        public bool ImportPatient(int ptid, int prid, string databasePath)
        {
            return meldaRel.Communications.ImportPatient(ptid, prid, this.connectionManager);
        }
       
        public DataSet GetPatientInfo(int ptid)
        {
            return meldaRel.Communications.GetPatientInfo(ptid, this.connectionManager);
        }

        public void RefreshCAD()
        {
            meldaRel.Communications.refreshCAD(this.connectionManager);
        }

        /// <summary>
        /// Convert.ToUInt64 throws OverflowException for a negative prid, for example -1. Like any
        /// gateway failure, it propagates only after the finally block has paused and signalled
        /// false.
        /// </summary>
        public string PrintChart(int prid)
        {
            string outputValue = string.Empty;
            try
            {
                // The status event fires before IsChartUploading is set, the reverse of
                // UploadChart, so handlers here still see the previous flag value.
                if (ChartUploadStatusEvent != null)
                {
                    ChartUploadStatusEvent(true);
                }
                IsChartUploading = true;
                outputValue = (meldaRel.Communications.PrintChart(Convert.ToUInt64(prid), this.connectionManager));
            }
            catch
            {
                throw;
            }
            finally
            {
                Thread.Sleep(1000);
                if (ChartUploadStatusEvent != null)
                {
                    ChartUploadStatusEvent(false);
                }
                IsChartUploading = false;
            }
            return outputValue;
        }
       
        /// <summary>
        /// Negative ids fail the same way as in PrintChart. After every call, successful or not,
        /// the finally block pauses one second, signals false on ChartUploadStatusEvent and clears
        /// IsChartUploading.
        /// </summary>
        public XmlDocument GetXmlDocument(int prid, string dbPath)
        {
            try
            {
                return meldaRel.Communications.GetXMLDocument(Convert.ToUInt64(prid),this.connectionManager);
            }
            catch
            {
                throw;
            }
            finally
            {
                Thread.Sleep(1000);
                if (ChartUploadStatusEvent != null)
                {
                    ChartUploadStatusEvent(false);
                }
                IsChartUploading = false;
            }
        }

        /// <summary>
        /// The gateway's answer comes back directly, and its exceptions propagate unchanged.
        /// </summary>
        public bool IsDataBaseComplete(string dbPath)
        {
            try
            {
                return meldaRel.Communications.DatabaseComplete(this.connectionManager);

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Checked per user against the stored connection manager; exceptions propagate unchanged
        /// to the caller.
        /// </summary>
        public bool IsPartialUploadAllowed(int userID)
        {
            try
            {
                return meldaRel.Communications.PartialUploadAllowed(this.connectionManager, userID);

            }
            catch
            {
                throw;
            }

        }

    }
}
