/*
 * Declares the chart jobs of the business layer. Each method returns an ExceptionMessage and hands
 * its data back through an out parameter: a status text for the two uploads, and a HubService for
 * the patient, chart-count and login queries.
 */
using EMSWindowsPropertyLayer;

namespace EMSWindowsInterfaceLayer
{
    /// <summary>Chart jobs of the business layer (BALCharts).</summary>
    public interface ICharts
    {
        ExceptionMessage UploadCharts(int ChartId, string DeviceId, string ServiceId, string Username, out string status);
        ExceptionMessage PartialUploadCharts(int ChartId, string DeviceId, string ServiceId, string Username, out string Status);
        ExceptionMessage getAllPatients(string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage NoOfChartsOnDevice(string DeviceId, string ServiceId, out HubService objHubService);
        ExceptionMessage CurrentLogin(string DeviceId, string ServiceId, out HubService objHubService);
    }
}
