using System;
using System.Data;
using System.ServiceModel.Description;

namespace meldaRel.MobileServer
{
    /// <summary>
    /// The part of MobileServiceClient that MobileServerService uses: the client's lifetime, its
    /// endpoint (where the token header behavior is added) and the calls sent with that header.
    /// </summary>
    public interface IMobileServiceClient
    {
        ServiceEndpoint Endpoint { get; }
        void Open();
        void Close();
        void Abort();

        GenericReturnType ValidateUser(string username, string password);
        GenericReturnType CloseChart(string username, byte[] password, long prid, long serviceID, string deviceID);
        GenericReturnType GetPatientDetails2(int serviceID, string lname, string fname, DateTime dob, string ssn, string deviceID);
        GenericReturnType GetPatientInfo2(int serviceID, int ptid, string deviceID);
        GenericReturnType GetPatientDataSet2(int serviceID, int ptid, int userID, string deviceID, string version);
        GenericReturnType FillLocalSqliteSchemaByVersion(string deviceID, string sourceVersion);
        GenericReturnType UploadChart(string chartXML, string deviceID, string sourceVersion);
        GenericReturnType UpdateDeviceStatus(string deviceID, int serviceID, string version, int userID, int numCharts, string OS, string lastLogoutTime, string lastLoginTime);
        GenericReturnType SubmitSupportTicket2(DataTable supportInfo, string deviceName);
        GenericReturnType GetCAD_Summary(int serviceID);
        GenericReturnType GetCAD_Mobile(string deviceID, int serviceID);
        GenericReturnType GetCAD_Row(string deviceID, int serviceID, string dispID);
        GenericReturnType GetCAD_TSModified(string deviceID, int serviceID, string dispID);
    }

    public interface IMobileServiceClientFactory
    {
        /// <summary>A client for the named endpoint of the application config.</summary>
        IMobileServiceClient CreateMobileServiceClient(string endpoint);

        /// <summary>A client for the endpoint that signs in (ValidateUser).</summary>
        IMobileServiceClient CreateMobileServiceClientForToken();
    }
}
