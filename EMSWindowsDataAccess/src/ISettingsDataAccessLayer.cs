/*
 * Declares the settings contract: checks on the logged-in user and on hub service commands, device
 * and service id lookups, and patient and user queries. Its hub operations report an
 * ExceptionMessage and pass a HubService, notification response, list or flag back through out
 * parameters.
 */
using System.Collections.Generic;
using EMSWindowsPropertyLayer;

namespace EMSWindowsDataAccess
{
    public interface ISettingsDataAccessLayer
    {
        // Applications  settings
        bool CheckLoggedInUser();

        /// <summary>
        /// Returns a short rather than a bool, so implementations can report more than two
        /// outcomes.
        /// </summary>
        short CheckServiceCommandExists(HubService objHubService);

        short CheckServiceCommandResponded(HubService objHubService);

        EMSWindowsPropertyLayer.ExceptionMessage FindAndKillProcess(string DeviceId, string ServiceId, out HubService objHubService);

        void DeleteCommandsonReconnect(HubService objHubService);

        EMSWindowsPropertyLayer.ExceptionMessage DeleteDatabase(string DeviceId, out HubService objHubService);

        /// <summary>
        /// Unlike the other hub operations, this one hands back a list of HubService objects rather
        /// than a single one.
        /// </summary>
        EMSWindowsPropertyLayer.ExceptionMessage GetCommandsonReconnect(out List<HubService> objHubService);

        string GetDeviceId();

        string GetDeviceIddbOrCnfg();

        string GetLastDbUpdateDate();

        EMSWindowsPropertyLayer.ExceptionMessage GetListofFiles(string DeviceId, string ServiceId, out HubService objHubService);

        EMSWindowsPropertyLayer.ExceptionMessage GetLogDbFilename(out HubService objHubService);

        EMSWindowsPropertyLayer.ExceptionMessage GetLoggedInUserDetails(string DeviceId, string ServiceId, out HubService objHubService);

        long GetPatientIdForAssignRoom(long PatientId);

        string GetPatientName(string PRID);

        string GetServiceId();

        string GetServiceIddbOrCnfg();

        EMSWindowsPropertyLayer.ExceptionMessage GetUserDetails(out HubService objHubService);

        int GetUserId(string username);

        /// <summary>
        /// Pairs with WriteUserLoginDetails: this fills a list through an out parameter and that
        /// one takes such a list in.
        /// </summary>
        void GetUserLoginDetails(out List<SynUsersDetails> objSynUsersDetails);

        void InsertConnFailureData(HubService objHubService);

        /// <summary>
        /// Besides the ExceptionMessage, it reports a flag named isProcessRunning through an out
        /// parameter.
        /// </summary>
        EMSWindowsPropertyLayer.ExceptionMessage MobileNotificationAlert(string DeviceId, string ServiceId, string GUID, string UserName, string reqaction, string reqactiondesc, out bool isProcessRunning);

        string PostDataUserDetailsUsingAPI(SynDeviceDetailAPI objDeviceDetailAPI);

        List<Patient> ReadERChatMsgCount(long prid);

        /// <summary>
        /// Takes reqaction like UpdateNotificationResponse, and returns the response through an out
        /// parameter next to the ExceptionMessage.
        /// </summary>
        EMSWindowsPropertyLayer.ExceptionMessage ReadNotificationResponse(out NotificationResponse objnotifyresp, string reqaction);

        EMSWindowsPropertyLayer.ExceptionMessage ReinstallDatabase(string UserName, string DeviceId, string ServiceId, out HubService objHubService);

        EMSWindowsPropertyLayer.ExceptionMessage SendLogDbFiles(string DeviceId, string ServiceId, string fileName, out HubService objHubService);

        EMSWindowsPropertyLayer.ExceptionMessage UnInstallApplication(string DeviceId, string ServiceId, out HubService objHubService);

        void UpdateMobileDbInfo();

        EMSWindowsPropertyLayer.ExceptionMessage UpdateNotificationResponse(string reqaction);

        void WriteUserLoginDetails(List<SynUsersDetails> objSynUsersDetails);
    }
}
