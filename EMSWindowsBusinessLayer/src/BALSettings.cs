/*
 * Business-layer wrapper that forwards each ISettings call to one injected settings data layer,
 * covering device and service IDs, patient lookups, database and log-file actions, notifications
 * and user login details. Return values and out parameters pass through unchanged. Most members
 * log a failure at Fatal level and rethrow it. CheckLoggedInUser has no handler, and
 * PostDataUserDetailsUsingAPI logs its error and swallows it. No state is kept between calls apart
 * from the shared ExceptionMessage.
 */
using System;
using System.Collections.Generic;

using EMSWindowsDataAccess;
using EMSWindowsInterfaceLayer;
using EMSWindowsPropertyLayer;
using EMSWindowsCommon.Log;
using EMSWindowsCommon.Log4Net;

namespace EMSWindowsBusinessLayer
{
    /// <summary>
    /// The business Layer of Settings 
    /// This Class implements the methods of the Settings Interface
    /// and implements the Functions for the maintaining the BussinessLogic
    /// Called from Presentation Layer
    /// </summary>
    public class BALSettings : ISettings
    {
        /// <summary>
        /// This is the sole dependency and every member goes through it, so it is checked for null
        /// once, in the constructor.
        /// </summary>
        private readonly ISettingsDataAccessLayer _objDALSettings;
        /// <summary>
        /// Shared by all members, and failing calls overwrite its Message. The login-detail,
        /// last-update, mobile-info, API-post and chat-count members log without touching it.
        /// </summary>
        readonly ExceptionMessage _objExceptionMessage = new ExceptionMessage();
        readonly Singleton _logservice = Singleton.GetObject(typeof(BALSettings));

        public BALSettings(ISettingsDataAccessLayer dalSettings)
        {
           // A null data layer fails here with ArgumentNullException instead of a
           // NullReferenceException on the first call.
           _objDALSettings = dalSettings ?? throw new ArgumentNullException(nameof(dalSettings));
        }

        public ExceptionMessage GetListofFiles(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                // The file list comes back through objHubService as the data layer fills it, and
                // the returned ExceptionMessage is also the data layer's own.
                return _objDALSettings.GetListofFiles(DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetListofFiles", ex.ToString());

                throw ex;
            }
        }

