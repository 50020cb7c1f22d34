/*
 * Declares the settings and command jobs that the business layer offers for a device. Most members
 * return an ExceptionMessage and pass their data through out parameters, usually a HubService
 * filled for the hub's reply. Others give plain values instead: ids, names, counts or lists.
 * DALSettings in the data layer has members with the same names and shapes.
 */
using System.Collections.Generic;
using EMSWindowsPropertyLayer;

namespace EMSWindowsInterfaceLayer
{
    /// <summary>Device settings and command jobs of the business layer (BALSettings).</summary>
    public interface ISettings
    {
        ExceptionMessage GetListofFiles(string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage FindAndKillProcess(string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage DeleteDatabase(string DeviceId, out HubService objHubService);
        ExceptionMessage ReinstallDatabase(string UserName, string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage GetLoggedInUserDetails(string DeviceId, string ServiceId, out HubService objHubService);
        bool CheckLoggedInUser();
        ExceptionMessage UnInstallApplication(string DeviceId, string ServiceId, out HubService objHubService);
        string GetDeviceId();
        string GetServiceId();
        string GetDeviceIddbOrCnfg();
        string GetServiceIddbOrCnfg();
        string GetPatientName(string PRID);
        ExceptionMessage SendLogDbFiles(string DeviceId, string ServiceId, string fileName, out HubService objHubService);
        ExceptionMessage GetLogDbFilename(out HubService objHubService);
        /// <summary>
        /// Takes one reply, while GetCommandsonReconnect hands back a list, so replies are saved
        /// one at a time and collected together.
        /// </summary>
        void InsertConnFailureData(HubService objHubService);
        ExceptionMessage GetCommandsonReconnect(out List<HubService> objHubService);
        /// <summary>
        /// Reports, beside the ExceptionMessage, whether the mobile application is running.
        /// </summary>
        ExceptionMessage MobileNotificationAlert(string DeviceId, string ServiceId, string GUID, string UserName, string reqaction, string reqactiondesc, out bool isProcessRunning);
        /// <summary>
        /// Unlike the other readers, the out parameter comes before the action it filters on.
        /// </summary>
        ExceptionMessage ReadNotificationResponse(out NotificationResponse objnotifyresp, string reqaction);
        ExceptionMessage UpdateNotificationResponse(string reqaction);
        long GetPatientIdForAssignRoom(long PatientId);
        /// <summary>
        /// Answers with a short rather than a bool, so callers compare against numbers.
        /// </summary>
        short CheckServiceCommandResponded(HubService objHubService);
        string GetLastDbUpdateDate();
        void UpdateMobileDbInfo();
        ExceptionMessage GetUserDetails(out HubService objHubService);
        /// <summary>
        /// The out list has the same type that WriteUserLoginDetails takes, so one call's output
        /// can be passed to the other.
        /// </summary>
        void GetUserLoginDetails(out List<SynUsersDetails> objSynUsersDetails);
        void WriteUserLoginDetails(List<SynUsersDetails> objSynUsersDetails);
        void PostDataUserDetailsUsingAPI(SynDeviceDetailAPI _objDeviceDetailAPI);
        List<Patient> ReadERChatMsgCount(long prid);
    }
}
