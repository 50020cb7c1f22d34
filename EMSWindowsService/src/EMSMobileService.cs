/*
 * Runs a Windows service linking a local SQLite chart database and the locally running mobile
 * application to a remote SignalR hub and a per-device Firebase record. Construction opens the
 * database and runs a first sync; OnStart hosts a local SignalR endpoint, subscribes to Firebase,
 * connects to that endpoint's MyHub and to the remote NotificationsHub, then starts the periodic
 * timer. Remote commands are checked against this device's ids and are either answered directly or
 * passed to the application, whose answers return through the Receive...FromWPF handlers and
 * ReadNotificationResponse. The shared objHubService field carries request state between these
 * steps. Disconnects start timers that rebuild the connections.
 */
using EMSWindowsBusinessLayer;
using EMSWindowsCommon;
using EMSWindowsCommon.Log;
using EMSWindowsCommon.Log4Net;
using EMSWindowsCommon.Log.Common.Log4Net;
using EMSWindowsDataAccess;
using EMSWindowsPropertyLayer;
using evteZaWindows.Database;
using evteZaWindows.Framework.Data.Sqlite;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive.Linq;
using System.ServiceProcess;
using System.Net;
using System.Globalization;
using Firebase.Database;
using Firebase.Database.Query;

using Timer = System.Timers.Timer;
using static EMSWindowsCommon.Common;

namespace EMSWindowsService
{
    /// <summary>
    /// Class to access the offline device
    /// </summary>
    public class EMSMobileService : ServiceBase
    {
        /// <summary>
        /// Logger used by most methods; a few catch blocks create a separate FileLogService for the
        /// same type instead of using this one.
        /// </summary>
        readonly Singleton logservice = Singleton.GetObject(typeof(EMSMobileService));

        /// <summary>
        /// Chart business object; the constructor builds it over chart and settings data-access
        /// objects that share the single connection manager opened at construction.
        /// </summary>
        private readonly BALCharts objBALCharts;

        /// <summary>
        /// Settings business object used for id lookups, notification responses, user login
        /// snapshots and most device commands; it shares the same connection manager.
        /// </summary>
        private readonly BALSettings objBALSettings;

        /// <summary>
        /// Shared Communications singleton; the constructor assigns it this service's connection
        /// manager, and StartConfigurationUpdates on it performs the code-table update.
        /// </summary>
        public Communications communication;

        /// <summary>
        /// Proxy for the remote NotificationsHub. LoadCommands, Connection_Closed, OnCustomCommand
        /// and UploadChart each replace it, so a reply goes through whichever connection was built
        /// last.
        /// </summary>
        IHubProxy _hub;

        /// <summary>
        /// Remote hub connection matching _hub; its StateChanged handler drives the reconnect timer
        /// through StateCheck.
        /// </summary>
        HubConnection connection;
        /// <summary>
        /// Proxy for MyHub on the locally hosted message endpoint, the channel to the mobile
        /// application; SendMessageToMobileClient does nothing while it is still null.
        /// </summary>
        IHubProxy _hubmsg;

        /// <summary>
        /// Message connection; StateCheckMsg starts the message reconnect timer when it drops.
        /// </summary>
        HubConnection connectionmsg;

        /// <summary>
        /// Single SQLite connection manager shared by every data-access object built in the
        /// constructor and by the Communications instance.
        /// </summary>
        private IConnectionManager ConnectionManager;

        private IContainer components;

        readonly object _thisLock = new object();

        /// <summary>
        /// Address of the remote hub, read from the SignalRHubPath setting.
        /// </summary>
        readonly string _strSignalRURL = ConfigurationManager.AppSettings.Get("SignalRHubPath");

        /// <summary>
        /// Path of the local chart database; read from the same DatabasePath setting as
        /// OpenLocalDBConnection, and tested for existence by CheckForEvteZaDatabase before most
        /// commands.
        /// </summary>
        readonly string _evteZaDBPath = ConfigurationManager.AppSettings.Get("DatabasePath");

        /// <summary>
        /// Device id used for the Firebase subscription; OnStart fills it through ToSafeUpperString
        /// and turns the value "1" into "D1".
        /// </summary>
        string _mobileDeviceId = string.Empty;

        private readonly string _mobileDeviceIdfrmConfg = ConfigurationManager.AppSettings.Get("DeviceId");

        /// <summary>
        /// Starts as the configured ServiceId; OnStart then replaces it with GetServiceIddbOrCnfg
        /// passed through ToSafeUpperString, and it forms part of the Firebase path.
        /// </summary>
        private string _mobileServiceId = ConfigurationManager.AppSettings.Get("ServiceId");

        private readonly string _mobileUserId = ConfigurationManager.AppSettings.Get("UserId");

        /// <summary>
        /// Minutes between periodic syncs; used for the timer interval and added to the last
        /// database update time in UpdateCodeTables. "30" gives 30 * 60 * 1000 = 1,800,000 ms;
        /// non-numeric text throws FormatException in the constructor, and a missing value converts
        /// to 0, which the timer's Interval setter rejects.
        /// </summary>
        private readonly string UpdateInterval = ConfigurationManager.AppSettings.Get("UpdateInterval");

        /// <summary>
        /// Seconds between reconnect attempts for both hub connections; "15" gives 15,000 ms.
        /// </summary>
        private readonly string ReconnectInterval = ConfigurationManager.AppSettings.Get("ReconnectInterval");

        /// <summary>
        /// Firebase base address; "Service" and the service id are appended directly, so any
        /// trailing separator must already be part of the setting.
        /// </summary>
        private readonly string FireBaseUrl = ConfigurationManager.AppSettings.Get("FireBaseUrl");

        /// <summary>
        /// Shared request state. Command handlers fill it before asking the business layer or the
        /// mobile application, but many business calls (including NoOfChartsOnDevice, CurrentLogin
        /// and GetUserDetails) replace it through out parameters, so after such a call it holds the
        /// returned object, not the fields set earlier.
        /// </summary>
        HubService objHubService = new HubService();

        /// <summary>
        /// Shared result of the last business call; its CustomMessage is copied into most hub
        /// replies, so a reply may carry text from an earlier call when the current path did not
        /// reassign it.
        /// </summary>
        ExceptionMessage objExceptionMessage = new ExceptionMessage();

        /// <summary>
        /// Host returned by WebApp.Start in OnStart; disposing it in OnStop stops the local SignalR
        /// endpoint.
        /// </summary>
        IDisposable SignalR;
        /// <summary>
        /// Service id the running mobile application reported through a SERVICEID notification
        /// response. Handlers clear it before asking the application, and the chart and shutdown
        /// paths compare it with GetServiceId to decide whether the running application belongs to
        /// this service.
        /// </summary>
        string serviceIdOfCurrentMobileInstance = string.Empty;

        string failedChartID = string.Empty;

        /// <summary>
        /// Periodic sync timer; its Elapsed handler posts device details and checks whether code
        /// tables are due.
        /// </summary>
        private Timer tmrInterval = new Timer();

        /// <summary>
        /// Reconnect timer for the remote hub; StateCheck starts it on disconnect and
        /// Connection_Closed stops it once connected, so each tick is one reconnect attempt.
        /// </summary>
        private Timer tmrIntervalForReconncet = new Timer();

        /// <summary>
        /// Reconnect timer for the message hub; StateCheckMsg starts it and Connection_ClosedMSG
        /// stops it once connected.
        /// </summary>
        private Timer tmrIntervalForReconnectMsg = new Timer();

        /// <summary>
        /// Local endpoint address; OnStart hosts SignalR at it and the message connection connects
        /// to the same address, so the message channel targets the endpoint this process hosts.
        /// </summary>
        private readonly string SignalRMessageURL = ConfigurationManager.AppSettings.Get("SignalRMessageURL");

        /// <summary>
        /// Construction order matters: the connection manager must exist before the business
        /// objects and before the first sync, which reads the database and runs right after the
        /// periodic timer is wired. OpenLocalDBConnection throws when the setting or file is
        /// missing, so the service object cannot be created without the database. The periodic
        /// timer itself only starts in OnStart.
        /// </summary>
        public EMSMobileService()
        {
            InitializeComponent();
            // Throws ConfigurationErrorsException for an empty DatabasePath and
            // FileNotFoundException for a missing file; neither is caught here.
            ConnectionManager = OpenLocalDBConnection();
            // Each data-access object gets its own CommonCRUD, but all of them use the one
            // connection manager.
            objBALCharts = new BALCharts(new DALCharts(ConnectionManager, new CommonCRUD(ConnectionManager)), new DALSettings(ConnectionManager, new CommonCRUD(ConnectionManager)));
            objBALSettings = new BALSettings(new DALSettings(ConnectionManager, new CommonCRUD(ConnectionManager)));
            // Assigning ConnectionManager on the singleton affects every other user of that
            // instance in the process.
            communication = Communications.GetInstanceOfEmsCommunication;
            communication.ConnectionManager = ConnectionManager;

            // Defining a Timer Interval to get updated code tables
            tmrInterval.Interval = Convert.ToInt32(UpdateInterval) * 60 * 1000;
            // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default,
            // so periodic syncs can run alongside hub callbacks that use the same shared fields.
            tmrInterval.Elapsed += new System.Timers.ElapsedEventHandler(tmrInterval_Elapsed);

            // To update code tables frm configuration db immediately
            tmrInterval_Elapsed(null, null);

            // Timer to check the count of reconnection 
            tmrIntervalForReconncet.Interval = Convert.ToInt32(ReconnectInterval) * 1000;
            // Connection_Closed serves as the Elapsed handler, so every tick tries a full
            // reconnect until the connection reports Connected; only StateCheck starts this timer.
            tmrIntervalForReconncet.Elapsed += new System.Timers.ElapsedEventHandler(Connection_Closed);

            // Timer to check count of message reconnection
            tmrIntervalForReconnectMsg.Interval = Convert.ToInt32(ReconnectInterval) * 1000;
            // Same pattern for the message connection, with Connection_ClosedMSG as handler; only
            // StateCheckMsg starts it.
            tmrIntervalForReconnectMsg.Elapsed += new System.Timers.ElapsedEventHandler(Connection_ClosedMSG);
        }

        /// <summary>
        /// Runs the start-up sequence outside the service control manager; the arguments are null
        /// and OnStart does not read them.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        /// <summary>
        /// Validates the database setting and file before building an SQLite connection manager for
        /// that path. An empty or missing setting throws ConfigurationErrorsException and a missing
        /// file throws FileNotFoundException, each naming the cause in its message.
        /// </summary>
        public IConnectionManager OpenLocalDBConnection()
        {
            string databasePath = ConfigurationManager.AppSettings.Get("DatabasePath");

            if (string.IsNullOrEmpty(databasePath))
            {
                throw new ConfigurationErrorsException("databasePath is missing");
            }

            if (!File.Exists(databasePath))
            {
                throw new FileNotFoundException($"Database file is not found at '{databasePath}'");
            }

            return new ConnectionManagerSQLite(new ConnectionManagerConfiguration(databasePath, "DATABASE_PASSWORD_PLACEHOLDER"));

        }

        /// <summary>
        /// Start-up order matters: the local endpoint is hosted first so the message connection to
        /// the same address can connect, ids are read before they form the Firebase path, and the
        /// periodic timer starts last. Any exception is logged and swallowed, so the service still
        /// counts as started while every later step is skipped; for example, if LoadCommands
        /// throws, tmrInterval is never started.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                logservice.Info("EMSWindowsService", "OnStart", "On start method entered");

                // The returned IDisposable is kept so OnStop can shut the endpoint down.
                SignalR = WebApp.Start(SignalRMessageURL);

                //To read device id from db file or mobile ccnfg file
                _mobileServiceId = objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString();

                // Passing both ids through ToSafeUpperString keeps them in the same form the
                // command handlers compare against.
                _mobileDeviceId = objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString();

                 // The Firebase client is rooted at one node per service: FireBaseUrl followed by
                 // "Service" and the id, so service "12" gives FireBaseUrl + "Service12".
                 FirebaseClient firebaseClient = new FirebaseClient(FireBaseUrl + "Service" + _mobileServiceId);
                // A device id of exactly "1" becomes "D1" before it names the Firebase child node
                // and, through the subscription, the PATCH path in UpdateDevice; any other id is
                // used as read.
                if(_mobileDeviceId == "1")
                {
                    _mobileDeviceId = "D1";
                }
                // Each value the device's node emits only triggers UpdateDevice; the LiveDevice
                // payload itself is not read. The subscription object is kept only in this local
                // variable.
                var subscription = firebaseClient
                .Child(_mobileDeviceId)
                .AsObservable<LiveDevice>()
                .Subscribe(d =>
                {

                    UpdateDevice("update", _mobileDeviceId, _mobileServiceId);

                });

                // Opens the local message connection and registers the mobile-application
                // handlers; its failures are logged inside and do not stop start-up.
                EstablishConnectionForMessage();
                // Builds and starts the remote hub connection, registers command handlers and
                // resends stored responses; it rethrows, so a failure lands in the catch below.
                LoadCommands();

                logservice.Info("EMSWindowsService", "OnStart", "On start method registered");