        public ExceptionMessage FindAndKillProcess(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                // Which process is found and stopped is decided entirely by the data layer. This
                // layer only logs and rethrows if that fails.
                return _objDALSettings.FindAndKillProcess(DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:FindAndKillProcess", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage DeleteDatabase(string DeviceId, out HubService objHubService)
        {
            try
            {
                // Unlike its neighbours, only DeviceId is passed, so no ServiceId reaches the
                // delete.
                return _objDALSettings.DeleteDatabase(DeviceId,  out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:DeleteDatabase", ex.ToString());

                throw ex;
            }
        }

        public ExceptionMessage ReinstallDatabase(string UserName, string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                // UserName is passed first and forwarded unchanged along with the device and
                // service IDs.
                return _objDALSettings.ReinstallDatabase(UserName, DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:ReinstallDatabase", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage GetLoggedInUserDetails(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                return _objDALSettings.GetLoggedInUserDetails(DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetLoggedInUserDetails", ex.ToString());
                throw ex;
            }
        }

        public bool CheckLoggedInUser()
        {
            // There is no try block here, so an exception from the data layer reaches the caller
            // without a Fatal entry from this class.
            return _objDALSettings.CheckLoggedInUser();
        }

        public ExceptionMessage UnInstallApplication(string DeviceId, string ServiceId, out HubService objHubService)
        {
            try
            {
                return _objDALSettings.UnInstallApplication(DeviceId, ServiceId, out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:UnInstallApplication", ex.ToString());

                throw ex;
            }
        }

        public string GetDeviceId()
        {
            try
            {
                // The data layer's value is returned as is; any value, empty included, is passed
                // on unchecked.
                return _objDALSettings.GetDeviceId();
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetDeviceId", ex.ToString());

                throw ex;
            }
        }

        public string GetServiceId()
        {
            try
            {
                return _objDALSettings.GetServiceId();
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetDeviceId", ex.ToString());

                throw ex;
            }
        }

        public string GetDeviceIddbOrCnfg()
        {
            try
            {
                return _objDALSettings.GetDeviceIddbOrCnfg();
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetDeviceIddbOrCnfg", ex.ToString());

                throw ex;
            }
        }

        public string GetServiceIddbOrCnfg()
        {
            try
            {
                return _objDALSettings.GetServiceIddbOrCnfg();
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetServiceIddbOrCnfg", ex.ToString());

                throw ex;
            }
        }


        public string GetPatientName(string PRID)
        {
            try
            {
                // PRID is passed as text without validation. For an unknown PRID, the caller gets
                // whatever the data layer returns.
                return _objDALSettings.GetPatientName(PRID);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetPatientName", ex.ToString());

                throw ex;
            }
        }

        public ExceptionMessage SendLogDbFiles(string DeviceId, string ServiceId, string fileName, out HubService objHubService)
        {
            try
            {
                // fileName is handed to the data layer, and the outcome comes back through
                // objHubService.
                return _objDALSettings.SendLogDbFiles(DeviceId, ServiceId, fileName, out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:SendLogDbFiles", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage GetLogDbFilename(out HubService objHubService)
        {
            try
            {
                // Takes no device or service IDs, and the filename is reported through
                // objHubService.
                return _objDALSettings.GetLogDbFilename(out objHubService);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:SendLogDbFiles", ex.ToString());
                throw ex;
            }
        }

        public void InsertConnFailureData(HubService objHubService)
        {
            try
            {
                // Returns void, so success is signalled only by the absence of an exception.
                _objDALSettings.InsertConnFailureData(objHubService);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:InsertConnFailureData", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage GetCommandsonReconnect(out List<HubService> objHubService)
        {
            try
            {
                // Yields a list of HubService entries rather than a single one, and the list is
                // assigned by the data layer.
                return _objDALSettings.GetCommandsonReconnect(out objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetCommandsonReconnect", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage MobileNotificationAlert(string DeviceId, string ServiceId, string GUID, string UserName, string reqaction, string reqactiondesc, out bool isProcessRunning)
        {
            try
            {
                // All six text arguments are passed on in the same order, and isProcessRunning is
                // set by the data layer.
                return _objDALSettings.MobileNotificationAlert(DeviceId, ServiceId, GUID, UserName, reqaction, reqactiondesc, out isProcessRunning);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:MobileNotificationAlert", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage ReadNotificationResponse(out NotificationResponse objnotifyresp, string reqaction)
        {
            try
            {
                // Here the out parameter comes before reqaction, the reverse of most members, and
                // both are passed through in that order.
                return _objDALSettings.ReadNotificationResponse(out objnotifyresp, reqaction);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:ReadNotificationResponse", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage UpdateNotificationResponse(string reqaction)
        {
            try
            {
                return _objDALSettings.UpdateNotificationResponse(reqaction);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:UpdateNotificationResponse", ex.ToString());
                throw ex;
            }
        }

        public long GetPatientIdForAssignRoom(long PatientId)
        {
            try
            {
                // The long ID is mapped to another as the data layer computes it; no conversion
                // happens here.
                return _objDALSettings.GetPatientIdForAssignRoom(PatientId);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetPatientIdForAssignRoom", ex.ToString());
                throw ex;
            }
        }

        public short CheckServiceCommandResponded(HubService objHubService)
        {
            try
            {
                // The short result is passed through without any interpretation in this layer.
                return _objDALSettings.CheckServiceCommandResponded(objHubService);
            }
            catch (Exception ex)
            {

                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:CheckServiceCommandExists", ex.ToString());
                throw ex;
            }
        }

        public string GetLastDbUpdateDate()
        {
            try
            {
                // BALCharts calls the same data-layer method directly when building its
                // configuration bundle, so this wrapper's logging does not apply on that path.
                return _objDALSettings.GetLastDbUpdateDate();
            }
            catch (Exception ex)
            {

                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetLastDbUpdateDate", ex.ToString());

                throw ex;
            }
        }

        public void UpdateMobileDbInfo()
        {
            try
            {
                // Takes no arguments and returns nothing; what is updated is decided by the data
                // layer.
                _objDALSettings.UpdateMobileDbInfo();
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetLastDbUpdateDate", ex.ToString());
                throw ex;
            }
        }

        public ExceptionMessage GetUserDetails(out HubService objHubService)
        {
            try
            {
                return _objDALSettings.GetUserDetails(out objHubService);
            }
            catch (Exception ex)
            {
                _objExceptionMessage.Message = ex.Message;
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetUserDetails", ex.ToString());
                throw ex;
            }
        }

        public void GetUserLoginDetails(out List<SynUsersDetails> objSynUsersDetails)
        {
            try
            {
                // The out list is assigned by the data layer. If that call throws, the error is
                // logged and rethrown.
                _objDALSettings.GetUserLoginDetails(out objSynUsersDetails);
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:GetUserLoginDetails", ex.ToString());
                throw ex;
            }
        }

        public void WriteUserLoginDetails(List<SynUsersDetails> objSynUsersDetails)
        {
            try
            {
                // The list is forwarded as given, and null or empty lists are not checked here.
                _objDALSettings.WriteUserLoginDetails(objSynUsersDetails);
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:WriteUserLoginDetails", ex.ToString());
                throw ex;
            }
        }

        public void PostDataUserDetailsUsingAPI(SynDeviceDetailAPI _objDeviceDetailAPI)
        {
            try
            {
                // Errors are logged and not rethrown, so the caller returns normally whether or
                // not the post succeeded.
                _objDALSettings.PostDataUserDetailsUsingAPI(_objDeviceDetailAPI);
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:PostDataUserDetailsUsingAPI", ex.ToString());
            }
        }
        public List<Patient> ReadERChatMsgCount(long prid)
        {
            try
            {
                // Returns the data layer's Patient list for prid. Failures are logged and rethrown
                // without setting Message.
                return _objDALSettings.ReadERChatMsgCount(prid);
            }
            catch (Exception ex)
            {
                _logservice.Fatal("EMSWindowsBusinessLayer", "BALSettings:ReadERChatMsgCount", ex.ToString());
                throw ex;
            }
        }
    }
}
