/*
 * Declares what a charts data layer must offer. It has an event of type newEMSChartIDHandler, a
 * settable NewPrid, and raw table reads and deletes. It also covers moving rows from one prid to
 * another. Hub requests and uploads return an ExceptionMessage and hand back a HubService or
 * status text through out parameters.
 */
using System;
using System.Data;
using System.Collections.Generic;
using EMSWindowsPropertyLayer;
using static meldaRel.Communications;

namespace EMSWindowsDataAccess
{
    public interface IChartsDataAccessLayer
    {
        event newEMSChartIDHandler NewEmsChartIdEvent;

        int NewPrid { get; set; }

        void DeleteChartForPRID(int prid);

        /// <summary>
        /// The filter arrives as a ready-made where clause with no parameter list, unlike GetData.
        /// </summary>
        void DeleteData(String tableName, String whereClause);

        DataSet GetData(String query, List<DatabaseParam> lstdbparam);

        /// <summary>
        /// Arguments run new then old; swapping them would move rows in the wrong direction.
        /// </summary>
        void UpdateParentPrid(String tableName, int newParentPrid, int oldParentPrId);

        void UpdateChartForPRID(int newPrid, int oldPrId);

        ExceptionMessage CurrentLogin(string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage NoOfChartsOnDevice(string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage getAllPatients(string DeviceId, string ServiceId, out HubService objHubService,SendConfigDetails objSendConfigDetails);

        string IsWSCommunicatingWithDatabase();
        void UpdateIsPartial(int Prid, String UploadType);
        string GetEvteZaPrid(int ChartId);
        void UpdateEVTEZAPRID(int newprid, int prid);

        ExceptionMessage PartialUploadCharts(int ChartId, string DeviceId, String ServiceId, String Username, out string Status);
        void DeleteFile(string FileNamePath);
        void PartialUploadFails(int Prid, String UploadType);
        ExceptionMessage UploadCharts(int ChartId, String DeviceId, String ServiceId, String Username, out string status);
    }
}