                // The first sync already ran in the constructor, so starting here only schedules
                // the later ones.
                tmrInterval.Start();
            }
            catch (Exception exp)
            {
                // The message is kept in the shared exception holder as well as logged.
                objExceptionMessage.Message = exp.Message;
                logservice.Fatal("EMSWindowsService", "OnStart", exp.ToString());
            }
        }

        /// <summary>
        /// Stops the local endpoint and the periodic sync; the hub connections and reconnect timers
        /// are left as they are.
        /// </summary>
        protected override void OnStop()
        {
            this.SignalR?.Dispose();

            tmrInterval.Stop();
        }

        /// <summary>
        /// Reports this device's state to Firebase by PATCHing FireBaseUrl + "Service" + serviceId
        /// + "/" + deviceId + "/" + deviceId + ".json", so service "12" and device "D1" give
        /// ...Service12/D1/D1.json. The body carries Active 1, the chart count (0 without a
        /// database, -1 on error), the current login and this service's file version; a PATCH
        /// writes only those fields of the node. Nothing is sent for an empty device id, though the
        /// count and login lookups have already run.
        /// </summary>
        private void UpdateDevice(string action, string deviceId, string serviceId)
        {
            var url = FireBaseUrl + "Service" + serviceId + "/" + deviceId + "/" + deviceId + ".json";
            // NoOfChartsOnDevice and CurrentLogin both replace the shared objHubService and
            // objExceptionMessage as a side effect.
            int chartcount = NoOfChartsOnDevice();
            string currentLoginName = CurrentLogin();

            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            Version wsVersion;

            try
            {
                // Version throws for null or malformed text, for example "3.7-beta"; the catch
                // then falls back to 0.0.0 so the report is still sent.
                wsVersion = new Version(version);
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsDataLayer", "UpdateDeviceinFireBase", exp.ToSafeString());

                wsVersion = new Version("0.0.0");
            }

            // Only a non-empty device id produces a request.
            if (!string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    Device _objDevice = new Device()
                    {
                        Active = 1,
                        NoOfCharts = chartcount,
                        CurrentLogin = currentLoginName,
                        WSversion = wsVersion
                    };

                    // PATCH with a JSON body built from the Device object, sent to the node's
                    // .json address as Firebase's REST interface uses.
                    var client = new RestClient()
                    {

                        EndPoint = url,

                        Method = EMSWindowsCommon.HttpVerb.PATCH,

                        PostData = JsonConvert.SerializeObject(_objDevice),
                        ContentType = "application/json"
                    };

                    var json = client.MakeRequest();

                    logservice.Info("EMSWindows", "UpdateDevice", "PATCH");

                }
                catch (Exception exp)
                {
                    // Logs the inner exception text and rethrows, so the failure reaches the
                    // Firebase subscription callback that called this.
                    logservice.Fatal("EMSWindowsDataLayer", "UpdateDeviceinFireBase", exp.InnerException.ToSafeString());
                    throw exp;
                }

            }

        }

        /// <summary>
        /// Method to create hub connection
        /// </summary>
        /// <returns></returns>
        private IHubProxy EstablishHubConnection(HubService objHubService)
        {
            // Builds a new remote connection whose query string carries "DeviceID=" plus the
            // stored device id, creates the NotificationsHub proxy and hooks state changes,
            // storing both in the shared fields. It neither starts the connection nor registers
            // command handlers; callers do both. The lambda captures the HubService passed in, so
            // a later disconnect saves that object even if the field has been replaced since.
            try
            {
                // SignalR URL will change based on the config environment like Dev or Staging or QA..
                connection = new HubConnection(_strSignalRURL, "DeviceID=" + objBALSettings.GetDeviceId());

                _hub = connection.CreateHubProxy("NotificationsHub");

                //listen for connection state changes
                connection.StateChanged += (state) => { StateCheck(state, objHubService); };

                return _hub;
            }
            catch (Exception exp)
            {
                objExceptionMessage.Message = exp.Message;
                logservice.Fatal("EMSWindowsService", "EstablishHubConnection", exp.ToString());
                throw exp;
            }
        }

        /// <summary>
        /// Reacts to remote hub state: on Disconnected it starts the reconnect timer, logs the
        /// change and, when the database exists, hands the request state to
        /// SaveRecordinDBOnConnFailure; on Connected it only logs. Connecting and Reconnecting are
        /// ignored, and starting an already running timer has no further effect.
        /// </summary>
        private void StateCheck(StateChange state, HubService objHubService)
        {
            if (state.NewState == ConnectionState.Disconnected)
            {
                tmrIntervalForReconncet.Start();
                objExceptionMessage.Message = "ConnectionState.Disconnected";
                ErrorLog.WriteErrorLog(objExceptionMessage);

                // Common.CheckForEvteZaDatabase is a separate helper from this class's
                // CheckForEvteZaDatabase; the unqualified calls elsewhere in this class bind to
                // the private one.
                if (Common.CheckForEvteZaDatabase())
                {
                    SaveRecordinDBOnConnFailure(objHubService);
                }
            }
            else if (state.NewState == ConnectionState.Connected)
            {
                objExceptionMessage.Message = "ConnectionState.Connected";
                ErrorLog.WriteErrorLog(objExceptionMessage);
            }
        }

        /// <summary>
        /// Only the message hub's disconnect matters: it starts the message reconnect timer, while
        /// other states change nothing.
        /// </summary>
        private void StateCheckMsg(StateChange state)
        {
            if (state.NewState == ConnectionState.Disconnected)
            {
                tmrIntervalForReconnectMsg.Start();
            }
            else if (state.NewState == ConnectionState.Connected)
            {

            }
        }
        /// <summary>
        /// Reconnect tick for the remote hub. It disposes the previous connection, builds a new one
        /// with a fresh proxy, registers the same sixteen command handlers as LoadCommands (a new
        /// command must be added in both places), and waits up to 20 seconds for Start. The timer
        /// stops only when the new connection reports Connected; otherwise the next tick repeats
        /// the attempt. A failed start saves the request state, a successful one resends stored
        /// responses.
        /// </summary>
        private void Connection_Closed(object sender, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                // Set by the continuation below only when Start did not fault; a canceled start
                // also counts as success because a canceled task is not faulted.
                bool startrespnse = false;

                // the connection of the previous attempt is released before a new one is made
                connection?.Dispose();

                //create connection to target server
                connection = new HubConnection(_strSignalRURL, "DeviceID=" + objBALSettings.GetDeviceId());

                // SignalR URL will change based on the config environment like Dev or Staging or QA.

                _hub = connection.CreateHubProxy("NotificationsHub");

                //listen for connection state changes
                connection.StateChanged += (state) => { StateCheck(state, objHubService); };

                // Handler arguments are bound by position, so the lambda names mean nothing:
                // ForceChartUpload receives chart ids, open chart ids, "device|connection", GUID,
                // user name, service id and the admin response, in that order. Argument orders
                // differ between commands; ShutDownAppAlert and ForceCodetableSync take the
                // service id second, while DeleteDatabase takes it fourth.
                _hub.On<string, string, string, string, string, string, string>("ForceChartUpload", (x, o, y, z, u, a, r) => ForceChartUpload(x, o, y, z, u, a, r));

                _hub.On<string, string, string, string, string, string>("ForceChartPartialUpload", (x, y, z, u, a, c) => ForceChartPartialUpload(x, y, z, u, a, c));

                _hub.On<string, string, string, string, string>("getAllFilesOnDisk", (x, y, u, z, c) => GetListofFiles(x, y, u, z, c));

                _hub.On<string, string, string, string, string>("DeleteDatabase", (x, y, u, z, c) => DeleteDatabase(x, y, u, z, c));

                _hub.On<string, string, string, string, string>("ReinstallDatabase", (x, y, u, z, c) => ReinstallDatabase(x, y, u, z, c));

                _hub.On<string, string, string, string>("GetLoggedInUserDetails", (x, y, u, z) => GetLoggedInUserDetails(x, y, u, z));

                _hub.On<string, string, string, string, string>("UnInstallApplication", (x, y, z, u, c) => UnInstallApplication(x, y, z, u, c));

                _hub.On<string, string, string, string, string>("GetAllPatients", (x, y, z, u, c) => GetAllPatients(x, y, z, u, c));

                // SendLogDbFiles receives device id, GUID, user name, service id, file name and
                // connection id.
                _hub.On<string, string, string, string, string, string>("SendLogDbFiles", (x, y, z, u, a, c) => SendLogDbFiles(x, y, z, u, a, c));

                _hub.On<string, string, string, string, string>("GetLogDbFilename", (x, y, z, u, a) => GetLogDbFilename(x, y, z, u, a));

                _hub.On<string, string, string>("RefreshMobileAppPatientGrid", (x, y, c) => RefreshMobileAppPatientGrid(x, y, c));

                _hub.On<string, string, string, string, string>("ShutDownAppAlert", (x, y, z, u, c) => ShutDownAppAlert(x, y, z, u, c));

                // AssignRoomNumber and SendMsgToMobileApp bind their first argument as a long
                // rather than a string.
                _hub.On<long, string, string, string>("AssignRoomNumber", (x, y, z, a) => AssignRoomNumber(x, y, z, a));

                _hub.On<long, string>("SendMsgToMobileApp", (x, a) => SendMsgToMobileApp(x, a));

                _hub.On<string, string, string>("CheckIfWindowsServiceAlive", (x, y, c) => CheckIfWindowsServiceAlive(x, y, c));

                _hub.On<string, string, string, string, string>("ForceCodetableSync", (x, y, z, u, c) => ForceCodetableSync(x, y, z, u, c));


                // Wait returns false after 20 seconds without throwing, leaving startrespnse false
                // even if the start finishes later; the continuation absorbs a faulted start, so
                // Wait does not throw for it either.
                connection.Start().ContinueWith(tsk =>
                {
                    if (!tsk.IsFaulted)
                        startrespnse = true;
                }).Wait(20 * 1000);


                // Only a Connected state stops the timer; any other state leaves the next tick to
                // try again.
                if (connection.State == ConnectionState.Connected)
                {
                    tmrIntervalForReconncet.Stop();
                }

                // On failure the current request state is saved; on success stored responses are
                // resent, both only when the database file exists.
                if (!startrespnse)
                {
                    if (Common.CheckForEvteZaDatabase())
                    {
                        SaveRecordinDBOnConnFailure(objHubService);
                    }
                }
                else
                {
                    if (Common.CheckForEvteZaDatabase())
                    {
                        ReadSendDataOnReconnect();
                    }
                }

            }
            catch (Exception ex)
            {
                objExceptionMessage.Message = ex.Message;
                // A local FileLogService shadows the field logger for this one entry.
                ILogService logservice = new FileLogService(typeof(EMSMobileService));
                logservice.Fatal("EMSWindowsService", "connection_Closed", ex.ToString());
                // System.Timers.Timer suppresses exceptions thrown from an Elapsed handler, so
                // this rethrow does not stop the timer or the service.
                throw ex;
            }
        }
        /// <summary>
        /// Reconnect tick for the message hub: it builds a new connection to the local endpoint
        /// with a new MyHub proxy and state handler, registers the mobile-application handlers on
        /// the new proxy, and waits up to 10 seconds for Start. The timer stops once the connection
        /// reports Connected. Unlike the remote reconnect, nothing is saved or resent here.
        /// </summary>
        private void Connection_ClosedMSG(object sender, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                bool startrespnse = false;

                //create connection to target server
                connectionmsg = new HubConnection(SignalRMessageURL);

                // create hub proxy for MyHub
                _hubmsg = connectionmsg.CreateHubProxy("MyHub");

                //listen for connection state changes
                connectionmsg.StateChanged += (state) => { StateCheckMsg(state); };

                // Handlers go on the new proxy before Start so messages arriving right after the
                // connection comes up are dispatched.
                RegisterCommandsForMessage();



                connectionmsg.Start().ContinueWith(tsk =>
                {
                    if (!tsk.IsFaulted)
                        startrespnse = true;
                }).Wait(10 * 1000);


                if (connectionmsg.State == ConnectionState.Connected)
                {
                    tmrIntervalForReconnectMsg.Stop();
                }

            }
            catch (Exception ex)
            {
                objExceptionMessage.Message = ex.Message;
                ILogService logservice = new FileLogService(typeof(EMSMobileService));
                logservice.Fatal("EMSWindowsService", "connection_ClosedMSG", ex.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// Method to save the data in db on connection failure
        /// </summary>
        /// <param name="objHubService"></param>
        private void SaveRecordinDBOnConnFailure(HubService objHubService)
        {
            // Stores the request state only when both ids are set and, after ToSafeUpperString,
            // match this device's stored ids; a fresh HubService, or state from a command meant
            // for another device, is not stored. Errors are logged and swallowed so the
            // state-change handler keeps running.
            try
            {
                if (objHubService.DeviceId != null && objHubService.ServiceId != null && objHubService.DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && objHubService.ServiceId.ToSafeUpperString() == objBALSettings.GetServiceId().ToSafeUpperString())
                {
                    objBALSettings.InsertConnFailureData(objHubService);
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "SaveRecordinDBOnConnFailure", exp.ToString());
            }
        }

        /// <summary>
        /// Takes a snapshot of user login details; callers write it back with
        /// WriteUsersloginDetails after a configuration update. Errors are logged and rethrown, so
        /// the caller's update does not run.
        /// </summary>
        protected void ReadUsersloginDetails(out List<SynUsersDetails> synUsersDetails)
        {
            try
            {
             objBALSettings.GetUserLoginDetails(out synUsersDetails);                 
                
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ReadWriteUsersloginDetails", exp.ToString());
                throw exp;
            }
        }
        /// <summary>
        /// Writes a snapshot back; unlike the read, failures are only logged.
        /// </summary>
        protected void WriteUsersloginDetails(List<SynUsersDetails> _synUsersDetails)
        {
            try
            {
                objBALSettings.WriteUserLoginDetails(_synUsersDetails);
                
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ReadWriteUsersloginDetails", exp.ToString());
            }
        }

        /// <summary>
        /// Method to access the configuration database for code tables
        /// </summary>
        /// 
        protected void tmrInterval_Elapsed(object o, System.Timers.ElapsedEventArgs args)
        {
            // Periodic sync. The login snapshot is taken outside the try, so a read failure leaves
            // this method before anything else runs, which during construction aborts the service
            // object. Device details are posted first, then UpdateCodeTables decides whether code
            // tables are due, and the finally block writes the snapshot back whichever step
            // failed.
            List<SynUsersDetails> synUsersDetails;
           ReadUsersloginDetails(out synUsersDetails);
            try
            {
                #region PostDataUserDetails

                // PostDataUserDetailsUsingAPI replaces objHubService through GetUserDetails and
                // NoOfChartsOnDevice, so the object then passed to UpdateCodeTables is that
                // replaced one.
                PostDataUserDetailsUsingAPI();

                #endregion

                //Code table update now occurs from EMS Web Services
                UpdateCodeTables(false, objHubService);
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "PostDataUserDetailsUsingAPI / UpdateCodeTables", exp.ToString());
            }
            finally
            {
                // UpdateCodeTables takes and writes its own snapshot, but this later write puts
                // back the details read at the start of this tick.
                WriteUsersloginDetails(synUsersDetails);
            }
        }

        /// <summary>
        /// Method to call UpdateCodeTables
        /// </summary>
        private void UpdateCodeTables(bool fromMobAdm, HubService objHubService )
        {
            // Decides whether a code-table update is due and where it runs. With the database
            // present, the next due time is the last update plus UpdateInterval minutes: last
            // update 10:00 with interval 30 makes a 10:20 tick skip and a 10:35 tick proceed,
            // while fromMobAdm true skips this check. If the mobile application runs with a user
            // logged in, it is told to start the update and answers through
            // ReceiveConfigDBUpdateToMobileFromWPF; otherwise the update runs here and a forced
            // request gets a hub reply.
            List<SynUsersDetails> synUsersDetails;
            ReadUsersloginDetails(out synUsersDetails);
          

            try
            {
                // Local time taken as an offset value; it is normalized below before the
                // comparison.
                DateTimeOffset currentTime = DateTime.Now;
                logservice.Info("EMSWindowsService","UpdateCodeTables==>currentdate",Convert.ToString(currentTime));

                logservice.Info("EMSWindowsService", "UpdateCodeTables==>GetLastDbUpdateDate", Convert.ToString(objBALSettings.GetLastDbUpdateDate()));
                if (CheckForEvteZaDatabase())
                {
                    CultureInfo provider = CultureInfo.CurrentCulture;
                    DateTimeStyles style = DateTimeStyles.None;

                    // The round trip through the current culture's default string drops fractional
                    // seconds. If parsing fails, result is DateTime.MinValue, which makes a
                    // scheduled update not due while a forced one still runs.
                    DateTime.TryParse(currentTime.ToString(), provider, style, out DateTime result);

                    currentTime = result;

                    // The stored last-update text is parsed with the invariant culture; text it
                    // cannot read throws FormatException, which the catch logs and, for a forced
                    // request, reports as a sync error.
                    DateTime lastDBtime = DateTime.Parse(objBALSettings.GetLastDbUpdateDate(), System.Globalization.CultureInfo.InvariantCulture);

                    logservice.Info("EMSWindowsService", "After UpdateCodeTables==>lastDBtime", "");

                    lastDBtime = DateTime.Parse(lastDBtime.AddMinutes(Convert.ToDouble(ConfigurationManager.AppSettings.Get("UpdateInterval"))).ToString());
                    logservice.Info("EMSWindowsService", "After Add mins UpdateCodeTables==>lastDBtime", lastDBtime.ToString());

                    // On failure GetMobileAppVersion returns its error text instead of a version,
                    // and constructing a Version from that text below throws, so the update is
                    // skipped and the catch runs.
                    string mobileverion = GetMobileAppVersion();
                    logservice.Info("EMSWindowsService", "MobileVersion:-", mobileverion);

                    string windowsversion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                    logservice.Info("EMSWindowsService", "WindowsServiceVersion:-", windowsversion);

                    logservice.Info("EMSWindowsService", "UpdateCodeTables:", "ForceCodetable will not work as expected if Mobile Application version is lower than v3.7.11.");

                    // Both values must parse as versions of two to four numeric parts, such as
                    // "3.7.11"; otherwise ArgumentException or FormatException ends the update in
                    // the catch.
                    Version mobileAppVersion = new Version(mobileverion);
                    Version serviceVersion = new Version(windowsversion);

                    // fromMobAdm forces the update whatever the due time.
                    if (lastDBtime <= currentTime  || fromMobAdm)
                    {
                        logservice.Info("EMSWindowsService", "UpdateCodeTables", "UpdateInterval check done");

                        // Both conditions are needed to delegate: without a running application or
                        // without a logged-in user the update runs in the service itself.
                        if (CheckProcessRunning() && objBALSettings.CheckLoggedInUser())
                        {
                            logservice.Info("EMSWindowsService", "UpdateCodeTables", "Mobile Application on and Logged in.");

                            // FromMobAdm is sent with the request;
                            // ReceiveConfigDBUpdateToMobileFromWPF checks it on the HubService it
                            // receives to decide whether to answer the remote hub.
                            objHubService.Message = "STARTUPDATECODETABLES";
                            objHubService.FromMobAdm = fromMobAdm;
                            SendMessageToMobileClient(objHubService, objExceptionMessage);
                        }
                        else
                        {
                            logservice.Info("EMSWindowsService", "UpdateCodeTables", "StartConfigurationUpdates");

                            bool noErrorInConfigUpd;
                            // Returns whether the update finished without error; only then is
                            // UpdateMobileDbInfo called.
                            noErrorInConfigUpd = communication.StartConfigurationUpdates(_evteZaDBPath);

                            logservice.Info("EMSWindowsService", "UpdateCodeTables", "NoErrorInConfigUpd:"+noErrorInConfigUpd.ToString());

                            logservice.Info("EMSWindowsService", "UpdateCodeTables", "end Configuration Updates");

                            if (noErrorInConfigUpd)
                            {
                                objBALSettings.UpdateMobileDbInfo();
                            }

                            // Restores the login details captured before the update.
                            WriteUsersloginDetails(synUsersDetails);

                            if (fromMobAdm == true)
                            {

                                // Reply arguments are device id, service id, status text, custom
                                // message, user name, GUID and connection id; the custom message
                                // may come from an earlier business call.
                                _hub.Invoke("ForceCodetableSyncFromWS", new string[] {objHubService.DeviceId.ToSafeUpperString(),
                                    objHubService.ServiceId.ToSafeUpperString(),"Code Table sync done successfully", objExceptionMessage.CustomMessage??"",objHubService.UserName.ToSafeUpperString(),objHubService.GUID,objHubService.ConnectionID});
                            }
                        }
                    }
                }
                else
                {
                    logservice.Info("EMSWindowsService", "UpdateCodeTables", "No database found, hence updates not done");
                }

            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "UpdateCodeTables", exp.ToString());

                // Only forced requests get an error reply; a scheduled run just logs.
                if (fromMobAdm == true)
                {

                    _hub.Invoke("ForceCodetableSyncFromWS", new string[] {objHubService.DeviceId.ToSafeUpperString(),
                                objHubService.ServiceId.ToSafeUpperString(),"Error in Code Table sync.", objExceptionMessage.CustomMessage??"",objHubService.UserName.ToSafeUpperString(),objHubService.GUID,objHubService.ConnectionID});
                }
            }
        }

        /// <summary>
        /// Receive the code table update message from WPF milestain application and update code tables
        /// </summary>
        /// <param name="objHubService"></param>
        public void ReceiveConfigDBUpdateToMobileFromWPF(HubService objHubService)
        {
            // Handler for ReceiveConfigDBUpdateToMobileFromWPF on the message hub, the answer
            // expected after STARTUPDATECODETABLES. It snapshots login details, runs the
            // configuration update, records success with UpdateMobileDbInfo, restores the
            // snapshot, answers the remote hub for requests marked FromMobAdm, and in both the
            // success and error paths sends STOPUPDATECODETABLES back.
            try
            {
                // The empty list is replaced by the out parameter.
                List<SynUsersDetails> synUsersDetails = new List<SynUsersDetails>();
                ReadUsersloginDetails(out synUsersDetails);
                logservice.Info("EMSWindowsService", "ReceiveConfigDBUpdateToMobileFromWPF", "In ReceiveConfigDBUpdateToMobileFromWPF function");
                var noErrorInConfigUpd = communication.StartConfigurationUpdates(_evteZaDBPath);
                if (noErrorInConfigUpd)
                {
                    objBALSettings.UpdateMobileDbInfo();
                }

                WriteUsersloginDetails(synUsersDetails);

                logservice.Info("EMSWindowsService", "ReceiveConfigDBUpdateToMobileFromWPF", "FromMobAdm" + objHubService.FromMobAdm);
                if (objHubService.FromMobAdm == true)
                {
                    logservice.Info("EMSWindowsService", "ReceiveConfigDBUpdateToMobileFromWPF", "FromMobAdm" + objHubService.FromMobAdm);
                    _hub.Invoke("ForceCodetableSyncFromWS", new string[] {objHubService.DeviceId.ToSafeUpperString(),
                                objHubService.ServiceId.ToSafeUpperString(),"Code Table sync done successfully", objExceptionMessage.CustomMessage??"",objHubService.UserName.ToSafeUpperString(),objHubService.GUID,objHubService.ConnectionID});
                }
               
                // SendMessageToMobileClient invokes SendStopConfigDBUpdateToMobile for this
                // message without any payload.
                objHubService.Message = "STOPUPDATECODETABLES";
                logservice.Info("EMSWindowsService", "ReceiveConfigDBUpdateToMobileFromWPF", "STOPUPDATECODETABLES");
                SendMessageToMobileClient(objHubService, objExceptionMessage);
            }
            catch (Exception expcn)
            {
                logservice.Fatal("EMSWindowsService", "ReceiveConfigDBUpdateToMobileFromWPF", expcn.ToString());

                // As in UpdateCodeTables, only requests marked FromMobAdm get an error reply.
                if (objHubService.FromMobAdm == true)
                {

                    _hub.Invoke("ForceCodetableSyncFromWS", new string[] {objHubService.DeviceId.ToSafeUpperString(),
                                objHubService.ServiceId.ToSafeUpperString(),"Error in Code Table sync.", objExceptionMessage.CustomMessage??"",objHubService.UserName.ToSafeUpperString(),objHubService.GUID,objHubService.ConnectionID});
                }
                objHubService.Message = "STOPUPDATECODETABLES";
                logservice.Info("EMSWindowsService", "ReceiveConfigDBUpdateToMobileFromWPF", "STOPUPDATECODETABLES");
                SendMessageToMobileClient(objHubService, objExceptionMessage);
            }

        }

        /// <summary>
        /// Method to trigger all patients from the given date to mobile application
        /// </summary>
        /// <param name="DeviceId"></param>
        public void GetAllPatients(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote GetAllPatients command (device id, GUID, user name, service
            // id, connection id). With the database present and both ids matching, it fills the
            // shared request state and, only when CheckServiceCommandResponded returns 0, fetches
            // the patient list and replies. Mismatched ids or a non-zero check produce no reply; a
            // missing database produces an abort reply whatever the ids.
            try
            {
                logservice.Info("EMSWindowsService", "GetAllPatients", "GetAllPatients");
                if (CheckForEvteZaDatabase())
                {
                    logservice.Info("EMSWindowsService", "GetAllPatients", "Database exists entered if");

                    // Both sides pass through ToSafeUpperString before comparison.
                    if (objBALSettings.GetDeviceId().ToSafeUpperString() == DeviceId.ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                    {
                        logservice.Info("EMSWindowsService", "GetAllPatients", "Device and service id matched");

                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        // InputParam is "device,service" joined by a comma;
                        // ReadSendDataOnReconnect splits stored records on that comma and takes
                        // the second part as the service id.
                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                        this.objHubService.MethodName = "GetAllPatients";
                        this.objHubService.GUID = GUID;
                        this.objHubService.UserName = UserName.ToSafeUpperString();
                        this.objHubService.ConnectionID = ConnectionID;
                        logservice.Info("EMSWindowsService", "GetAllPatients", "before CheckServiceCommandResponded");

                        // CheckServiceCommandResponded receives the state just filled; any
                        // non-zero result ends the command without a reply.
                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            logservice.Info("EMSWindowsService", "GetAllPatients", "in CheckServiceCommandResponded");

                            // The out parameter replaces objHubService, so the Response sent below
                            // comes from the business call and the fields set above are no longer
                            // on the field's object.
                            objExceptionMessage = objBALCharts.getAllPatients(DeviceId, ServiceId, out objHubService);
                            logservice.Info("EMSWindowsService", "GetAllPatients", "Patient data fetched");

                            // Reply order is device id, response, custom message, GUID, user name,
                            // service id and connection id, unlike ForceCodetableSyncFromWS, which
                            // puts the service id second.
                            _hub.Invoke("getAllPatientsFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Response,
                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId.ToSafeUpperString(),ConnectionID});
                            logservice.Info("EMSWindowsService", "GetAllPatients", "Patient list sent back to hub service");
                        }
                    }
                }
                else
                {
                    logservice.Info("EMSWindowsService", "GetAllPatients", "DB not found");

                    // With no database the hub gets an empty response and an abort message,
                    // without any id check.
                    _hub.Invoke("getAllPatientsFromWS", new string[] {DeviceId.ToSafeUpperString(),"",
                                "No Database found, hence request aborted.",GUID,UserName.ToSafeUpperString(),ServiceId.ToSafeUpperString(),ConnectionID});
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "GetAllPatients", exp.ToString());
            }
        }

        /// <summary>
        /// Method to update the records in TRANSACTIONINFORMATION when user selects list of charts to open
        /// </summary>
        /// <param name="ChartId"></param>
        public void ForceChartUpload(string ChartId, string OpenChartId, string DeviceIdConnectionID, string GUID, string UserName, string ServiceId, string IsAdminResponded)
        {
            // Handler for the remote ForceChartUpload command. ChartId holds "*"-separated chart
            // ids, DeviceIdConnectionID holds "device|connection" and IsAdminResponded holds two
            // "|"-separated parts. With the database present and ids matching, it fills the shared
            // state as a SERVICEID request with ReqAction CHARTOPEN and, when
            // CheckServiceCommandResponded returns 0, either asks the running mobile application
            // for its service id or, with the application not running, uploads all charts at once.
            // The application's answer continues in ReceiveServiceIDFromWPF and
            // SendMsgProcessFullChartUpload.
            List<string> openChartStatus = new List<string>();
            List<string> lstchartstatus = new List<string>();
            string[] adminResponseParts = IsAdminResponded.Split('|');

            HubService objBackupHubservice;
            string DeviceId = string.Empty;
            string ConnectionID = string.Empty;
            // "D1|c42" gives device "D1" and connection "c42"; "D1" alone leaves the connection id
            // empty. Split returns at least one part for any non-null string, so the first check
            // always holds.
            string[] parts = DeviceIdConnectionID.Split(new char[] { '|' });

            if (parts.Length > 0)
            {
                DeviceId = parts[0];
            }
            if (parts.Length > 1)
            {
                ConnectionID = string.IsNullOrEmpty(parts[1]) ? "" : parts[1];
            }

            try
            {
                if (CheckForEvteZaDatabase())
                {
                    logservice.Info("EMSWindowsService", "ForceChartUpload", "DB exists on path");

                    string[] openarr = ChartId.Split('*');



                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceId().ToSafeUpperString())
                    {
                        logservice.Info("EMSWindowsService", "ForceChartUpload", "Device Id and Service Id exists");

                        // InputParam keeps the open chart ids as a third comma part, which
                        // ReadSendDataOnReconnect reads back for stored ForceChartUpload records.
                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString() + "," + OpenChartId.ToSafeUpperString();
                        this.objHubService.MethodName = "ForceChartUpload";
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.GUID = GUID;
                        this.objHubService.UserName = UserName.ToSafeUpperString();
                        this.objHubService.Message = "SERVICEID";
                        // MessageParam and ChartId both carry the full "*"-separated list; the
                        // later full-upload steps read ChartId and OpenChartId from the HubService
                        // they receive.
                        this.objHubService.MessageParam = ChartId;
                        this.objHubService.ChartId = ChartId;
                        this.objHubService.OpenChartId = OpenChartId;
                        this.objHubService.ReqAction = "CHARTOPEN";
                        this.objHubService.AdminResponse = IsAdminResponded.ToSafeUpperString();
                        this.objHubService.ConnectionID = ConnectionID;

                        // This copies the reference, not the object; it keeps pointing at the
                        // request even if a later business call replaces the objHubService field.
                        objBackupHubservice = objHubService;
                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            if (CheckProcessRunning())
                            {
                                // Cleared first so only a fresh SERVICEID notification response,
                                // the one place that assigns it, can set it again before the chart
                                // decision.
                                serviceIdOfCurrentMobileInstance = string.Empty;
                                logservice.Info("EMSWindowsService", "ForceChartUpload", "Mobile app running send service id");

                                // The request goes to the application as a SERVICEID message;
                                // nothing is uploaded until its answer arrives.
                                SendMessageToMobileClient(objBackupHubservice, objExceptionMessage);
                                logservice.Info("EMSWindowsService", "ForceChartUpload", "mobile app send msg done");
                            }
                            else if (!CheckProcessRunning())
                            {
                                // Without a running application every chart is uploaded directly:
                                // an empty open list and IsMobileUserCancel false send UploadChart
                                // down its plain upload branch.
                                UploadChart(ChartId, string.Empty, objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), GUID, UserName.ToSafeUpperString(), false, ConnectionID);
                            }
                            // OpenChartId is not null means, 1st popup is ok and 2nd popup has been shown and user clicked on ok button
                            else
                            {
                                if (CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                                {
                                    // To check whether the popup 1 is ok and popup2 is ok/cancel , not null for both
                                    // Don't make any db changes where popup is ok and cancel
                                    // Make db changes if Popup is TRUE|CANCEL and marked charts are fully closed , if partially closed dont make db chanegs also 

                                    if (adminResponseParts[0].ToSafeUpperString() == "TRUE".ToSafeUpperString() && adminResponseParts[1].ToSafeUpperString() == "OK".ToSafeUpperString() || adminResponseParts[0].ToSafeUpperString() == "FALSE".ToSafeUpperString() && adminResponseParts[1].ToSafeUpperString() == "FALSE".ToSafeUpperString())
                                    {
                                        logservice.Info("EMSWindowsService", "ForceChartUpload", "Mobile app running and service id matched");

                                        SendMessageToMobileClient(objBackupHubservice, objExceptionMessage);
                                        return;
                                    }
                                }
                                if (adminResponseParts[0].ToSafeUpperString() == "TRUE".ToSafeUpperString() && adminResponseParts[1].ToSafeUpperString() == "CANCEL".ToSafeUpperString() && OpenChartId != string.Empty && CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                                {
                                    lstchartstatus = ChartId.Split('*').ToList();

                                    //currently open chart details
                                    openChartStatus = OpenChartId.Split('*').ToList();

                                    foreach (string ser in openChartStatus)
                                    {
                                        lstchartstatus.Remove(ser);
                                    }
                                    UploadChart(string.Join("*", lstchartstatus), string.Join("*", openChartStatus), objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), GUID, UserName.ToSafeUpperString(), false, ConnectionID);

                                }
                                else if (CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() != serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                                {
                                    UploadChart(ChartId, string.Empty, objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), GUID, UserName.ToSafeUpperString(), false, ConnectionID);
                                }

                            }
                        }
                    }


                }
                else
                {

                    // With no database the hub gets an abort reply with empty chart lists.
                    _hub.Invoke("ForceChartUploadFromWS", new string[] {string.Empty,string.Empty,DeviceId.ToSafeUpperString(),
                                "No database found, hence request aborted.",GUID,UserName.ToSafeUpperString(),ServiceId,ConnectionID});
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ForceChartUpload", exp.ToString());

                // The error reply carries whatever chart lists were built so far, empty when none
                // were.
                _hub.Invoke("ForceChartUploadFromWS", new string[] {string.Join("*", lstchartstatus), string.Join("*", openChartStatus),DeviceId.ToSafeUpperString(),objExceptionMessage.CustomMessage??"",
                                GUID,UserName.ToSafeUpperString(),ServiceId,ConnectionID});
            }
        }

        /// <summary>
        /// Method to update the entry in chart closure notification
        /// </summary>
        /// <param name="Chartlist"></param>

        public void UploadChart(string Chartlist, string OpenChartlist, string DeviceId, string ServiceId, string GUID, string UserName, bool IsMobileUserCancel, string ConnectionID)
        {
            // Uploads charts and reports through ForceChartUploadFromWS in one of three cases:
            // IsMobileUserCancel true with a non-empty OpenChartlist uploads the charts in
            // OpenChartlist; IsMobileUserCancel true with an empty OpenChartlist uploads nothing
            // and reports the cancellation; IsMobileUserCancel false with a non-empty Chartlist
            // uploads Chartlist and rewrites the response text to list them. Any other combination
            // sends nothing. ReadNotificationResponse relies on the first two cases after a
            // cancel.
            string chartstatus = string.Empty;
            string response;
            string responsepartial;

            try
            {
                if (CheckForEvteZaDatabase())
                {
                    logservice.Info("EMSWindowsService", "UploadChart", "Enter Chartlist is not empty && IsMobileUserCancel" + IsMobileUserCancel.ToString());
                    if (string.IsNullOrEmpty(OpenChartlist))
                    { logservice.Info("EMSWindowsService", "UploadChart", "OpenChartlist is empty"); }
                    if (string.IsNullOrEmpty(Chartlist))
                    { logservice.Info("EMSWindowsService", "UploadChart", "Chartlist is empty"); }
                    if (!string.IsNullOrEmpty(OpenChartlist) && IsMobileUserCancel != false)
                    {
                        logservice.Info("EMSWindowsService", "UploadChart", "Enter OpenChartlist is not empty && IsMobileUserCancel is true");
                        foreach (string str in OpenChartlist.Split('*'))
                        {
                            // Each entry must be an integer; an empty or non-numeric piece throws
                            // FormatException and the catch sends an error reply. Only the last
                            // chart's response and exception message are kept.
                            objExceptionMessage = objBALCharts.UploadCharts(Convert.ToInt32(str), DeviceId, ServiceId, UserName, out response);
                            objHubService.Response = response;
                            // The status string gains a leading "*": ids 12 and 15 give "*12*15".
                            chartstatus = chartstatus + "*" + str;

                        }

                        _hub.Invoke("ForceChartUploadFromWS", new string[] {chartstatus,OpenChartlist,DeviceId.ToSafeUpperString(),objExceptionMessage.Message??"",
                                GUID,UserName.ToSafeUpperString(),ServiceId,ConnectionID});
                    }
                    else if (OpenChartlist == string.Empty && IsMobileUserCancel != false)
                    {
                        // Only an empty string takes this branch; a null OpenChartlist with
                        // IsMobileUserCancel true matches none of the cases.
                        logservice.Info("EMSWindowsService", "UploadChart", "Enter OpenChartlist is empty && IsMobileUserCancel is true");
                        // EstablishHubConnection replaces the shared connection and _hub, and the
                        // new connection is started and waited on, without a timeout, before the
                        // reply goes through it.
                        IHubProxy ihubproxy = EstablishHubConnection(objHubService);
                        connection.Start().Wait();

                        // Chartlist is sent as both the processed and the open list in this reply.
                        ihubproxy.Invoke("ForceChartUploadFromWS", new string[] {Chartlist,Chartlist,
                                DeviceId.ToSafeUpperString(),"No Chart processed for upload as mobile user cancelled close chart request",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                    }
                    else if (!string.IsNullOrEmpty(Chartlist) && IsMobileUserCancel == false)
                    {
                        logservice.Info("EMSWindowsService", "UploadChart", "Enter Chartlist is not empty && IsMobileUserCancel is false");

                        foreach (string str in Chartlist.Split('*'))
                        {
                            // Every chart goes through UploadCharts one by one; the response of
                            // the last one is the template for the summary below.
                            objExceptionMessage = objBALCharts.UploadCharts(Convert.ToInt32(str), DeviceId, ServiceId, UserName, out responsepartial);
                            objHubService.Response = responsepartial;
                            chartstatus = chartstatus + "*" + str;
                        }

                        // The response text is expected to read "... # <ids> has ...": the ids
                        // between "# " and the space before "has" are cut out. For "Charts # 7 has
                        // uploaded", "#" is at 7, the cut starts at 9 and "has" at 11 gives a
                        // length of 11 - 1 - 9 = 1, removing "7". Without "has" the cut runs to
                        // the end of the text.
                        int chartListLength = (objHubService.Response.IndexOf("has") < 0 ? objHubService.Response.Length + 1 : objHubService.Response.IndexOf("has")) - 1 - (objHubService.Response.IndexOf("#") + 2);

                        objHubService.Response = objHubService.Response.Remove(objHubService.Response.IndexOf("#") + 2, chartListLength);
                        // The processed ids are inserted at the same position joined with ", ";
                        // RemoveEmptyEntries drops the empty piece before the leading "*".
                        // Continuing the example with "*7*9", the text becomes "Charts # 7, 9 has
                        // uploaded".
                        objHubService.Response = objHubService.Response.Insert(objHubService.Response.IndexOf("#") + 2, string.Join(", ", chartstatus.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                        // The first argument keeps the "*"-joined status with its leading "*"; the
                        // open list is empty in this case.
                        _hub.Invoke("ForceChartUploadFromWS", new string[] {chartstatus,string.Empty,DeviceId.ToSafeUpperString(),objHubService.Response??"",
                                GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                    }


                }
                else
                {
                    // Abort reply when the database file is gone; the status string is still empty
                    // at this point.
                    _hub.Invoke("ForceChartUploadFromWS", new string[] {chartstatus,string.Empty,DeviceId.ToSafeUpperString(),
                                "No database found,hence requested aborted.",GUID,UserName.ToSafeUpperString(),ServiceId,ConnectionID});
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "UploadChart", exp.ToString());

                // The error reply carries the charts processed before the failure.
                _hub.Invoke("ForceChartUploadFromWS", new string[] {chartstatus,string.Empty,DeviceId.ToSafeUpperString(),exp.Message??"",
                                GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
            }
        }

        /// <summary>
        /// To get list of files on disk and invoke hub method to send back to WS
        /// </summary>
        public void GetListofFiles(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote getAllFilesOnDisk command (device id, GUID, user name,
            // service id, connection id). Ids are checked against GetDeviceIddbOrCnfg and
            // GetServiceIddbOrCnfg rather than GetDeviceId and GetServiceId, with no database or
            // CheckServiceCommandResponded check here. GetListofFiles replaces objHubService
            // through its out parameter and its Response is sent back.
            try
            {
                if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                {

                    this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                    this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                    this.objHubService.MethodName = "GetListofFiles";
                    this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                    this.objHubService.GUID = GUID;
                    this.objHubService.UserName = UserName.ToSafeUpperString();
                    this.objHubService.ConnectionID = ConnectionID;
                    objExceptionMessage = objBALSettings.GetListofFiles(DeviceId, ServiceId, out objHubService);

                    _hub.Invoke("getAllFilesOnDiskFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Response,
                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId.ToSafeUpperString(), ConnectionID});
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "GetListofFiles", exp.ToString());
            }
        }

        /// <summary>
        /// To find and kill the EMS Chart Application exe and send back ack
        /// </summary>
        private void FindAndKillProcess(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Called from ProcessShutDown when the application runs with no user logged in. The
            // business call runs first and replaces objHubService; the fields set afterwards,
            // including Response "true", go on that returned object before the hub is told the
            // shutdown is done.
            try
            {
                if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                {
                    objExceptionMessage = objBALSettings.FindAndKillProcess(DeviceId, ServiceId, out objHubService);
                    this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                    this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                    this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                    this.objHubService.MethodName = "FindAndKillProcess";
                    this.objHubService.Response = "true";
                    this.objHubService.GUID = GUID;
                    this.objHubService.UserName = UserName.ToSafeUpperString();
                    this.objHubService.ConnectionID = ConnectionID;


                    _hub.Invoke("ShutDownAppAlertFromWS", new string[] {DeviceId.ToSafeUpperString(),
                                ServiceId.ToSafeUpperString(),"Application shutdown done as user is not logged in.", objExceptionMessage.CustomMessage??"",UserName.ToSafeUpperString(),GUID,ConnectionID});
                }
            }
            catch (Exception exp)
            {
                objExceptionMessage.Message = exp.Message;
                logservice.Fatal("EMSWindowsService", "FindAndKillProcess", exp.ToString());
            }
        }

        /// <summary>
        /// To shut down app by sending confirmation message if user is logged in
        /// </summary>
        public void ShutDownAppAlert(string DeviceId, string ServiceId, string GUID, string UserName, string ConnectionID)
        {
            // Handler for the remote ShutDownAppAlert command, whose arguments are device id,
            // service id, GUID, user name and connection id. It fills a SERVICEID request with
            // ReqAction SHUTDOWN and, when CheckServiceCommandResponded returns 0, either asks the
            // running application for its service id, continuing in ReceiveServiceIDFromWPF and
            // ProcessShutDown, or replies that the application is not running. A missing database
            // is only logged.
            try
            {

                if (CheckForEvteZaDatabase())
                {

                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                    {
                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        this.objHubService.MethodName = "ShutDownAppAlert";
                        this.objHubService.Response = "true";
                        this.objHubService.GUID = GUID;
                        this.objHubService.UserName = UserName.ToSafeUpperString();
                        this.objHubService.Message = "SERVICEID";
                        this.objHubService.ReqAction = "SHUTDOWN";
                        this.objHubService.ReqActionDesc = "SHUTDOWN";
                        this.objHubService.ConnectionID = ConnectionID;

                        // Keeps the request object, because GetLoggedInUserDetails below replaces
                        // objHubService through its out parameter.
                        HubService objBackupHubservice = objHubService;


                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            // The exception message it returns feeds the custom message of the
                            // replies below.
                            objExceptionMessage = objBALSettings.GetLoggedInUserDetails(DeviceId, ServiceId, out objHubService);
                            if (CheckProcessRunning())
                            {
                                serviceIdOfCurrentMobileInstance = string.Empty;
                                SendMessageToMobileClient(objBackupHubservice, objExceptionMessage);
                            }

                            if (!CheckProcessRunning())
                            {
                                _hub.Invoke("ShutDownAppAlertFromWS", new string[] {DeviceId.ToSafeUpperString(),ServiceId.ToSafeUpperString(),
                                "The application is not running.",objExceptionMessage.CustomMessage??"",UserName.ToSafeUpperString(),GUID,ConnectionID});
                            }
                        }
                    }
                }
                else
                {
                    logservice.Fatal("EMSWindowsService", "ShutDownAppAlert", "No Database found, hence request aborted.");
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ShutDownAppAlert", exp.ToString());
            }
        }

        /// <summary>
        /// Method to sync code table in the mobile itself, without admin window
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="ServiceId"></param>
        /// <param name="GUID"></param>
        /// <param name="UserName"></param>
        /// <param name="ConnectionID"></param>
        public void ForceCodetableSync(string DeviceId, string ServiceId, string GUID, string UserName, string ConnectionID)
        {
            // Handler for the remote ForceCodetableSync command (device id, service id, GUID, user
            // name, connection id). After the usual checks it calls UpdateCodeTables with
            // fromMobAdm true, which skips the due-time check and makes UpdateCodeTables report
            // the outcome to the hub. Without a database it sends an abort reply only if the ids
            // match GetDeviceIddbOrCnfg and GetServiceIddbOrCnfg.
            try
            {

                if (CheckForEvteZaDatabase())
                {

                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                    {
                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        this.objHubService.MethodName = "ForceCodetableSync";
                        this.objHubService.Response = "true";
                        this.objHubService.GUID = GUID;
                        this.objHubService.UserName = UserName.ToSafeUpperString();
                        this.objHubService.Message = "SERVICEID";
                        this.objHubService.ReqAction = "ForceCodetableSync";
                        this.objHubService.ReqActionDesc = "ForceCodetableSync";
                        this.objHubService.ConnectionID = ConnectionID;

                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                           // The shared objHubService, just filled, is passed on; UpdateCodeTables
                           // reads DeviceId, ServiceId, UserName, GUID and ConnectionID from it
                           // for the reply.
                           UpdateCodeTables(true, objHubService);
                        }
                    }
                }
                else
                {
                    logservice.Fatal("EMSWindowsService", "ForceCodetableSync", "No Database found, hence request aborted.");

                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                    {
                        _hub.Invoke("ForceCodetableSyncFromWS", new string[] {DeviceId.ToSafeUpperString(),ServiceId.ToSafeUpperString(),
                                "No Database found, hence request aborted.","",UserName.ToSafeUpperString(),GUID,ConnectionID});
                    }
                }
            }

            catch (Exception exp)
            {

                logservice.Fatal("EMSWindowsService", "ForceCodetableSync", exp.ToString());
            }
        }


        /// <summary>
        /// To delete physical database
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="GUID"></param>
        public void DeleteDatabase(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote DeleteDatabase command (device id, GUID, user name, service
            // id, connection id). With the database present and ids matching, deletion proceeds
            // only when CheckServiceCommandResponded returns 0 and either the application is not
            // running or no user is logged in; otherwise the hub is told it cannot be deleted.
            // Without a database the abort reply is sent only when the ids match the db-or-config
            // values.
            try
            {

                if (CheckForEvteZaDatabase())
                {

                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                    {
                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        this.objHubService.MethodName = "DeleteDatabase";
                        this.objHubService.GUID = GUID;
                        this.objHubService.UserName = UserName.ToSafeUpperString();
                        this.objHubService.ConnectionID = ConnectionID;
                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            // The condition equals "not running, or no user logged in";
                            // CheckProcessRunning may be evaluated twice.
                            if (!CheckProcessRunning() || (CheckProcessRunning() && !objBALSettings.CheckLoggedInUser())) // Application not running or application running and not logged in
                            {
                                // DeleteDatabase replaces objHubService; its Status, as text, is
                                // both stored in Response and sent as the second reply argument.
                                objExceptionMessage = objBALSettings.DeleteDatabase(DeviceId, out objHubService);

                                objHubService.Response = objHubService.Status.ToString();
                                _hub.Invoke("DeleteDatabaseFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                            }
                            else
                            {
                                // The refusal sends the Status of whatever object objHubService
                                // currently holds.
                                _hub.Invoke("DeleteDatabaseFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    "Application running, database cannot be deleted.",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                            }
                        }
                    }
                }

                else if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                {
                    _hub.Invoke("DeleteDatabaseFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    "No Database found, hence request aborted.",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "DeleteDatabase", exp.ToString());
            }

        }

        /// <summary>
        /// To re install physical database
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="GUID"></param>
        public void ReinstallDatabase(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote ReinstallDatabase command (device id, GUID, user name,
            // service id, connection id). Ids are checked against the db-or-config values, so it
            // also runs when no chart database exists. With a database it needs
            // CheckServiceCommandResponded to return 0 and the application stopped or without a
            // logged-in user; without one it reinstalls at once, with neither check.
            try
            {
                if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                {
                    this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                    this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                    this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                    this.objHubService.MethodName = "ReinstallDatabase";
                    this.objHubService.GUID = GUID;
                    this.objHubService.UserName = UserName.ToSafeUpperString();
                    this.objHubService.ConnectionID = ConnectionID;

                    if (CheckForEvteZaDatabase())
                    {


                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            if (!CheckProcessRunning() || (CheckProcessRunning() && !objBALSettings.CheckLoggedInUser())) // Application not running or application running and not logged in
                            {
                                objExceptionMessage = objBALSettings.ReinstallDatabase(UserName, DeviceId, ServiceId, out objHubService);

                                // Response takes the Status of the returned exception message,
                                // while the reply sends the Status of the returned HubService.
                                objHubService.Response = objExceptionMessage.Status.ToString();
                                _hub.Invoke("ReinstallDatabaseFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                            }
                            else
                            {
                                _hub.Invoke("ReinstallDatabaseFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    "Application running, database cannot be reinstalled.",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                            }
                        }
                    }
                    else
                    {
                        objExceptionMessage = objBALSettings.ReinstallDatabase(UserName, DeviceId, ServiceId, out objHubService);

                        objHubService.Response = objExceptionMessage.Status.ToString();
                        _hub.Invoke("ReinstallDatabaseFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                    }
                }
            }
            catch (Exception exp)
            {
                ILogService logservice = new FileLogService(typeof(EMSMobileService));
                logservice.Fatal("EMSWindowsService", "ReinstallDatabase", exp.ToString());
            }

        }

        /// <summary>
        /// To get last logged in or logged out user details
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="GUID"></param>
        public void GetLoggedInUserDetails(string DeviceId, string GUID, string UserName, string ServiceId)
        {
            // Handler for the remote GetLoggedInUserDetails command, which carries no connection
            // id; its arguments are device id, GUID, user name and service id, and its replies
            // have six items. It follows the GetAllPatients pattern, and with no database it
            // replies with whatever Response objHubService holds from an earlier call.
            try
            {
                if (CheckForEvteZaDatabase())
                {


                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                    {

                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        this.objHubService.MethodName = "GetLoggedInUserDetails";
                        this.objHubService.GUID = GUID;

                        this.objHubService.UserName = UserName.ToSafeUpperString();

                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            // The out parameter replaces objHubService; its Response holds the
                            // details sent back.
                            objExceptionMessage = objBALSettings.GetLoggedInUserDetails(DeviceId, ServiceId, out objHubService);

                            _hub.Invoke("GetLoggedInUserDetailsFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Response,
                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId});
                        }
                    }
                }
                else
                {
                    _hub.Invoke("GetLoggedInUserDetailsFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Response,
                "No database found, request aborted.",GUID,UserName.ToSafeUpperString(),ServiceId});
                }
            }
            catch (Exception expcn)
            {
                logservice.Fatal("EMSWindowsService", "GetLoggedInUserDetails", expcn.ToString());
            }
        }

        /// <summary>
        /// To uninstall application
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="GUID"></param>
        public void UnInstallApplication(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote UnInstallApplication command, following the same rules as
            // ReinstallDatabase: ids checked against db-or-config values,
            // CheckServiceCommandResponded and the running and logged-in checks only when the
            // database exists, and an immediate uninstall when it does not.
            try
            {
                if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                {
                    this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                    this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                    this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                    this.objHubService.MethodName = "UnInstallApplication";
                    this.objHubService.GUID = GUID;
                    this.objHubService.UserName = UserName.ToSafeUpperString();
                    this.objHubService.ConnectionID = ConnectionID;
                    if (CheckForEvteZaDatabase())
                    {
                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            if (!CheckProcessRunning() || (CheckProcessRunning() && !objBALSettings.CheckLoggedInUser())) // Application not running or application running and not logged in
                            {
                                // The returned object replaces objHubService; its Status is the
                                // second reply argument.
                                objExceptionMessage = objBALSettings.UnInstallApplication(DeviceId, ServiceId, out objHubService);

                                _hub.Invoke("UnInstallApplicationFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});

                            }
                            else
                            {
                                _hub.Invoke("UnInstallApplicationFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    "Application running, cannot be uninstalled.",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                            }
                        }
                    }
                    else
                    {
                        objExceptionMessage = objBALSettings.UnInstallApplication(DeviceId, ServiceId, out objHubService);

                        objHubService.Response = objExceptionMessage.Status.ToString();
                        _hub.Invoke("UnInstallApplicationFromWS", new string[] {DeviceId.ToSafeUpperString(),objHubService.Status.ToString(),
                                    objExceptionMessage.CustomMessage??"",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                    }
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "UnInstallApplication", exp.ToString());
            }

        }

        /// <summary>
        /// To Send Log Db Files
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="GUID"></param>
        public void SendLogDbFiles(string DeviceId, string GUID, string UserName, string ServiceId, string fileName, string ConnectionID)
        {
            // Handler for the remote SendLogDbFiles command (device id, GUID, user name, service
            // id, file name, connection id). Ids are checked against the db-or-config values with
            // no database or CheckServiceCommandResponded check; the business call fills
            // FileNByteList on the returned HubService, which is sent back.
            try
            {
                if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                {
                    this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                    this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                    this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                    this.objHubService.MethodName = "SendLogDbFiles";
                    this.objHubService.GUID = GUID;
                    this.objHubService.UserName = UserName.ToSafeUpperString();
                    this.objHubService.ConnectionID = ConnectionID;


                    objExceptionMessage = objBALSettings.SendLogDbFiles(DeviceId, ServiceId, fileName, out objHubService);

                    // The payload is an object array because FileNByteList is not a string; the
                    // reply has eight items, with the file name before the connection id.
                    _hub.Invoke("SendLogDbFilesFromWS", new object[] {DeviceId.ToSafeUpperString(),objHubService.FileNByteList,
                    objExceptionMessage.CustomMessage??"",GUID, UserName.ToSafeUpperString(),ServiceId.ToSafeUpperString(), fileName, ConnectionID });

                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "UploadFiles", exp.ToString());
            }
        }

        /// <summary>
        /// To Get Log Db Files Names
        /// </summary>
        /// <param name="DeviceId"></param>
        /// <param name="GUID"></param>
        public void GetLogDbFilename(string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote GetLogDbFilename command with the same checks as
            // SendLogDbFiles; the business call takes no ids and its FileNByteList result is
            // returned to the hub.
            try
            {

                if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceIddbOrCnfg().ToSafeUpperString() && ServiceId.ToSafeUpperString() == objBALSettings.GetServiceIddbOrCnfg().ToSafeUpperString())
                {
                    this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                    this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                    this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                    this.objHubService.MethodName = "GetLogDbFilename";
                    this.objHubService.GUID = GUID;
                    this.objHubService.UserName = UserName.ToSafeUpperString();
                    this.objHubService.ConnectionID = ConnectionID;

                    objExceptionMessage = objBALSettings.GetLogDbFilename(out objHubService);

                    _hub.Invoke("GetLogDbFilenameFromWS", new object[] {DeviceId.ToSafeUpperString(),objHubService.FileNByteList,
                    objExceptionMessage.CustomMessage??"",GUID, UserName.ToSafeUpperString(),ServiceId.ToSafeUpperString(), ConnectionID});

                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "UploadFiles", exp.ToString());
            }
        }

        /// <summary>
        /// Method to update the records in TRANSACTIONINFORMATION when user selects list of charts to open
        /// </summary>
        /// <param name="ChartId"></param>
        public void ForceChartPartialUpload(string ChartId, string DeviceId, string GUID, string UserName, string ServiceId, string ConnectionID)
        {
            // Handler for the remote ForceChartPartialUpload command (chart ids, device id, GUID,
            // user name, service id, connection id). It fills a SERVICEID request with ReqAction
            // PARTIALOPENCHART and the chart list in MessageParam. When
            // CheckServiceCommandResponded returns 0 and the application runs, the application is
            // asked for its service id and the work continues in ReceiveServiceIDFromWPF and
            // ProcessPartialChart; otherwise each chart is partially uploaded here and one summary
            // is sent.
            string responsepartial;

            string chartstatus = string.Empty;
            try
            {
                if (CheckForEvteZaDatabase())
                {

                    if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
                    {
                        string session = string.Empty;

                        this.objHubService.InputParam = DeviceId.ToSafeUpperString() + "," + ServiceId.ToSafeUpperString();
                        this.objHubService.ServiceId = ServiceId.ToSafeUpperString();
                        this.objHubService.MethodName = "ForceChartPartialUpload";
                        this.objHubService.GUID = GUID;
                        this.objHubService.UserName = UserName.ToSafeUpperString();
                        this.objHubService.DeviceId = DeviceId.ToSafeUpperString();
                        this.objHubService.Message = "SERVICEID";
                        this.objHubService.MessageParam = ChartId;
                        this.objHubService.ReqAction = "PARTIALOPENCHART";
                        // Cleared so values from an earlier request do not carry over on the
                        // shared object.
                        this.objHubService.ProcessedChartList = null;
                        this.objHubService.ConnectionID = ConnectionID;
                        this.objHubService.Response = "";

                        // Keeps the request object for the message to the application.
                        HubService objBackupHubservice = objHubService;


                        if (objBALSettings.CheckServiceCommandResponded(objHubService) == 0)
                        {
                            // Splits "12*15" into "12" and "15"; each piece must parse as an
                            // integer in the upload loop.
                            string[] openarr = ChartId.Split('*');

                            if (CheckProcessRunning())
                            {
                                serviceIdOfCurrentMobileInstance = string.Empty;

                                SendMessageToMobileClient(objBackupHubservice, objExceptionMessage);
                            }
                            else if (!CheckProcessRunning())
                            {
                                foreach (string str in openarr)
                                {
                                    objExceptionMessage = objBALCharts.PartialUploadCharts(Convert.ToInt32(str), DeviceId, ServiceId, UserName, out responsepartial);
                                    objHubService.Response = responsepartial;
                                    // session collects ids with a trailing comma, "12,15,", and is
                                    // the first reply argument; chartstatus, "*12*15", feeds the
                                    // rewritten response text.
                                    session = session + str + ",";
                                    chartstatus = chartstatus + "*" + str;
                                }

                                // Same "# ... has" rewrite as UploadChart, using the last chart's
                                // response as the template.
                                int chartListLength = (objHubService.Response.IndexOf("has") < 0 ? objHubService.Response.Length + 1 : objHubService.Response.IndexOf("has")) - 1 - (objHubService.Response.IndexOf("#") + 2);

                                objHubService.Response = objHubService.Response.Remove(objHubService.Response.IndexOf("#") + 2, chartListLength);
                                objHubService.Response = objHubService.Response.Insert(objHubService.Response.IndexOf("#") + 2, string.Join(", ", chartstatus.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                                // The connection id comes from the shared objHubService, set above
                                // and not replaced in this loop.
                                _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {session,DeviceId.ToSafeUpperString(),objHubService.Response??"",
                                GUID,UserName.ToSafeUpperString(),ServiceId, objHubService.ConnectionID});
                            }
                        }
                    }

                }
                else
                {

                    _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {string.Empty,DeviceId.ToSafeUpperString(),
                                "No database found, request aborted.",GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ForceChartPartialUpload", exp.ToString());

                // The error reply returns the chart list as received.
                _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {ChartId,DeviceId.ToSafeUpperString(),exp.Message??"",
                                GUID,UserName.ToSafeUpperString(),ServiceId, ConnectionID});
            }
        }

        /// <summary>
        /// To Assign Room number
        /// </summary>
        /// <param name="PatientId"></param>
        /// <param name="RoomNo"></param>
        public void AssignRoomNumber(long PatientId, string RoomNo, string GUID, string HospitalName)
        {
            // Handler for the remote AssignRoomNumber command (patient id, room, GUID, hospital).
            // The description is "patient|room|hospital": patient 42, room "B7" and hospital
            // "North" give "42|B7|North". Only a patient known to GetPatientIdForAssignRoom is
            // handled; a notification is recorded through MobileNotificationAlert, then the
            // application is told when it runs with a user logged in, otherwise the hub is told
            // the assignment is done. The application's answer arrives in
            // ReceiveAssignRoomDoneFromWPF.
            string ReqAction = "ASSIGNROOM";
            string Msgdesc = PatientId.ToString() + "|" + RoomNo + "|" + HospitalName;
            try
            {
                if (CheckForEvteZaDatabase())
                {
                    //To assign room only to ER patients whose PatientId is present in mobile db
                    if (objBALSettings.GetPatientIdForAssignRoom(PatientId) > 0)
                    {
                        bool Ack;
                        // The argument positions match ProcessShutDown's call: empty device and
                        // service ids, the GUID, "ERAPPS" as user name, ASSIGNROOM as action and
                        // the description.
                        objExceptionMessage = objBALSettings.MobileNotificationAlert(string.Empty, string.Empty, GUID, "ERAPPS", ReqAction, Msgdesc, out Ack);

                        if (objBALSettings.CheckLoggedInUser() && CheckProcessRunning())
                        {

                            // Message and description are set on the shared objHubService,
                            // whatever object it currently holds, before being sent.
                            objHubService.Message = "ASSIGNROOM";
                            objHubService.ReqActionDesc = PatientId.ToString() + "|" + RoomNo + "|" + HospitalName;
                            SendMessageToMobileClient(objHubService, objExceptionMessage);
                        }
                        else
                        {
                            _hub.Invoke("AssignRoomFromWS", new string[] { "Assign Room Done" });
                        }
                    }
                }

                else
                {
                    logservice.Info("EMSWindowsService", "AssignRoomNumber", "No Database found, hence room assignment cannot be sent to mobile");

                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "AssignRoomNumber", exp.ToString());
            }
        }

        /// <summary>
        /// To send chat message to mobile app
        /// </summary>
        /// <param name="chartID"></param>
        /// <param name="Message"></param>

        public void SendMsgToMobileApp(long chartID, string Message)
        {
            // Handler for the remote SendMsgToMobileApp command (chart id, text). It proceeds only
            // for an id known to GetPatientIdForAssignRoom and when ReadERChatMsgCount returns
            // exactly one row; it records an ERCHAT notification with a new GUID and sends the
            // text to the running, logged-in application, or tells the hub the application cannot
            // receive it. Other row counts send nothing.
            string ReqAction = "ERCHAT";

            try
            {
                if (CheckForEvteZaDatabase())
                {
                    if (objBALSettings.GetPatientIdForAssignRoom(chartID) > 0)
                    {
                        bool Ack = false;
                        ERChatMessage objData = new ERChatMessage();

                        List<Patient> lstUnread = objBALSettings.ReadERChatMsgCount(chartID);

                        if (lstUnread.Count == 1)
                        {
                            // ReadERChatMsgCount is queried again for each count, so each value
                            // comes from its own read.
                            objData.UnreadMsgCnt = objBALSettings.ReadERChatMsgCount(chartID)[0].UnreadMobileMessageCount;
                            objData.TotalMsgCnt = objBALSettings.ReadERChatMsgCount(chartID)[0].MessageCount;
                            objExceptionMessage = objBALSettings.MobileNotificationAlert(string.Empty, string.Empty, Guid.NewGuid().ToSafeString(), "ERAPPS", ReqAction, string.Empty, out Ack);

                            if (objBALSettings.CheckLoggedInUser() && CheckProcessRunning())
                            {

                                // ChartId and Data carry the chat to the application through the
                                // SendMsgToMobileApp message.
                                objHubService.ChartId = chartID.ToSafeString();
                                objHubService.Data = Message;
                                objHubService.Message = "SendMsgToMobileApp";
                                SendMessageToMobileClient(objHubService, objExceptionMessage);
                            }

                            else
                            {
                                _hub.Invoke("MobileAppNotAccessible", new string[] { "Mobile application is not running now to receive chats" });
                            }
                        }
                    }                    
                }
                else
                {
                    logservice.Info("EMSWindowsService", "SendMsgToMobileApp", "No Database found, hence chat cannot be sent");

                    _hub.Invoke("MobileAppNotAccessible", new string[] { "No database found, hence chat cannot be sent to mobile application" });
                }
            }

            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "SendMsgToMobileApp", exp.ToString());
            }
        }

        /// <summary>
        /// To refresh patient grid
        /// </summary>
        /// <param name="DeviceId"></param>
        public void RefreshMobileAppPatientGrid(string DeviceId, string ServiceID, string ConnectionID)
        {
            // Forwards the refresh request to the local message hub; if the message proxy was
            // never created, the call on null throws NullReferenceException, which is logged.
            try
            {
                _hubmsg.Invoke("RefreshMobileAppPatientGridFromWS", new string[] { DeviceId, ServiceID, ConnectionID });
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "RefreshMobileAppPatientGridFromWS", exp.ToString());
            }
        }

        /// <summary>
        /// Answers the remote liveness probe. With matching ids it replies with device id, service
        /// id, connection id, true and the chart count (0 without a database, -1 on error);
        /// otherwise it only logs.
        /// </summary>
        public void CheckIfWindowsServiceAlive(string DeviceId, string ServiceId, string ConnectionID)
        {
            logservice.Info("EMSWindowsService", "CheckIfWindowsServiceAliveFromWS", DeviceId.ToSafeUpperString());
            // Counting replaces objHubService and objExceptionMessage as a side effect.
            int NoOfCharts = NoOfChartsOnDevice();
            if (DeviceId.ToSafeUpperString() == objBALSettings.GetDeviceId().ToSafeUpperString() && (objBALSettings.GetServiceId().ToSafeUpperString() == ServiceId.ToSafeUpperString()))
            {
                _hub.Invoke("CheckIfWindowsServiceAliveFromWS", new object[] { DeviceId.ToSafeUpperString(), ServiceId.ToSafeUpperString(), ConnectionID, true, NoOfCharts });
                logservice.Info("EMSWindowsService", "CheckIfWindowsServiceAliveFromWS", DeviceId.ToSafeUpperString());
            }
            else
            {
                logservice.Info("EMSWindowsService", "CheckIfWindowsServiceAliveFromWS", DeviceId.ToSafeUpperString());
            }
        }

        /// <summary>
        /// Finishes a request after the mobile application has answered. For ASSIGNROOM the hub is
        /// told first. The pending response for reqaction is read from the settings store; when its
        /// Response is non-empty, UpdateNotificationResponse gets its Request and the Response
        /// value picks the follow-up: SHUTDOWN reports the outcome, CHARTOPEN forwards the chart
        /// lists, CHARTCLOSEDOK, CHARTCLOSEDCANCEL, CHARTUSERNOTLOGGEDIN and ALLCHARTSCLOSED lead
        /// to UploadChart, and SERVICEID stores the application's service id. Matching is exact and
        /// case-sensitive except for reqaction.
        /// </summary>
        void ReadNotificationResponse(string reqaction, HubService objserv)
        {
            // The ASSIGNROOM reply goes out before the stored response is read, whatever that
            // response holds.
            if (reqaction.ToUpper() == "ASSIGNROOM")
            {
                _hub.Invoke("AssignRoomFromWS", new string[] { "Assign Room Done and mobile notified"});
            }

            bool isMobileUserCancel = false;

            objBALSettings.ReadNotificationResponse(out NotificationResponse objResp, reqaction);

            // An empty Response means nothing is pending, and nothing else happens.
            if (objResp.Response != string.Empty)
            {
                objBALSettings.UpdateNotificationResponse(objResp.Request);

                if (objResp.Response == "SHUTDOWN")
                {
                    _hub.Invoke("ShutDownAppAlertFromWS", new string[] {objBALSettings.GetDeviceId().ToSafeUpperString(),
                                objBALSettings.GetServiceId().ToSafeUpperString(),objResp.ResponseDesc, objExceptionMessage.CustomMessage??"",objResp.UserName.ToSafeUpperString(),objResp.GUID,objserv.ConnectionID});
                }
                // The open and closed lists from the stored response are passed back to the hub
                // unchanged.
                if (objResp.Response == "CHARTOPEN" && objResp.Request == "CHARTOPEN")
                {

                    //if mobile application is on and u specified whether to continue, then send backup hub service object and chart ids to mobile application for further processing

                    _hub.Invoke("ForceChartUploadFromWS", new string[] {objResp.RequestDesc,objResp.ResponseDesc,objBALSettings.GetDeviceId().ToSafeUpperString(),objExceptionMessage.CustomMessage??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objBALSettings.GetServiceId().ToSafeUpperString(), objserv.ConnectionID});
                }
                // The user accepted closing: RequestDesc is uploaded through UploadChart's plain
                // branch, since IsMobileUserCancel is false.
                if (objResp.Response == "CHARTCLOSEDOK" && objResp.Request == "CHARTOPEN")
                {
                    //if mobile application is on and u say ok to close chart, then send chart id to mobile application to get details to update in wps service

                    UploadChart(objResp.RequestDesc, objResp.ResponseDesc, objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), objserv.GUID, objserv.UserName.ToSafeUpperString(), false, objserv.ConnectionID);

                }
                else if (objResp.Response == "CHARTCLOSEDCANCEL" && objResp.Request == "CHARTOPEN")
                {

                    // RequestDesc holds all requested charts and ResponseDesc those still open;
                    // List.Remove drops only the first copy of each open id.
                    List<string> lstchartstatus = objResp.RequestDesc.Split('*').ToList();

                    //currently open chart status
                    List<string> openChartStatus = objResp.ResponseDesc.Split('*').ToList();

                    // Split returns at least one element for any non-null ResponseDesc, so this
                    // loop runs and isMobileUserCancel ends up true. With request "3*5*8" and open
                    // "5", "3*8" is passed as OpenChartlist and charts 3 and 8 are uploaded; with
                    // request "3*5" and open "3*5" the remainder is empty and UploadChart reports
                    // that nothing was processed.
                    foreach (string ser in openChartStatus)
                    {
                        lstchartstatus.Remove(ser);
                        isMobileUserCancel = true;
                    }

                    // The remaining charts go in the OpenChartlist position, which UploadChart
                    // uploads when IsMobileUserCancel is true.
                    UploadChart(objResp.RequestDesc, string.Join("*", lstchartstatus), objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), objserv.GUID, objserv.UserName.ToSafeUpperString(), isMobileUserCancel, objserv.ConnectionID);

                }
                else if (objResp.Response == "CHARTUSERNOTLOGGEDIN" && objResp.Request == "CHARTOPEN")
                {
                    // With no user logged in, as with all charts closed below, every requested
                    // chart is uploaded.
                    UploadChart(objResp.RequestDesc, string.Empty, objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), objserv.GUID, objserv.UserName.ToSafeUpperString(), false, objserv.ConnectionID);
                }
                else if (objResp.Response == "ALLCHARTSCLOSED" && objResp.Request == "CHARTOPEN")
                {
                    UploadChart(objResp.RequestDesc, string.Empty, objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), objserv.GUID, objserv.UserName.ToSafeUpperString(), false, objserv.ConnectionID);
                }
                else if (objResp.Response == "SERVICEID")
                {
                    // The only assignment of this field; the chart and shutdown decisions compare
                    // it with GetServiceId.
                    serviceIdOfCurrentMobileInstance = objResp.ResponseDesc;
                }
            }
        }




        /// <summary>
        /// Resends responses stored while the remote hub was unreachable. Each stored HubService
        /// has InputParam "device,service", plus the open chart ids as a third part for
        /// ForceChartUpload; the second part becomes its ServiceId, and MethodName, compared after
        /// ToSafeUpperString, picks the FromWS method and argument layout. Records with other
        /// method names are skipped. Any exception ends the loop, so later records are not sent.
        /// </summary>
        void ReadSendDataOnReconnect()
        {
            try
            {
                List<HubService> objHubServices = new List<HubService>();

                // The out list is replaced by the stored records; the returned message is used for
                // the file-list reply only.
                ExceptionMessage Custompmesg = objBALSettings.GetCommandsonReconnect(out objHubServices);


                //Send Response back to WNAPP

                foreach (HubService objResponse in objHubServices)
                {
                    string[] strNew = objResponse.InputParam.Split(',');
                    // With "D1,12" this sets ServiceId to "12".
                    objResponse.ServiceId = strNew[1];

                    if (objResponse.MethodName.ToSafeUpperString() == "GetListOfFiles".ToSafeUpperString())
                    {
                        _hub.Invoke("getAllFilesOnDiskFromWS", new string[] {(strNew.Count()>0?strNew[0]:""),
                        (strNew.Count()>1?strNew[1]:""),objResponse.Response.Replace('"', '"'),
                            Custompmesg.CustomMessage??"",objResponse.GUID,objResponse.UserName,objResponse.ServiceId });
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "GetAllPatients".ToSafeUpperString())
                    {
                        _hub.Invoke("getAllPatientsFromWS", new string[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),objResponse.Response.Replace('"', '"'),
                        objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "SendLogDbFiles".ToSafeUpperString())
                    {
                        _hub.Invoke("SendLogDbFilesFromWS", new string[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),objResponse.Response,
                         objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "FindAndKillProcess".ToSafeUpperString())
                    {
                        // Stored Response text is converted to a bool for these replies, so it
                        // must read "true" or "false" in any letter case; other text throws
                        // FormatException.
                        _hub.Invoke("ShutDownAppFromWS", new object[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),Convert.ToBoolean(objResponse.Response),
                         objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "ShutDownAppAlert".ToSafeUpperString())
                    {
                        _hub.Invoke("ShutDownAppAlertFromWS", new object[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),Convert.ToBoolean(objResponse.Response),
                         objExceptionMessage.CustomMessage??"",objResponse.UserName,objResponse.GUID});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "DeleteDatabase".ToSafeUpperString())
                    {
                        _hub.Invoke("DeleteDatabaseFromWS", new object[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),Convert.ToBoolean(objResponse.Response),
                         objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "ReinstallDatabase".ToSafeUpperString())
                    {
                        _hub.Invoke("ReinstallDatabaseFromWS", new object[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),Convert.ToBoolean(objResponse.Response),
                         objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "GetLoggedInUserDetails".ToSafeUpperString())
                    {
                        _hub.Invoke("GetLoggedInUserDetailsFromWS", new string[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),objResponse.Response,
                         objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "UnInstallApplication".ToSafeUpperString())
                    {
                        _hub.Invoke("UnInstallApplicationFromWS", new object[] {(strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),Convert.ToBoolean(objResponse.Response),
                         objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, objResponse.ServiceId});
                    }

                    else if (objResponse.MethodName.ToSafeUpperString() == "ForceChartUpload".ToSafeUpperString())
                    {
                        // For ForceChartUpload the third InputParam part, the open chart ids
                        // written by the ForceChartUpload handler, is the second argument and the
                        // service id the last.
                        _hub.Invoke("ForceChartUploadFromWS", new string[] { objResponse.Response, (strNew.Count()>0?strNew[2]:""),
                       (strNew.Count()>0?strNew[0]:""),objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, (strNew.Count()>1?strNew[1]:"")});

                    }
                    else if (objResponse.MethodName.ToSafeUpperString() == "ForceChartPartialUpload".ToSafeUpperString())
                    {
                        // The ForceChartPartialUpload handler writes only two parts, so the third
                        // slot falls back to an empty string.
                        _hub.Invoke("ForceChartPartialUploadFromWS", new string[] { objResponse.Response, (strNew.Count()>0?strNew[0]:""),
                       objExceptionMessage.CustomMessage??"",objResponse.GUID,objResponse.UserName, (strNew.Count()>1?strNew[1]:""),
                       (strNew.Count()>2?strNew[2]:"")});
                    }

                    else if (objResponse.MethodName.ToSafeUpperString() == "RefreshMobileAppPatientGrid".ToSafeUpperString())
                    {
                        _hub.Invoke("RefreshMobileAppPatientGridFromWS", new string[] { (strNew.Count()>0?strNew[0]:""),(strNew.Count()>1?strNew[1]:""),objResponse.ServiceId, "" });

                    }

                }

            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ReadSendDataOnReconnect", exp.ToString());
            }
        }

        /// <summary>
        /// Send Message to Mobile Application
        /// </summary>
        /// <param name="objHubService"></param>
        /// <param name="objexpmsg"></param>
        private void SendMessageToMobileClient(HubService objHubService, ExceptionMessage objexpmsg)
        {
            // Translates the request's Message into a MyHub method on the local message
            // connection. Unknown Message values send nothing, and a null proxy returns at once.
            // Invoke returns a task that is not awaited, so only exceptions thrown while starting
            // the call reach the catch.
            try
            {                                
                if (_hubmsg == null)
                {
                    return;
                }

                // Most messages send the HubService alone; PARTIALUPLOADOFF adds the exception
                // message and STOPUPDATECODETABLES sends nothing.
                if (objHubService.Message == "SERVICEID")
                {
                    _hubmsg.Invoke("SendMessageForServiceIDFromWS", objHubService);
                }
                else if (objHubService.Message == "SHUTDOWN")
                {
                    _hubmsg.Invoke("SendMessageForShutdownFromWS", objHubService);
                }
                else if (objHubService.Message == "ASSIGNROOM")
                {
                    _hubmsg.Invoke("SendMessageForAssignRoomFromWS", objHubService);
                }
                else if (objHubService.Message == "PARTIALOPENCHART")
                {
                    _hubmsg.Invoke("SendMessageForPartialChartUploadFromWS", objHubService);
                }
                else if (objHubService.Message == "PARTIALUPLOADON")
                {
                    _hubmsg.Invoke("SendMessageForPartialChartUploadONFromWS", objHubService);
                }

                else if (objHubService.Message == "PARTIALUPLOADOFF")
                {
                    _hubmsg.Invoke("SendMessageForPartialChartUploadOFFFromWS", objHubService, objexpmsg);
                }

                else if (objHubService.Message == "CHARTOPEN")
                {
                    _hubmsg.Invoke("SendMessageForFullChartUploadFromWS", objHubService);
                }

                else if (objHubService.Message == "STARTUPDATECODETABLES")
                {
                    _hubmsg.Invoke("SendStartConfigDBUpdateToMobile", objHubService);
                }

                else if (objHubService.Message == "STOPUPDATECODETABLES")
                {
                    _hubmsg.Invoke("SendStopConfigDBUpdateToMobile");
                }
                else if (objHubService.Message == "SendMsgToMobileApp")
                {
                    _hubmsg.Invoke("SendMsgToMobileAppFromWPF", objHubService);

                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "SendMessageToMobileClient", exp.ToString());
            }
        }

        /// <summary>
        /// Method to load hub connection and command including creation of hub proxy and get from WS
        /// </summary>

        private void LoadCommands()
        {
            // Sets up the remote hub at start: builds the connection and proxy, registers the
            // sixteen command handlers kept identical to Connection_Closed, starts the connection
            // and waits without a timeout, then resends stored responses when the database exists.
            // Handlers are registered before Start so commands arriving right after connecting are
            // dispatched. Errors are logged and rethrown to OnStart.
            try
            {
                // SignalR URL will change based on the config environment like Dev or Staging or QA.

                // create hub proxy for ER Apps Hubs
                _hub = EstablishHubConnection(objHubService);

                //Mobile User Notifications emitted
                _hub.On<string, string, string, string, string, string, string>("ForceChartUpload", (x, o, y, z, u, a, r) => ForceChartUpload(x, o, y, z, u, a, r));

                _hub.On<string, string, string, string, string, string>("ForceChartPartialUpload", (x, y, z, u, a, c) => ForceChartPartialUpload(x, y, z, u, a, c));

                _hub.On<string, string, string, string, string>("getAllFilesOnDisk", (x, y, u, z, c) => GetListofFiles(x, y, u, z, c));

                _hub.On<string, string, string, string, string>("DeleteDatabase", (x, y, u, z, c) => DeleteDatabase(x, y, u, z, c));

                _hub.On<string, string, string, string, string>("ReinstallDatabase", (x, y, u, z, c) => ReinstallDatabase(x, y, u, z, c));

                _hub.On<string, string, string, string>("GetLoggedInUserDetails", (x, y, u, z) => GetLoggedInUserDetails(x, y, u, z));

                _hub.On<string, string, string, string, string>("UnInstallApplication", (x, y, z, u, c) => UnInstallApplication(x, y, z, u, c));

                _hub.On<string, string, string, string, string>("GetAllPatients", (x, y, z, u, c) => GetAllPatients(x, y, z, u, c));

                _hub.On<string, string, string, string, string, string>("SendLogDbFiles", (x, y, z, u, a, c) => SendLogDbFiles(x, y, z, u, a, c));

                _hub.On<string, string, string, string, string>("GetLogDbFilename", (x, y, z, u, a) => GetLogDbFilename(x, y, z, u, a));

                _hub.On<string, string, string, string, string>("ShutDownAppAlert", (x, y, z, u, c) => ShutDownAppAlert(x, y, z, u, c));

                _hub.On<long, string, string, string>("AssignRoomNumber", (x, y, z, a) => AssignRoomNumber(x, y, z, a));

                _hub.On<long, string>("SendMsgToMobileApp", (x, a) => SendMsgToMobileApp(x, a));

                _hub.On<string, string, string>("RefreshMobileAppPatientGrid", (x, y, c) => RefreshMobileAppPatientGrid(x, y, c));

                _hub.On<string, string, string>("CheckIfWindowsServiceAlive", (x, y, c) => CheckIfWindowsServiceAlive(x, y, c));

                _hub.On<string, string, string, string, string>("ForceCodetableSync", (x, y, z, u, c) => ForceCodetableSync(x, y, z, u, c));

                // Wait blocks until the start completes; a failed start throws AggregateException.
                connection.Start().Wait();

                if (Common.CheckForEvteZaDatabase())
                {
                    ReadSendDataOnReconnect();
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "LoadCommands", exp.ToString());
                throw exp;
            }
        }

        /// <summary>
        /// To received message by electron
        /// </summary>
        /// <param name="command"></param>
        protected override void OnCustomCommand(int command)
        {
            // Custom commands come from the service control manager, which only passes codes 128
            // to 255 to user-defined handlers; 254 and 255 are handled identically. Each builds a
            // new remote connection, waits for it to start and then finishes any pending SHUTDOWN
            // response with the shared objHubService.
            base.OnCustomCommand(command);

            if (command == 255 || command == 254)  //Shutdown for native application or Forceful shutdown for hub application
            {
                _hub = EstablishHubConnection(objHubService);
                connection.Start().Wait();

                ReadNotificationResponse("SHUTDOWN", objHubService);
            }
        }

        /// <summary>
        /// To check whether the configured process is running
        /// </summary>
        /// <returns></returns>
        public bool CheckProcessRunning()
        {
            // Compares every running process name, which lacks the ".exe" extension, to the
            // Process setting; the match is exact and case-sensitive, and a missing setting
            // matches nothing.
            bool processRunning = false;

            string _systemprocess = ConfigurationManager.AppSettings.Get("Process");

            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName == _systemprocess)
                {
                    processRunning = true;
                }
            }
            return processRunning;
        }

        /// <summary>
        /// To check whether the EMS Charts Database file exists in path, if yes, return true
        /// </summary>
        /// <returns></returns>
        private bool CheckForEvteZaDatabase()
        {
            // True only when a file exists at the configured database path; File.Exists returns
            // false for a null or empty path rather than throwing.
            bool databaseExists = false;
            if (File.Exists(_evteZaDBPath))
            {
                databaseExists = true;
            }

            return databaseExists;
        }

        /// <summary>
        /// To get OS Version on device
        /// </summary>
        private string GetOSVersion()
        {
            // Combines the Caption of the first Win32_OperatingSystem row from WMI with
            // Environment.OSVersion's version, separated by a space. Any error returns the fixed
            // text "Error for OS Version", which is then posted as the device's OS.
            string OSVersion = string.Empty;

            try
            {
                ManagementObjectSearcher Mng = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");

                foreach (ManagementObject mo in Mng.Get())
                {
                    OSVersion = mo["Caption"].ToString();
                    break;
                }

                OperatingSystem OS = Environment.OSVersion;

                return OSVersion + " " + OS.Version.ToString();
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "GetOSVersion", exp.ToString());
                return "Error for OS Version";
            }
        }

        /// <summary>
        /// To get Mobile application version 
        /// </summary>
        private string GetMobileAppVersion()
        {
            // Reads ProductVersion from the mobile application's executable, located from
            // CommonGlobalInfo's install path plus GlobalInfo.strMobileappName. A missing file
            // makes GetVersionInfo throw FileNotFoundException and the error text is returned,
            // which UpdateCodeTables cannot parse as a Version.
            try
            {
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(CommonGlobalInfo.GetInstallPathMobileApp() + GlobalInfo.strMobileappName);
                return fileInfo.ProductVersion;
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "GetMobileAppVersion", exp.ToString());
                return "Error for Mobile App Version";
            }
        }
        /// <summary>
        /// To get number of charts on device 
        /// </summary>
        private int NoOfChartsOnDevice()
        {
            try
            {
                if (CheckForEvteZaDatabase())
                {
                    objExceptionMessage = objBALCharts.NoOfChartsOnDevice(objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), out objHubService);
                }
                else
                {
                    return 0;
                }

                return Convert.ToInt32(objHubService.Response);

            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "NoOfChartsOnDevice", exp.ToString());
                return (-1);
            }
        }

        /// <summary>
        /// Same pattern for the current login: empty without a database or on error, otherwise the
        /// returned Response; it also replaces objHubService and objExceptionMessage.
        /// </summary>
        private string CurrentLogin()
        {
            try
            {
                if (CheckForEvteZaDatabase())
                {
                    objExceptionMessage = objBALCharts.CurrentLogin(objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), out objHubService);
                }
                else
                {
                    return string.Empty;
                }

                return objHubService.Response;

            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "CurrentLogIn", exp.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the device-details record and posts it through the settings layer. GetUserDetails
        /// replaces objHubService and supplies login and logout times and user ids; the last user
        /// is the current login id when non-zero, otherwise the last logout id. OS text, mobile
        /// version and chart count come from the helpers below. Errors are logged at Info level and
        /// nothing is posted.
        /// </summary>
        public void PostDataUserDetailsUsingAPI()
        {
            try
            {
                logservice.Info("EMSWindowsService", "PostDataUserDetailsUsingAPI", "Start to post data using API");


                SynDeviceDetailAPI syncDeviceDetailsAPI = new SynDeviceDetailAPI();

                objExceptionMessage = objBALSettings.GetUserDetails(out objHubService);

                // Unparseable or missing dates become null instead of failing the post.
                syncDeviceDetailsAPI.LAST_LOGIN = DateTimeOffsetValue(objHubService.GetLastLogInDate);
                syncDeviceDetailsAPI.LAST_LOGOUT = DateTimeOffsetValue(objHubService.GetLastLogoutDate);

                if (objHubService.GetCurrLoginUserId != 0)
                {
                    syncDeviceDetailsAPI.LAST_USER = objHubService.GetCurrLoginUserId;
                }
                else
                {
                    syncDeviceDetailsAPI.LAST_USER = Convert.ToInt32(objHubService.GetLastLogoutUserId);
                }
                // A non-numeric service id throws FormatException and skips the post; a null one
                // converts to 0.
                syncDeviceDetailsAPI.LAST_SERVICE = Convert.ToInt32(objBALSettings.GetServiceId());
                syncDeviceDetailsAPI.LAST_OS = GetOSVersion();                                                                      //To get Windows version                
                syncDeviceDetailsAPI.LAST_VERSION = GetMobileAppVersion();                                                       //To get mobile application version 

                // Another chart-count call, which replaces objHubService again.
                syncDeviceDetailsAPI.NUMBER_OF_CHARTS_ON_DEVICE = NoOfChartsOnDevice();


                objBALSettings.PostDataUserDetailsUsingAPI(syncDeviceDetailsAPI);

            }
            catch (Exception expcn)
            {
                logservice.Info("EMSWindowsService", "PostDataUserDetailsUsingAPI", expcn.ToString());
            }
        }

        /// <summary>
        /// Parses with the current culture; text without an offset is given the machine's local
        /// offset, and null or unreadable text returns null.
        /// </summary>
        public static DateTimeOffset? DateTimeOffsetValue(string dateTime)
        {
            if (DateTimeOffset.TryParse(dateTime, null, DateTimeStyles.AssumeLocal, out DateTimeOffset returned))
                return returned;
            return null;
        }

        /// <summary>
        /// Method to create signalr connection for mobile, notifying only message
        /// </summary>
        private void EstablishConnectionForMessage()
        {
            // Opens the local message channel: CreateConnectionForMessage builds and starts the
            // connection, the mobile-application handlers are registered on the new proxy, and
            // Start is called and waited on again. Every error is logged as a warning and
            // swallowed so OnStart continues; for an AggregateException only ArgumentException and
            // HttpRequestException causes are logged.
            try
            {
                CreateConnectionForMessage();
                RegisterCommandsForMessage();

                connectionmsg.Start().Wait();
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                logservice.Warn("EMSWindowsService", "EstablishConnectionForMessage : HttpRequestException", ex.ToString());
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is ArgumentException)
                    {
                        logservice.Warn("EMSWindowsService", "EstablishConnectionForMessage : ArgumentException", ex.ToString());
                    }
                    if (ex.InnerException is System.Net.Http.HttpRequestException)
                    {
                        logservice.Warn("EMSWindowsService", "EstablishConnectionForMessage : HttpRequestException", ex.ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                logservice.Warn("EMSWindowsService", "EstablishConnectionForMessage ", exp.ToString());
            }
        }
        /// <summary>
        /// Creates the connection to the locally hosted endpoint, its MyHub proxy and state
        /// handler, then starts it and waits. _hubmsg is assigned before Start, so it stays
        /// non-null even when the start fails, and errors are only logged.
        /// </summary>
        private void CreateConnectionForMessage()
        {
            try
            {                
                connectionmsg = new HubConnection(SignalRMessageURL);
                _hubmsg = connectionmsg.CreateHubProxy("MyHub");
                connectionmsg.StateChanged += (state) => { StateCheckMsg(state); };

                connectionmsg.Start().Wait();
                            }
            catch (Microsoft.AspNet.SignalR.Client.HubException ex)
            {
                logservice.Fatal("EMSWindowsService", "CreateConnectionForMessage : Hub Exception", ex.ToString());
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "CreateConnectionForMessage", exp.ToString());
            }
        }

        /// <summary>
        /// Method to load message only connection.
        /// </summary>
        /// <returns></returns>
        private void RegisterCommandsForMessage()
        {
            // Binds the ten messages the local hub can deliver to their handlers; it needs a
            // non-null _hubmsg, otherwise NullReferenceException reaches the caller.
            _hubmsg.On<HubService>("ReceiveServiceIDFromWPF", (hService) => ReceiveServiceIDFromWPF(hService));

            _hubmsg.On<HubService>("ReceivePartialChartUploadFromWPF", (hService) => ReceivePartialChartUploadFromWPF(hService));

            _hubmsg.On<HubService>("ReceivePartialChartUploadONFromWPF", (hService) => ReceivePartialChartUploadONFromWPF(hService));

            // The OFF message carries an ExceptionMessage next to the HubService.
            _hubmsg.On<HubService, ExceptionMessage>("ReceivePartialChartUploadOFFFromWPF", (hService, objexpmsg) => ReceivePartialChartUploadOFFFromWPF(hService, objexpmsg));

            _hubmsg.On<HubService>("ReceiveFullChartUploadFromWPF", (hService) => ReceiveFullChartUploadFromWPF(hService));

            _hubmsg.On<HubService>("ReceiveShutdownFromWPF", (hService) => ReceiveShutdownFromWPF(hService));

            _hubmsg.On<string, string, string>("ReceiveRefreshMobileAppPatientGridFromWPF", (x, y, c) => ReceiveRefreshMobileAppPatientGridFromWPF(x, y, c));

            _hubmsg.On<HubService>("ReceiveConfigDBUpdateToMobileFromWPF", (hService) => ReceiveConfigDBUpdateToMobileFromWPF(hService));

            // AssignRoomDone carries no payload, so its handler works with a new HubService.
            _hubmsg.On("ReceiveAssignRoomDoneFromWPF", () => ReceiveAssignRoomDoneFromWPF());

            _hubmsg.On<string>("ReceiveSendMsgFromMobileFromWPF", (x) => ReceiveSendMsgFromMobileFromWPF(x));
        }


        /// <summary>
        /// Receive ServiceID from Mobile to WPF Service
        /// </summary>
        /// <param name="objserv"></param>
        private void ReceiveServiceIDFromWPF(HubService objserv)
        {
            // Handles the answer to a SERVICEID request. ReadNotificationResponse("SERVICEID")
            // runs first so a stored SERVICEID response updates serviceIdOfCurrentMobileInstance
            // before routing; ReqAction then selects the path and matches the values the command
            // handlers set: SHUTDOWN, PARTIALOPENCHART or CHARTOPEN. Other values do nothing.
            // Errors are logged and rethrown.
            try
            {
                logservice.Info("EMSWINDOWSSERVICE","ReceiveServiceIDFromWPF","started read notify");
                ReadNotificationResponse("SERVICEID", objserv);
                logservice.Info("EMSWINDOWSSERVICE", "ReceiveServiceIDFromWPF", "end read notify");
                if (objserv.ReqAction == "SHUTDOWN")
                {
                    ProcessShutDown(objserv);
                }

                else if (objserv.ReqAction == "PARTIALOPENCHART")
                {
                    ProcessPartialChart(objserv);
                }
                else if (objserv.ReqAction == "CHARTOPEN")
                {
                    SendMsgProcessFullChartUpload(objserv);
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ReceiveServiceIDFromWPF", exp.ToString());
                throw exp;
            }
        }

        /// <summary>
        /// Partial upload once the answer to a PARTIALOPENCHART message arrives.
        /// </summary>
        private void ReceivePartialChartUploadFromWPF(HubService objserv)
        {
            ProcessOpenPartialCharts(objserv);
        }

        /// <summary>
        /// Partially uploads the single chart in CurrChartId, then sends the result back as a
        /// PARTIALUPLOADOFF message with ChartUploadId set to the id plus "*", so chart 12 gives
        /// "12*". On failure PARTIALUPLOADOFF is still sent, with FailedChartId set and the error
        /// text as CustomMessage, and the exception is rethrown.
        /// </summary>
        private void ReceivePartialChartUploadONFromWPF(HubService objserv)
        {
            string chartName = string.Empty;
            string ChartUploadId = string.Empty;

            try
            {
                string[] openarr = objserv.OpenChartList;

                string responsepartial;

                objExceptionMessage = objBALCharts.PartialUploadCharts(Convert.ToInt32(objserv.CurrChartId), objserv.DeviceId, objserv.ServiceId, objserv.UserName, out responsepartial);
                objserv.Response = responsepartial;

                ChartUploadId = ChartUploadId + objserv.CurrChartId + "*";

                objserv.ChartUploadId = ChartUploadId;
                objserv.PatientName = (!string.IsNullOrEmpty(chartName) ? chartName : string.Empty);
                objserv.ChartId = objserv.CurrChartId;
                objserv.Message = "PARTIALUPLOADOFF";
                SendMessageToMobileClient(objserv, objExceptionMessage);
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ReceivePartialChartUploadONFromWPF", exp.ToString());

                objserv.Message = "PARTIALUPLOADOFF";
                objserv.FailedChartId = objserv.CurrChartId;
                objExceptionMessage.NewPRID = string.Empty;
                objExceptionMessage.CustomMessage = exp.Message;
                SendMessageToMobileClient(objserv, objExceptionMessage);

                throw exp;
            }
        }

        /// <summary>
        /// Handles the PARTIALUPLOADOFF answer. A CustomMessage other than the empty string,
        /// including null, is reported to the hub as the outcome. Otherwise
        /// ProcessOpenPartialCharts runs, and when the open and total processed lists are equal,
        /// the summary is sent directly when every requested chart was processed, or after
        /// uploading the remaining charts when some are missing and none are open. Replies take the
        /// connection id from the shared objHubService.
        /// </summary>
        private void ReceivePartialChartUploadOFFFromWPF(HubService objserv, ExceptionMessage objexpmsg)
        {
            try
            {
                if (objexpmsg.CustomMessage != string.Empty)
                {
                    _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {objserv.ChartId,objserv.DeviceId.ToSafeUpperString(),objexpmsg.CustomMessage??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
                }
                else
                {
                    ProcessOpenPartialCharts(objserv);

                    string responsepartial = string.Empty;
                    string chartstatus = string.Empty;
                    string session = string.Empty;

                    // Both values are "*"-joined ids compared as whole strings.
                    if (objserv.CurrOpenProcessedChartId == objserv.CurrTotalProcessedChartId)
                    {
                        string[] openarr = objserv.CurrOpenProcessedChartId.Split('*');
                        string[] totalarr = objserv.CurrTotalProcessedChartId.Split('*');

                        string[] totchartids = objserv.ChartId.Split('*');

                        if (totchartids.Length == totalarr.Length)
                        {
                            chartstatus = string.Join("*", totalarr);

                            int chartListLength = (objserv.Response.IndexOf("has") < 0 ? objserv.Response.Length + 1 : objserv.Response.IndexOf("has")) - 1 - (objserv.Response.IndexOf("#") + 2);

                            objserv.Response = objserv.Response.Remove(objserv.Response.IndexOf("#") + 2, chartListLength);
                            objserv.Response = objserv.Response.Insert(objserv.Response.IndexOf("#") + 2, string.Join(", ", chartstatus.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                            _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {objserv.ChartId,objserv.DeviceId.ToSafeUpperString(),objserv.Response??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
                        }
                        else if (totchartids.Length > totalarr.Length && objserv.OpenChartList.Length == 0)
                        {
                            // Except yields the requested ids not yet processed: requested "1*2*3"
                            // and processed "1*2" leave "3", and the status grows to "1*2*3".
                            IEnumerable<string> result = totchartids.Except(totalarr);
                            chartstatus = string.Join("*", totalarr);

                            foreach (string str in result)
                            {
                                objExceptionMessage = objBALCharts.PartialUploadCharts(Convert.ToInt32(str), objserv.DeviceId, objserv.ServiceId, objserv.UserName, out responsepartial);
                                objserv.Response = responsepartial;
                                session = session + str + ",";
                                chartstatus = chartstatus + "*" + str;
                            }

                            int chartListLength = (objserv.Response.IndexOf("has") < 0 ? objserv.Response.Length + 1 : objserv.Response.IndexOf("has")) - 1 - (objserv.Response.IndexOf("#") + 2);

                            objserv.Response = objserv.Response.Remove(objserv.Response.IndexOf("#") + 2, chartListLength);
                            objserv.Response = objserv.Response.Insert(objserv.Response.IndexOf("#") + 2, string.Join(", ", chartstatus.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                            _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {objserv.ChartId,objserv.DeviceId.ToSafeUpperString(),objserv.Response??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ReceivePartialChartUploadOFFFromWPF", exp.ToString());

                throw exp;
            }
        }

        /// <summary>
        /// Passes the full-upload answer on to ProcessFullChartUpload.
        /// </summary>
        private void ReceiveFullChartUploadFromWPF(HubService objserv)
        {
            ProcessFullChartUpload(objserv);
        }

        /// <summary>
        /// Forwards a chat text from the message hub to the remote hub as a one-item array.
        /// </summary>
        private void ReceiveSendMsgFromMobileFromWPF(string message)
        {
            _hub.Invoke("ReceiveMSgFromMobileFromWPF",new string[] { message});
        }
        /// <summary>
        /// Finishes a CHARTOPEN request from the stored notification response.
        /// </summary>
        private void ProcessFullChartUpload(HubService objserv)
        {
            ReadNotificationResponse("CHARTOPEN", objserv);
        }

        /// <summary>
        /// Decides how to shut the application down once it has reported its service id. Running,
        /// user logged in and same service: a SHUTDOWN notification is recorded and sent, and the
        /// answer returns through ReceiveShutdownFromWPF. Running, no user and same service: the
        /// process is ended through FindAndKillProcess. Running under another service: the hub is
        /// told the application is not running. Not running: nothing is sent. Errors are logged and
        /// rethrown.
        /// </summary>
        private void ProcessShutDown(HubService objserv)
        {
            try
            {
                if (CheckProcessRunning() && objBALSettings.CheckLoggedInUser() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                {
                    bool Ack;

                    objExceptionMessage = objBALSettings.MobileNotificationAlert(objserv.DeviceId, objserv.ServiceId, objserv.GUID, objserv.UserName, objserv.ReqAction, objserv.ReqActionDesc, out Ack);

                    objserv.Message = "SHUTDOWN";
                    SendMessageToMobileClient(objserv, objExceptionMessage);
                }

                else if (CheckProcessRunning() && !objBALSettings.CheckLoggedInUser() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                {
                    FindAndKillProcess(objserv.DeviceId, objserv.GUID, objserv.UserName, objserv.ServiceId, objserv.ConnectionID);
                }

                else if (CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() != serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                {
                    _hub.Invoke("ShutDownAppAlertFromWS", new string[] {objserv.DeviceId.ToSafeUpperString(),
                                objserv.ServiceId.ToSafeUpperString(),"The application is not running.",objExceptionMessage.CustomMessage??"",objserv.UserName.ToSafeUpperString(),objserv.GUID,objserv.ConnectionID});
                }
            }
            catch (Exception expcn)
            {
                logservice.Fatal("EMSWindowsService", "ProcessShutDown", expcn.ToString());

                throw expcn;
            }
        }

        /// <summary>
        /// Decides where a partial upload runs after the application reported its service id. With
        /// the application running, a logged-in user and the same service, the request goes back to
        /// the application as PARTIALOPENCHART. The second condition reduces to "no user logged in,
        /// or a different service"; in that case, and when the application is not running, the
        /// charts in MessageParam are partially uploaded here and one summary is sent with the "#
        /// ... has" rewrite.
        /// </summary>
        private void ProcessPartialChart(HubService objserv)
        {
            string responsepartial;

            string[] openarr = null;

            string chartstatus = string.Empty;
            try
            {
                if (CheckProcessRunning())
                {
                    if (objBALSettings.CheckLoggedInUser() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                    {
                        objserv.Message = "PARTIALOPENCHART";
                        SendMessageToMobileClient(objserv, objExceptionMessage);
                    }

                    else if (!objBALSettings.CheckLoggedInUser() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString() || objBALSettings.GetServiceId().ToSafeUpperString() != serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                    {

                        if (openarr == null)
                        {
                            openarr = objserv.MessageParam.Split('*');
                        }

                        foreach (string str in openarr)
                        {
                            objExceptionMessage = objBALCharts.PartialUploadCharts(Convert.ToInt32(str), objserv.DeviceId, objserv.ServiceId, objserv.UserName, out responsepartial);
                            objserv.Response = responsepartial;
                            chartstatus = chartstatus + "*" + str;
                        }

                        int chartListLength = (objserv.Response.IndexOf("has") < 0 ? objserv.Response.Length + 1 : objserv.Response.IndexOf("has")) - 1 - (objserv.Response.IndexOf("#") + 2);

                        objserv.Response = objserv.Response.Remove(objserv.Response.IndexOf("#") + 2, chartListLength);
                        objserv.Response = objserv.Response.Insert(objserv.Response.IndexOf("#") + 2, string.Join(", ", chartstatus.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                        _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {string.Empty,objserv.DeviceId.ToSafeUpperString(), objserv.Response??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
                    }
                }
                else
                {
                    if (openarr == null)
                    {
                        openarr = objserv.MessageParam.Split('*');
                    }

                    foreach (string str in openarr)
                    {
                        objExceptionMessage = objBALCharts.PartialUploadCharts(Convert.ToInt32(str), objserv.DeviceId, objserv.ServiceId, objserv.UserName, out responsepartial);
                        // In this branch the results are written on the shared objHubService
                        // rather than on objserv.
                        objHubService.Response = responsepartial;
                        chartstatus = chartstatus + "*" + str;
                    }
                    {
                        int chartListLength = (objHubService.Response.IndexOf("has") < 0 ? objHubService.Response.Length + 1 : objHubService.Response.IndexOf("has")) - 1 - (objHubService.Response.IndexOf("#") + 2);

                        objHubService.Response = objHubService.Response.Remove(objHubService.Response.IndexOf("#") + 2, chartListLength);
                        objHubService.Response = objHubService.Response.Insert(objHubService.Response.IndexOf("#") + 2, string.Join(", ", chartstatus.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                        _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {string.Empty,objserv.DeviceId.ToSafeUpperString(), objHubService.Response??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
                    }
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ProcessPartialChart", exp.ToString());

                _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {string.Empty,objserv.DeviceId.ToSafeUpperString(),exp.Message.ToSafeString()??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
            }
        }

        /// <summary>
        /// Partially uploads every chart in MessageParam and reports one summary. A stored
        /// PARTIALOPENCHART response is read first: a description of "CANCEL" makes the hub be told
        /// the chart is being edited and nothing is uploaded, while any other non-empty description
        /// is recorded as the open chart list. Charts listed as open are still uploaded.
        /// </summary>
        private void ProcessOpenPartialCharts(HubService objserv)
        {
            string response;
            string chartstatus = string.Empty;
            string[] opencharts = null;
            string[] chartarr = null;

            string session = string.Empty;

            try
            {
                chartarr = objserv.MessageParam.Split('*');

                objserv.TotalChartList = chartarr;
                objserv.ChartId = string.Join("*", chartarr);

                //read patient details if opened earlier

                NotificationResponse objResp = new NotificationResponse();

                objBALSettings.ReadNotificationResponse(out objResp, "PARTIALOPENCHART");

                if (objResp.Response != string.Empty)
                {
                    objBALSettings.UpdateNotificationResponse(objResp.Response);

                    // Convert.ToString(DBNull.Value) is the empty string, so this requires a
                    // non-empty description.
                    if (objResp.Response == "PARTIALOPENCHART" && objResp.ResponseDesc != Convert.ToString(DBNull.Value))
                    {
                        if (objResp.ResponseDesc == "CANCEL")
                        {
                            objHubService.Response = "Chart is currently being edited by an user. Please try partial upload later.";

                            _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {string.Empty,objserv.DeviceId.ToSafeUpperString(),objHubService.Response??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});

                            return;
                        }

                        opencharts = objResp.ResponseDesc.Split('*');
                        objserv.OpenChartList = opencharts;
                        objserv.CurrOpenProcessedChartId = objResp.ResponseDesc;
                    }
                }

                foreach (string str in chartarr)
                {
                    objExceptionMessage = objBALCharts.PartialUploadCharts(Convert.ToInt32(str), objserv.DeviceId, objserv.ServiceId, objserv.UserName, out response);
                    objHubService.Response = response;
                    // chartstatus, "12,15,", is the first reply argument; session, "*12*15",
                    // supplies the ids for the response text.
                    chartstatus = chartstatus + str + ",";
                    session = session + "*" + str;
                }

                int chartListLength = (objHubService.Response.IndexOf("has") < 0 ? objHubService.Response.Length + 1 : objHubService.Response.IndexOf("has")) - 1 - (objHubService.Response.IndexOf("#") + 2);

                objHubService.Response = objHubService.Response.Remove(objHubService.Response.IndexOf("#") + 2, chartListLength);
                objHubService.Response = objHubService.Response.Insert(objHubService.Response.IndexOf("#") + 2, string.Join(", ", session.Split(new string[] { "*" }, StringSplitOptions.RemoveEmptyEntries)));

                _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {chartstatus,objserv.DeviceId.ToSafeUpperString(), objHubService.Response??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "ProcessOpenPartialCharts", exp.ToString());
                _hub.Invoke("ForceChartPartialUploadFromWS", new string[] {chartstatus,objserv.DeviceId.ToSafeUpperString(),exp.Message.ToSafeString()??"",
                                objserv.GUID,objserv.UserName.ToSafeUpperString(),objserv.ServiceId, objHubService.ConnectionID});
            }
        }

        /// <summary>
        /// Decides the full-upload path once the application reported its service id. AdminResponse
        /// must hold two "|"-separated parts such as "TRUE|OK", both passed through
        /// ToSafeUpperString before comparison. Running under another service: all charts are
        /// uploaded. Same service with "TRUE|OK" or "FALSE|FALSE": the request goes back as
        /// CHARTOPEN and continues in ReceiveFullChartUploadFromWPF. Same service with
        /// "TRUE|CANCEL" and open charts: only charts not open are uploaded. Nothing happens when
        /// the application is not running.
        /// </summary>
        private void SendMsgProcessFullChartUpload(HubService objserv)
        {
            logservice.Info("EMSWindowsService", "SendMsgProcessFullChartUpload", "entered full upload");
            if (string.IsNullOrEmpty(objserv.AdminResponse))
            {
                logservice.Info("EMSWindowsService", "SendMsgProcessFullChartUpload", "admin response empty");
            }

            // Split runs before the try, so a failure here is not logged by the catch below.
            string[] adminResponseParts = objserv.AdminResponse.Split('|');
            logservice.Info("EMSWindowsService", "SendMsgProcessFullChartUpload", "read admin response upload");

            try
            {
                if (CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() != serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                {
                    logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "entered fourth if after chart upload");
                    UploadChart(objserv.ChartId, string.Empty, objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), objserv.GUID, objserv.UserName.ToSafeUpperString(), false, objserv.ConnectionID);
                    logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "entered fourth if after chart upload");
                }
                else
                {
                    if (CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                    {
                        if (adminResponseParts[0].ToSafeUpperString() == "TRUE".ToSafeUpperString() && adminResponseParts[1].ToSafeUpperString() == "OK".ToSafeUpperString() || adminResponseParts[0].ToSafeUpperString() == "FALSE".ToSafeUpperString() && adminResponseParts[1].ToSafeUpperString() == "FALSE".ToSafeUpperString())
                        {
                            logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "entered first if");
                            objserv.Message = "CHARTOPEN";
                            SendMessageToMobileClient(objserv, objExceptionMessage);
                            logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "exit first if");
                            return;
                        }
                    }
                    //Mobile App and Message alert Service IDs are same
                    //OpenChartId = not empty when popup 2 is clicked on cancel
                    if (adminResponseParts[0].ToSafeUpperString() == "TRUE".ToSafeUpperString() && adminResponseParts[1].ToSafeUpperString() == "CANCEL".ToSafeUpperString() && objserv.OpenChartId != string.Empty && CheckProcessRunning() && objBALSettings.GetServiceId().ToSafeUpperString() == serviceIdOfCurrentMobileInstance.ToSafeUpperString())
                    {
                        logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "entered third if");
                        if (string.IsNullOrEmpty(objserv.ChartId))
                        {
                            logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "Chart id is empty");
                        }
                        if (string.IsNullOrEmpty(objserv.OpenChartId))
                        {
                            logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "Open ChartId id is empty");
                        }

                        List<string> lstchartstatus = new List<string>();
                        // With ChartId "3*5*8" and OpenChartId "5" the remaining list is "3*8"; it
                        // is uploaded as Chartlist while the open ids go along as OpenChartlist,
                        // and IsMobileUserCancel false selects UploadChart's plain upload branch.
                        lstchartstatus = objserv.ChartId.Split('*').ToList();

                        //currently open chart status
                        List<string> openChartStatus = new List<string>();
                        openChartStatus = objserv.OpenChartId.Split('*').ToList();

                        foreach (string ser in openChartStatus)
                        {
                            lstchartstatus.Remove(ser);
                        }
                        logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "entered third if before chart upload");
                        UploadChart(string.Join("*", lstchartstatus), string.Join("*", openChartStatus), objBALSettings.GetDeviceId().ToSafeUpperString(), objBALSettings.GetServiceId().ToSafeUpperString(), objserv.GUID, objserv.UserName.ToSafeUpperString(), false, objserv.ConnectionID); logservice.Info("EMSWindowsservice", "SendMsgProcessFullChartUpload", "entered third if after chart upload");

                    }
                }
            }
            catch (Exception exp)
            {
                logservice.Fatal("EMSWindowsService", "SendMsgProcessFullChartUpload", exp.ToString());

                throw exp;
            }
        }

        /// <summary>
        /// Finishes a SHUTDOWN request with the answer received.
        /// </summary>
        private void ReceiveShutdownFromWPF(HubService objserv)
        {
            ReadNotificationResponse("SHUTDOWN", objserv);
        }

        /// <summary>
        /// Forwards the refresh request from the message hub to the remote hub, the reverse
        /// direction of RefreshMobileAppPatientGrid.
        /// </summary>
        public void ReceiveRefreshMobileAppPatientGridFromWPF(string DeviceId, string ServiceId, string ConnectionID)
        {
            _hub.Invoke("RefreshMobileAppPatientGridFromWS", new string[] { DeviceId, ServiceId, ConnectionID });
        }

        /// <summary>
        /// The message has no payload, so a new HubService is passed; follow-ups in
        /// ReadNotificationResponse that read its GUID, user name or connection id get whatever a
        /// new HubService holds.
        /// </summary>
        private void ReceiveAssignRoomDoneFromWPF()
        {
            HubService objserv = new HubService();

            ReadNotificationResponse("ASSIGNROOM", objserv);
        }

        /// <summary>
        /// Only the designer component container is disposed here before the base class cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: creates the component container and sets ServiceName to a fixed
        /// value.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        /// <summary>
        /// Holds the domain's relative search path when one is set, otherwise its base directory.
        /// </summary>
        private static String strErrorLogPath = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
    }
}
