/*
 * Business-layer wrapper for chart and patient requests that forwards each ICharts call to the
 * charts data layer and passes results and out values straight back. On failure each member
 * records the message on a per-instance ExceptionMessage, logs it and rethrows.
 * GetConfigrationDetails gathers device, service, database and SignalR settings from the settings
 * data layer, the app config and a second config file. getAllPatients sends that bundle with its
 * request. Unlike the other members, GetConfigrationDetails reports errors inside the returned
 * object instead of throwing.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

using EMSWindowsDataAccess;
using EMSWindowsInterfaceLayer;
using EMSWindowsPropertyLayer;

using EMSWindowsCommon.Log;
using EMSWindowsCommon.Log4Net;

namespace EMSWindowsBusinessLayer
{
    /// <summary>
    /// The business Layer of Charts 
    /// This Class implements the methods of the Charts Interface
    /// and implements the Functions for the maintaining the BussinessLogic
    /// Called from Presentation Layer
    /// </summary>
    public class BALCharts : ICharts
    {
        /// <summary>
        /// Both dependencies are injected and fixed for the life of the instance. The charts layer
        /// serves every ICharts call and the database check, and the settings layer supplies the
        /// IDs and last update date for the configuration bundle.
        /// </summary>
        private readonly IChartsDataAccessLayer _objDALCharts;
        private readonly ISettingsDataAccessLayer _objDALSettings;

        /// <summary>
        /// Shared by all members of this object, and every failing call overwrites its Message.
        /// MethodName and ProjectName are set only by NoOfChartsOnDevice and CurrentLogin, so they
        /// keep the values from whichever of those failed last.
        /// </summary>
        private readonly ExceptionMessage _objExceptionMessage = new ExceptionMessage();
        private readonly Singleton _logservice = Singleton.GetObject(typeof(BALCharts));

        public BALCharts(IChartsDataAccessLayer dalCharts, ISettingsDataAccessLayer dalSettings)
        {
            // Null dependencies are rejected here, so bad wiring fails at construction rather than
            // on the first call.
            _objDALCharts = dalCharts ?? throw new ArgumentNullException(nameof(dalCharts));
            _objDALSettings = dalSettings ?? throw new ArgumentNullException(nameof(dalSettings));
        }

        #region ICharts Members
        public ExceptionMessage UploadCharts(int ChartId, string DeviceId, string ServiceId, string Username, out string status)
        {
            try
            {
                return _objDALCharts.UploadCharts(ChartId, DeviceId, ServiceId, Username, out status);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALCharts:UploadCharts", ex.ToString());

                throw ex;
            }
        }

        public ExceptionMessage PartialUploadCharts(int ChartId, string DeviceId, string ServiceId, string Username, out string Status)
        {
            try
            {
                return _objDALCharts.PartialUploadCharts(ChartId, DeviceId, ServiceId, Username, out Status);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALCharts:PartialUploadCharts", ex.ToString());

                throw ex;
            }
        }

        public ExceptionMessage getAllPatients(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                _logservice.Info("BALcharts:getAllPatients");
                // The bundle is built before the data call. GetConfigrationDetails catches its own
                // errors, so a configuration failure does not stop the request; it arrives as
                // ErrorMessage inside the bundle.
                SendConfigDetails _objSendConfigDetails = GetConfigrationDetails();
                return _objDALCharts.getAllPatients(DeviceId, ServiceId, out objHubService, _objSendConfigDetails);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALCharts:getAllPatients", ex.ToString());

                throw ex;
            }
        }

        public ExceptionMessage NoOfChartsOnDevice(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                return _objDALCharts.NoOfChartsOnDevice(DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _objExceptionMessage.MethodName = "BALCharts:NoOfChartsOnDevice";
                _objExceptionMessage.ProjectName = "EMSWindowsBusinessLayer";
                // Unlike the other members, this failure goes through ErrorLog with method and
                // project names set on the shared ExceptionMessage instead of the log4net service.
                ErrorLog.WriteErrorLog(_objExceptionMessage);
                throw ex;
            }
        }

        public ExceptionMessage CurrentLogin(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                return _objDALCharts.CurrentLogin(DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _objExceptionMessage.MethodName = "BALCharts:CurrentLogIn";
                _objExceptionMessage.ProjectName = "EMSWindowsBusinessLayer";
                ErrorLog.WriteErrorLog(_objExceptionMessage);
                throw ex;
            }
        }
        #endregion
        /// <summary>
        /// Fills the bundle in a fixed order: IDs and last update date, then this service's SignalR
        /// URL and database path from app settings, then the other application's SignalR URL, then
        /// ports from both URLs and the live database check. Fields set before a failure stay set.
        /// </summary>
        public SendConfigDetails GetConfigrationDetails()

        {
            SendConfigDetails _objSendConfigDetails = new SendConfigDetails();

            try
            {
                _logservice.Info("BALCharts:GetConfigrationDetails getting client configuration details.");
                _objSendConfigDetails.DeviceID = _objDALSettings.GetDeviceId();
                _objSendConfigDetails.ServiceID = _objDALSettings.GetServiceId();
                _objSendConfigDetails.LastCodeSyncTime = _objDALSettings.GetLastDbUpdateDate();

                _objSendConfigDetails.WSSelfHostSignalRPath = ConfigurationManager.AppSettings.Get("SignalRMessageURL");

                _objSendConfigDetails.WSDatabasePath = ConfigurationManager.AppSettings.Get("DatabasePath");
                // Reports "Yes" or "No" as text rather than a bool. A missing DatabasePath key
                // gives null, which File.Exists treats as absent.
                _objSendConfigDetails.MADatabaseIsExists = IsDatabaseFileExists(ConfigurationManager.AppSettings.Get("DatabasePath"));

                // The second config file is looked up in the database file's folder. For a
                // DatabasePath of C:\Data\app.db, the reader opens C:\Data\ followed by the config
                // file name, so WSDatabasePath must be assigned first. A missing file throws and
                // ends the build in the catch below.
                using (var xDoc = XmlReader.Create(Path.GetDirectoryName(_objSendConfigDetails.WSDatabasePath) + "\\evteZaWindows.exe.config"))
                {
                    while (xDoc.Read())
                    {
                        // Only add elements that have attributes are checked. Each one keyed
                        // SignalRMessageURL overwrites the value, so the last match in the file
                        // wins; with no match the field keeps its default.
                        if (xDoc.NodeType == XmlNodeType.Element && xDoc.Name == "add" && xDoc.HasAttributes)
                        {
                            if (xDoc.GetAttribute("key") == "SignalRMessageURL")
                                _objSendConfigDetails.MASelfHostSignalRPath = xDoc.GetAttribute("value");
                        }
                    }
                }

                // Ports are read once both URLs are known. A missing or relative URL gives ""
                // instead of failing the build.
                _objSendConfigDetails.WSPortNo = ExtractPort(_objSendConfigDetails.WSSelfHostSignalRPath);
                _objSendConfigDetails.MAPortNo = ExtractPort(_objSendConfigDetails.MASelfHostSignalRPath);
                _objSendConfigDetails.IsWSCommunicatingWithDatabase = _objDALCharts.IsWSCommunicatingWithDatabase();

                return _objSendConfigDetails;
            }

            catch (Exception ex)
            {
                // The inner exception is preferred when present. The error is returned inside the
                // bundle rather than thrown, so callers learn of it only through ErrorMessage.
                _objSendConfigDetails.ErrorMessage = (ex.InnerException ?? ex).ToString();
                return _objSendConfigDetails;
            }
        }

        private string ExtractPort(string URL)
        {
            try
            {
                // The port of the URL, e.g. "8085" for "http://localhost:8085/". A null or
                // malformed URL throws, which is logged and turned into "".
                return new Uri(URL).Port.ToString();
            }
            catch (Exception ex)
            {
                _logservice.Fatal("frmMobileAdminComponentTest", "ExtractPort", ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Any exception while checking, such as from a malformed path, is reported as "No", the
        /// same as a missing file.
        /// </summary>
        private string IsDatabaseFileExists(string dbPath)
        {
            try
            {
                if (File.Exists(dbPath))
                    return "Yes";
                else
                    return "No";
            }
            catch
            {
                return "No";
            }
        }
    }
}
