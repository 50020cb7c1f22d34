using EMSWindowsPropertyLayer;
using Microsoft.AspNet.SignalR;
using System.Threading.Tasks;

namespace EMSWindowsService
{
    /// <summary>
    /// Each method below relays one message to every connected client, the caller included, so a
    /// sender also receives its own message. Clients.All is dynamic: the Receive names are resolved
    /// only at run time, so a client must register a handler with exactly the name and argument
    /// count used here.
    /// </summary>
    public class MyHub : Hub
    {
        public override Task OnDisconnected(bool stopCalled)
        {          
            // SignalR calls this once per connection when it ends. stopCalled is false when the
            // connection timed out rather than being stopped by the client. Removing the ID here
            // keeps ConnectionIDs in step with the IDs added in OnConnected.
            ClientConnected.ConnectionIDs.Remove(Context.ConnectionId);
            return base.OnDisconnected(stopCalled);
        }

        public override Task OnConnected()
        {           
            // Connections can open at the same time, so this can run for several connections at
            // once.
            ClientConnected.ConnectionIDs.Add(Context.ConnectionId);       
            return base.OnConnected();        
        }
//------------------------------start for configDB-----------------------------
//==============================Start for serviceID==========================
        public void SendMessageForServiceIDFromWS(HubService objsendmsg)//call function from service and raise event to all client [WPF]
        {
            Clients.All.ReceiveMessageForServiceIDFromWS(objsendmsg);
        }
        public void SendServiceIDFromWPF(HubService objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceiveServiceIDFromWPF(objsendmsg);
        }
//==============================End for serviceID==========================
//--------------------------Start for ShutDown and StopService---------------
        public void SendMessageForShutdownFromWS(HubService objsendmsg)//call function from service and raise event to all client [WPF]
        {
            Clients.All.ReceiveMessageForShutdownFromWS(objsendmsg);
        }
        public void SendShutdownFromWPF(HubService objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceiveShutdownFromWPF(objsendmsg);
        }
        /// <summary>
        /// This payload is a plain string, not a HubService, so its handler must accept a string.
        /// </summary>
        public void SendMsgFromMobileFromWPF(string objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceiveSendMsgFromMobileFromWPF(objsendmsg);
        }
        public void SendMessageForPartialChartUploadFromWS(HubService objsendmsg)//call function from service and raise event to all client [WPF]
        {
            Clients.All.ReceiveMessageForPartialChartUploadFromWS(objsendmsg);
        }
        public void SendPartialChartUploadFromWPF(HubService objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceivePartialChartUploadFromWPF(objsendmsg);
        }

        public void SendMessageForPartialChartUploadONFromWS(HubService objsendmsg)//call function from service and raise event to all client [WPF]
        {
            Clients.All.ReceiveMessageForPartialChartUploadONFromWS(objsendmsg);
        }
        public void SendPartialChartUploadONFromWPF(HubService objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceivePartialChartUploadONFromWPF(objsendmsg);
        }

        /// <summary>
        /// Both objects are sent as two separate arguments, in this order, so the handler must take
        /// two parameters.
        /// </summary>
        public void SendMessageForPartialChartUploadOFFFromWS(HubService objsendmsg, ExceptionMessage objexpmsg)//call function from service and raise event to all client [WPF]
        {
            Clients.All.ReceiveMessageForPartialChartUploadOFFFromWS(objsendmsg, objexpmsg);
        }
        /// <summary>
        /// The same two-argument order applies on the WPF side.
        /// </summary>
        public void SendPartialChartUploadOFFFromWPF(HubService objsendmsg, ExceptionMessage objexpmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceivePartialChartUploadOFFFromWPF(objsendmsg, objexpmsg);
        }

        public void SendMessageForFullChartUploadFromWS(HubService objsendmsg)//call function from service and raise event to all client [WPF]
        {
            Clients.All.ReceiveMessageForFullChartUploadFromWS(objsendmsg);
        }
        public void SendFullChartUploadFromWPF(HubService objsendmsg)//call function from wPF and raise event to all client[Service]
        {
            Clients.All.ReceiveFullChartUploadFromWPF(objsendmsg);
        }
//--------------------------End for ShutDown and StopService---------------
//-------------------------------Start for RefreshPatientGrid of MobileApp---------------
        public void RefreshMobileAppPatientGridFromWS(string DeviceId, string ServiceId, string ConnectionID) //call function from service and raise event to all client [Mobile]
        {
            // ConnectionID travels only as data and does not pick a recipient. Every client
            // receives the call, so receivers must filter on DeviceId, ServiceId and ConnectionID
            // themselves.
            Clients.All.ReceiveRefreshMobileAppPatientGridFromWS(DeviceId, ServiceId, ConnectionID);
        }
        public void SendRefreshMobileAppPatientGridFromWPF(string DeviceId, string ServiceId, string ConnectionID)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceiveRefreshMobileAppPatientGridFromWPF(DeviceId, ServiceId, ConnectionID);
        }
//-------------------------------End for RefreshPatientGrid of MobileApp---------------
//------------------------------Start for StopConfifDB---------------------
        public void SendStartConfigDBUpdateToMobile(HubService objsendmsg)//call function from service and raise event to all client [Mobile]
        {
            Clients.All.ReceiveStartConfigDBUpdateToMobile(objsendmsg);
        }
        public void SendStartedConfigDBUpdateToMobileFromWPF(HubService objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            // The event raised is ReceiveConfigDBUpdateToMobileFromWPF, which differs from the
            // method name, so handlers must listen for that name.
            Clients.All.ReceiveConfigDBUpdateToMobileFromWPF(objsendmsg);
        }
        /// <summary>
        /// This carries no payload, so its handler takes no arguments.
        /// </summary>
        public void SendStopConfigDBUpdateToMobile()//call function from service and raise event to all client [Mobile]
        {
            Clients.All.ReceiveStopConfigDBUpdateToMobile();
        }
// ------------------------------end for StopConfigDB--------------------
//==============================Start for AssignRoomNo==========================
        public void SendMessageForAssignRoomFromWS(HubService objsendmsg)//call function from service and raise event to all client [WPF]
        {
            // The event raised is ReceiveAssignRoomFromWPF, so WPF clients listen for that name
            // even though this message comes from the service.
            Clients.All.ReceiveAssignRoomFromWPF(objsendmsg);
        }
        public void SendAssignRoomDoneFromWPF()//call function from WPF and raise event to all client[Service]
        {
            // This carries no payload, so its handler takes no arguments.
            Clients.All.ReceiveAssignRoomDoneFromWPF();
        }
//==============================End for AssignRoomNo==========================
//==============================Start for SendMessage==========================
        public void SendMsgToMobileAppFromWPF(HubService objsendmsg)//call function from WPF and raise event to all client[Service]
        {
            Clients.All.ReceiveSendMsgToMobileAppFromWPF(objsendmsg);
        }
    }
}
//==============================End for SendMessage==========================
//------------------------------end for configDB-----------------------------
