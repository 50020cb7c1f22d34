/*
 * Connects a device's local SQLite database to a remote WCF mobile service. It checks
 * connectivity, logs users in and registers the device, builds the local configuration database
 * and then keeps it updated, downloads NEMSIS validation files and reference documents, turns
 * charts into printable output through an XSLT stylesheet, and uploads charts with their images.
 * Communications has only static members, so every caller shares the same state: the mobileServer
 * client that most calls replace, the mobileCEDB database wrapper and connectionManager that
 * CreateNewDatabase fills in lazily, and the user, password and service id that callers must set
 * before server calls that check them. Progress and connection changes are raised through static
 * events. Persistent settings live either as columns of the single-row mobiledb_info table or as
 * values under one machine-wide registry key, chosen by the root flag of SetRegistryValue and
 * GetRegistryValue.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Management;
using MDTComm;
using System.Linq;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Configuration;
using System.Xml.Xsl;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Drawing.Imaging;
using System.Drawing;
using evteZaWindows.Common.Logger;
using evteZaWindows.Database;
using evteZaData;
using meldaRel.MobileServer;
using evteZaNemsisData;
using evteZaWindows.Framework.Data.Sqlite;
using evteZaWindows.Common.Compression;

namespace meldaRel
{
    /// <summary>
    /// All state sits in static fields, so calls from any screen or thread act on the same client,
    /// database wrapper and progress counter. The nested upload worker threads also read the shared
    /// mobileServer field directly.
    /// </summary>
    public class Communications
    {
        /// <summary>
        /// Privilege id that CADAccessAllowed asks the local database to check for a user.
        /// </summary>
        private static int CADImportPermissionPrivID = 352;
        /// <summary>
        /// Statement separator inside a downloaded DDL script. ProcessDBStatement splits on it, so
        /// "CREATE A\r\nGO\r\nCREATE B" runs as two commands, while a GO not preceded by CRLF stays
        /// inside its statement.
        /// </summary>
        private const string _commandSeparator = "\r\nGO";
        /// <summary>
        /// Name of the export-data archive that DownloadAndExtractNEMSISData saves in the current
        /// directory before it is extracted and deleted.
        /// </summary>
        private const string mobileExportDataFileName = "mobileExportData.zip";
        public delegate void updatedCADDataHandler(DataTable CADData);
        /// <summary>
        /// Raised by refreshCAD only when the CAD poll returns at least one row; the whole result
        /// table is passed.
        /// </summary>
        public static event updatedCADDataHandler updatedCADData;
        public delegate void CADLostHandler(CADEventArgs e);
        /// <summary>
        /// Raised with a message when a CAD call fails while the CAD channel is Faulted.
        /// </summary>
        public static event CADLostHandler commCADLost;
        /// <summary>
        /// Created lazily by CreateNewDatabase wherever a method finds it null. DatabaseComplete
        /// resets it to null when it created it only for its own check.
        /// </summary>
        private static IMobileDatabase mobileCEDB;
        /// <summary>
        /// Stored by CreateNewDatabase whenever it is given a non-null manager. Methods with no
        /// manager parameter, such as SubmitSupportTicket, UpdateDeviceStatus, ProcessBatchedTables
        /// and VerifyDocuments, and the service wrapper properties use this stored copy, so a
        /// manager must have passed through CreateNewDatabase first.
        /// </summary>
        public static IConnectionManager connectionManager;
        /// <summary>
        /// Relative name, so DatabaseExists() resolves it against the process's current directory.
        /// </summary>
        private static string defaultDatabaseName = "evtezaWindows.db";
        /// <summary>
        /// These key names are column names of mobiledb_info when root is false and value names
        /// under the registry key when root is true. In this class DeviceNameKey and BatchSize go
        /// only to the registry, DeviceIDKey goes to both, and the rest go only to the table.
        /// DatabaseCreated holds 0 while the schema loads, 1 after it, and 100 once FinalizeLocalDB
        /// runs.
        /// </summary>
        private static string DBExistsKey = "DatabaseCreated";
        /// <summary>
        /// Holds the name of the last table imported by ProcessBatchedTables, an empty string set
        /// before a download starts, or "false" after FinalizeLocalDB. ContinueConfigDownload does
        /// nothing while it reads "false".
        /// </summary>
        private static string DBProgressKey = "NextTable";
        private static string DeviceIDKey = "DeviceID";
        private static string DeviceNameKey = "DeviceCommonName";
        /// <summary>
        /// Registry value that sets how many tables each FillLocalTables2 request asks for;
        /// getPopulateBatchSize writes 2 when it cannot read one.
        /// </summary>
        private static string BatchSize = "BatchSize";
        /// <summary>
        /// Id of the last schema script whose statements all ran. It is sent back to the server as
        /// the starting point of the next update and defaults to 2.
        /// </summary>
        private static string ScriptUpdateKey = "NextScript";
        /// <summary>
        /// Time of the last completed download or update, written as MM.dd.yyyy.HH.mm.ss.fff.
        /// </summary>
        private static string TimestampKey = "LastUpdate";
        /// <summary>
        /// Integer progress saved after each imported table, so a resumed download starts its
        /// progress bar where the last run stopped.
        /// </summary>
        private static string PercentComplete = "PercentComplete";
        /// <summary>
        /// Privilege id that PartialUploadAllowed checks for a user.
        /// </summary>
        private static int PartialUploadPermissionPrivID = 422;

        /// <summary>
        /// Matches any character that is not an ASCII letter or digit. Replacing with "" strips
        /// separators, so "00-1A-2B" becomes "001A2B".
        /// </summary>
        private static Regex naturalPattern = new Regex("[^0-9A-Za-z]");

        /// <summary>
        /// Replaced by most server calls with a new client. ProcessBatchedTables, DownloadDocuments
        /// and the image upload thread use whatever instance is current, so their callers create it
        /// just before calling them.
        /// </summary>
        private static MobileServiceClient mobileServer;
        /// <summary>
        /// Separate client for CAD polling, rebuilt only by ValidateMobileCADServer, so polling
        /// does not replace the client that other operations hold.
        /// </summary>
        private static MobileServiceClient mobileCADServer;
        /// <summary>
        /// These three wrappers are built once by the properties near the end of the class. They
        /// keep the user name and password that were current at that moment and are not rebuilt
        /// afterwards.
        /// </summary>
        private static MobileServerService mobileServiceClientInterfaceXML = null;
        private static MobileServerService mobileServiceCADClientInterfaceXML = null;
        private static MobileServerService mobileServiceClientInterfaceMTOM = null;

        /*
         * This section handles UI updates for progress
         */
        public delegate void ConfigDownloadProgressHandler(int status, string message); //we set how we want the progress events defined.
        /// <summary>
        /// The int argument is a percentage from 0 to 100; callers pass DBCreationProgress rounded
        /// with Convert.ToInt32.
        /// </summary>
        public static event ConfigDownloadProgressHandler ConfigDownloadProgress; //triggered by download progress changes
        public static event ConfigDownloadProgressHandler ChartUploadProgress; //triggered by upload progress changes
        /// <summary>
        /// Running percentage shared by CreateDatabase, ContinueConfigDownload,
        /// ProcessBatchedTables, DownloadDocuments and UpdateCodeTables. It is a double so
        /// fractional per-table steps such as 80/7 add up correctly, and it is rounded only when
        /// reported.
        /// </summary>
        private static double DBCreationProgress = 0.0;
        /// <summary>
        /// Number of rows in the current download list. ProcessBatchedTables reads it to size each
        /// batch and each progress step.
        /// </summary>
        private static double DownloadTableCount = 0.0;

        /// <summary>
        /// Signature that the upload worker calls when a chart or image upload ends, whether or not
        /// it succeeded; ProcessUploadChart passes UploadComplete.
        /// </summary>
        private delegate void UploadCallback(UploadWorkerThread t, UploadHandler handler);

        /// <summary>
        /// Raised from the chart upload thread with the id the server assigned to the new chart.
        /// </summary>
        public delegate void newEMSChartIDHandler(int id);
        // added event to let subscriber know when a new emsChart is created.
        public static event newEMSChartIDHandler newEMSChartPRID;

        /// <summary>
        /// Set by VerifyUserAccount from the server reply. RegisterDevice requires it to be at
        /// least 1, and the service wrapper properties use it to look up the user name.
        /// </summary>
        public static int CurrentUserID
        {
            get { return m_currentUserID; }
            set { m_currentUserID = value; }
        }
        private static int m_currentServiceID = 0;
        /// <summary>
        /// This class never assigns it itself. Callers must set it before CAD, registration, upload
        /// and patient lookups, which throw when it is 0 or below 1.
        /// </summary>
        public static int CurrentServiceID
        {
            get { return m_currentServiceID; }
            set { m_currentServiceID = value; }
        }
        private static int m_currentUserID = 0;
        private static string m_currentpassword = null;
        /// <summary>
        /// Base64 text of the 3DES-encrypted password bytes, stored by VerifyUserAccount and handed
        /// to the MobileServerService wrappers.
        /// </summary>
        public static string CurrentPassword
        {
            get { return m_currentpassword; }
            set { m_currentpassword = value; }
        }

        /// <summary>
        /// Called from the upload worker thread, so subscribers run on that thread and not on the
        /// caller's thread.
        /// </summary>
        private static void OnNewEMSChartPRID(int prid)
        {
            if (newEMSChartPRID != null)
                newEMSChartPRID(prid);
        }

        /// <summary>
        /// SetUploadSpeed reports 0 through this before the speed test starts.
        /// </summary>
        public static void OnChartUploadProgress(int i, string m)
        {
            if (ChartUploadProgress != null)
                ChartUploadProgress(i, m);
        }
        /// <summary>
        /// Subscribers run on the calling thread; during a download or update that is the thread
        /// doing the download.
        /// </summary>
        protected static void OnConfigDownloadProgress(int i, string m)
        {
            if (ConfigDownloadProgress != null)
                ConfigDownloadProgress(i, m);
        }
        // pass along WCF service events
        public static event EventHandler updateStarted;
        public static event EventHandler updateFinished;
        public static event EventHandler commLost;
        public static event EventHandler commOpened;
        public static event EventHandler commCADOpen;

        /// <summary>
        /// The raisers below pass null as the sender because the events are static and have no
        /// owning instance.
        /// </summary>
        protected static void OnUpdateStarted(EventArgs e)
        {
            if (updateStarted != null)
                updateStarted(null, e);
        }
        protected static void OnUpdateFinished(EventArgs e)
        {
            if (updateFinished != null)
                updateFinished(null, e);
        }
        protected static void OnCommLost(EventArgs e)
        {
            if (commLost != null)
                commLost(null, e);
        }
        protected static void OnCommOpened(EventArgs e)
        {
            if (commOpened != null)
                commOpened(null, e);
        }

        protected static void OnCommCADLost(CADEventArgs e)
        {
            if (commCADLost != null)
                commCADLost(e);
        }
        protected static void OnCommCADOpen(EventArgs e)
        {
            if (commCADOpen != null)
                commCADOpen(null, e);
        }

        //E-4298  We no longer have to manage our own connections with WCF, pass logic to MobileClient object

        private static void ReOpen()
        {
            // Raises commLost and then commOpened around a new client that is created but not
            // opened; a WCF client opens on its first call.
            OnCommLost(EventArgs.Empty);
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            OnCommOpened(EventArgs.Empty);
        }

        /// <summary>
        /// Runs the connectivity diagnosis first and tries the service only when
        /// hasInternetConnection returned 100. Any other score becomes a ComCommunicationsException
        /// whose text names the layer that failed.
        /// </summary>
        public static bool Open()
        {
            string machineID = "";
            string deviceID = "";
            //Check for Internet First... This is done in the hasInternetConnection
            int hasInternet = hasInternetConnection();
            string internetCheckResponse = "";
            try
            {
                LogManager.GetLogger(LogType.File).Info("OPENING... " + ShowNetworkInterfaces());
                // A missing network takes priority over the score, so this message wins even if a
                // probe somehow succeeded.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    internetCheckResponse = "Error " + hasInternet.ToString() + " No network available/connected on your computer. Check plug or verify wireless is on.";
                }
                else if (hasInternet > 0 && hasInternet < 10)
                {
                    // Score 1: public sites answer but the probe host name does not resolve.
                    internetCheckResponse = "Error " + hasInternet.ToString() + " Public internet OK, however DNS problem reaching www.probe-service.example. Please check your DNS Servers and contact your network administrator.";
                }
                else if (hasInternet > 10 && hasInternet < 100)
                {
                    // Score 11: the name resolves and public sites answer, yet the probe URL
                    // itself failed.
                    internetCheckResponse = "Error " + hasInternet.ToString() + " Public internet OK and evteZa DNS Lookup OK. Possibly check firewall settings otherwise contact evteZa.";
                }
                else if (hasInternet == 0 || hasInternet == 10)
                {
                    // Score 0 or 10: no public site answered, whatever the DNS result.
                    internetCheckResponse = "Error " + hasInternet.ToString() + " Cannot access public internet / outside world. Contact your network administrator.";
                }
            }
            catch (Exception eNetworkCheck)
            {
                // An exception from the interface queries becomes the message. Because the message
                // is non-empty, the connection attempt below is skipped and the message is thrown.
                internetCheckResponse = "Likely a Network Interface Problem. " + eNetworkCheck.ToString() + " " + ShowNetworkInterfaces();
            }


            // The message stays empty only when the network is available and the score is exactly
            // 100.
            if (internetCheckResponse.Equals(""))
            {
                try
                {
                    // The channel is opened and closed at once as a reachability test; later calls
                    // build their own clients.
                    mobileServer = new MobileServiceClient("XMLBasedMobileComm");

                    mobileServer.Open();
                    if (hasInternet == 100)
                    {
                        // fire off communication opened event to subscribers
                        OnCommOpened(EventArgs.Empty);
                    }
                    mobileServer.Close();

                    // Every successful call attaches this handler again, so repeated calls deliver
                    // each availability change once per attachment.
                    NetworkChange.NetworkAvailabilityChanged
                      += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                }
                catch (Exception e)
                {
                    // Abort rather than Close, because Close on a faulted WCF channel throws.
                    mobileServer.Abort();
                    throw new ComCommunicationsException(e.Message + "Machine: " + deviceID + " IP: " + machineID);
                }
                return true;
            }
            else
            {
                // The interface report is logged before the diagnosis text is thrown to the
                // caller.
                LogManager.GetLogger(LogType.File).Error("POST FAILURE... " + ShowNetworkInterfaces());
                throw new ComCommunicationsException(internetCheckResponse);
            }
        }

        /// <summary>
        /// Returns one line per gateway of the adapter. A failure is logged and whatever text was
        /// gathered so far is returned.
        /// </summary>
        private static string ShowGatewayAddresses(IPInterfaceProperties properties)
        {
            string gatewayInfo = string.Empty;
            try
            {
                GatewayIPAddressInformationCollection gateways = properties.GatewayAddresses;
                if (gateways.Count > 0)
                {
                    foreach (GatewayIPAddressInformation gateway in gateways)
                    {
                        gatewayInfo += string.Format("  Gateway Address ...................... : {0}" + Environment.NewLine, gateway.Address.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("ShowGatewayAddresses... ", e);
            }
            return gatewayInfo;
        }

        /// <summary>
        /// Builds the multi-line diagnostic text that Open writes to its log and error messages.
        /// Any failure appends its message to the text gathered so far instead of throwing.
        /// </summary>
        public static string ShowNetworkInterfaces()
        {
            string networkInfo = "";
            try
            {
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                networkInfo += string.Format("Interface information for {0}.{1}     " + Environment.NewLine, computerProperties.HostName, computerProperties.DomainName);
                // With no interfaces, only the host header and a notice are returned.
                if (nics == null || nics.Length < 1)
                {
                    networkInfo += string.Format("  No network interfaces found.");
                    return networkInfo;
                }

                networkInfo += string.Format("  Number of interfaces .................... : {0}" + Environment.NewLine, nics.Length);
                foreach (NetworkInterface adapter in nics)
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    networkInfo += Environment.NewLine;
                    // The description is followed directly by a run of '=' of the same length, so
                    // "Wi-Fi" produces "Wi-Fi=====" with no line break between them.
                    networkInfo += string.Format(adapter.Description);
                    networkInfo += string.Format(string.Empty.PadLeft(adapter.Description.Length, '='));
                    networkInfo += string.Format("  Interface type .......................... : {0}" + Environment.NewLine, adapter.NetworkInterfaceType);
                    networkInfo += string.Format("  Physical Address ........................ : {0}" + Environment.NewLine, adapter.GetPhysicalAddress().ToString());
                    networkInfo += string.Format("  Operational status ...................... : {0}" + Environment.NewLine, adapter.OperationalStatus);
                    // Ends up as "IPv4", "IPv6", "IPv4 IPv6" or empty, depending on what the
                    // adapter supports.
                    string versions = "";

                    // Create a display string for the supported IP versions.
                    if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        versions = "IPv4";
                    }
                    if (adapter.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        if (versions.Length > 0)
                        {
                            versions += " ";
                        }
                        versions += "IPv6";
                    }
                    networkInfo += string.Format("  IP version .............................. : {0}" + Environment.NewLine, versions);
                    networkInfo += ShowGatewayAddresses(properties);

                    // The following information is not useful for loopback adapters.
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        // A failure reading the DNS suffix is ignored and that line is left out.
                        try
                        {
                            networkInfo += string.Format("  DNS suffix .............................. : {0}" + Environment.NewLine, properties.DnsSuffix);
                        }
                        catch
                        {
                        }

                        if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            // An MTU read failure adds the exception text to the report rather
                            // than stopping it.
                            try
                            {
                                IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                                networkInfo += string.Format("  MTU...................................... : {0}" + Environment.NewLine, ipv4.Mtu);
                            }
                            catch (Exception e)
                            {
                                networkInfo += e.ToString();
                            }
                        }

                        networkInfo += string.Format("  DNS enabled ............................. : {0}" + Environment.NewLine, properties.IsDnsEnabled);
                        networkInfo += string.Format("  Dynamically configured DNS .............. : {0}" + Environment.NewLine, properties.IsDynamicDnsEnabled);
                        networkInfo += string.Format("  Receive Only ............................ : {0}" + Environment.NewLine, adapter.IsReceiveOnly);
                        networkInfo += string.Format("  Multicast ............................... : {0}" + Environment.NewLine, adapter.SupportsMulticast);
                        networkInfo += Environment.NewLine;
                    }
                }
            }
            catch (Exception e)
            {
                networkInfo = networkInfo + " Could not finish Network Interfaces check due to " + e.Message;
            }
            return networkInfo;
        }

        /// <summary>
        /// Returns 100 only for an HTTP 200 within 12 seconds from the ProbeUrl app setting, or
        /// from the built-in URL when that setting is absent. Any exception, including the
        /// WebException that HttpWebRequest throws for error statuses, gives 0.
        /// </summary>
        private static int doCFProbe()
        {
            int result = 0;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["ProbeUrl"] ?? "http://www.probe-service.example/pub/cfprobe.cfm");
                request.Timeout = 12000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = 100;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Keeps the current client only when it is Opened. A Created or Closed client is replaced
        /// as well, and a Faulted one is aborted first. The new client is not opened here; WCF
        /// opens it on its first call.
        /// </summary>
        public static void ValidateMobileServer()
        {
            if (mobileServer == null || mobileServer.State != System.ServiceModel.CommunicationState.Opened)
            {
                if (mobileServer != null && mobileServer.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    mobileServer.Abort();
                }
                mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            }
        }

        // 100 = server probe OK, +10 = DNS lookup OK, +1 = public internet OK
        private static int hasInternetConnection()
        {
            int result = 0;
            result = doCFProbe();
            if (result < 100)
            {
                result = doCFProbe();
            }
            if (result < 100)
            {
                try
                {
                    Dns.GetHostEntry("www.probe-service.example");
                    result += 10;
                }
                catch
                {
                }

                // Both sites are always tried, but publicInternet is a flag, so at most 1 is added
                // however many sites answer.
                string[] publicSites = new string[] { "www.google.com", "www.microsoft.com" };
                try
                {
                    bool publicInternet = false;
                    foreach (string site in publicSites)
                    {
                        try
                        {
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + site);
                            request.Timeout = 8000;
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    publicInternet = true;
                                }
                                response.Close();
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (publicInternet)
                    {
                        result++;
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Raises commOpened when the network becomes available and commLost otherwise, passing the
        /// NetworkAvailabilityEventArgs through as the event args.
        /// </summary>
        private static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                OnCommOpened(e);
                return;
            }
            OnCommLost(e);
        }

        /// <summary>
        /// Raises commLost before closing. If Close throws, the client is aborted instead, so the
        /// shared client is always left shut.
        /// </summary>
        public static void Close()
        {
            OnCommLost(EventArgs.Empty);
            try
            {
                mobileServer.Close();
            }
            catch
            {
                mobileServer.Abort();
            }
        }

        /// <summary>
        /// Logs in by sending the 3DES-encrypted password bytes. A user id below 1 means rejection.
        /// On success it keeps the base64 of those same bytes in CurrentPassword and asks for the
        /// user's service list, where a null list is treated as missing permission.
        /// </summary>
        public static DataTable VerifyUserAccount(string username, string password)
        {
            DataTable services = new DataTable("SERVICES");
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                byte[] encryptedPassword = new tripleDES().Encrypt(password, false);
                // CurrentUserID is assigned before the check, so a failed login leaves the
                // server's value below 1 in it.
                CurrentUserID = mobileServer.GetUserID(username, encryptedPassword);
                if (CurrentUserID < 1)
                {
                    // This exception and the one below are caught by the handler at the end of the
                    // method and rethrown as ComCommunicationsException with the same message.
                    throw new ComAuthenticationException("Error Validating Username and Password combination.");
                }
                CurrentPassword = Convert.ToBase64String(encryptedPassword);
                services = mobileServer.GetServiceList(m_currentUserID, 3);
                if (services == null)
                {
                    throw new ComAuthenticationException("User does not have Mobile Codetable Permissions.");
                }
                mobileServer.Close();
            }
            catch (Exception e)
            {
                mobileServer.Abort();
                throw new ComCommunicationsException(e.Message);
            }
            return services;
        }

        /// <summary>
        /// Sends "64" or "32" according to the bitness of the running process. Any failure is
        /// logged and null is returned, so callers must handle null.
        /// </summary>
        public static object GetMobileAutomaticUpdateConfig(int serviceId, Version version)
        {
            try
            {
                mobileServer = new MobileServiceClient("XMLBasedMobileComm");
                string platform = Environment.Is64BitProcess ? "64" : "32";
                return mobileServer.GetMobileAutomaticUpdateConfig(serviceId, version, platform);
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("GetMobileAutomaticUpdateConfig", e);
                return null;
            }
        }

        /// <summary>
        /// First confirms that the MTOM endpoint opens. It then closes the chart on the server
        /// through the cached MTOM wrapper. Fail and Unauthorized statuses become exceptions, which
        /// are logged and rethrown; other status codes return normally.
        /// </summary>
        public static void CloseChart(string username, string encryptedPass, long prid, long serviceId, string deviceId)
        {
            try
            {
                TestConnectionAvailable("MTOMBasedMobileComm");
            }
            catch (Exception e)
            {
                throw new ComCommunicationsException("Please verify network settings. Cannot connect to evteZa Windows Server for binary uploads." + e.Message);
            }
            try
            {
                // Replaces spaces with '+' before decoding, so a base64 value whose '+' signs were
                // turned into spaces still decodes.
                byte[] encryptedPassBase64 = Convert.FromBase64String(encryptedPass.Replace(' ', '+'));

                GenericReturnType creturn = MobileServiceClientInterfaceMTOM.CloseChart(username, encryptedPassBase64, prid, serviceId, deviceId);
                if (creturn.StatusCode == CloseChartResponseType.Fail || creturn.StatusCode == CloseChartResponseType.Unauthorized)
                {
                    LogManager.GetLogger(LogType.File).Error(String.Format("CloseChart Error Code {0}: {1}", creturn.StatusCode, creturn.StatusMessage));
                    throw new Exception(creturn.StatusMessage);
                }
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("Unable to close chart.", e);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Polls CAD data for this machine and service and raises updatedCADData when rows come
        /// back. The service-id check runs before the try, so that exception reaches the caller;
        /// later errors are swallowed, and commCADLost is raised only when the CAD channel is
        /// Faulted.
        /// </summary>
        public static void refreshCAD(IConnectionManager connectionManager)
        {
            if (m_currentServiceID == 0)
                throw new ComConfigurationException("Service ID not set.");
            ValidateMobileCADServer();
            try
            {
                // The result is unused. The call throws when the service cannot be reached, which
                // sends control to the catch before the machine id lookup.
                mobileCADServer.GetDatabaseDate();
                string machineID = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineID))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                // The reply's ReturnData is XML; only its first table is used.
                DataTable results = GetDataTableFromXML(MobileServiceCADClientInterfaceXML.GetCAD_Mobile(machineID, m_currentServiceID).ReturnData);
                if (results != null)
                {
                    if (results.Rows.Count > 0)
                    {
                        updatedCADData(results);
                    }
                }
            }
            catch (Exception ev)
            {
                if (mobileCADServer.State == CommunicationState.Faulted)
                {
                    CADEventArgs e = new CADEventArgs("The network disconnected from the Mobile server. " + ev.Message);

                    OnCommCADLost(e);
                }
            }
        }

        /// <summary>
        /// Returns CAD timestamp data for one dispatch id, or null when the id is blank or anything
        /// fails. Here the service-id check sits inside the try, so a missing service id also
        /// yields null instead of an exception.
        /// </summary>
        public static System.Data.DataTable GetCADUpdateStatus(string dispid, IConnectionManager connectionManager)
        {
            try
            {
                if (m_currentServiceID == 0)
                    throw new ComConfigurationException("Service ID not set.");
                if (string.IsNullOrEmpty(dispid))
                    return null;

                ValidateMobileCADServer();

                // this call should verify if it's connected...  
                mobileCADServer.GetDatabaseDate();
                string machineID = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineID))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                return GetDataTableFromXML(MobileServiceCADClientInterfaceXML.GetCAD_TSModified(machineID, m_currentServiceID, dispid).ReturnData);
            }
            catch (Exception ev)
            {
                if (mobileCADServer != null)
                    if (mobileCADServer.State == CommunicationState.Faulted)
                    {
                        CADEventArgs e = new CADEventArgs("The network disconnected from the Mobile server. " + ev.Message);
                        OnCommCADLost(e);
                    }
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetCADUpdateStatus. The request itself goes through the general XML
        /// wrapper, while the reachability check uses the CAD client.
        /// </summary>
        public static System.Data.DataTable GetCADRow(string dispid, IConnectionManager connectionManager)
        {
            try
            {
                if (m_currentServiceID == 0)
                    throw new ComConfigurationException("Service ID not set.");
                if (string.IsNullOrEmpty(dispid))
                    return null;

                ValidateMobileCADServer();

                // this call should verify if it's connected...  
                mobileCADServer.GetDatabaseDate();
                string machineID = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineID))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                return GetDataTableFromXML(MobileServiceClientInterfaceXML.GetCAD_Row(machineID, m_currentServiceID, dispid).ReturnData);
            }
            catch (Exception ev)
            {
                if (mobileCADServer != null && mobileCADServer.State == CommunicationState.Faulted)
                {
                    CADEventArgs e = new CADEventArgs("The network disconnected from the Mobile server. " + ev.Message);
                    OnCommCADLost(e);
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the CAD import privilege for the user in the local database, which must already
        /// exist.
        /// </summary>
        public static bool CADAccessAllowed(IConnectionManager connectionManager, int userID)
        {
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            return mobileCEDB.CheckPermission(CADImportPermissionPrivID, userID);
        }

        /// <summary>
        /// Raises commCADOpen each time it builds a new CAD client, before any call on it has
        /// succeeded.
        /// </summary>
        public static void ValidateMobileCADServer()
        {
            //elevate security profile if necessary
            if (mobileCADServer == null || mobileCADServer.State != System.ServiceModel.CommunicationState.Opened)
            {
                if (mobileCADServer != null && mobileCADServer.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    mobileCADServer.Abort();
                }
                mobileCADServer = new MobileServiceClient("XMLBasedMobileComm");
                OnCommCADOpen(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Checks the partial-upload privilege for the user in the local database.
        /// </summary>
        public static bool PartialUploadAllowed(IConnectionManager connectionManager, int userID)
        {
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            return mobileCEDB.CheckPermission(PartialUploadPermissionPrivID, userID);
        }

        public static DataTable ImportStateData(IConnectionManager connectionManager, String dataSet, String version)
        {
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            return mobileServer.GetStateData(new Version(version), dataSet);
        }

        /// <summary>
        /// Asks the server for a numeric id for the hardware-derived device string and the service.
        /// It adds an int DeviceID column to MOBILEDB_INFO when missing and stores the id there.
        /// mobileCEDB must already be set; any error is logged and swallowed.
        /// </summary>
        public static void SetDeviceID(IConnectionManager connectionManager)
        {
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                int id = mobileServer.GetIDFromDevice(GenerateDeviceID(), mobileCEDB.GetServiceID());
                if (!mobileCEDB.ColumnExists("MOBILEDB_INFO", "DeviceID"))
                    mobileCEDB.CreateColumn("MOBILEDB_INFO", "DeviceID", "int");
                SetRegistryValue(DeviceIDKey, id, false, connectionManager);
                mobileServer.Close();
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("Aborting Mobile server", e);
                mobileServer.Abort();
            }
        }

        /// <summary>
        /// Adds a varchar(100) MachineID column when missing, then stores the id. Errors are logged
        /// and not rethrown, so the caller cannot tell whether the write happened.
        /// </summary>
        public static void SetMachineId(IConnectionManager connectionManager, string machineId)
        {
            try
            {
                if (mobileCEDB == null)
                    mobileCEDB = CreateNewDatabase(connectionManager);

                // This is a contingency incase they weren't here from the start
                if (!mobileCEDB.ColumnExists("MOBILEDB_INFO", "MachineID"))
                {
                    mobileCEDB.CreateColumn("MOBILEDB_INFO", "MachineID", "varchar(100)");
                }

                mobileCEDB.SetMachineId(machineId);
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("Unable to set the MachineId", e);

            }

        }

        /// <summary>
        /// Makes sure the MachineID column exists before reading it. Errors are rethrown, and
        /// TryGetMachineId turns them into a false result.
        /// </summary>
        public static string GetMachineId(IConnectionManager connectionManager)
        {
            try
            {
                if (mobileCEDB == null)
                    mobileCEDB = CreateNewDatabase(connectionManager);

                // This is a contingency incase they weren't here from the start
                if (!mobileCEDB.ColumnExists("MOBILEDB_INFO", "MachineID"))
                {
                    mobileCEDB.CreateColumn("MOBILEDB_INFO", "MachineID", "varchar(100)");
                }


                return mobileCEDB.GetMachineId();

            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("Unable to get the MachineId", e);
                throw;
            }
        }

        /// <summary>
        /// Registers the device with the server and records its identity. Validation failures
        /// throw, but server and database errors are only logged. After that the machine id is
        /// always written to the registry and true is returned.
        /// </summary>
        public static bool RegisterDevice(string deviceName, string machineID, IConnectionManager connectionManager)
        {
            if (machineID.Equals(""))
            {
                // An empty id is replaced by the hardware string from GenerateDeviceID.
                machineID = GenerateDeviceID();
            }
            // Verify the device name has been set
            if (deviceName == null || deviceName.Equals(""))
                throw new ComConfigurationException("Device Name is required to register device.");
            //Verify Global variables exist
            if (m_currentServiceID < 1)
                throw new ComConfigurationException("Service ID needs set to register device.");
            if (m_currentUserID < 1)
                throw new ComConfigurationException("Not logged in or not permitted to register device.");

            Version assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;    // this is mobile version
            Version dllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;      // had to move here so mobiledb_info could be created on the fly
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                GenericReturnType returnValue = mobileServer.RegisterDevice(deviceName, machineID, m_currentServiceID, m_currentUserID, Environment.OSVersion.ToString(), assemblyVersion.ToString());
                // A non-zero status is thrown here but caught below and only logged.
                if (returnValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(returnValue.StatusMessage);
                }

                // Without a local database the server-issued id is not stored locally; only the
                // registry writes after the try happen.
                if (mobileCEDB != null)     // only set next run
                {
                    if (!mobileCEDB.ColumnExists("MOBILEDB_INFO", "DeviceID"))
                        mobileCEDB.CreateColumn("MOBILEDB_INFO", "DeviceID", "int");
                    SetRegistryValue(DeviceIDKey, returnValue.ReturnData, false, connectionManager);
                    SetMachineId(connectionManager, machineID);
                }
                else
                {
                    mobileServer.Abort();
                }
                mobileServer.Close();
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("Aborting mobile server", e);
                mobileServer.Abort();
            }
            //E2096 - Added for security
            MobileRegistryKey(true);
            // SetRegistryValue encrypts values written under DeviceIDKey, so the registry's
            // DeviceID holds the encrypted machine string while mobiledb_info's DeviceID holds the
            // server-issued id. GetDevice reverses the encryption.
            SetRegistryValue(DeviceIDKey, machineID, true, connectionManager); //Hashed id will be stored in db
            SetRegistryValue(DeviceNameKey, deviceName, true, connectionManager);
            return true;
        }

        public static bool RegisterDevice(string deviceName, IConnectionManager connectionManager)
        {
            return RegisterDevice(deviceName, "", connectionManager);
        }

        // This command seems to verify if the device was registered at one point
        public static bool DatabaseComplete(IConnectionManager connectionManager)
        {
            // Returns true only when DatabaseCreated reads "100", which FinalizeLocalDB writes.
            // CreateDatabase writes 0 and then 1 along the way, so an interrupted download reads
            // as incomplete.
            bool retval = false;
            if (mobileCEDB == null)
            {
                mobileCEDB = CreateNewDatabase(connectionManager);
                // If we have a mobile database then we'll check it's key value to see if 
                //  it's complete.
                if (getDBExistsKey(connectionManager).Equals("100"))
                {
                    retval = true;
                }
                // The wrapper built only for this check is dropped, so the field stays null as it
                // was on entry.
                mobileCEDB = null;      //clear global on empty database
            }
            else
            {
                // If we have a mobile database then we'll check it's key value to see if 
                //  it's complete.
                if (getDBExistsKey(connectionManager).Equals("100"))
                {
                    retval = true;
                }
            }

            return retval;
        }

        /// <summary>
        /// A relative path is resolved against the process's current directory, not the program
        /// folder.
        /// </summary>
        public static bool DatabaseExists(string strCEDatabaseFilePath)
        {
            bool retval = false;
            //Check to see if the database file exists
            if (File.Exists(strCEDatabaseFilePath))
            {
                retval = true;
            }
            return retval;
        }

        public static bool DatabaseExists()
        {
            return DatabaseExists(defaultDatabaseName);
        }

        //E-3776: CE now uses a file to store defaultConnectionString
        public static bool CreateDatabase()
        {
            // The parameterless overload creates nothing and always returns false.
            return false;
        }

        /// <summary>
        /// Builds the local database from start to finish. The order matters: GetDevice throws
        /// unless the device is registered, DatabaseCreated goes 0 then 1 around the schema,
        /// DBProgressKey is cleared so the table download runs rather than being skipped, and
        /// FinalizeLocalDB inside the download writes 100. Progress is split as about 10 for the
        /// schema, 5 for codes, 80 for tables and 5 for documents.
        /// </summary>
        public static bool CreateDatabase(IConnectionManager connectionManager)
        {
            string deviceid = GetDevice(connectionManager); // This can throw an exception, which can cause the app to crash after setup.

            mobileCEDB = CreateNewDatabase(connectionManager);
            CreateBSILDirectory(); //E2099

            OnConfigDownloadProgress(1, "Initializing Database");

            // The flag passed to Create depends on whether the previous download finished.
            if (!DatabaseComplete(connectionManager))
                mobileCEDB.Create(true); //create tyhe database file
            else
                mobileCEDB.Create(false); //create only if it's a new download.

            //Mark the database as incomplete.
            SetRegistryValue(DBExistsKey, 0, false, connectionManager);

            // Lets process the DB Schema
            OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Creating Schema");
            // The schema is requested with the decrypted device id and the entry assembly's
            // version, and LoadDBSchema runs its scripts in order.
            LoadDBSchema(GetSchemaFromServer(deviceid), connectionManager);
            // Going to update our DBSchema key now that we've loaded the 
            //  schema.
            SetRegistryValue(DBExistsKey, 1, false, connectionManager);
            SetRegistryValue(DBProgressKey, "", false, connectionManager);
            //We need to advance the progess a bit now that we're past the
            //  schema stage.
            DBCreationProgress += 10.01;

            // Lets load the state data first.  There are some rows in the DB referencing ID#1
            //   but we don't send down that row for security reasons.  To make this work we load
            //   the state data early on.
            OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Loading FIPS Codes");
            SetRegistryValue(PercentComplete, Convert.ToInt32(DBCreationProgress), false, connectionManager);
            // FIPS codes come from a dataset bundled with the program, not from the server.
            LoadLocalDataset("tb_fips.xml");

            // Only load these tables if NEMSIS validation is enabled
            ValidateMobileServer();
            // The server setting, not the local one, decides whether NEMSIS codes are loaded
            // during creation.
            if (mobileServer.GetNemsisValidationEnabled(CurrentServiceID))
            {
                OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Loading NEMSIS Codes");
                ImportNEMSISCodes();
            }

            DBCreationProgress += 5.01;

            // Lets load the items from the DB.
            OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Populating Tables");
            SetRegistryValue(PercentComplete, Convert.ToInt32(DBCreationProgress), false, connectionManager);
            // ContinueConfigDownload reads PercentComplete back into DBCreationProgress, so saving
            // it just before keeps the bar continuous.
            ContinueConfigDownload(connectionManager);

            //Set permissions for database if we're using access... this gives us 
            // write permissions to the directory to save a file
            SetDirectoryPermissions();

            // Device ID always seems to be null.
            SetDeviceID(connectionManager);
            return true;
        }

        /// <summary>
        /// Returns ReturnData only for status 1, throws for -1, and returns "" for any other
        /// status. The using block disposes the shared mobileServer client when it ends.
        /// </summary>
        public static string GetCensusTract(string address1, string address2, string city, string state, string zip)
        {
            string retval = "";
            using (mobileServer = new MobileServiceClient("XMLBasedMobileComm"))
            {
                try
                {
                    GenericReturnType results = mobileServer.GetCensusTract(address1, address2, city, state, zip);
                    if (results.StatusCode == -1)  //Something wrong
                    {
                        throw new meldaRel.ComCommunicationsException(results.StatusMessage);
                    }
                    else
                    {
                        // status code 1 returns the string for display purposes
                        if (results.StatusCode == 1) //   zip code problem
                            retval = results.ReturnData;
                    }
                }
                catch (Exception e)
                {
                    // This also wraps the -1 status exception thrown above, so callers always see
                    // the "Mobile Server not available" prefix.
                    throw new meldaRel.ComCommunicationsException("Mobile Server not available: " + e.Message);
                }
            }
            return retval;
        }

        //E-4298
        public static bool StartConfigurationUpdates(IConnectionManager connectionManager)   // we downlaod the schema and parse
        {
            // Runs one incremental update. It loads NEMSIS tables if the server has just enabled
            // them, sends the last applied script id and timestamp, runs the returned schema
            // scripts, applies the returned code-table rows and rewrites missing print and
            // document files. Any exception aborts the client and yields false; a non-zero status
            // from either server call is thrown as ComConfigurationException after the try.
            meldaRel.MobileServer.GenericReturnType returnValue = new meldaRel.MobileServer.GenericReturnType();
            try
            {
                if (mobileCEDB == null)
                    mobileCEDB = CreateNewDatabase(connectionManager);
                mobileCEDB.ThrowIfNotExists();
                LogManager.GetLogger(LogType.Local).Info("Starting Configuration Updates");
                String machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                // Last script id applied locally; the server starts from here.
                int nextScript = getNextScript(connectionManager);

                //E-4367 Added setup in case NEMSIS was enabled on device
                ProcessNEMSISValidationEnabled(connectionManager);

                // getTimestamp returns a fixed default when no update has been recorded yet.
                string timestamp = getTimestamp(connectionManager); //Get last downloaded value
                int serviceId = mobileCEDB.GetServiceID();

                int lastUser = mobileCEDB.GetLastUser(); //Get last user that has logged in on CE before installing.

                Version assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;    // this is mobile version
                Version dllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;      // had to move here so mobiledb_info could be created on the fly
                LogManager.GetLogger(LogType.Local).Info(String.Format("Updating Device:{0}, Service:{1}, MobileVersion:{2}, DLLVersion:{3}, LastUser:{4}, ChartCount:{5}, OS:{6}", machineId, serviceId, assemblyVersion, dllVersion, lastUser, mobileCEDB.GetChartCount(), Environment.OSVersion));

                OnUpdateStarted(EventArgs.Empty);
                mobileServer = new MobileServiceClient("XMLBasedMobileComm");
                returnValue = mobileServer.StartSqliteConfigurationUpdates(machineId, serviceId, nextScript.ToString(), timestamp);
                LogManager.GetLogger(LogType.File).Info("Starting Configuration updates");
                if (returnValue.StatusCode == 0)
                {
                    LogManager.GetLogger(LogType.File).Debug("StatusCode == 0");
                    LoadDBSchema(returnValue.ReturnData, connectionManager);
                    // Captured before the code-table request and saved as the new LastUpdate only
                    // after the updates were applied.
                    string tempDatestamp = DateTime.Now.ToString("MM.dd.yyyy.HH.mm.ss.fff");

                    // Updates Codetables next
                    LogMemory("Continue Configuration Updates: ");
                    LogManager.GetLogger(LogType.Local).Info("Device ID: " + machineId + " : Service: " + serviceId + " - Timestamp: " + timestamp);
                    returnValue = mobileServer.ContinueConfigurationUpdates2(machineId, serviceId, timestamp, "OLDVERSION");
                    LogMemory("Start of update");

                    if (returnValue.StatusCode == 0)
                    {
                        LogManager.GetLogger(LogType.File).Debug("StatusCode == 0 #2");
                        // Applies inserts, updates and deletes table by table; see
                        // UpdateCodeTables.
                        UpdateCodeTables(returnValue.ReturnData, connectionManager);
                        LogMemory("Verify Documents: ");
                        bool docsresult = VerifyDocuments();
                        OnUpdateFinished(EventArgs.Empty);

                        LogManager.GetLogger(LogType.File).Info("Successful Update");
                        if (docsresult)
                        {
                            SetRegistryValue(TimestampKey, tempDatestamp, false, connectionManager); //Get last downloaded value
                            LogManager.GetLogger(LogType.File).Debug("SetRegistryValue");
                        }
                        else
                        {
                            LogManager.GetLogger(LogType.File).Error("Unsuccessful Update " + returnValue.ReturnData);
                        }
                    }
                    LogMemory("Update completed.");
                }

                // Runs whatever the status of the two server calls, as long as nothing threw.
                SetupNEMSISValidation();
                mobileServer.Close();
            }
            catch (Exception e)
            {
                mobileServer.Abort();
                LogManager.GetLogger(LogType.File).Error("Aborted during Configuration update", e);
                // Exceptions give false, while status failures reach the throw below; callers must
                // handle both outcomes.
                return false;
            }

            if (returnValue.StatusCode != 0)
            {
                throw new ComConfigurationException(returnValue.StatusMessage);
            }
            return true;

        }

        // Revision for E4357: This method returns the id of the tickets created on the server.
        // If the connection is not available or closed. Throw an exception.
        // Otherwise we're good with our end of the arangemnet and if there's a logical
        //  error we'll throw an error that causes CommWindow to modify it's state.
        public static Int32 SubmitSupportTicket(System.Data.DataTable dtSupportInfo, Byte[] appErrorLog, Byte[] commErrorLog)
        {
            // Creates a support ticket on the server and attaches the two logs to it. It returns
            // the ticket id only when nothing at all failed; any recorded error, including an
            // attachment failure after the ticket exists, is thrown instead.
            Int32 retval = 0;
            meldaRel.MobileServer.GenericReturnType returnValue;
            string errorMessage = "";

            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                string machineId = string.Empty;
                // Uses the stored static connectionManager, since this method takes no manager.
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }

                // The ticket goes through the cached XML wrapper, and the attachments go through
                // the raw client created above.
                returnValue = MobileServiceClientInterfaceXML.SubmitSupportTicket(dtSupportInfo, machineId);
                if (returnValue.StatusCode == 0)
                {
                    // ReturnData carries the new ticket id as text.
                    retval = Convert.ToInt32(returnValue.ReturnData);

                    //here we'll add the other docs
                    try
                    {
                        mobileServer.AttachSupportDoc(retval, appErrorLog, "applicationErrorLog.txt");
                        mobileServer.AttachSupportDoc(retval, commErrorLog, "commErrorLog.txt");
                    }
                    catch (Exception ag)
                    {
                        errorMessage = ag.ToString();
                    }

                }
                else
                {

                    StringWriter sw = new StringWriter();
                    dtSupportInfo.WriteXml(sw);
                    // The submitted info table is serialized into the message so the rejected data
                    // can be seen in the exception.
                    errorMessage = returnValue.StatusMessage + "Problem creating Support Ticket. Info Submitted: " + sw.ToString();
                }

                mobileServer.Close();
            }
            catch (Exception e)
            {
                mobileServer.Abort();
                errorMessage = e.ToString();
            }


            if (!errorMessage.Equals(""))
                throw new ComCommunicationsException(errorMessage);

            return retval;
        }

        // Downloads tables in batches of TABLE_BATCH
        public static bool ContinueConfigDownload(IConnectionManager connectionManager)   // we downlaod the schema and parse
        {

            // Downloads every table the server lists for this service, in batches, then writes
            // documents, print files and templates and marks the database complete. When
            // DBProgressKey reads "false" nothing happens and true is returned.
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            string nextTable = getNextTable(connectionManager);

            if (!nextTable.Equals("false")) //Do not process if tables are complete.
            {


                DataTable tableList = new DataTable();          //Gets a list of tables to download

                GetRegistryValue(PercentComplete, false, connectionManager);
                // Resumes the bar from the saved percentage of an earlier interrupted run.
                DBCreationProgress = getPercentComplete(connectionManager);

                mobileServer = new MobileServiceClient("XMLBasedMobileComm");
                try
                {
                    // The last imported table name, or "" on a fresh start, tells the server where
                    // the list should begin.
                    GenericReturnType returnValue = mobileServer.GetPopulateTables(m_currentServiceID, nextTable);
                    if (returnValue.StatusCode != 0)
                    {
                        throw new ComAuthenticationException("Mobile Server: " + returnValue.StatusMessage);
                    }
                    else //Continue to start load Table Parse
                    {
                        tableList = GetDataTableFromXML(returnValue.ReturnData);
                        // Stored statically because ProcessBatchedTables sizes its batches and
                        // progress steps from it.
                        DownloadTableCount = tableList.Rows.Count;
                    }
                }
                catch (Exception e)
                {
                    mobileServer.Abort();
                    throw new ComAuthenticationException("Fault: " + e.Message);
                }

                // Written before the tables download, so the next incremental update asks for
                // changes since this download began.
                SetRegistryValue(TimestampKey, DateTime.Now.ToString("MM.dd.yyyy.HH.mm.ss.fff"), false, connectionManager);
                try
                {
                    int tablesProcessed = 0;
                    // Each call advances by min(remaining, batch size); 7 tables with a batch of 2
                    // end the calls at 2, 4, 6 and 7.
                    while (tablesProcessed < DownloadTableCount)
                    {
                        tablesProcessed = ProcessBatchedTables(tableList, tablesProcessed);
                    }

                    // Runs after the tables because WritePrintDocuments and WriteTemplates read
                    // TB_XSL and TB_MDC_TEMPLATES from the freshly filled local database.
                    DownloadDocuments(connectionManager);
                    WritePrintDocuments(connectionManager);
                    WriteTemplates(connectionManager); //Print templates for PrintNav
                    // Marks the database complete, which is what DatabaseComplete later checks.
                    FinalizeLocalDB(connectionManager); //Correct regkeys to show database compelte.

                    // check for NEMSIS validation
                    SetupNEMSISValidation();


                    mobileServer.Close();
                }
                catch (Exception e)
                {
                    mobileServer.Abort();
                    throw new ComConfigurationException("Error during Configuration Download. " + e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// This will download the tables relating to NEMSIS
        /// </summary>
        public static bool ContinueConfigDownloadNEMSIS(IConnectionManager connectionManager)   // we downlaod the schema and parse
        {
            // Same batching as ContinueConfigDownload but over the NEMSIS table list. It writes no
            // documents and does not call FinalizeLocalDB, so DBProgressKey is left holding the
            // last imported table name.
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            string nextTable = getNextTable(connectionManager);
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");

            if (!nextTable.Equals("false")) //Do not process if tables are complete.
            {
                DataTable tableList = new DataTable();          //Gets a list of tables to download

                GetRegistryValue(PercentComplete, false, connectionManager);
                DBCreationProgress = getPercentComplete(connectionManager);

                mobileServer = new MobileServiceClient("XMLBasedMobileComm");
                try
                {
                    GenericReturnType returnValue = mobileServer.GetPopulateNEMSISTables(m_currentServiceID, nextTable);

                    if (returnValue.StatusCode != 0)
                    {
                        throw new ComAuthenticationException("Mobile Server: " + returnValue.StatusMessage);
                    }
                    else //Continue to start load Table Parse
                    {
                        tableList = GetDataTableFromXML(returnValue.ReturnData);
                        DownloadTableCount = tableList.Rows.Count;
                    }
                }
                catch (Exception e)
                {
                    mobileServer.Abort();
                    throw new ComAuthenticationException("Fault: " + e.Message);
                }

                try
                {
                    int tablesProcessed = 0;
                    while (tablesProcessed < DownloadTableCount)
                    {
                        tablesProcessed = ProcessBatchedTables(tableList, tablesProcessed);
                    }
                    mobileServer.Close();
                }
                catch (Exception e)
                {
                    mobileServer.Abort();
                    throw new ComConfigurationException("Error during Configuration Download. " + e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Imports only the first table of the bundled dataset; a dataset with no tables throws.
        /// </summary>
        private static void LoadLocalDataset(String filename)
        {
            DataSet ds = evteZaData.evteZaData.LoadData(filename);
            if (ds.Tables.Count > 0)
            {
                mobileCEDB.ImportLocalDataFromTable(ds.Tables[0]);
            }
            else
            {
                throw new ComConfigurationException("Problem loading " + filename + ". evteZaData.DLL not found in evteZa Windows program directory. Please verify and replace.");
            }
        }

        /// <summary>
        /// Reports the machine id, service, "entry/dll" version pair, last user with login and
        /// logout times, chart count and OS to the server. It uses the stored static
        /// connectionManager, and errors are only logged.
        /// </summary>
        public static void UpdateDeviceStatus()
        {
            try
            {
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                if (mobileCEDB == null)
                    mobileCEDB = CreateNewDatabase(connectionManager);
                int serviceid = mobileCEDB.GetServiceID();
                int lastuser = mobileCEDB.GetLastUser();
                Version assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;    // this is mobile version
                Version dllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;      // had to move here so mobiledb_info could be created on the fly
                string LogoutTime = mobileCEDB.GetLogoutTime(lastuser);
                string LoginTime = mobileCEDB.GetLoginTime(lastuser);
                MobileServiceClientInterfaceXML.UpdateDeviceStatus(machineId, serviceid, assemblyVersion + "/" + dllVersion, lastuser, mobileCEDB.GetChartCount(), Environment.OSVersion.ToString(), LogoutTime, LoginTime);
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("UpdateDeviceStatus", e);
            }
        }

        /// <summary>
        /// This function performs the following actions:
        /// 1. gets the size of the batch
        /// 2. creates a new dataset to send across the admin server
        /// 3. sends the bath nto server
        /// </summary>
        /// <param name="TableList">Datatable containing the list of tables to download</param>
        /// <param name="tablesProcessed">long value marking number of tables that have been processed so far</param>
        /// <returns>long value marking number of tables that have been processed after batch</returns>
        private static int ProcessBatchedTables(DataTable tableList, int tablesProcessed)
        {
            // A one-column RESULTS table of TABNAME values is how a batch of table names is sent
            // to the server.
            DataTable dtResults = new DataTable("RESULTS");
            DataColumn column = new DataColumn("TABNAME");
            column.DataType = System.Type.GetType("System.String");
            dtResults.Columns.Add(column);
            DataRow colRow;
            // Read from the registry on every batch, so changing that value takes effect at the
            // next batch.
            int batchSize = getPopulateBatchSize(connectionManager);
            // With 7 tables, a batch size of 2 and 6 already done, min(7 - 6, 2) = 1 table is
            // requested.
            int numberToProcess = Math.Min(Convert.ToInt32(DownloadTableCount) - tablesProcessed, batchSize);

            // The 80 percent reserved for tables is spread evenly, e.g. 80 / 7 ≈ 11.43 per table.
            double currentProgressIncrement = 80.00 / DownloadTableCount;   //We have 80% of the progress available for tables
            String stage = "";
            try
            {
                for (int i = 0; i < numberToProcess; i++)
                {
                    stage = "1. " + tableList.Rows[tablesProcessed]["READABLENAME"].ToString();
                    colRow = dtResults.NewRow();
                    colRow["TABNAME"] = tableList.Rows[tablesProcessed]["TABNAME"].ToString();
                    dtResults.Rows.Add(colRow);
                    OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Loading " + tableList.Rows[tablesProcessed]["READABLENAME"].ToString());
                    DBCreationProgress += currentProgressIncrement;
                    // Capped so an earlier progress carry-over cannot push the bar past 100.
                    if (DBCreationProgress > 100)
                        DBCreationProgress = 100;
                    tablesProcessed += 1;
                }
                string machineId = string.Empty;
                // Rows are queued and progress reported before the machine id check, so an
                // unregistered device fails after the bar has already moved.
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                // Uses the shared client that ContinueConfigDownload or
                // ContinueConfigDownloadNEMSIS created just before the loop.
                GenericReturnType returnValue = mobileServer.FillLocalTables2(m_currentServiceID, dtResults, machineId);

                if (returnValue.StatusCode != 0)
                {
                    throw new ComCommunicationsException(returnValue.StatusMessage);
                }
                DataSet NewData = LoadTableResults(returnValue.ReturnData);
                foreach (System.Data.DataTable singleTable in NewData.Tables)
                {
                    stage = "2. " + singleTable.TableName;
                    mobileCEDB.ImportLocalDataFromTable(singleTable);
                    // Saved after each table import, so an interrupted download resumes after the
                    // last table that finished.
                    SetRegistryValue(DBProgressKey, singleTable.TableName, false, connectionManager);
                    SetRegistryValue(PercentComplete, Convert.ToInt32(DBCreationProgress), false, connectionManager);
                }
            }

            catch (Exception e)
            {
                // The stage text shows whether the failure came while queuing names ("1.") or
                // importing data ("2.").
                throw new ComConfigurationException(e.ToString() + System.Environment.NewLine + stage);
            }
            return tablesProcessed;
        }

        /// <summary>
        /// Reads the schema part first and lets SpecialCaseCorrectTable adjust the tables. It then
        /// reads the data with IgnoreSchema, so only tables and columns defined by that corrected
        /// schema are filled.
        /// </summary>
        private static DataSet LoadTableResults(String returnData)
        {
            StringReader strreader = new StringReader(returnData);
            DataSet DataSetToEdit = new DataSet();
            try
            {
                DataSetToEdit.ReadXmlSchema(strreader);
                // only non-xml approach
                mobileCEDB.SpecialCaseCorrectTable(DataSetToEdit);


                // A second reader is needed because ReadXmlSchema consumed the first.
                StringReader strreaderData = new StringReader(returnData);
                DataSetToEdit.ReadXml(strreaderData, XmlReadMode.IgnoreSchema);
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error(returnData, e);
                throw new ComConfigurationException(e.ToString());
            }
            return DataSetToEdit;
        }

        /// <summary>
        /// Fetches the schema script XML for this device and program version. A SOAP fault gets a
        /// message suggesting a larger allowed data size; other errors abort the shared client and
        /// are rethrown as ComCommunicationsException.
        /// </summary>
        private static string GetSchemaFromServer(String deviceID)
        {
            meldaRel.MobileServer.GenericReturnType returnValue = new meldaRel.MobileServer.GenericReturnType();
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                string mobileVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                returnValue = mobileServer.FillLocalSqliteSchemaByVersion(deviceID, mobileVersion);
                if (returnValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(returnValue.StatusMessage);
                }
                mobileServer.Close();
            }
            catch (FaultException fe)
            {
                throw new ComCommunicationsException("Problem getting schema. Possibly increase allowable data size in configuration file. Please see evteZa Windows Manual." + fe.Message);
            }
            catch (Exception e)
            {
                mobileServer.Abort();
                throw new ComCommunicationsException(e.Message);
            }
            return returnValue.ReturnData;
        }

        // Used to see if there was a update to the enabled flag
        private static void ProcessNEMSISValidationEnabled(IConnectionManager connectionManager)
        {
            // Downloads NEMSIS tables only when the local value is 0 and the server reports 1.
            // Clearing DBProgressKey first makes getNextTable return "", so
            // ContinueConfigDownloadNEMSIS does not skip.
            Int32 localNemsisValidationEnabled;
            Int32 serverNemsisValidationEnabled;

            localNemsisValidationEnabled = GetLocalNEMSISValidationEnabled();
            serverNemsisValidationEnabled = GetNemsisValidationEnabled(m_currentServiceID);
            // the local value is disabled, but the server value in enabled
            if (localNemsisValidationEnabled == 0 && serverNemsisValidationEnabled == 1)
            {
                SetRegistryValue(DBProgressKey, "", false, connectionManager);
                ContinueConfigDownloadNEMSIS(connectionManager);
            }

            return;
        }

        /// <summary>
        /// This function returns the state of the NEMSIS_VALIDATION_ENABLED value in the local database
        /// </summary>
        /// <returns>value of the NEMSIS_VALIDATION_ENABLED, of not set, returns default value of 0</returns>
        private static Int32 GetLocalNEMSISValidationEnabled()
        {
            // The filter "1=1" matches every row, but only the first is read. A missing column or
            // a value that does not parse leaves 0.
            DataRow[] rows = mobileCEDB.Lookup("SERVICE_MDT_CONFIG", "1=1");
            Int32 value = 0;
            if (rows.Length > 0)
            {
                DataRow row = rows[0];
                //before this column was added older uploadWindows versions may not have the value.
                if (row.Table.Columns.Contains("NEMSIS_VALIDATION_ENABLED"))
                {
                    Int32.TryParse(row["NEMSIS_VALIDATION_ENABLED"].ToString(), out value);
                }
            }

            return value;
        }

        /// <summary>
        /// This function returns the state in the remote database
        /// </summary>
        /// <returns>1 if NEMSIS validation is enabled for the service, otherwise 0</returns>
        private static Int32 GetNemsisValidationEnabled(Int32 serviceID)
        {
            // Uses its own client, so the shared mobileServer is untouched. The server's true
            // becomes 1 and false becomes 0.
            MobileServiceClient mobileServiceClient = new MobileServiceClient("XMLBasedMobileComm");

            try
            {
                string mobileVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                Boolean response;

                response = mobileServiceClient.GetNemsisValidationEnabled(serviceID);
                mobileServiceClient.Close();
                return (response == true ? 1 : 0);
            }
            catch (Exception ex)
            {
                mobileServiceClient.Abort();
                throw new ComCommunicationsException(ex.Message);
            }
        }


        /// <summary>
        /// This function downloads the NEMSIS validation files when NEMSIS validation is enabled for the service.
        /// </summary>
        private static void SetupNEMSISValidation()
        {
            // If we don't have anything then don't process any further logic.
            if (!NemsisValidationEnabled())
            {
                return;
            }

            // This is really the assembly version of the evteZa WIndows 
            System.Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            // Each of the three downloads returns false on failure without stopping the others.
            // The combined result and the time taken before the downloads are recorded by
            // UpdateMobileExportStatus.
            Boolean lastSuccessfulUpdateStatus = true;

            // boot the service object
            ValidateMobileServer();

            //mark the timestamp of the current download
            DateTime updateTime = DateTime.Now;

            // get and extract the zip file if needed
            if (!DownloadAndExtractNEMSISBinaries(version))
            {
                // A failure here still lets the field meta and validation data downloads run.
                lastSuccessfulUpdateStatus = false;
            }

            // this will download the field meta information for the MDT+NEMSIS chart.
            if (!DownloadNEMSISFieldMeta())
            {
                lastSuccessfulUpdateStatus = false;
            }

            if (!DownloadNEMSISValidationData(version))
            {
                lastSuccessfulUpdateStatus = false;
            }

            // Pass the success flag to update the time to be used for the next time a new schema is found.
            if (lastSuccessfulUpdateStatus)
            {
                UpdateMobileExportStatus(updateTime, 1, version);
            }
            else
            {
                UpdateMobileExportStatus(updateTime, 0, version);
            }
        }

        /// <summary>
        /// This function returns the state of the NEMSIS_VALIDATION_ENABLED setting in the device's local database
        /// </summary>
        /// <returns>true for enabled false for disabled</returns>
        private static Boolean NemsisValidationEnabled()
        {
            // Unlike GetLocalNEMSISValidationEnabled, this needs the exact string "1"; a DBNull
            // value becomes "" and gives false.
            String response = "0";

            DataRow[] rows = mobileCEDB.Lookup("SERVICE_MDT_CONFIG", "1=1");
            if (rows != null && rows.Length > 0)
            {
                response = rows[0]["NEMSIS_VALIDATION_ENABLED"]?.ToString();
            }

            return (response == "1");
        }

        /// <summary>
        /// This function handles process of collecting the file URI extracting the compressed file and removing the zip file.
        /// </summary>
        /// <param name="version"></param>
        private static Boolean DownloadAndExtractNEMSISBinaries(Version version)
        {
            // When no newer binaries exist or the path is blank, it returns true because there is
            // nothing to do. Download and extraction errors are logged and give false.
            String downloadURI = null;

            try
            {
                // if there is no binary update or the update is null found then we just need to return a true to mark the task as complete.
                if (!NemsisExportUpdateAvailable(version, out downloadURI) || String.IsNullOrEmpty(downloadURI.Trim()))
                {
                    return true;
                }

                // download the passed ZIP file
                DownloadAndExtractZip(downloadURI);

                return true;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(LogType.File).Error("DownloadAndExtractNEMSISBinaries", ex);
                return false;
            }
        }

        /// <summary>
        /// This function will download the file at the passed URI and extract it.
        /// The zip file is removed once it has been extracted.
        /// </summary>
        /// <param name="downloadURI"></param>
        private static void DownloadAndExtractZip(String downloadURI)
        {
            // Keeps the last path segment of the URI, so a URI ending in /pkg/x.zip saves as
            // x.zip.
            String fileName = Path.GetFileName(downloadURI); //E-4366

            // Saved in the process's current directory, which is also where ExtractZip unpacks.
            string tempDownloadZipPath = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            using (WebClient myWebClient = new WebClient())
            {
                try
                {
                    myWebClient.DownloadFile(new Uri(downloadURI), tempDownloadZipPath);
                }
                catch (Exception e)
                {
                    // The original exception is kept as the inner exception.
                    throw new Exception("Download for URI " + downloadURI + " Failed.", e);
                }
            }

            // this just handles the data extraction
            ExtractZip(tempDownloadZipPath);
        }

        /// <summary>
        /// Unpacks into the current directory, waits until nothing else holds the archive open, and
        /// then deletes it. Any failure is rethrown wrapped with the original as its inner
        /// exception.
        /// </summary>
        private static void ExtractZip(String zipFileName)
        {
            // Used to handle compression archive operations like unpackign the NEMSIS Dataset Validator, readingin file N-Zips
            CompressionArchive compArch = new CompressionArchive();

            try
            {
                // This value returns an error code of what reason it couldn't unpack to the local directory.
                ArchiveResults unpackArchiveResults = compArch.ExtractToDirectory(zipFileName, ".\\");
                // Any result other than Archive_OK counts as failure, and its code goes into the
                // message.
                if (unpackArchiveResults != ArchiveResults.Archive_OK)
                {
                    throw new Exception(String.Format("{0} was not extracted. Error Code {1}", zipFileName, unpackArchiveResults));
                }

                // Cleanup the files, first check that they are no longer being used.
                FileInfo file = new FileInfo(zipFileName);
                // Polls once per second until the archive can be opened exclusively.
                while (IsFileLocked(file))
                {
                    System.Threading.Thread.Sleep(1000);
                }

                // Delete the file now that it is not locked.
                File.Delete(zipFileName);
            }
            catch (Exception ex)
            {
                throw new Exception("Extraction and cleanup has failed.", ex);
            }
        }

        /// <summary>
        /// Deletes only when the file is present.
        /// </summary>
        private static void DeleteFile(String fileName)
        {
            // Check to see if we can delete the file
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// This function handles the download and write of FieldMeta the storage file for rules.
        /// </summary>
        /// <returns></returns>
        private static Boolean DownloadNEMSISFieldMeta()
        {
            // Saves the server's field meta XML as metaDataSet.xml in the current directory when
            // it is newer than the last successful local update. Parsing and saving errors are
            // logged and give false.
            String fieldMetaXML = null;
            string fieldMetaFileName = "metaDataSet.xml";

            // No update or blank XML counts as success, since there is nothing to write.
            if (!NemsisExportFieldMetaUpdateAvailable(out fieldMetaXML) || String.IsNullOrEmpty(fieldMetaXML.Trim()))
            {
                return true;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fieldMetaXML);
                // Loading first checks that the text is well-formed XML before it replaces the
                // saved file.
                doc.Save(fieldMetaFileName);

                return true;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(LogType.File).Error("FieldMeta could not be updated", ex);
                return false;
            }
        }
        /// <summary>
        /// This function handles callign the web services method to test if there is an update available for NemsisExportFieldMeta
        /// </summary>
        private static Boolean NemsisExportFieldMetaUpdateAvailable(out String xml)
        {
            // Uses the TS column and the local timestamp recorded without a version, unlike the
            // version-specific checks below.
            DataTable dataTable = mobileServer.GetNemsisFieldMeta();
            Nullable<DateTime> localLastUpdate = mobileCEDB.GetLastNEMSISSuccessfulUpdate(null);
            if (dataTable.Rows.Count == 0 || !dataTable.Columns.Contains("XML"))
            {
                xml = null;
                return false;
            }
            else
            {
                xml = dataTable.Rows[0]["XML"].ToString();
            }


            Nullable<DateTime> serverLastUpdate = GetServerLastUpdated(dataTable, "TS");
            if (serverLastUpdate != null)
            {
                // With server 10:00 and local 09:00 or equal, !(server < local) is true and an
                // update is reported; server 08:00 against local 09:00 gives false. With no local
                // record the lifted comparison is false, so any parsable server time counts as
                // newer.
                if (!(serverLastUpdate < localLastUpdate))
                {
                    return true;
                }
            }

            // If we get to here then all our trys to get an update were not a success.
            return false;
        }


        /// <summary>
        /// This function handles callign the web services method to test if there is an update available for NemsisExportValidation.
        /// </summary>
        /// <param name="version"></param>
        private static Boolean NemsisValidationDataUpdateAvailable(Version version, out String path)
        {
            // Same decision as NemsisExportUpdateAvailable, but for validation data. With no local
            // record, an empty reply or one without PATH ends at once with false.
            DataTable dataTable = mobileServer.GetNemsisExportValidationData(version);
            Nullable<DateTime> localLastUpdate = mobileCEDB.GetLastNEMSISSuccessfulUpdate(version);
            if (localLastUpdate == null)
            {
                if (dataTable.Rows.Count == 0 || !dataTable.Columns.Contains("PATH"))
                {
                    path = null;
                    return false;
                }
            }

            if (dataTable.Rows.Count > 0 && dataTable.Columns.Contains("PATH"))
            {
                path = dataTable.Rows[0]["PATH"].ToString();
            }
            else
            {
                path = null;
            }

            Nullable<DateTime> serverLastUpdate = GetServerLastUpdated(dataTable, "TS_MODIFIED");
            if (serverLastUpdate != null)
            {
                // The same lifted comparison as in the field meta check: no local time means any
                // parsable server time is an update.
                if (!(serverLastUpdate < localLastUpdate))
                {
                    return true;
                }
            }

            // If we get to here then all our trys to get an update were not a success.
            return false;
        }

        /// <summary>
        /// This function handles the download and unzip process for NemsisDataValidation binaries
        /// </summary>
        /// <param name="version">this is the version of evteZa Mobile</param>
        private static Boolean DownloadNEMSISValidationData(Version version)
        {
            // Returns true when there is nothing newer to fetch, and false when the download or
            // extraction throws.
            String downloadURI = null;

            try
            {
                // if there is no binary update or the update is null found then we just need to return a true to mark the task as complete.
                if (!NemsisValidationDataUpdateAvailable(version, out downloadURI) || String.IsNullOrEmpty(downloadURI.Trim()))
                {
                    return true;
                }

                // download the passed ZIP file
                DownloadAndExtractZip(downloadURI);

                return true;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(LogType.File).Error("DownloadNEMSISValidationData", ex);
                return false;
            }
        }

        /// <summary>
        /// This function handles callign the web services method to test if there is an update available for NemsisExportBinaries.
        /// </summary>
        /// <param name="version"></param>
        private static Boolean NemsisExportUpdateAvailable(Version version, out String path)
        {
            // Compares the server's TS_MODIFIED against the local last success for this version
            // and returns the first row's PATH as the download location.
            DataTable dataTable = mobileServer.GetNemsisExportBinariesData(version);
            Nullable<DateTime> localLastUpdate = mobileCEDB.GetLastNEMSISSuccessfulUpdate(version);
            if (localLastUpdate == null)
            {
                if (dataTable.Rows.Count == 0 || !dataTable.Columns.Contains("PATH"))
                {
                    path = null;
                    return false;
                }
            }

            if (dataTable.Rows.Count > 0 && dataTable.Columns.Contains("PATH"))
            {
                path = dataTable.Rows[0]["PATH"].ToString();
            }
            else
            {
                path = null;
            }

            Nullable<DateTime> serverLastUpdate = GetServerLastUpdated(dataTable, "TS_MODIFIED");
            if (serverLastUpdate != null)
            {
                if (!(serverLastUpdate < localLastUpdate))
                {
                    return true;
                }
            }

            // If we get to here then all our trys to get an update were not a success.
            return false;
        }


        /// <summary>
        /// This function handles processing the data test to get the last update mark if it exists from the download
        /// </summary>
        /// <param name="dt">download datatable</param>
        /// <returns>nullable Datetime value for the data present</returns>
        private static Nullable<DateTime> GetServerLastUpdated(DataTable dt, string tsModifiedColumnName = "TS_MODIFIED")
        {
            // Reads only the first row. DateTime.TryParse uses the current culture, and an
            // unparsable or missing column gives null.
            if (dt == null || dt.Rows.Count == 0) { return null; }

            Nullable<DateTime> retVal = null;
            DateTime tsTest;
            if (dt.Columns.Contains(tsModifiedColumnName) && DateTime.TryParse(dt.Rows[0][tsModifiedColumnName].ToString(), out tsTest))
            {
                retVal = tsTest;
            }

            return retVal;
        }

        public static System.Version GetCurrentNEMSISVersion()
        {
            return null;
        }

        public static System.Version GetLatestNEMSISVersion()
        {
            return null;
        }

        /// <summary>
        /// This handlees imports a xml string Codetable data from the mobile server, this sets up new replacement cases and is also run when NEMSIS validation is initially enabled
        /// </summary>
        /// <returns>true if update is successful otherwise returns false</returns>
        private static Boolean ImportNEMSISCodes()
        {
            // Downloads the export data archive and, only if that worked, imports the bundled GNIS
            // city table. Exceptions are logged and give false.
            DateTime updateTime = DateTime.Now;
            try
            {
                if (DownloadAndExtractNEMSISData(System.Reflection.Assembly.GetEntryAssembly().GetName().Version))
                {
                    LoadNemsisDataset("tb_nemsis3_gnis_city.xml");
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(LogType.File).Error("ImportNEMSISCodes", ex);
                return false;
            }
        }

        /// <summary>
        /// This handles getting the download URI, and the process the download and file uncompressing
        /// </summary>
        private static Boolean DownloadAndExtractNEMSISData(System.Version version)
        {
            // Gets a download URL for this program version from the server; an empty URL means
            // false with nothing downloaded.
            ValidateMobileServer();

            string updateUrl = mobileServer.GetMobileExportDataPath(version);
            if (string.IsNullOrEmpty(updateUrl)) { return false; }

            // Always the same file name in the current directory; ExtractZip removes it after
            // unpacking.
            string tempFileName = Path.Combine(Directory.GetCurrentDirectory(), mobileExportDataFileName);
            using (WebClient myWebClient = new WebClient())
            {
                try
                {
                    myWebClient.DownloadFile(new Uri(updateUrl), tempFileName);
                    ExtractZip(tempFileName);
                    return true;
                }
                catch (Exception e)
                {
                    LogManager.GetLogger(LogType.File).Error("DownloadAndExtractNEMSISData", e);
                    return false;
                }
                finally
                {
                    myWebClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Imports the first table from the NEMSIS data assembly's dataset; no table throws.
        /// </summary>
        private static void LoadNemsisDataset(String filename)
        {
            DataSet ds = evteZaNemsisData.evteZaNemsisData.LoadData(filename);

            if (ds.Tables.Count > 0)
            {
                mobileCEDB.ImportLocalDataFromTable(ds.Tables[0]);
            }
            else
            {
                throw new ComConfigurationException("Problem loading " + filename + ". evteZaNemsisData.DLL not found in evteZa Windows program directory. Please verify and replace.");
            }
        }

        /// <summary>
        /// Records the time and 1 or 0 success for this version, which the update-available checks
        /// later compare against.
        /// </summary>
        private static void UpdateMobileExportStatus(DateTime updateTime, Int32 success, System.Version version)
        {
            mobileCEDB.UpdateMobileExportStatus(updateTime, success, version);
        }

        /// <summary>
        /// Writes an appSettings key into the executable's config file, then refreshes the cached
        /// section and reloads the settings object so later reads see the new value.
        /// </summary>
        private static void UpdateSetting(String key, String value)
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            else
            {
                config.AppSettings.Settings[key].Value = value;
            }

            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Properties.Settings.Default.Reload();
        }

        /// <summary>
        /// Opening with FileShare.None fails with an IOException while any other handle is open,
        /// which counts as locked; the stream is closed at once when the open succeeds.
        /// </summary>
        static bool IsFileLocked(System.IO.FileInfo file)
        {
            System.IO.FileStream stream = null;
            try
            {
                stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            }
            catch (System.IO.IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Assembles the chart XML with service settings, data points, logos and hospital history
        /// under /PCR/CONFIG, then transforms it with the mobile print stylesheet. It returns the
        /// transform's text output.
        /// </summary>
        public static string PrintChart(UInt64 prid, IConnectionManager connectionManager)
        {
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();

            // Deletes earlier image files first, so images from another chart cannot be picked up
            // by this print.
            ClearPrintTempFiles();

            DataTable dtSettings = mobileCEDB.GetServiceSettings();
            // Light determine defaults
            PrintSettings settings = new PrintSettings();
            // Everything is enabled first, then exam drawings and burn annotations are turned off
            // where the service setting is "0". This requires at least one service settings row.
            settings.EnableAll();
            if (dtSettings.Rows[0]["PRINT_EXAM_DRAWINGS"].ToString().Equals("0"))
                settings.printExamDrawings = false;
            if (dtSettings.Rows[0]["PRINT_BURN_ANNOTATIONS"].ToString().Equals("0"))
                settings.printBurnAnnotations = false;
            //Get the Chart contents alone
            XmlDocument chart = GetXMLDocument(prid, connectionManager, settings);

            //Append needed credentials

            XmlElement xmlConfig = chart.CreateElement("CONFIG");
            // The program folder path lets the stylesheet locate the image files that
            // WriteImageFiles wrote under print.
            xmlConfig.SetAttribute("PATH", AppDomain.CurrentDomain.BaseDirectory);
            chart.FirstChild.AppendChild(xmlConfig);

            // The XPath uses PCR as the root name, so the chart DataSet must serialize with that
            // element name.
            AppendDataTableToXML(chart.SelectSingleNode("/PCR/CONFIG"), dtSettings);

            //E3185
            AppendDataTableToXML(chart.SelectSingleNode("/PCR/CONFIG"), mobileCEDB.GetDataTable("TB_DATAPOINTS"));

            //e1966 add logo url to report. We'll pass it with the configuration.
            AppendDataTableToXML(chart.SelectSingleNode("/PCR/CONFIG"), mobileCEDB.GetDataTable("SERVICES_LOGO"));
            AppendDataTableToXML(chart.SelectSingleNode("/PCR/CONFIG"), mobileCEDB.GetDataTable("HOSPITAL_NAME_HISTORY"));
            //E-4426: STANDARD CERTIFICATION WORK
            AppendDataTableToXML(chart.SelectSingleNode("/PCR"), GetStandardSignatureConfig(chart));

            // Written only when the LogPrint app setting is "1".
            LogPrint(IndentXML(chart));
            return TransformChart(chart);
        }

        /// <summary>
        /// Loads pcroutput_mobile.xslt from the print folder and applies it with no arguments. Load
        /// or transform failures become ComConfigurationException.
        /// </summary>
        private static string TransformChart(XmlDocument xml)
        {
            var retval = "";
            using (System.IO.StreamReader transform = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "/print/pcroutput_mobile.xslt"))
            {
                var settings = new XmlReaderSettings();
                // DTDs inside the stylesheet are parsed, but with a null XmlResolver no external
                // entity or document is fetched.
                settings.DtdProcessing = DtdProcessing.Parse;
                settings.XmlResolver = null;
                using (var reader = XmlReader.Create(transform, settings))
                {
                    XslCompiledTransform transformer = new XslCompiledTransform();
                    try
                    {
                        transformer.Load(reader);
                        using (StringWriter results = new StringWriter())
                        {
                            transformer.Transform(xml, null, results);
                            retval = results.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        throw new ComConfigurationException("Problem with print designer. " + e.ToString());
                    }
                }
            }
            return retval;
        }
        /// <summary>
        /// Uses the default PrintSettings flags.
        /// </summary>
        public static XmlDocument GetXMLDocument(UInt64 prid, IConnectionManager connectionManager)
        {
            PrintSettings settings = new PrintSettings();
            return GetXMLDocument(prid, connectionManager, settings);
        }

        /// <summary>
        /// Validates and loads the chart, serializes its DataSet into an XmlDocument, then appends
        /// extra tables chosen by the print flags. Image tables get their binaries written to disk
        /// first and carry file paths instead.
        /// </summary>
        public static XmlDocument GetXMLDocument(UInt64 prid, IConnectionManager connectionManager, PrintSettings ps)
        {
            XmlDocument results = new XmlDocument();

            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();

            //E-4719 = Chart validation
            MobileDataSet chart = new MobileDataSet(prid, connectionManager);
            // Runs before reporting is set up, so an invalid chart stops here.
            chart.ValidateChart();  // E4719

            chart.InitializeReporting();

            System.IO.StringWriter chartWriter = new System.IO.StringWriter();
            chart.GetDataSet().WriteXml(chartWriter);
            results.LoadXml(chartWriter.ToString());
            chartWriter.Close();

            // Parent chart rows are tagged with ID="PARENT" so they can be told apart from the
            // chart's own PR_MAIN.
            if (ps.printParent)
            {
                MobileDataSet parentChart = new MobileDataSet(chart.GetParentPRID(), connectionManager);
                parentChart.ValidateChart();
                parentChart.InitializeReporting();
                AppendDataTableToXML(results.FirstChild, parentChart.GetPRMain(), "PARENT");
                parentChart.Dispose();
            }

            if (ps.printBurnAnnotations)
            {
                DataTable dt = chart.LoadTableData("PR_BURNS_ANNOTATION", prid, "R");
                WriteImageFiles(dt);
                AppendDataTableToXML(results.FirstChild, dt);
            }

            // E-4943
            if (ps.printPDFSignatures)
            {
                DataTable dt = chart.LoadTableData("PR_FORMS_CUSTOM_PDF", prid, "R");
                WriteImageFiles(dt);
                AppendDataTableToXML(results.FirstChild, dt);
            }

            //E3185
            if (ps.printExamDrawings)
            {
                DataTable dt = chart.LoadTableData("PR_EXAM_DRAWING", prid, "R");
                WriteImageFiles(dt);
                AppendDataTableToXML(results.FirstChild, dt);
            }

            //E-4426
            if (ps.printStandardSignatures)
            {
                DataTable dtStdSig = chart.LoadTableData("PR_FORM_STANDARD_SIG", prid, "R");
                WriteImageFiles(dtStdSig);
                AppendDataTableToXML(results.FirstChild, dtStdSig);
            }


            //E-3150 - Get first and last from central vitals query.
            if (chart.GetDataSet().Tables.Contains("PR_VITALS"))
            {
                // First and last vitals are added only when the chart has a PR_VITALS table.
                AppendDataTableToXML(results.FirstChild, chart.GetVitalsFirst());
                AppendDataTableToXML(results.FirstChild, chart.GetVitalsLast());
            }

            foreach (DataTable singleTable in chart.GetViewData().Tables)
            {
                // Images in view tables are written only for tables marked WRITEIMAGEDATA, and
                // only when form signatures are to be printed.
                if (singleTable.ExtendedProperties.ContainsKey("WRITEIMAGEDATA") && ps.printFormsSignatures)
                {
                    WriteImageFiles(singleTable);
                }
                AppendDataTableToXML(results.FirstChild, singleTable);
            }

            LogPrint("Before Attr: " + IndentXML(results));
            // Attributes are added after every table is appended, so they can see the complete
            // document.
            chart.AddAttributes(results);
            chart.Dispose();
            return results;
        }

        /// <summary>
        /// E-5618, Make sure all node names are upper-case so they map correctly to xml and xsl 
        /// files.  All LINQ to XML methods are case sensitive according to the node names.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        static private string UpperCaseTags(string xml)
        {
            // Uppercases each tag name, opening or closing, up to the first space, so "<pr_main
            // id='x'>" becomes "<PR_MAIN id='x'>" while attribute names keep their case.
            return Regex.Replace(xml, (@"<[^<> ]+"), m => m.Value.ToUpper(), RegexOptions.Singleline);
        }

        /// <summary>
        /// Serializes the table, uppercases its tags, and moves every row element under
        /// xmlNodeToAppendTo, optionally tagging each with an ID attribute.
        /// </summary>
        private static void AppendDataTableToXML(XmlNode xmlNodeToAppendTo, DataTable newtable, string idAttribute = "")
        {
            // 1. Transform from typed legacy xml string to uppercase.  This make appending to existing xml files
            //    simple with LINQ to XML
            // 2. Convert String Xml to a Xml Node
            // 3. Append passed node object to the node being interrogated.
            XmlElement writeableXml = xmlNodeToAppendTo.OwnerDocument.CreateElement("NewNode");
            StringWriter targetIn = new StringWriter();
            newtable.WriteXml(targetIn);
            // The table's own root element from WriteXml becomes the child of the temporary
            // NewNode element, and its row elements sit one level below.
            writeableXml.InnerXml = UpperCaseTags(targetIn.ToString());

            // XPath matching is case-sensitive and the tags were uppercased, so rows are found
            // only when newtable.TableName is already upper case.
            foreach (XmlNode xmlMain in writeableXml.SelectNodes("/*/" + newtable.TableName.ToString()))
            {
                //Placed ID=USER after PR_MAIN so main user info can be touched later
                //changed to ID=PARENT to not confuse mobilenav.dll
                if (xmlMain != null)
                {
                    if (!string.IsNullOrEmpty(idAttribute))
                    {
                        var xmlAttribute = xmlNodeToAppendTo.OwnerDocument.CreateNode(XmlNodeType.Attribute, "ID", "");
                        xmlAttribute.Value = idAttribute;
                        xmlMain.Attributes.SetNamedItem(xmlAttribute);
                    }
                    // The rows were created by the same document, so AppendChild moves them out of
                    // the temporary element without importing.
                    xmlNodeToAppendTo.AppendChild(xmlMain);
                }
            }
        }


        /// <summary>
        /// Appends a timestamped entry to PrintLog.txt in the current directory, but only when the
        /// LogPrint app setting is exactly "1".
        /// </summary>
        public static void LogPrint(string addlMessage)
        {
            if (System.Configuration.ConfigurationManager.AppSettings["LogPrint"] != null &&
                System.Configuration.ConfigurationManager.AppSettings["LogPrint"] == "1")
            {
                string logEntry = "";

                logEntry = DateTime.Now.ToString() + ": ";

                if (!addlMessage.Equals(""))
                {
                    logEntry += addlMessage + System.Environment.NewLine;
                }

                // Each call opens the file in append mode, writes and closes it, so nothing is
                // held open between calls.
                TextWriter logwriter = TextWriter.Synchronized(new StreamWriter("PrintLog.txt", true));
                logwriter.Write(logEntry);
                logwriter.Close();
                logwriter.Dispose();
            }
        }

        // print data and config xmls
        public static string IndentXML(XmlDocument xmlDoc)
        {
            // Returns the document's content re-serialized with indentation, used only for print
            // logging.
            string retval = "";
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            xmlTextWriter.Formatting = Formatting.Indented;
            xmlDoc.WriteContentTo(xmlTextWriter);
            retval = stringWriter.ToString();
            xmlTextWriter.Close();
            stringWriter.Close();
            return retval;
        }

        //E-4426 functions
        private static System.Data.DataTable GetStandardSignatureConfig(XmlDocument chartXML)
        {
            // Builds a single read-only row for the standard certification section from values
            // already present in the chart XML. Every missing node leaves its field unset rather
            // than failing.
            StandardSigMetaData.STANDARDSIG_READONLYDataTable stdsig = new StandardSigMetaData.STANDARDSIG_READONLYDataTable();

            DataRow standardrow = stdsig.NewRow();
            string name = "";
            // The name becomes "First Last" when both are present, "Last" when only the last name
            // exists, and "First " when only the first name exists.
            if (chartXML.SelectSingleNode("/PCR/PT_MAIN/FNAME") != null)
                name += chartXML.SelectSingleNode("/PCR/PT_MAIN/FNAME").InnerText + " ";
            if (chartXML.SelectSingleNode("/PCR/PT_MAIN/LNAME") != null)
                name += chartXML.SelectSingleNode("/PCR/PT_MAIN/LNAME").InnerText;
            standardrow["PATIENT_NAME"] = name;
            if (chartXML.SelectSingleNode("/PCR/PR_MAIN/DT_ARVREC") != null)
                standardrow["RECEIVING_FAC_DATE"] = chartXML.SelectSingleNode("/PCR/PR_MAIN/DT_ARVREC").InnerText;
            if (chartXML.SelectSingleNode("/PCR/PR_MAIN/DT_DISP") != null)
                standardrow["TRANSPORT_DATE"] = chartXML.SelectSingleNode("/PCR/PR_MAIN/DT_DISP").InnerText;

            // The crew id of the TYPE 4 standard signature row selects that crew member's name and
            // level from V_PR_CREW.
            if (chartXML.SelectSingleNode("/PCR/PR_FORM_STANDARD_SIG[TYPE='4']/CREW") != null)
            {
                string crewid = chartXML.SelectSingleNode("/PCR/PR_FORM_STANDARD_SIG[TYPE='4']/CREW").InnerText;
                if (chartXML.SelectSingleNode("/PCR/V_PR_CREW/CREW_ID[text()='" + crewid + "']/@NAME") != null)   // this is the users ID
                    standardrow["CREW_NAME"] = chartXML.SelectSingleNode("/PCR/V_PR_CREW/CREW_ID[text()='" + crewid + "']/@NAME").InnerText;
                if (chartXML.SelectSingleNode("/PCR/V_PR_CREW[CREW_ID='" + crewid + "']/LEVELNAME") != null)
                    standardrow["CREW_TITLE"] = chartXML.SelectSingleNode("/PCR/V_PR_CREW[CREW_ID='" + crewid + "']/LEVELNAME").InnerText;
            }

            // The facility name is filled only when an ADDR1 node exists for the REC_TYPE 2
            // location.
            if (chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/ADDR1") != null)
                standardrow["RECEIVING_FACILITY_NAME"] = chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/NAME").InnerText;
            // Assembled as "ADDR1, CITY STATE ZIP", with each part added only when its node
            // exists.
            string location = "";
            if (chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/ADDR1") != null)
                location += chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/ADDR1").InnerText + ", ";
            if (chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/CITY") != null)
                location += chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/CITY").InnerText + " ";
            if (chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/STATE") != null)
                location += chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/STATE").InnerText + " ";
            if (chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/ZIP") != null)
                location += chartXML.SelectSingleNode("/PCR/V_LOCATION_REC[REC_TYPE=2]/ZIP").InnerText;
            standardrow["RECEIVING_FACILITY_LOCATION"] = location;
            stdsig.Rows.Add(standardrow);
            return stdsig;
        }
        /// <summary>  Action is to take all the binary fields in the specified table and
        /// place that binary content in files on the disk.  The file names are then
        /// specified in the datatable.  These files are available in the Print directory
        /// and are then read by the xslt.
        /// </summary>
        /// <param name="dt"></param>
        private static void WriteImageFiles(DataTable dt)
        {
            // Writes each row's binary image to a file under print, stores the path in a new path
            // column, and then removes the binary column. pagenum numbers the files across rows so
            // names do not collide.
            int pagenum = 0;
            System.Data.DataColumn binaryColumn = new DataColumn("TEMP");
            //E-3743
            if (dt.TableName == "PR_EXAM_DRAWING")
            {
                List<DataColumn> newcolumns = new List<DataColumn>();
                foreach (DataColumn col in dt.Columns)
                {
                    if (col.ColumnName.Contains("IMAGEDATA_"))
                    {
                        DataColumn newcol = new DataColumn(col.ColumnName + "_IMAGEPATH", System.Type.GetType("System.String"));
                        newcolumns.Add(newcol);
                    }
                }
                foreach (DataColumn newcol in newcolumns)
                {
                    dt.Columns.Add(newcol);
                }
            }
            else
            {
                // Every other table gets a single IMAGEPATH column.
                dt.Columns.Add("IMAGEPATH", System.Type.GetType("System.String"));
            }
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                string filename;
                switch (dt.TableName)
                {
                    case "V_PR_FORMSSIG_SIGS":
                    case "PR_FORM_STANDARD_SIG":
                        // Produces names such as PR_FORM_STANDARD_SIG_SIGNATURE0.gif; the ink data
                        // is converted to GIF before writing.
                        filename = dt.TableName + "_SIGNATURE" + (pagenum++).ToString() + ".gif";
                        filename = WriteImageToFilename(ImageTools.ConvertInkToGIF((byte[])dr["SIGNATURE"]), filename);
                        SwapImageFromColumn(dr, "IMAGEPATH", filename);
                        binaryColumn = dt.Columns["SIGNATURE"];
                        break;
                    case "PR_FORMS_CUSTOM_PDF":
                        // A PDF form image may span pages, so IMAGEPATH receives a comma-separated
                        // list of page files.
                        filename = dt.TableName + pagenum++.ToString() + ".png";
                        filename = SplitImagesIntoPages((byte[])dr["IMAGEDATA"], filename);
                        SwapImageFromColumn(dr, "IMAGEPATH", filename);
                        binaryColumn = dt.Columns["IMAGEDATA"];
                        break;
                    case "PR_EXAM_DRAWING":
                        // Only columns that have a matching _IMAGEPATH column and a non-null value
                        // are written. The path columns themselves have no companion column, so
                        // they are skipped.
                        foreach (DataColumn column in dt.Columns)
                        {
                            string colname = column.ColumnName;
                            if (dt.Columns.Contains(colname + "_IMAGEPATH") && !Convert.IsDBNull(dr[column]))
                            {
                                filename = WriteImageToFilename((byte[])dr[column], dt.TableName + "_" + colname + (pagenum++).ToString() + ".png");
                                SwapImageFromColumn(dr, colname + "_IMAGEPATH", filename);
                            }
                        }
                        // binaryColumn stays TEMP for exam drawings, so their IMAGEDATA_ columns
                        // remain in the table.
                        break;
                    case "PR_BURNS_ANNOTATION":
                        filename = WriteImageToFilename((byte[])dr["IMAGEDATA"], dt.TableName + pagenum++.ToString() + ".png");
                        SwapImageFromColumn(dr, "IMAGEPATH", filename);
                        binaryColumn = dt.Columns["IMAGEDATA"];
                        break;
                    default:
                        break;
                }
            }
            // Removal waits until all rows are processed, because every row reads the binary
            // column inside the loop.
            if (!binaryColumn.ColumnName.Equals("TEMP"))
                dt.Columns.Remove(binaryColumn);
        }

        /// <summary>
        /// Cuts the image into pieces of 1275 by 1650 pixels and saves each as PNG, prefixing the
        /// file name with the page index, e.g. 0PR_FORMS_CUSTOM_PDF0.png. It returns the full paths
        /// joined by commas.
        /// </summary>
        private static string SplitImagesIntoPages(byte[] image, string filename)
        {
            List<String> filenames = new List<string>();
            using (ComboBitmap comboBitmap = new ComboBitmap(image))
            {
                List<Bitmap> pages = comboBitmap.Split(1275, 1650);
                var i = 0;
                foreach (Bitmap page in pages)
                {
                    String newfile = i++.ToString() + filename;
                    using (System.IO.MemoryStream stream = new MemoryStream())
                    {
                        page.Save(stream, ImageFormat.Png);
                        newfile = WriteImageToFilename(stream.GetBuffer(), newfile);
                    }

                    filenames.Add(newfile);
                }
            }
            return String.Join(",", filenames.ToArray());
        }

        /// <summary>
        /// Writes into the print folder under the program directory, replacing any existing file,
        /// and returns the full path.
        /// </summary>
        private static string WriteImageToFilename(byte[] image, String filename)
        {
            //Create a temporary directory and put files there:
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, "print");
            string path = Path.Combine(dirpath, filename);
            WriteToDisk(path, image);
            return path;
        }

        private static void SwapImageFromColumn(DataRow dr, string columnName, string filename)
        {
            dr[columnName] = filename;
        }

        /// <summary>
        /// Deletes all .gif and .png files in print. Directory.GetFiles throws when the print
        /// folder does not exist.
        /// </summary>
        private static void ClearPrintTempFiles()
        {
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, "print");

            foreach (string pattern in new[] { "*.gif", "*.png" })
            {
                foreach (string filePath in Directory.GetFiles(dirpath, pattern))
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s.
        /// </summary>
        private static string EscapeSqlString(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Deletes the local rows that the server listed for this table, leaving the id unquoted
        /// for numeric keys. Each handled delete row is then deleted from dtDeletes, so
        /// DataTable.Select, which returns only current rows, does not return it again.
        /// </summary>
        private static void DeleteRowsSimple(string tablename, string idColumn, DataTable dtDeletes, IConnectionManager connectionManager)
        {
            if (dtDeletes != null)
            {
                foreach (DataRow drDelete in dtDeletes.Select("TABLE_NAME = '" + tablename + "'"))
                {
                    if (!string.IsNullOrEmpty(drDelete["TABLE_ID"].ToString()))
                    {
                        string query = string.Format("DELETE FROM {0} WHERE {1} = {2}", tablename, idColumn, drDelete["TABLE_ID"]);
                        DataAccessHelper.ExecuteNonQuery(connectionManager, query);
                        drDelete.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Same as DeleteRowsSimple but quotes the id for text keys, and it does not skip empty
        /// ids.
        /// </summary>
        private static void DeleteRowsString(string tablename, string idColumn, DataTable dtDeletes, IConnectionManager connectionManager) //E-3187
        {
            if (dtDeletes != null)
            {
                foreach (DataRow drDelete in dtDeletes.Select("TABLE_NAME = '" + tablename + "'"))
                {
                    string query = "DELETE FROM " + tablename + " WHERE " + idColumn + " = '" + EscapeSqlString(drDelete["TABLE_ID"]) + "'";
                    DataAccessHelper.ExecuteNonQuery(connectionManager, query);
                    drDelete.Delete();
                }
            }
        }

        /// <summary>
        /// Removes every row of the table.
        /// </summary>
        private static void ClearDataTable(string tablename, IConnectionManager connectionManager)
        {
            string query = "DELETE from " + tablename + " ";
            DataAccessHelper.ExecuteNonQuery(connectionManager, query);
        }

        /// <summary>
        /// Replaces a row by deleting whatever matches the clause, then inserting a new row built
        /// from the downloaded values. The clause starts with FROM, so it serves as both "DELETE
        /// FROM ..." and "SELECT * FROM ...".
        /// </summary>
        private static void DeleteInsertRows(string fromWhereClause, DataColumnCollection columnList, DataRow rowDownload, IConnectionManager connectionManager)
        {
            string delGet = "DELETE " + fromWhereClause;
            DataAccessHelper.ExecuteNonQuery(connectionManager, delGet); //E-2786

            delGet = "SELECT * " + fromWhereClause;
            // The select returns no rows after the delete; it is used only to get the table's
            // schema for the adapter.
            using (DbDataAdapter da = connectionManager.CreateDataAdapter(delGet, connectionManager))
            {
                // The builder is not referenced again, but creating it attaches it to the adapter,
                // so da.Update gets an INSERT command generated for the new row.
                var cb = connectionManager.CreateCommandBuilder(da);
                DataSet ds = new DataSet();
                da.Fill(ds);
                DataTable dtUpdate = ds.Tables[0];
                DataRow rowUpdate = dtUpdate.NewRow();
                foreach (DataColumn column in columnList)
                {
                    // TS_MODIFIED is left unset, so the local column keeps whatever the table
                    // supplies on insert.
                    if (column.ColumnName != "TS_MODIFIED")   //drop only TS_MODIFIED from the database
                    {
                        try
                        {
                            if (!rowDownload.Table.Columns.Contains(column.ColumnName))
                                rowUpdate[column.ColumnName] = System.DBNull.Value;
                            else
                                rowUpdate[column.ColumnName] = rowDownload[column.ColumnName];
                        }
                        catch (Exception ex)
                        {
                            LogManager.GetLogger(LogType.DbFile).Warn("Error populating table:" + rowDownload.Table?.TableName + " column:" + column?.ColumnName, ex);
                        }
                    }
                }
                dtUpdate.Rows.Add(rowUpdate);
                da.Update(ds);
                ds.Dispose();
            }
        }

        /// <summary>
        /// Updates only an existing row: the filled result is filtered again with selectStatement,
        /// and no match means da.Update has nothing to write. TS_MODIFIED and PT_MERGE_ID are never
        /// overwritten.
        /// </summary>
        private static void UpdateRows(string sql, string selectStatement, DataColumnCollection columnList, DataRow rowDownload, IConnectionManager connectionManager)
        {
            using (DbDataAdapter da = connectionManager.CreateDataAdapter(sql, connectionManager))
            {
                var cb = connectionManager.CreateCommandBuilder(da);
                DataSet ds = new DataSet();
                da.Fill(ds);
                // Only the first matching row is changed.
                DataRow rowUpdate = ds.Tables[0].Select(selectStatement).FirstOrDefault();
                if (rowUpdate != null)
                {
                    foreach (DataColumn column in columnList)
                    {
                        if (column.ColumnName != "TS_MODIFIED" && column.ColumnName != "PT_MERGE_ID") //E5646
                        {
                            try
                            {
                                if (!rowDownload.Table.Columns.Contains(column.ColumnName))
                                    rowUpdate[column.ColumnName] = System.DBNull.Value;
                                else
                                    rowUpdate[column.ColumnName] = rowDownload[column.ColumnName];
                            }
                            catch (Exception ex)
                            {
                                LogManager.GetLogger(LogType.DbFile).Warn("Error populating table:" + rowDownload.Table?.TableName + " column:" + column?.ColumnName, ex);
                            }
                        }
                    }
                }
                da.Update(ds);
                ds.Dispose();
            }
        }

        //E-4307 - This inserts rows one at a time
        private static void InsertRows(String sql, DataTable dtDownload, IConnectionManager connectionManager)
        {
            // Bulk copy of all downloaded rows into the table that the select fills, in one
            // adapter update.
            using (DbDataAdapter da = connectionManager.CreateDataAdapter(sql, connectionManager))
            {
                var cb = connectionManager.CreateCommandBuilder(da);
                DataSet ds = new DataSet();
                da.Fill(ds);
                DataTable dtTable = ds.Tables[0];
                foreach (DataRow row in dtDownload.Rows)
                {
                    // ImportRow copies both values and row state, so rows must be in the Added
                    // state to become INSERTs.
                    dtTable.ImportRow(row);
                }
                da.Update(ds);
                ds.Dispose();
            }
        }

        /// <summary>
        /// Updates the first row the select returns, or inserts a new row when it returns none.
        /// Columns whose names contain TS_MODIFIED or SQL_USERS_ID are never written; other columns
        /// missing from the download are set to DBNull.
        /// </summary>
        private static void UpdateOrInsertRows(string sql, DataColumnCollection columnList, DataRow rowDownload,
            IConnectionManager connectionManager)
        {
            using (DbDataAdapter da = connectionManager.CreateDataAdapter(sql, connectionManager))
            {
                var cb = connectionManager.CreateCommandBuilder(da);
                DataSet ds = new DataSet();
                da.Fill(ds);
                DataRow rowUpdate;
                if (ds.Tables[0].Rows.Count == 0)
                {
                    rowUpdate = ds.Tables[0].NewRow();
                }
                else
                {
                    rowUpdate = ds.Tables[0].Rows[0];
                }

                foreach (DataColumn column in columnList)
                {
                    try
                    {
                        // The check uses Contains, so any column name that includes one of these
                        // strings, such as TS_MODIFIED_BY, is skipped too.
                        if (column.ColumnName.ToUpper().Contains("TS_MODIFIED") || column.ColumnName.ToUpper().Contains("SQL_USERS_ID"))
                        {
                            continue;
                        }

                        if (!rowDownload.Table.Columns.Contains(column.ColumnName))
                        {
                            rowUpdate[column.ColumnName] = System.DBNull.Value;
                        }
                        else if (rowUpdate.Table.Columns.Contains(column.ColumnName))
                        {
                            rowUpdate[column.ColumnName] = rowDownload[column.ColumnName];
                        }
                        else
                        {
                            // A column that the local table lacks is only logged, and the rest of
                            // the row is still written.
                            LogManager.GetLogger(LogType.DbFile).Info("Error populating table:" + rowUpdate.Table?.TableName + " is missing column:" + column.ColumnName + ", operation will continue as expected.");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetLogger(LogType.DbFile).Warn("Error populating table:" + rowDownload.Table?.TableName + " column:" + column?.ColumnName, ex);
                    }
                }

                // The new row joins the table only after its fields are filled, because NewRow
                // does not add it.
                if (ds.Tables[0].Rows.Count == 0)
                {
                    ds.Tables[0].Rows.Add(rowUpdate);
                }

                da.Update(ds);
                ds.Dispose();
            }
        }

        /// <summary>
        /// Each output is rewritten only when its marker is missing: print/complete.xsl, the
        /// refDocs folder, and templatecomplete.xsl in the program folder.
        /// </summary>
        private static bool VerifyDocuments()
        {
            if (!FileExists("print", "complete.xsl"))
            {
                WritePrintDocuments(connectionManager);         //Load Print Documents
            }
            if (!DirectoryExists("refDocs"))
                DownloadDocuments(connectionManager);              //Setup refDocs Directory
            if (!FileExists("", "templatecomplete.xsl"))
                WriteTemplates(connectionManager);                  //Load PrintNav Templates
            return true;
        }

        /// <summary>
        /// Applies the incremental code-table update XML. TB_TB is handled first, then each
        /// remaining table with its own key and strategy, and the server's delete list last. A
        /// failure on one table is logged and the next table continues; a failure outside that loop
        /// throws with the table, the SQL and the XML.
        /// </summary>
        private static bool UpdateCodeTables(string xml, IConnectionManager connectionManager)
        {
            DataSet updates = new DataSet();
            DataTable dtDeletes = null;
            bool retval = false;

            string query = null;
            string table = "";
            // Open the database at this level, do not open the connection inside the function, all nested functions should reuse this connection object. 
            using (DbConnection connection = connectionManager.GetOpenConnection())
            {
                try
                {
                    updates = LoadTableResults(xml);
                    // The server's list of deleted rows across all tables, used by the per-table
                    // deletes and by the final pass.
                    dtDeletes = updates.Tables["TB_TB_CODETABLE_DELETES"];
                    //Update Progress Bar...
                    DBCreationProgress = 1;
                    // Each table gets an equal share of 100; with 5 tables the bar moves 20 per
                    // table from a start of 1.
                    double progressIncrement = ((1.00 / updates.Tables.Count) * 100.00);
                    OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Loading Updates...");

                    // Process the TB_TB table first.  This is the table with child references
                    if (updates.Tables.Contains("TB_TB"))
                    {
                        DeleteRowsSimple("TB_TB", "ID", dtDeletes, connectionManager);
                        foreach (DataRow row in updates.Tables["TB_TB"].Rows)
                        {
                            // TB_TB rows are matched by ABBR. The table is removed afterwards so
                            // the loop below does not process it a second time.
                            query = "SELECT * FROM TB_TB where abbr = '" + EscapeSqlString(row["ABBR"]) + "'";
                            UpdateOrInsertRows(query, updates.Tables["TB_TB"].Columns, row, connectionManager);
                        }
                        updates.Tables.Remove("TB_TB");
                    }

                    // Process the remaining tables.
                    foreach (DataTable updateTable in updates.Tables)
                    {
                        try
                        {
                            table = updateTable.TableName;
                            LogMemory(table + ": ");
                            DataColumnCollection columnList;
                            //plug memory leak with new datasets
                            long currentMem = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
                            // Forces a collection when the working set exceeds 700,000,000 bytes,
                            // before the next table's data is loaded.
                            if (currentMem.CompareTo(Convert.ToInt64("700000000")) > 0)
                            {
                                System.GC.Collect();
                            }
                            // Logs the XML of the entire update DataSet, not just this table, once
                            // for every table.
                            LogManager.GetLogger(LogType.Local).Info("Updating table: " + updateTable?.TableName + " is importing: " + updateTable?.DataSet?.GetXml());
                            // Columns come from the local table, so incoming columns the device
                            // lacks are ignored, and device columns missing from the download are
                            // set to DBNull.
                            columnList = mobileCEDB.GetColumnsFromLocalTable(table);
                            DBCreationProgress += progressIncrement;
                            OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Loading Updates");

                            switch (updateTable.TableName)
                            {
                                // Each updated viewer row also downloads its document files into
                                // refDocs.
                                case "TB_PDADOCVIEWER":
                                    DeleteRowsSimple(updateTable.TableName, "ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " WHERE ID = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                        DownloadDocuments(connectionManager, Convert.ToInt32(row["ID"]));  //Download Document
                                    }
                                    break;
                                // Each template row is also written to Template as NAME.xml.
                                case "TB_MDC_TEMPLATES":
                                    DeleteRowsSimple(updateTable.TableName, "ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " WHERE ID = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                        String filename = row["NAME"].ToString() + ".xml";
                                        WriteLocalTextDocument(row["CONTENTS"].ToString(), "Template", filename);
                                    }
                                    break;
                                case "TB_XSL":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        // DataTable.ToString returns the table name here, so the
                                        // query reads SELECT * FROM TB_XSL.
                                        query = "SELECT * FROM " + updateTable + " WHERE ID = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                        String filename = row["NAME"].ToString();
                                        WriteLocalTextDocument(row["CONTENTS"].ToString(), "print", filename);
                                    }
                                    break;
                                // USERS_EXPORT rows are keyed by both user id and state.
                                case "USERS_EXPORT":                            //E-4307
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM USERS_EXPORT WHERE USER_ID = " + row["USER_ID"].ToString() + " AND STATE = '" + EscapeSqlString(row["STATE"]) + "' ";
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                // SERVICE_MDT_CONFIG and SERVICES rows are only updated, never
                                // inserted.
                                case "SERVICE_MDT_CONFIG":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM service_mdt_config WHERE service_id = " + row["SERVICE_ID"].ToString();
                                        UpdateRows(query, "SERVICE_ID = " + row["SERVICE_ID"].ToString(), columnList, row, connectionManager);
                                    }
                                    break;
                                case "SERVICES":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM SERVICES WHERE SERVICE_ID = " + row["SERVICE_ID"].ToString();
                                        UpdateRows(query, "SERVICE_ID = " + row["SERVICE_ID"].ToString(), columnList, row, connectionManager);
                                    }
                                    break;
                                // Builds the list of incoming user ids, e.g. rows 5 and 9 give
                                // "5,9,", trimmed to "5,9". Users not in the list are then deleted
                                // before the upserts.
                                case "USERS":
                                    query = null;
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query += row["USER_ID"].ToString() + ",";
                                    }
                                    query = query.Remove(query.Length - 1, 1);
                                    query = "delete from users where user_id not in (" + query + ")";
                                    DataAccessHelper.ExecuteNonQuery(connectionManager, query);
                                    //e-4454
                                    if (columnList.Contains("LOGIN_DATE"))
                                        columnList.Remove("LOGIN_DATE");
                                    if (columnList.Contains("LOGOUT_DATE"))
                                        columnList.Remove("LOGOUT_DATE");
                                    DataColumn[] columns = new DataColumn[columnList.Count];
                                    columnList.CopyTo(columns, 0);

                                    string[] columnNames = columns.Select(x => x.ColumnName).ToArray();
                                    string columnsForQuery = string.Join(",", columnNames);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        // Runs a select statement on the base users table instead to the view. This is because the view has security/service restrictions built into it. #13354 as an example.
                                        query = String.Format("select {0} from users where user_id = {1}", columnsForQuery, row["user_id"]);
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "CMDFAC":
                                case "PR_DEFAULTS":
                                case "TB_DATAPOINTS":
                                    // These three tables are keyed by CMDFAC_ID and only updated,
                                    // never inserted.
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " WHERE CMDFAC_ID = " + row["CMDFAC_ID"].ToString();
                                        UpdateRows(query, "CMDFAC_ID = " + row["CMDFAC_ID"].ToString(), columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_MEDS_CMDFAC":
                                    // Medicines not present in the download are deleted from
                                    // TB_MEDS, and the downloaded rows are upserted into TB_MEDS
                                    // by id.
                                    query = null;
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query += row["id"].ToString() + ",";
                                    }
                                    query = query.Remove(query.Length - 1, 1);
                                    using (DbCommand dbCommand = connectionManager.CreateCommand(connection))
                                    {
                                        dbCommand.CommandText = "DELETE FROM TB_MEDS WHERE id NOT in (" + query + ")";
                                        dbCommand.ExecuteNonQuery();
                                    }
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * from TB_MEDS WHERE id = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SEC_ROLE_PRIV":
                                    // Role privileges and role users are replaced row by row using
                                    // their two-part keys.
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "FROM " + updateTable.TableName + " WHERE ROLE_ID = " + row["ROLE_ID"].ToString() + " AND PRIV_ID = " + row["PRIV_ID"].ToString();
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SEC_ROLE_USER":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "FROM " + updateTable.TableName + " WHERE ROLE_ID = " + row["ROLE_ID"].ToString() + " AND USER_ID = " + row["USER_ID"].ToString();
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SERVICES_MODULES":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "FROM " + updateTable.TableName + " WHERE MODULE_ID = " + row["MODULE_ID"].ToString();
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SERVICE_USER":
                                    // Server-side deletes are applied first, then each user's row
                                    // is replaced.
                                    DeleteRowsSimple(updateTable.TableName, "USER_ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "FROM " + updateTable.TableName + " WHERE USER_ID = " + row["USER_ID"].ToString();
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SEC_ROLE":
                                    DeleteRowsSimple(updateTable.TableName, "ROLE_ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = " FROM " + updateTable.TableName + " WHERE ROLE_ID = " + row["ROLE_ID"].ToString();
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_PRHOSPITALS":
                                    // Hospitals are matched on both HOSP_ID and REFREC.
                                    DeleteRowsSimple(updateTable.TableName, "HOSP_ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " where hosp_id = " + row["HOSP_ID"].ToString()
                                            + " and refrec = " + row["REFREC"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SERVICE_MDT_EKGIMPORT_EVENTS":
                                    DeleteRowsSimple(updateTable.TableName, "EVENT_TYPE", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " where EVENT_TYPE = " + row["EVENT_TYPE"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SERVICE_MDT_EKGIMPORT_REPORTS":
                                    DeleteRowsSimple(updateTable.TableName, "REPORT_TYPE", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " where REPORT_TYPE = " + row["REPORT_TYPE"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_PRSTYLET_USED":
                                case "TB_PRLARYNGOSCOPE_BLADE":
                                case "TB_PRCUFF_FILL":
                                case "TB_PRCITY":
                                    DeleteRowsSimple(updateTable.TableName, "ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * FROM " + updateTable.TableName + " where ID = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "HOSPITAL_STATE_EXPORT":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = " FROM " + updateTable.TableName + " WHERE HOSP_ID = " + row["HOSP_ID"].ToString() + " AND STATE = '" + EscapeSqlString(row["STATE"]) + "'";
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "SERVICE_MDT_FILTER_AGENCY":
                                    // HOSP_METHOD and EMS_METHOD each pick how the HOSPITAL and
                                    // EMS lists are trimmed: 1 or any unknown value keeps entries
                                    // found in TB_PRHOSPITALS or TB_PREMS, 2 keeps the listed
                                    // states, and 3 keeps the listed counties.
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        //Hospitals
                                        switch (row["HOSP_METHOD"].ToString())
                                        {
                                            case "1":
                                                query = "DELETE FROM HOSPITAL WHERE HOSP_ID NOT IN (SELECT HOSP_ID FROM TB_PRHOSPITALS)";
                                                break;
                                            case "2":
                                                query = "DELETE FROM HOSPITAL WHERE STATE NOT IN ";
                                                query += getStateSQL(row["HOSP_LIST"].ToString());
                                                break;
                                            case "3":
                                                // The county list is placed into the SQL exactly as
                                                // received.
                                                query = "DELETE FROM HOSPITAL WHERE COUNTY NOT IN (" + row["HOSP_LIST"] + ")";
                                                break;
                                            default:
                                                query = "DELETE FROM HOSPITAL WHERE HOSP_ID NOT IN (SELECT HOSP_ID FROM TB_PRHOSPITALS)";
                                                break;
                                        }
                                        DataAccessHelper.ExecuteNonQuery(connectionManager, query);

                                        //EMS Agency
                                        switch (row["EMS_METHOD"].ToString())
                                        {
                                            case "1":
                                                query = "DELETE FROM EMS WHERE ID NOT IN (SELECT ID FROM TB_PREMS)";
                                                break;
                                            case "2":
                                                query = "DELETE FROM EMS WHERE STATE NOT IN ";
                                                query += getStateSQL(row["EMS_LIST"].ToString());
                                                break;
                                            case "3":
                                                query = "DELETE FROM EMS WHERE COUNTY NOT IN (" + row["EMS_LIST"] + ")";
                                                break;
                                            default:
                                                query = "DELETE FROM EMS WHERE ID NOT IN (SELECT ID FROM TB_PREMS)";
                                                break;
                                        }
                                        DataAccessHelper.ExecuteNonQuery(connectionManager, query);
                                    }
                                    break;
                                case "TB_PRPROCEDURE_ACTION":
                                case "TB_PRPROCEDURE":
                                case "TB_PRBROSELOW":
                                case "TB_PRMVI_POSITION":
                                    // These tables have text ids, so deletes and matches use
                                    // quoted values.
                                    DeleteRowsString(updateTable.TableName, "ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "FROM " + updateTable.TableName + " WHERE ID = '" + EscapeSqlString(row["ID"]) + "'";
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_ZONES_MILEAGE":
                                    DeleteRowsSimple(updateTable.TableName, "ZONE_ID", dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "FROM " + updateTable.TableName + " WHERE ZONE_ID = " + row["ZONE_ID"].ToString();
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_PRFORMS_CUSTOM":
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        // Custom forms are replaced with the incoming table's own
                                        // columns, not the local column list; a column the local
                                        // table lacks is logged and skipped.
                                        query = string.Format("DELETE FROM {0} WHERE ID = {1}", updateTable.TableName, row["ID"]);
                                        DataAccessHelper.ExecuteNonQuery(connectionManager, query);

                                        query = string.Format("SELECT * FROM {0} WHERE ID = {1}", updateTable.TableName, row["ID"]);
                                        using (DbDataAdapter da = connectionManager.CreateDataAdapter(query, connectionManager))
                                        {
                                            var cb = connectionManager.CreateCommandBuilder(da);
                                            DataSet ds = new DataSet();
                                            da.Fill(ds);
                                            DataTable dtUpdate = ds.Tables[0];
                                            DataRow rowUpdate = dtUpdate.NewRow();
                                            foreach (DataColumn column in updateTable.Columns)
                                            {
                                                if (column.ColumnName != "TS_MODIFIED")   //drop only TS_MODIFIED from the database
                                                {
                                                    try
                                                    {
                                                        rowUpdate[column.ColumnName] = row[column.ColumnName];
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        LogManager.GetLogger(LogType.Local).Warn($"Table: {dtUpdate?.TableName} is missing column {column?.ColumnName}", e);
                                                    }
                                                }
                                            }
                                            dtUpdate.Rows.Add(rowUpdate);
                                            da.Update(ds);
                                        }
                                    }
                                    break;
                                // TB_NHTSA_CREWLEVEL and TB_PRSEX updates are ignored on the
                                // device.
                                case "TB_NHTSA_CREWLEVEL":
                                    break;
                                case "TB_PRSEX":
                                    break;
                                case "TB_PRCATEGORY":                       //E-5645
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * from tb_prcategory WHERE id = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_PROUTCOME":                       //E-5645
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = "SELECT * from tb_proutcome WHERE id = " + row["ID"].ToString();
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "V_NEMSIS3_STATE_ELEMENTS":     // E5778
                                    // this is stupid refdata stuff... this is a bad way to do this. Everything should come down as CE segregated
                                    ClearDataTable(table, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        query = string.Format("select * from v_nemsis3_state_elements where VERSION = '{0}' and ELEMENTNUMBER = '{1}' and DATASET = '{2}' ", EscapeSqlString(row["VERSION"]), EscapeSqlString(row["ELEMENTNUMBER"]), EscapeSqlString(row["DATASET"]));
                                        UpdateOrInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                                case "TB_NEMSIS3_META_REPORT_COLUMNS":      // E5778
                                                                            // this is stupid refdata stuff... this is a bad way to do this. Everything should come down as CE segregated
                                    ClearDataTable(table, connectionManager);
                                    query = "select * from TB_NEMSIS3_META_REPORT_COLUMNS";
                                    InsertRows(query, updateTable, connectionManager);
                                    break;
                                default:
                                    // The delete list is handled in the final pass below, not as a
                                    // normal table.
                                    if (updateTable.TableName == "TB_TB_CODETABLE_DELETES")
                                        break;          //We process below.
                                    string primaryKeyName = "ID";
                                    // The key column comes from the local database, falling back
                                    // to ID when none is defined.
                                    primaryKeyName = mobileCEDB.GetIdColumn(updateTable.TableName);
                                    if (string.IsNullOrEmpty(primaryKeyName))
                                        primaryKeyName = "ID";
                                    DeleteRowsSimple(updateTable.TableName, primaryKeyName, dtDeletes, connectionManager);
                                    foreach (DataRow row in updateTable.Rows)
                                    {
                                        // The key is always quoted, which works for both text and
                                        // numeric columns in SQLite.
                                        query = string.Format(" FROM {0} WHERE {1} = '{2}'", updateTable.TableName, primaryKeyName, EscapeSqlString(row[primaryKeyName]));
                                        LogMemory(table + string.Format("-Row {0}:", row[primaryKeyName]));
                                        DeleteInsertRows(query, columnList, row, connectionManager);
                                    }
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // The error is logged and processing moves to the next table.
                            LogManager.GetLogger(LogType.Local).Error("Error on " + updateTable?.TableName + ": " + e.Message);
                        }
                    }

                    // Now we need to process the updates table.
                    if (dtDeletes != null && dtDeletes.Rows.Count > 0)
                    {
                        //Need a table with relationships
                        DataTable dtTB = new DataTable("TB_TB");
                        // TB_TB provides each table's primary key field for getDeleteSQL's default
                        // case.
                        using (DbDataAdapter da = connectionManager.CreateDataAdapter("SELECT * FROM TB_TB", connectionManager))
                            da.Fill(dtTB);
                        foreach (DataRow drDelete in dtDeletes.Rows)
                        {
                            table = drDelete["TABLE_NAME"].ToString();
                            // Rows for TB_MDT_DATABASE_POPULATE are never deleted through this
                            // path.
                            if (!table.Equals("TB_MDT_DATABASE_POPULATE"))
                            {
                                string tableID2 = "";
                                // TABLE_ID2 is read only when the column exists and holds a value;
                                // it carries the second half of a two-part key.
                                if ((dtDeletes.Columns["TABLE_ID2"] != null) && !Convert.IsDBNull(drDelete["TABLE_ID2"]))
                                    tableID2 = drDelete["TABLE_ID2"].ToString();
                                query = getDeleteSQL(dtTB, table, drDelete["TABLE_ID"].ToString(), tableID2);
                                // getDeleteSQL returns null for tables that must not be deleted
                                // here, and those rows are skipped.
                                if (!string.IsNullOrEmpty(query))
                                {
                                    DataAccessHelper.ExecuteNonQuery(connectionManager, query);
                                }
                            }
                        }
                    }
                    retval = true;
                }
                catch (Exception e)
                {
                    retval = false;
                    LogManager.GetLogger(LogType.Local).Error("UpdateCodeTables Error: " + e.ToString());
                    // The message includes the whole update XML, so it can be very large.
                    throw new ComConfigurationException(e.ToString() + " - Current Table: " + table + " SQL: " + query + "Update XML: " + xml);
                }
            }

            return retval;
        }

        /// <summary>
        /// Turns a state list into a SQL IN list: "IN" gives ('IN') and "IN,KY,OH" gives ('IN',
        /// 'KY', 'OH'), with quotes doubled in each part.
        /// </summary>
        private static String getStateSQL(String statelist)
        {
            String returnValue = null;

            if (statelist.Length <= 2)  //only one state passed like 'IN'
            {
                returnValue = "('" + EscapeSqlString(statelist) + "')";
            }
            else //list of states passed like "IN,KY,OH"
            {
                String[] SqlParts = statelist.Split(',');
                returnValue = "(";
                for (Int32 i = 0; i < SqlParts.Length; i++)
                {
                    returnValue += "'" + EscapeSqlString(SqlParts[i]) + "'";
                    if (i != SqlParts.Length - 1) { returnValue += ", "; }
                }
                returnValue += ")";
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the DELETE for one entry of the server's delete list, or null when the table is
        /// handled elsewhere or needs a second key that is missing.
        /// </summary>
        private static String getDeleteSQL(DataTable tbtb, String TableName, String TableID, String TableID2 = "")
        {
            String returnValue = null;
            switch (TableName)
            {
                case "SERVICE_MDT_EKGIMPORT_REPORTS":
                    returnValue = "DELETE FROM " + TableName + " WHERE REPORT_TYPE = " + TableID;
                    break;
                case "SERVICE_MDT_EKGIMPORT_EVENTS":
                    returnValue = "DELETE FROM " + TableName + " WHERE EVENT_TYPE = " + TableID;
                    break;
                case "TB_MEDS_CMDFAC":
                    // A TB_MEDS_CMDFAC entry deletes from TB_MEDS, matching how the update branch
                    // stores those rows.
                    returnValue = "DELETE FROM tb_meds WHERE id = " + TableID;
                    break;
                case "SEC_ROLE_PRIV":
                    if (!String.IsNullOrEmpty(TableID2))
                        returnValue = "DELETE FROM " + TableName + " WHERE ROLE_ID = " + TableID + " and PRIV_ID = " + TableID2;
                    break;
                case "SEC_ROLE_USER":
                    if (!String.IsNullOrEmpty(TableID2))
                        returnValue = "DELETE FROM " + TableName + " WHERE ROLE_ID = " + TableID + " AND USER_ID = " + TableID2;
                    break;
                case "SERVICE_USER":
                    returnValue = "DELETE FROM " + TableName + " WHERE USER_ID = " + TableID;
                    break;
                case "TB_PRHOSPITALS":
                    if (!String.IsNullOrEmpty(TableID2))
                        returnValue = "DELETE FROM " + TableName + " WHERE HOSP_ID = " + TableID + " AND REFREC = " + TableID2;
                    else
                        returnValue = "DELETE FROM " + TableName + " WHERE HOSP_ID = " + TableID;
                    break;
                case "TB_USER_EXPORT_TYPES":
                    //Do not delete from this table.
                    break;
                case "SERVICE_MDT_FILTER_AGENCY":
                    //We process these at the server level.
                    break;
                case "TB_ZONES_MILEAGE":
                    //we process this at the download level.
                    break;
                default:
                    tbtb.CaseSensitive = false;
                    // The lookup ignores case because CaseSensitive is false, and it uses the
                    // PK_FIELD of the first TB_TB row whose ABBR matches.
                    string primaryKeyName = tbtb.Select("ABBR = '" + TableName + "'")[0]["PK_FIELD"].ToString();
                    if (Convert.IsDBNull(primaryKeyName) || primaryKeyName.Trim().Equals(""))
                        primaryKeyName = "ID";
                    returnValue = string.Format("DELETE FROM {0} WHERE {1} = {2}", TableName, primaryKeyName, TableID);
                    break;
            }

            return returnValue;
        }
        public static void UploadChart(int localprid, IConnectionManager connectionManager)
        {
            // The int is converted through its text, so a negative prid throws OverflowException.
            UploadChart(Convert.ToUInt64(localprid.ToString()), connectionManager);
        }

        /// <summary>
        /// Checks the service id and that the MTOM endpoint opens before touching the local
        /// database. A chart that does not exist locally is skipped with a log entry rather than an
        /// error.
        /// </summary>
        public static void UploadChart(UInt64 localprid, IConnectionManager connectionManager)
        {
            if (m_currentServiceID < 1)
            {
                throw new ComAuthenticationException("Service ID has not been set.");
            }
            try
            {
                TestConnectionAvailable("MTOMBasedMobileComm");
            }
            catch (Exception e)
            {
                throw new ComCommunicationsException("Please verify network settings. Cannot connect to evteZa Windows Server for binary uploads." + e.Message);
            }
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            if (mobileCEDB.ChartExists(localprid))
            {
                ProcessUploadChart(localprid, connectionManager);
            }
            else
            {
                LogManager.GetLogger(LogType.DbFile).Info($"Local chart # {localprid} was not found and the upload has been skipped.");
            }

        }

        /// <summary>
        /// Opens and closes a throwaway client on the given endpoint; any failure aborts the client
        /// and propagates to the caller.
        /// </summary>
        private static void TestConnectionAvailable(string endpointConfigurationName)
        {
            MobileServiceClient MSC = new MobileServiceClient(endpointConfigurationName);  // create disposable connection
            try
            {
                MSC.Open();
                MSC.Close();
            }
            catch (Exception e)
            {
                MSC.Abort();
                throw e;
            }
        }

        /// <summary>
        /// This method will process the upload of the passed chart from the local database.
        /// </summary>
        /// <param name="localprid">chart to be processed for upload</param>
        private static void ProcessUploadChart(UInt64 localprid, IConnectionManager connectionManager)
        {

            // Uploads one chart in two phases: the chart rows over the XML endpoint, then image
            // tables after the shared client is switched to the MTOM endpoint. An error from
            // either phase, or the text returned by FinalizeUpload64, ends as a
            // ComCommunicationsException.
            String errorMsg = "";
            try
            {
                mobileServer = new MobileServiceClient("XMLBasedMobileComm");
                mobileServer.Open(); // make sure that the mobile server doesn't fault while getting udpated.
                UploadHandler uploadHandler = new UploadHandler(localprid, connectionManager);
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                // UploadComplete is called back from the worker threads when each upload ends.
                UploadWorkerThread uThread = new UploadWorkerThread(uploadHandler, machineId, UploadComplete);

                //Speedtest, process this first before uploading.
                SetUploadSpeed(mobileServer, uploadHandler);
                // Runs after the speed test, because the handler uses the speed estimate when it
                // shows progress.
                UploadBasicChartData(uThread, connectionManager);
                mobileServer.Close();
                // The image thread calls methods on the shared mobileServer, so the switch to the
                // MTOM client must happen before UploadBinaryChartData.
                mobileServer = new MobileServiceClient("MTOMBasedMobileComm");  // restart the MSC to go into MTOM mode
                mobileServer.Open();
                UploadBinaryChartData(uThread);
                // If the chart or any image failed, FinalizeUpload64 is not called and the stored
                // error is thrown.
                if (!uThread.GetUploadError().Equals(""))
                    errorMsg = uThread.GetUploadError();
                else
                {
                    // FinalizeUpload64 returns error text; an empty string means the upload was
                    // finalized.
                    errorMsg = mobileServer.FinalizeUpload64(mobileCEDB.GetServiceID(), uploadHandler.webPRID);
                }
                mobileServer.Close();
                uploadHandler.Dispose();
            }
            catch (TimeoutException te)
            {
                errorMsg = "Upload timed-out, possibly the internet connection was lost. Please check on-line to see if chart completed uploading before connection was lost. " + System.Environment.NewLine + System.Environment.NewLine + te.Message;
                mobileServer.Abort();
            }
            catch (Exception exUpload)
            {
                errorMsg = "Problem with local upload: " + exUpload.Message;
                mobileServer.Abort();
            }

            if (!errorMsg.Equals(""))
            {
                throw new ComCommunicationsException(errorMsg);
            }
        }

        /// <summary>
        /// Times the round trip of a 262,144-character packet and gives the measured speed to the
        /// handler for its progress estimates.
        /// </summary>
        private static void SetUploadSpeed(MobileServiceClient mobileServer, UploadHandler uploadHandler)
        {
            OnChartUploadProgress(0, "Calculating Upload Speed.");
            double speed = mobileServer.SpeedTest(GetDummyPacket(262144));
            uploadHandler.SetSpeedEstimate(speed);
        }

        /// <summary>
        /// Fixes up and checks the chart DataSet, then uploads it on a worker thread while this
        /// thread runs the progress bar. It returns after the worker finishes.
        /// </summary>
        private static void UploadBasicChartData(UploadWorkerThread uThread, IConnectionManager connectionManager)
        {
            Thread newThread = null;
            // This caches the DataSet on the worker, which DoUpload reads, so it must happen
            // before the thread starts.
            DataSet chartDataSet = uThread.GetChartDataSet();
            FixDatasetBeforeUpload(chartDataSet, connectionManager);
            // Runs after the fix-up, which fills an empty PARENT_PRID with the chart's own PRID,
            // so a standalone chart passes.
            if (!VerifyUploadAllowed(chartDataSet, connectionManager))
            {
                string parentPRID = chartDataSet.Tables["PR_MAIN"].Rows[0]["PARENT_PRID"].ToString();
                //E-4989: Verify parent chart is uploaded first before allowing patient chart upload.
                throw new ComAuthenticationException("You must upload the primary chart (" + parentPRID + ") before uploading the associated patient chart.");
            }
            newThread = new Thread(uThread.DoUpload);
            LogManager.GetLogger(LogType.DbFile).Info("Starting Upload Thread");
            newThread.Start();
            // The progress bar blocks this thread until the worker ends; when an error is already
            // set, the thread is not joined.
            if (uThread.GetUploadError().Equals(""))
            {
                uThread.RunProgressBar(3000, "Chart"); //Progress bar - loading chart.
                newThread.Join();
            }
        }

        /// <summary>
        /// Uploads image tables one after another until none remain or an error is recorded.
        /// </summary>
        private static void UploadBinaryChartData(UploadWorkerThread uThread)
        {
            if (uThread.GetUploadError().Equals(""))
            {
                bool nextImage = uThread.NextImageFound();
                while (nextImage && uThread.GetUploadError().Equals("")) //If another table is found
                {
                    StartImageTableUpload(uThread);
                    nextImage = uThread.NextImageFound();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread when an upload ends, whether or not it succeeded. It marks the
        /// handler complete at 100 percent so the progress loop can stop.
        /// </summary>
        private static void UploadComplete(UploadWorkerThread u, UploadHandler uploadHandler)
        {
            uploadHandler.uploadComplete = true;
            uploadHandler.currentStatus = 100;
            LogManager.GetLogger(LogType.DbFile).Info("Finished Upload Thread");
        }

        /// <summary>
        /// Picks the binary columns and label for the next image table, converts ink signatures to
        /// GIF, and uploads the table on a worker thread while the progress bar runs.
        /// </summary>
        private static void StartImageTableUpload(UploadWorkerThread u)
        {
            string uploadText = "";
            // Also records the upload size and caches the DataSet that DoUploadImageTable reads.
            DataSet imageDataSet = u.GetImageDataSet();

            u.imageColumnNames.Clear(); //Clear previous Table settings, LoadNextImageTable already removes the binary from memory.
            switch (imageDataSet.Tables[0].TableName)
            {
                case "PR_INKNOTES":
                    u.imageColumnNames.Add("IMAGEDATA");
                    uploadText = "Notepad Images";
                    break;
                case "PR_FORMS_SIGNATURE":
                    u.imageColumnNames.Add("SIGNATURE");
                    // Signature ink is converted to GIF in place before upload.
                    foreach (DataRow row in imageDataSet.Tables[0].Rows)
                    {
                        if (!Convert.IsDBNull(row["SIGNATURE"]))
                        {
                            byte[] ink = (byte[])row["SIGNATURE"];
                            row["SIGNATURE"] = ImageTools.ConvertInkToGIF(ink);
                        }
                    }
                    uploadText = "Signature Forms";
                    break;
                case "PR_FORM_STANDARD_SIG"://E4426

                    u.imageColumnNames.Add("SIGNATURE");
                    foreach (DataRow row in imageDataSet.Tables[0].Rows)
                    {
                        if (!Convert.IsDBNull(row["SIGNATURE"]))
                        {
                            byte[] ink = (byte[])row["SIGNATURE"];
                            row["SIGNATURE"] = ImageTools.ConvertInkToGIF(ink);
                        }
                    }
                    uploadText = "Standard Signatures";
                    break;
                case "PR_BLOB":
                    u.imageColumnNames.Add("CONTENTS");
                    uploadText = "Other Images";
                    break;
                case "PR_BURNS_ANNOTATION":
                    u.imageColumnNames.Add("IMAGEDATA");
                    uploadText = "Burn Annotations";
                    break;
                case "PR_EXAM_DRAWING":
                    // Exam drawings carry ten fixed image columns, and each non-null one is
                    // uploaded separately.
                    u.imageColumnNames.Add("IMAGEDATA_TOP");
                    u.imageColumnNames.Add("IMAGEDATA_BOTTOM");
                    u.imageColumnNames.Add("IMAGEDATA_FRONT");
                    u.imageColumnNames.Add("IMAGEDATA_BACK");
                    u.imageColumnNames.Add("IMAGEDATA_LEFTSIDE");
                    u.imageColumnNames.Add("IMAGEDATA_RIGHTSIDE");
                    u.imageColumnNames.Add("IMAGEDATA_FRONTLEFTANGLE");
                    u.imageColumnNames.Add("IMAGEDATA_FRONTRIGHTANGLE");
                    u.imageColumnNames.Add("IMAGEDATA_BACKLEFTANGLE");
                    u.imageColumnNames.Add("IMAGEDATA_BACKRIGHTANGLE");
                    uploadText = "Exam Drawings";
                    break;
                case "PR_FORMS_CUSTOM_PDF":
                    u.imageColumnNames.Add("IMAGEDATA");
                    uploadText = "Custom PDF Forms";
                    break;
                default:
                    // An unknown table gets no image columns, so its rows upload nothing.
                    LogManager.GetLogger(LogType.File).Info("Image Table " + imageDataSet.Tables[0].TableName + " not coded into system.");
                    break;
            }

            LogManager.GetLogger(LogType.DbFile).Info("Loading Image: " + uploadText);
            Thread newThread = new Thread(u.DoUploadImageTable);
            newThread.Start();
            if (u.GetUploadError().Equals(""))
            {
                u.RunProgressBar(3000, uploadText);
                newThread.Join();
            }
        }

        /// <summary>
        /// Check user security to upload the chart
        /// </summary>
        /// <param name="chart"></param>
        /// <returns></returns>
        private static bool VerifyUploadAllowed(DataSet chartDataSet, IConnectionManager connectionManager)
        {
            // A chart whose PRID differs from PARENT_PRID may upload only when the query finds a
            // non-null value for the parent chart, in the column it selects from the local
            // pr_main.
            bool retval = false;
            string parentPRID = chartDataSet.Tables["PR_MAIN"].Rows[0]["PARENT_PRID"].ToString();
            //E-4989: Verify parent chart is uploaded first before allowing patient chart upload.
            if (!chartDataSet.Tables["PR_MAIN"].Rows[0]["PRID"].ToString().Equals(parentPRID)) //not the parent chart, must check
            {
                // The parent id is placed into the SQL as is.
                if (!Convert.IsDBNull(DataAccessHelper.ExecuteScalar(connectionManager, "SELECT evteza_prid FROM pr_main WHERE prid = " + parentPRID)))
                {
                    retval = true;
                }
            }
            else
            {
                retval = true;
            }
            return retval;

        }

        /// <summary>
        /// Fills missing PR_MAIN fields from local defaults or from other fields, drops relatives
        /// whose patients are not in the chart, resolves the authorized representative's name, and
        /// renumbers NEMSIS custom results with server-issued ids. Any failure throws with the
        /// DataSet XML.
        /// </summary>
        private static void FixDatasetBeforeUpload(DataSet chartDataSet, IConnectionManager connectionManager)
        {
            //E-3651: Fix for older CE Mobile chart uploads (CMDFAC_ID not collecting)

            try
            {
                // Only the first PR_MAIN row is checked and filled.
                if (string.IsNullOrEmpty(chartDataSet.Tables["PR_MAIN"].Rows[0]["SERVICE_ID"].ToString()))
                {
                    chartDataSet.Tables["pr_main"].Rows[0]["SERVICE_ID"] = mobileCEDB.GetServiceID();
                }
                if (string.IsNullOrEmpty(chartDataSet.Tables["PR_MAIN"].Rows[0]["CMDFAC_ID"].ToString()))
                {
                    chartDataSet.Tables["pr_main"].Rows[0]["CMDFAC_ID"] = mobileCEDB.GetCommandID();
                }
                if (string.IsNullOrEmpty(chartDataSet.Tables["PR_MAIN"].Rows[0]["REGION_ID"].ToString()))
                {
                    chartDataSet.Tables["pr_main"].Rows[0]["REGION_ID"] = mobileCEDB.GetRegionID();
                }
                if (string.IsNullOrEmpty(chartDataSet.Tables["PR_MAIN"].Rows[0]["PARENT_PRID"].ToString()))
                {
                    // A chart without a parent becomes its own parent, which VerifyUploadAllowed
                    // then accepts.
                    chartDataSet.Tables["pr_main"].Rows[0]["PARENT_PRID"] = chartDataSet.Tables["pr_main"].Rows[0]["PRID"];
                }
                //E4989: Added to verify main chart uploaded
                if (string.IsNullOrEmpty(chartDataSet.Tables["PR_MAIN"].Rows[0]["CREATED_WHEN"].ToString()))
                {
                    chartDataSet.Tables["pr_main"].Rows[0]["CREATED_WHEN"] = chartDataSet.Tables["pr_main"].Rows[0]["DT_DISP"];
                }
                if (string.IsNullOrEmpty(chartDataSet.Tables["PR_MAIN"].Rows[0]["CREATED_BY"].ToString()))
                {
                    chartDataSet.Tables["pr_main"].Rows[0]["CREATED_BY"] = chartDataSet.Tables["pr_main"].Rows[0]["CREW1"];
                }


                //E4962:  PCR crashing for PT_X_PT_X_OTHERID table
                if (chartDataSet.Tables.Contains("PT_RELATIVES"))  //Check for old 1.0 CE's
                {

                    // Relatives whose RELATED_PTID has no matching PT_MAIN row are deleted from
                    // the upload.
                    for (int i = 0; i < chartDataSet.Tables["PT_RELATIVES"].Rows.Count; i++)
                    {
                        //Removed rows containing relative's PTIDs of non-sent rows 
                        if (chartDataSet.Tables["PT_RELATIVES"].Columns.Contains("RELATED_PTID") &&
                            !Convert.IsDBNull(chartDataSet.Tables["PT_RELATIVES"].Rows[i]["RELATED_PTID"]))
                        {
                            UInt64 relativePTID = Convert.ToUInt64(chartDataSet.Tables["PT_RELATIVES"].Rows[i]["RELATED_PTID"]);
                            if (!chartDataSet.Tables.Contains("PT_MAIN") || chartDataSet.Tables["PT_MAIN"].Select("PTID = " + relativePTID.ToString()).Length < 1)
                            {
                                chartDataSet.Tables["PT_RELATIVES"].Rows[i].Delete();
                            }
                        }
                    }
                }

                // E-5901 - Resolve standard cert signature
                if (chartDataSet.Tables.Contains("PR_FORM_STANDARD") && chartDataSet.Tables["PR_FORM_STANDARD"].Rows.Count > 0 &&
                    !Convert.IsDBNull(chartDataSet.Tables["PR_FORM_STANDARD"].Rows[0]["AUTHORIZED_REP"]))
                {
                    // The representative id is resolved to a NAME from the local section table and
                    // sent in a new AUTHORIZED_REP_NAME column.
                    chartDataSet.Tables["PR_FORM_STANDARD"].Columns.Add(new DataColumn("AUTHORIZED_REP_NAME", System.Type.GetType("System.String")));
                    UInt64 authorizedRep = Convert.ToUInt64(chartDataSet.Tables["PR_FORM_STANDARD"].Rows[0]["AUTHORIZED_REP"]);
                    DataRow[] repRow = mobileCEDB.Lookup("TB_PRFORM_STANDARD_SECTION2", "ID = " + authorizedRep.ToString());
                    if (repRow.Length > 0)
                        chartDataSet.Tables["PR_FORM_STANDARD"].Rows[0]["AUTHORIZED_REP_NAME"] = repRow[0]["NAME"];
                }

                if (chartDataSet.Tables.Contains("PR_NEMSIS3_CUSTOM_RESULT"))
                {
                    // we need to copy the result id to the associated PR_NEMSIS3_CUSTOM_RESULT_VALUE table
                    // this should happen before upload because the prcustomresult is getting a new prid
                    //we need to update the nemsis custom values table accordingly before trashing the old idea
                    foreach (DataRow row in chartDataSet.Tables["PR_NEMSIS3_CUSTOM_RESULT"].Rows)
                    {
                        // One new server id is requested for each result row.
                        decimal returnValue = mobileServer.GetPRCustomResultId();
                        if (chartDataSet.Tables.Contains("PR_NEMSIS3_CUSTOM_RESULT_VALUE"))
                        {
                            // Value rows are matched by the old id before row["ID"] is
                            // overwritten, so this order must stay.
                            var values = chartDataSet.Tables["PR_NEMSIS3_CUSTOM_RESULT_VALUE"].AsEnumerable().Where(r => r["RESULT_ID"].ToString().Equals(row["ID"].ToString()));
                            foreach (DataRow valueRow in values)
                            {
                                valueRow["RESULT_ID"] = returnValue;
                            }
                        }
                        row["ID"] = returnValue;
                    }
                }

            }
            catch (Exception e)
            {
                throw new ComCommunicationsException("Problem correcting dataset. " + e.ToString() + chartDataSet.GetXml());
            }
        }

        /// <summary>
        /// Worker that holds the DataSet currently being uploaded and runs the upload calls on a
        /// separate thread. It reports errors through the handler's uploadError and signals the end
        /// through the callback.
        /// </summary>
        private class UploadWorkerThread
        {
            /// <summary>
            /// Set by GetChartDataSet or GetImageDataSet. DoUpload and DoUploadImageTable read
            /// whichever was set last.
            /// </summary>
            private System.Data.DataSet chartToUpload;
            private string deviceID;
            private UploadHandler uploadHandler;
            private UploadCallback callback;
            private ulong localprid;
            /// <summary>
            /// Filled by StartImageTableUpload before each image table upload and cleared for the
            /// next table.
            /// </summary>
            public System.Collections.ArrayList imageColumnNames = new System.Collections.ArrayList();

            public UploadWorkerThread(UploadHandler handler, string device, UploadCallback callbackDelegate)
            {
                deviceID = device;
                callback = callbackDelegate;
                uploadHandler = handler;
                localprid = handler.GetCurrentPRID();
            }

            public DataSet GetChartDataSet()
            {
                // Also caches the DataSet that DoUpload sends.
                chartToUpload = uploadHandler.GetDataSet();
                return chartToUpload;
            }

            public DataSet GetImageDataSet()
            {
                chartToUpload = uploadHandler.GetImageDataSet();
                uploadHandler.SetUploadSize(chartToUpload);
                return chartToUpload;
            }

            /// <summary>
            /// An empty string means no error so far; callers compare with "".
            /// </summary>
            public string GetUploadError()
            {
                return uploadHandler.uploadError;
            }

            public void RunProgressBar(int sleepTimer, String name)
            {
                uploadHandler.RunProgressBar(sleepTimer, name);
            }

            public bool NextImageFound()
            {
                return uploadHandler.LoadNextImageTableIntoUploader();
            }

            public UploadHandler GetHandler()
            {
                return uploadHandler;
            }

            /// <summary>
            /// Sends the chart as XML with the machine id and entry assembly version. On status 0
            /// it records the server's chart id and raises newEMSChartPRID; otherwise, or on any
            /// exception, it stores an error in the handler.
            /// </summary>
            public void DoUpload()
            {
                try
                {
                    // ConvertDataSetToXString also trims the date of birth to its date part.
                    string xml = ConvertDataSetToXString(chartToUpload);

                    string mobileVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                    string dllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    LogManager.GetLogger(LogType.DbFile).Info("Uploading Dataset: " + xml);

                    GenericReturnType returnValue = MobileServiceClientInterfaceXML.UploadChart(xml, deviceID, mobileVersion);
                    if (returnValue.StatusCode == 0)
                    {
                        // The server chart id is kept on the handler so image uploads and
                        // FinalizeUpload64 can refer to it.
                        uploadHandler.SetWebPRID(returnValue.ReturnData, localprid);
                        //Notify subscribers that a new chart is being created, they're out of luck if we
                        // don't see the event need in the asynch model. (perhaps return event args on delegate.)
                        Communications.OnNewEMSChartPRID(Convert.ToInt32(returnValue.ReturnData));
                        LogManager.GetLogger(LogType.DbFile).Info($"Web PRID local prid '{localprid}' has been set to '{returnValue?.ReturnData}'.");
                    }
                    else

                        uploadHandler.SetUploadError(returnValue.StatusMessage);
                }
                catch (TimeoutException te)
                {
                    uploadHandler.SetUploadError("The upload timed-out, possibly your internet connection was lost. " + System.Environment.NewLine +
                        "Your chart may have uploaded prior to receiving the error. Please remember to check online.  " + te.Message);

                }
                catch (Exception e)
                {
                    LogManager.GetLogger(LogType.DbFile).Error("Upload has failed.", e);
                    uploadHandler.SetUploadError(e.ToString());
                }
                // The callback runs after success or failure alike.
                if (callback != null)
                    callback(this, uploadHandler);
            }

            /// <summary>
            /// Uploads every binary column of every row separately: each request carries a copy of
            /// the row with the binary columns removed plus one image's bytes.
            /// </summary>
            public void DoUploadImageTable()
            {
                System.Collections.Generic.Dictionary<string, byte[]> imageCollection = new System.Collections.Generic.Dictionary<string, byte[]>();
                try
                {
                    foreach (DataRow row in chartToUpload.Tables[0].Rows)
                    {
                        // Clone copies only the schema, and ImportRow adds the single current row.
                        DataTable imageTable = row.Table.Clone();
                        imageTable.ImportRow(row);
                        foreach (string binColumn in imageColumnNames)
                        {
                            // Clearing the entry first means a null column in this row does not
                            // resend the previous row's image.
                            imageCollection.Remove(binColumn); //Clear previous image
                            if (imageTable.Rows[0][binColumn] != null && imageTable.Rows[0][binColumn] != System.DBNull.Value) //Check if it's not gone
                                imageCollection.Add(binColumn, (byte[])imageTable.Rows[0][binColumn]);
                            imageTable.Columns.Remove(binColumn); //Remove main binary from image object
                        }
                        foreach (KeyValuePair<string, byte[]> binColumn in imageCollection)
                        {
                            LogManager.GetLogger(LogType.DbFile).Debug($"webPRID = {uploadHandler.webPRID}");
                            // Uses the shared mobileServer, which ProcessUploadChart has switched
                            // to the MTOM endpoint.
                            mobileServer.UploadChartImageBin64(uploadHandler.UTCOffset, deviceID, binColumn.Key, uploadHandler.webPRID, localprid, imageTable, binColumn.Value);
                        }
                    }
                }
                catch (System.TimeoutException te)
                {

                    uploadHandler.SetUploadError("The upload timed-out, possibly your internet connection was lost. Your chart was uploaded but the images/attachments could not complete. Please delete the chart online and try again. " +
                        System.Environment.NewLine + System.Environment.NewLine + te.Message);
                }
                catch (Exception e)
                {
                    uploadHandler.SetUploadError("Your chart was uploaded but the images/attachments could not complete. " +
                        "Please try again and delete the failed chart online at a later time." +
                        System.Environment.NewLine + System.Environment.NewLine + e.Message);
                }

                if (callback != null)
                    callback(this, uploadHandler);
            }
        }

        /// <summary>
        /// Serializes the DataSet and rewrites /PCR/PT_MAIN/DOB through ConvertDOB before returning
        /// the XML text.
        /// </summary>
        private static string ConvertDataSetToXString(DataSet ds)
        {

            System.IO.StringWriter writer = new StringWriter();
            ds.WriteXml(writer);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(writer.ToString());

            XDocument cleaned = XDocument.Parse(xmlDoc.OuterXml);

            string dob = cleaned.XPathSelectElement("/PCR/PT_MAIN/DOB")?.Value;

            if (!String.IsNullOrEmpty(dob)) cleaned.XPathSelectElement("/PCR/PT_MAIN/DOB").Value = ConvertDOB(dob);

            return cleaned.ToString();
        }

        /// <summary>
        /// Keeps the first ten characters when the text contains a yyyy-mm-dd pattern, e.g.
        /// "1980-05-04T00:00:00" gives "1980-05-04". Any other text is logged and null is returned.
        /// </summary>
        public static string ConvertDOB(string dob)
        {
            string pattern = @"\d{4}-\d{2}-\d{2}.*";

            if (Regex.Match(dob, pattern).Success)
            {
                return dob.Substring(0, 10); // YYYY-mm-dd;
            }
            else
            {
                LogManager.GetLogger(LogType.File).Debug("Date of Birth " + dob + " is not in the correct format.");
                return null;
            }
        }

        /// <summary>
        /// Builds a packet of size random letters from 'A' to 'Z' wrapped in TEST, TIME and BYTES
        /// elements. TIME holds the current UTC ticks.
        /// </summary>
        private static string GetDummyPacket(int size)
        {
            System.Text.StringBuilder build = new StringBuilder();
            Random rnd = new Random();
            for (int ctr = 0; ctr < size; ctr++)
            {
                // 26 × NextDouble() + 65 falls in 65 to 90.999…, and Floor gives character codes
                // 65 to 90; a draw of 0.5 gives 78, which is 'N'.
                char randomCharacter = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * rnd.NextDouble() + 65)));
                build.Append(randomCharacter);
            }
            DateTime time = DateTime.UtcNow;
            return ("<TEST><TIME>" + time.Ticks.ToString() + "</TIME><BYTES>" + build.ToString() + "</BYTES></TEST>");
        }

        /// <summary>
        /// Reads the encrypted DeviceID from the registry, base64-decodes it and decrypts it. A
        /// missing value throws ComAuthenticationException.
        /// </summary>
        private static string GetDevice(IConnectionManager connectionManager)
        {
            object deviceID = GetRegistryValue(DeviceIDKey, true, connectionManager);
            if (deviceID == null || String.IsNullOrEmpty(deviceID.ToString()))
            {
                throw new ComAuthenticationException("Device is not registered.");
            }

            tripleDES tripleDES = new tripleDES();
            byte[] deviceIdBytes = System.Convert.FromBase64String(deviceID.ToString());
            return tripleDES.Decrypt(deviceIdBytes);
        }

        /// <summary>
        /// Tries to get the machine id from the database, if not a fall back to the cached device id will be returned.
        /// </summary>
        /// <param name="connectionManager">The database connection manager.</param>
        /// <param name="machineId">An out parameter for the retreived id.</param>
        /// <returns>True if we have a valid machine Id, false if not.</returns>
        public static bool TryGetMachineId(IConnectionManager connectionManager, out string machineId)
        {
            // Any exception from either lookup yields false with an empty id, so callers need only
            // check the bool.
            try
            {
                machineId = GetMachineId(connectionManager);

                if (string.IsNullOrWhiteSpace(machineId))
                {
                    // Try falling back to the deviceId, or else consider it an error condition.
                    machineId = GetDevice(connectionManager);
                    return string.IsNullOrWhiteSpace(machineId) ? false : true;
                }

                return true;
            }
            catch
            {
                machineId = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// This looks at whether we have a deviceID, but blank machineId, if so, then we update the database to place it's value into the machineId column if the device is not registered, the operation is considered a failure.
        /// </summary>
        /// <returns>TRUE if there is a validity to the machine id in the database, false if the device needs or needed to be registeredto get a MachineId</returns>
        public static bool TryUpdateLocalDbMachineId()
        {
            // If either fail return false to let the user know they need to re-register
            string deviceId = string.Empty;
            // Copies the decrypted registry device id into the database MachineID column when the
            // two differ. It returns false only when no device id could be read.
            try
            {
                deviceId = GetDevice(Communications.connectionManager);
                string machineId = GetMachineId(Communications.connectionManager);

                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    LogManager.GetLogger(LogType.File).Error("DeviceId is not set register the device.");
                    return false;
                }

                if (!machineId.Equals(deviceId))
                {
                    // We could actually run the register device, but this is helping developers out of a bind to fix their databases from older versions.
                    LogManager.GetLogger(LogType.File).Info($"MachineId is not set updating the local database with the latest key.");
                    Communications.SetMachineId(Communications.connectionManager, deviceId);
                    return true;
                }

                LogManager.GetLogger(LogType.File).Info("Everything is 5-5-5, the current machine id is correct.");
                return true;

            }
            catch
            {
                LogManager.GetLogger(LogType.File).Error("TryUpdateLocalDbMachineId has failed.");
                // When the failure came after the device id was read, true is still returned.
                return string.IsNullOrWhiteSpace(deviceId) ? false : true;
            }
        }

        /// <summary>
        /// A missing value is replaced by "false", which makes ContinueConfigDownload skip the
        /// download.
        /// </summary>
        private static string getNextTable(IConnectionManager connectionManager)
        {
            string value = "";
            if (GetRegistryValue(DBProgressKey, false, connectionManager) != null)
                value = GetRegistryValue(DBProgressKey, false, connectionManager).ToString();
            else
            {
                SetRegistryValue(DBProgressKey, "false", false, connectionManager);
                value = "false";
            }
            return value;
        }

        /// <summary>
        /// An empty or missing value gives 0; otherwise the stored text must parse as a double.
        /// </summary>
        private static double getPercentComplete(IConnectionManager connectionManager)
        {
            double value = 0;
            var dbValue = GetRegistryValue(PercentComplete, false, connectionManager);
            if (dbValue != null && !dbValue.ToString().Equals(""))
            {
                value = Convert.ToDouble(dbValue.ToString());
            }
            return value;
        }

        /// <summary>
        /// When nothing is stored, 2 is saved and returned, so the first update starts from script
        /// 2.
        /// </summary>
        private static int getNextScript(IConnectionManager connectionManager)
        {
            if (GetRegistryValue(ScriptUpdateKey, false, connectionManager) != null)
                return Convert.ToInt32(GetRegistryValue(ScriptUpdateKey, false, connectionManager).ToString());
            else
            {
                SetRegistryValue(ScriptUpdateKey, "2", false, connectionManager);
                return 2;
            }

        }
        /// <summary>
        /// Returns the stored LastUpdate text, or a fixed default string in the same format without
        /// saving it.
        /// </summary>
        private static string getTimestamp(IConnectionManager connectionManager)
        {
            if (GetRegistryValue(TimestampKey, false, connectionManager) != null)
                return GetRegistryValue(TimestampKey, false, connectionManager).ToString();
            else
            {
                return "07.01.2011.00.00.00.000";
            }
        }

        /// <summary>
        /// Reads BatchSize from the registry. A missing value makes ToString throw, and the catch
        /// then stores and returns the default of 2.
        /// </summary>
        private static Int32 getPopulateBatchSize(IConnectionManager connectionManager)
        {
            //E-3267
            int value = 2;
            try
            {
                value = Convert.ToInt32(GetRegistryValue(BatchSize, true, connectionManager).ToString());
            }
            catch
            {
                SetRegistryValue(BatchSize, value, true, connectionManager);
            }
            return value;
        }

        /// <summary>
        /// Reports "0" when the database file does not exist, whatever value was stored.
        /// </summary>
        private static string getDBExistsKey(IConnectionManager connectionManager)
        {
            if (mobileCEDB.DatabaseExists())
            {
                if (GetRegistryValue(DBExistsKey, false, connectionManager) != null)
                    return GetRegistryValue(DBExistsKey, false, connectionManager).ToString();
                else
                    return "0";
            }
            return "0";
        }

        /// <summary>
        /// root true writes a string value under the registry key, which must already exist, and
        /// DeviceIDKey values are encrypted first. root false sets the column named by key in
        /// mobiledb_info, where errors are only logged.
        /// </summary>
        private static void SetRegistryValue(string key, object val, bool root, IConnectionManager connectionManager)
        {
            if (root)
            {
                if (key.Equals(DeviceIDKey))
                {
                    val = Convert.ToBase64String(new tripleDES().Encrypt(val.ToString(), false));
                }
                //E2096
                MobileRegistryKey(false).SetValue(key, val.ToString(), RegistryValueKind.String);
            }
            else
            {
                //E-3300
                try
                {
                    // The UPDATE has no WHERE clause and creates no row, so mobiledb_info must
                    // already hold its single row.
                    DataAccessHelper.ExecuteNonQuery(connectionManager, string.Format("UPDATE mobiledb_info SET {0} = '{1}'", key, EscapeSqlString(val)));
                }
                catch (Exception e)
                {
                    LogManager.GetLogger(LogType.File).Error("Update mobileDb failed.", e);
                }
            }
        }

        /// <summary>
        /// root true returns the registry string or null when the key or value is missing. root
        /// false returns the scalar read from the column named key.
        /// </summary>
        private static object GetRegistryValue(string key, bool root, IConnectionManager connectionManager)
        {
            if (root)
            {
                //E2096
                RegistryKey oSubKey = MobileRegistryKey(false);
                if (oSubKey == null || oSubKey.GetValue(key) == null)
                {
                    return null;
                }
                return (string)oSubKey.GetValue(key);
            }
            else
            {
                return DataAccessHelper.ExecuteScalar(connectionManager, "SELECT " + key + " FROM mobiledb_info");
            }
        }

        //E2096
        private static RegistryKey MobileRegistryKey(bool create = false)
        {
            // Opens the fixed subkey under HKLM\SOFTWARE for writing, or creates it when create is
            // true. A newly created key grants full control to the well-known Local SID;
            // OpenSubKey returns null when the key is missing.
            RegistryKey hklm = Registry.LocalMachine;
            string subKeyPath = @"SOFTWARE\evteZa\evteZaWindows\4.0";
            RegistryKey result;

            if (create)
            {
                RegistrySecurity rs = new RegistrySecurity();
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSid, null);
                rs.AddAccessRule(new RegistryAccessRule(sid, RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                result = hklm.CreateSubKey(subKeyPath, RegistryKeyPermissionCheck.Default, rs);
            }
            else
            {
                result = hklm.OpenSubKey(subKeyPath, true);
            }

            return result;
        }

        /// <summary>
        /// Writes process memory and CPU figures to the file log, but only when the LogDebug app
        /// setting is "1".
        /// </summary>
        public static void LogMemory(string prefix)
        {
            string debugEnv = System.Configuration.ConfigurationManager.AppSettings["LogDebug"];
            if (string.IsNullOrWhiteSpace(debugEnv) || debugEnv != "1") { return; }

            Process currentProcess = Process.GetCurrentProcess();
            string memoryMessage = prefix;
            memoryMessage += string.Format("  physical memory usage: {0}", currentProcess.WorkingSet64);
            memoryMessage += string.Format("  base priority: {0}", currentProcess.BasePriority);
            memoryMessage += string.Format("  priority class: {0}", currentProcess.PriorityClass);
            memoryMessage += string.Format("  user processor time: {0}", currentProcess.UserProcessorTime);
            memoryMessage += string.Format("  privileged processor time: {0}", currentProcess.PrivilegedProcessorTime);
            memoryMessage += string.Format("  total processor time: {0}", currentProcess.TotalProcessorTime);
            memoryMessage += string.Format("  paged system memory size 64: {0}", currentProcess.PagedSystemMemorySize64);
            memoryMessage += string.Format("  paged memory size 64: {0}", currentProcess.PagedMemorySize64);
            memoryMessage += string.Format("  private memory size 64: {0}", currentProcess.PrivateMemorySize64);

            LogManager.GetLogger(LogType.File).Debug(memoryMessage);
        }

        /// <summary>
        /// Creates the Capture and Template folders under the program directory when they are
        /// missing; WriteTemplates writes into Template.
        /// </summary>
        private static void CreateBSILDirectory()
        {
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, "Capture");
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }
            dirpath = Path.Combine(dirname, "Template");
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }
        }

        /// <summary>
        /// Does nothing outside Windows NT. It grants Everyone Modify on the optional database file
        /// and on the whole program folder tree. Any failure becomes ComConfigurationException.
        /// </summary>
        private static void SetDirectoryPermissions(string dbpath = "")
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return; // Windows ACLs; other systems keep their own file permissions
            string basedir = AppDomain.CurrentDomain.BaseDirectory;
            //Now Update the permissions
            try
            {
                if (!dbpath.Equals(""))
                {
                    //Set Database level permission for requests from Event Viewer
                    SecurityIdentifier SID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    FileSecurity fSecurity = System.IO.File.GetAccessControl(dbpath);
                    fSecurity.AddAccessRule(new FileSystemAccessRule(SID, FileSystemRights.Modify, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    File.SetAccessControl(dbpath, fSecurity);
                }

                //Set Directory permission

                SetModifyPermission(new DirectoryInfo(basedir));
            }
            catch (Exception e)
            {
                throw new ComConfigurationException("Problem setting directory permissions. " + e.ToString());
            }

        }

        /// <summary>
        /// Adds an Everyone Modify rule to this directory with ObjectInherit, recurses into child
        /// folders, and adds the rule to each file except .dll and .exe files.
        /// </summary>
        private static void SetModifyPermission(DirectoryInfo subDir)
        {
            SecurityIdentifier SID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            DirectorySecurity dSecurity = subDir.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(SID, FileSystemRights.Modify, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            subDir.SetAccessControl(dSecurity);
            foreach (DirectoryInfo childDirectory in subDir.GetDirectories())
            {
                SetModifyPermission(childDirectory);
            }
            foreach (FileInfo fileInfo in subDir.GetFiles())
            {
                if (!fileInfo.Extension.Equals(".dll") && !fileInfo.Extension.Equals(".exe"))
                {
                    FileSecurity fSecurity = fileInfo.GetAccessControl();
                    fSecurity.AddAccessRule(new FileSystemAccessRule(SID, FileSystemRights.Modify, AccessControlType.Allow));
                    fileInfo.SetAccessControl(fSecurity);
                }
            }
        }

        /// <summary>
        /// Saves one downloaded document from RESULTS/RESULT as refDocs/PARENT_ID/FILENAME,
        /// decoding FILEINFO from base64. Both the folder and the file must resolve inside refDocs.
        /// </summary>
        private static void WriteLocalDocument(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(new StringReader(xml));
            string basePath = "//RESULTS/RESULT/";

            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            String fileName = "";
            // An empty RESULTS element means the server sent nothing, and nothing is written.
            if (doc.DocumentElement.HasChildNodes) //Nothing gets downloaded, nothing to save.
            {
                try
                {
                    fileName = doc.SelectSingleNode(basePath + "FILENAME").InnerText;
                    string refDocsPath = Path.Combine(dirname, "refDocs");
                    string dirpath = Path.Combine(refDocsPath, doc.SelectSingleNode(basePath + "PARENT_ID").InnerText); //Folder for Events
                    string path = Path.Combine(dirpath, fileName);
                    if (!IsPathInside(refDocsPath, dirpath) || !IsPathInside(refDocsPath, path))
                    {
                        throw new ComConfigurationException("Document path is outside of the refDocs folder: " + path);
                    }
                    if (!Directory.Exists(dirpath))
                    {
                        Directory.CreateDirectory(dirpath);
                    }
                    string filedata = doc.SelectSingleNode(basePath + "FILEINFO").InnerText;
                    // An empty FILEINFO still creates the folder but writes no file.
                    if (!filedata.Equals(""))
                    {
                        byte[] bytes = System.Convert.FromBase64String(filedata);
                        WriteToDisk(path, bytes);
                    }
                }
                catch (Exception e)
                {
                    LogManager.GetLogger(LogType.File).Error("Problem writing " + fileName + " to: " + dirname + "." + xml, e);
                    throw new ComConfigurationException("Problem writing " + fileName + " to: " + dirname + "." + xml);
                }
            }
        }

        /// <summary>
        /// Checks for a folder under the program directory; an empty name checks the program
        /// directory itself.
        /// </summary>
        private static Boolean DirectoryExists(String folder = "")
        {
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, folder);
            if (Directory.Exists(dirpath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks for a file under the program directory, in the given subfolder when one is named.
        /// </summary>
        private static Boolean FileExists(String folder = "", String filename = "")
        {
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, folder);
            dirpath = Path.Combine(dirpath, filename);
            if (File.Exists(dirpath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serializes the object as XML into the named file under the program directory. Any error
        /// is swallowed, and the stream is always closed.
        /// </summary>
        private static void SerializeObjectToFile<T>(T template, String folder = "", String fileName = "")
        {
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, folder);
            dirpath = Path.Combine(dirpath, fileName);
            FileStream objectStream = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                objectStream = new FileStream(dirpath, FileMode.Create, System.IO.FileAccess.Write);
                serializer.Serialize(objectStream, template);
            }
            catch { }// I don't see a point in checking the exception here.  This is used to mark the fact that the driectory exists
            finally
            {
                if (objectStream != null)
                    objectStream.Close();
            }

        }

        /// <summary>
        /// Writes text under the program directory with Encoding.Default, whose code page depends
        /// on the runtime and system. Empty text writes nothing, and a file name that resolves
        /// outside the folder is rejected.
        /// </summary>
        private static void WriteLocalTextDocument(String xml, String folder = "", String filename = "")
        {
            string dirname = AppDomain.CurrentDomain.BaseDirectory;
            string dirpath = Path.Combine(dirname, folder);
            try
            {
                if (!xml.Equals(""))
                {
                    byte[] bytes = System.Text.Encoding.Default.GetBytes(xml);
                    string folderPath = dirpath;
                    dirpath = Path.Combine(dirpath, filename);
                    if (!IsPathInside(folderPath, dirpath))
                    {
                        throw new ComConfigurationException("File path is outside of its folder: " + dirpath);
                    }
                    WriteToDisk(dirpath, bytes);
                }
            }
            catch (Exception e)
            {
                string message = "Problem writing " + filename + " to: " + dirpath + "." + xml;
                LogManager.GetLogger(LogType.File).Error(message, e);
                throw new ComConfigurationException(message);
            }
        }

        /// <summary>
        /// Both paths get one trailing separator before comparing. Base C:\app\refDocs accepts
        /// C:\app\refDocs\5\a.pdf, rejects C:\app\refDocsX\a, and rejects the base itself because
        /// the length must be greater.
        /// </summary>
        private static bool IsPathInside(string basePath, string path)
        {
            string root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && fullPath.Length > root.Length;
        }

        /// <summary>
        /// Deletes any existing file first, so the new bytes replace it completely.
        /// </summary>
        public static void WriteToDisk(string path, byte[] bytes)
        {
            if (File.Exists(path))
                File.Delete(path);
            using (var fileStream = File.Create(path))
            using (var binaryWriter = new BinaryWriter(fileStream))
            {
                binaryWriter.Write(bytes);
            }
        }

        /// <summary>
        /// With parentID 0 it downloads every document for the service and advances the bar;
        /// otherwise it downloads only that parent's documents without progress updates. Each
        /// listed document is fetched and saved through WriteLocalDocument.
        /// </summary>
        private static void DownloadDocuments(IConnectionManager connectionManager, int parentID = 0)
        {
            GenericReturnType returnValue = new GenericReturnType();
            try
            {
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }
                // Uses the shared mobileServer, so the caller's client must be current.
                if (parentID > 0)
                {
                    returnValue = mobileServer.GetDocumentListByParent(mobileCEDB.GetServiceID(), machineId, parentID);
                }
                else
                {
                    returnValue = mobileServer.GetDocumentList(mobileCEDB.GetServiceID(), machineId);
                }
                if (returnValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(returnValue.StatusMessage);
                }
                DataSet docInfo = GetDataSetFromXML(returnValue.ReturnData);
                if (docInfo.Tables.Count < 1)
                {
                    return;
                }
                // The 5 percent reserved for documents is split evenly, e.g. 4 documents add 1.25
                // each.
                double currentProgressIncrement = 5.00 / docInfo.Tables[0].Rows.Count;   //We have 5% for documents if they're main docs
                foreach (DataRow doc in docInfo.Tables[0].Rows)
                {
                    if (parentID == 0)
                    {
                        String docDesc = doc[1].ToString();
                        DBCreationProgress += currentProgressIncrement;
                        OnConfigDownloadProgress(Convert.ToInt32(DBCreationProgress), "Loading Document: " + docDesc);
                    }
                    // Column 0 of each list row is the document id and column 1 its description.
                    WriteLocalDocument(mobileServer.GetDocumentData(Convert.ToInt32(doc[0].ToString()), machineId, mobileCEDB.GetServiceID()).ReturnData);
                }
            }
            catch (Exception e)
            {
                throw new ComConfigurationException("Problem downloading documents. " + e.Message);
            }
        }

        /// <summary>
        /// Writes every TB_XSL row into print, then writes the complete.xsl marker that
        /// VerifyDocuments checks.
        /// </summary>
        private static void WritePrintDocuments(IConnectionManager connectionManager)
        {
            DataTable dtDocs = new DataTable();
            DataAccessHelper.Fill(connectionManager, "SELECT * FROM TB_XSL", dtDocs);
            foreach (DataRow row in dtDocs.Rows)
            {
                String filename = row["NAME"].ToString();
                WriteLocalTextDocument(row["CONTENTS"].ToString(), "print", filename);
            }
            WriteLocalTextDocument("<XML>DO NOT DELETE</XML>", "print", "complete.xsl");
        }

        /// <summary>
        /// Writes every TB_MDC_TEMPLATES row into Template as NAME.xml, then the
        /// templatecomplete.xsl marker in the program folder.
        /// </summary>
        private static void WriteTemplates(IConnectionManager connectionManager)
        {
            using (DbDataAdapter da = connectionManager.CreateDataAdapter("SELECT * FROM TB_MDC_TEMPLATES", connectionManager))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                foreach (DataRow row in dt.Rows)
                {
                    String filename = row["NAME"].ToString() + ".xml";
                    WriteLocalTextDocument(row["CONTENTS"].ToString(), "Template", filename);
                }
            }

            WriteLocalTextDocument("<XML>DO NOT DELETE</XML>", "", "templatecomplete.xsl");
        }

        /// <summary>
        /// Reports 100 percent, marks the database complete, sets DBProgressKey to "false" so later
        /// downloads skip, and resets the saved and in-memory progress to 0.
        /// </summary>
        private static void FinalizeLocalDB(IConnectionManager connectionManager)
        {
            try
            {
                OnConfigDownloadProgress(100, "Complete");
                SetRegistryValue(DBExistsKey, 100, false, connectionManager);
                SetRegistryValue(DBProgressKey, "false", false, connectionManager);
                SetRegistryValue(PercentComplete, 0, false, connectionManager);
                DBCreationProgress = 0.0;
            }
            catch (Exception e)
            {
                throw new ComAuthenticationException("Finalize DB: " + e.Message);
            }
        }

        //E-4298  Switch from SQL CE to Sqlite

        private static void LoadDBSchema(string strDatabaseSchema, IConnectionManager connectionManager)
        {
            // Runs each script element's DDL in document order and records its ID as the last
            // applied script when all of its statements succeed. Parse failures are logged and not
            // thrown, so callers carry on.
            XmlDocument xResult = new XmlDocument();
            LogManager.GetLogger(LogType.Local).Info("strDatabaseSchema " + strDatabaseSchema);
            try
            {
                xResult.Load(new StringReader(strDatabaseSchema));
                if (xResult?.ChildNodes == null && xResult.ChildNodes.Count == 0)
                    return;

                string scriptID = string.Empty;
                foreach (XmlNode dbChild in xResult.DocumentElement.ChildNodes)
                {
                    string xmleDbCommand = string.Empty;

                    // The DDL comes back still entity-encoded inside the element, so it is decoded
                    // before running.
                    xmleDbCommand = DecodeEscapeXmlCharaters(dbChild["DDL"].InnerXml);

                    scriptID = dbChild["ID"].InnerXml;
                    LogManager.GetLogger(LogType.Local).Info("Attempting " + scriptID + ":" + xmleDbCommand);
                    // A failed script does not advance NextScript; later scripts that succeed
                    // still do.
                    if (ProcessDBStatement(connectionManager, xmleDbCommand))
                    {
                        if (!string.IsNullOrWhiteSpace(scriptID))
                            SetRegistryValue(ScriptUpdateKey, scriptID, false, connectionManager); //Leave blank incase something goes wrong.
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetLogger(LogType.File).Error("Failed to load schema.", e);
            }
        }

        //E-4298 - These functions decode the escape chracters
        private static String DecodeEscapeXmlCharaters(String xmlString)
        {
            // Decodes the five XML entities with &amp; last, so "&amp;lt;" becomes "&lt;" rather
            // than "<". Empty input throws ArgumentException.
            if (String.IsNullOrEmpty(xmlString))
                throw new ArgumentException("The parameter xmlString is expected to contain a non-empty string.");

            // Replace all occurances of the &quot;/&apos;/&lt;/&gt; in the given string with the equivalent escape XML characters and return the converted string. 
            return xmlString.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// Runs the script's statements in order and stops at the first failure, returning false.
        /// The error is logged unless it says a table already exists or a column ID was specified
        /// twice.
        /// </summary>
        private static bool ProcessDBStatement(IConnectionManager connectionManager, string ddlStatement)
        {
            Boolean objWorked = true;
            foreach (string commandText in ddlStatement.Split(new string[] { _commandSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmedCommandText = commandText.Trim();
                if(string.IsNullOrWhiteSpace(trimmedCommandText))
                {
                    continue;
                }

                try
                {
                    DataAccessHelper.ExecuteNonQuery(connectionManager, trimmedCommandText);
                }
                catch (Exception e)
                {
                    //E5430 and E5455: Upgrade error in table TB_PRVITAL_BPUNITS because 
                    // new column cannot be added because it already exists from an
                    // aborted database updated.
                    if (!Like(e.Message, "%table % already exists%") &&
                        !e.Message.Contains("A column ID occurred more than once in the specification"))
                    {
                        LogManager.GetLogger(LogType.Local).Error("LoadDBSchema Error with DDL: " + ddlStatement + " " + e.Message);
                    }
                    objWorked = false;
                    break;
                }
            }

            return objWorked;
        }

        /// <summary>
        /// Converts a SQL LIKE pattern into an anchored regex: regex special characters are
        /// escaped, '_' becomes '.' and '%' becomes '.*'. "%table % already exists%" therefore
        /// matches "SQL error: table A already exists".
        /// </summary>
        public static bool Like(string toSearch, string toFind)
        {
            return new Regex(@"\A" +
              new Regex(@"\.|\$|\^|\{|\[|\(|\||\)|\*|\+|\?|\\").Replace(toFind, ch => @"\" + ch)
                .Replace('_', '.').Replace("%", ".*") + @"\z", RegexOptions.Singleline).IsMatch(toSearch);
        }

        /// <summary>
        /// Reads the XML into a DataSet and returns the table at tableIndex; when no table is
        /// found, an empty DataTable is returned.
        /// </summary>
        private static DataTable GetDataTableFromXML(string xml, int tableIndex)
        {
            // E-4678 - build table from returns so columns with no rows aren't blank.
            StringReader DataTableXML = new StringReader(xml);
            DataSet tempds = new DataSet();
            tempds.ReadXml(DataTableXML);
            if (tempds.Tables.Count > 0)
            {
                return tempds.Tables[tableIndex];
            }
            return new DataTable();
        }

        private static DataTable GetDataTableFromXML(string xml)
        {
            return GetDataTableFromXML(xml, 0);
        }

        /// <summary>
        /// Returns every table the XML defines; an XML with none gives an empty DataSet.
        /// </summary>
        private static DataSet GetDataSetFromXML(string xml)
        {
            StringReader DataTableXML = new StringReader(xml);
            DataSet tempds = new DataSet();
            tempds.ReadXml(DataTableXML);
            return tempds;
        }

        /// <summary>
        /// Takes the MAC address of the last IP-enabled adapter reported by WMI, then strips
        /// separators. Only when WMI throws does it fall back to GetMacAddress2, and then to a
        /// fixed placeholder.
        /// </summary>
        private static string GetMacAddress()
        {
            var macAddress = "";
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"])
                    {
                        macAddress = mo["MacAddress"].ToString();
                    }
                }
            }
            catch
            {
                macAddress = GetMacAddress2();
                if (macAddress.Equals(""))
                    macAddress = "01:23:45:57:89:ab";
            }
            return naturalPattern.Replace(macAddress, "");
        }

        /// <summary>
        /// Looks only at the first adapter that is up: its MAC is taken if it is Ethernet, and the
        /// loop stops either way. The same single check is then made for a wireless adapter when
        /// nothing was found.
        /// </summary>
        private static string GetMacAddress2()
        {
            var macAddress = "";
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        macAddress += adapter.GetPhysicalAddress().ToString();
                    }
                    break;
                }
            }

            if (macAddress.Equals(""))
            {
                NetworkInterface[] nics2 = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in nics2)
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            macAddress += adapter.GetPhysicalAddress().ToString();
                        }
                        break;
                    }
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Uses the ProcessorId of the last processor WMI returns, or the fixed text
        /// NOPROCESSORAVAIL, then strips non-alphanumerics.
        /// </summary>
        private static string GetCPUSerial()
        {
            string cpuSerialNum = "";
            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from  Win32_Processor");
                ManagementObjectCollection moCollection = moSearcher.Get();
                foreach (ManagementObject mo in moCollection)
                {
                    if (mo["ProcessorId"] != null)
                    {
                        cpuSerialNum = mo["ProcessorId"].ToString();
                    }
                }
            }
            catch
            { }

            if (cpuSerialNum.Equals(""))
                cpuSerialNum = "NOPROCESSORAVAIL";
            return naturalPattern.Replace(cpuSerialNum, "");
        }

        /// <summary>
        /// Uses the operating system serial number from WMI, or the fixed text NOOSSERIALNUMAVAIL,
        /// then strips non-alphanumerics.
        /// </summary>
        private static string GetOSSerial()
        {
            string osSerialNum = "";
            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from  Win32_OperatingSystem");
                ManagementObjectCollection moCollection = moSearcher.Get();
                foreach (ManagementObject mo in moCollection)
                {
                    if (mo["SerialNumber"] != null)
                    {
                        osSerialNum = mo["SerialNumber"].ToString();
                    }
                }
            }
            catch
            { }

            if (osSerialNum.Equals(""))
                osSerialNum = "NOOSSERIALNUMAVAIL";
            return naturalPattern.Replace(osSerialNum, "");
        }

        /// <summary>
        /// Joins the three hardware strings with dots, e.g. "001A2B3C4D5E.CPU1.OS1", to form the id
        /// sent at registration.
        /// </summary>
        private static string GenerateDeviceID()
        {
            return GetMacAddress() + "." + GetCPUSerial() + "." + GetOSSerial();
        }

        /// <summary>
        /// Built on first use from the user name for CurrentUserID and the CurrentPassword at that
        /// moment, over the XML endpoint. It uses the stored connectionManager when the database
        /// wrapper is still null.
        /// </summary>
        private static MobileServerService MobileServiceClientInterfaceXML
        {
            get
            {
                if (mobileServiceClientInterfaceXML == null)
                {
                    if (mobileCEDB == null)
                        mobileCEDB = CreateNewDatabase(connectionManager);
                    String username = mobileCEDB.GetUsername(m_currentUserID);
                    string encryptedPassword = CurrentPassword;

                    mobileServiceClientInterfaceXML = new MobileServerService("XMLBasedMobileComm", username, encryptedPassword, new meldaRel.MobileServer.MobileServiceClientFactory());
                }
                return mobileServiceClientInterfaceXML;
            }
        }

        /// <summary>
        /// Same as the XML wrapper but cached separately for CAD requests.
        /// </summary>
        private static MobileServerService MobileServiceCADClientInterfaceXML
        {
            get
            {
                if (mobileServiceCADClientInterfaceXML == null)
                {
                    if (mobileCEDB == null)
                        mobileCEDB = CreateNewDatabase(connectionManager);
                    String username = mobileCEDB.GetUsername(m_currentUserID);
                    string encryptedPassword = CurrentPassword;
                    mobileServiceCADClientInterfaceXML = new MobileServerService("XMLBasedMobileComm", username, encryptedPassword, new meldaRel.MobileServer.MobileServiceClientFactory());
                }
                return mobileServiceCADClientInterfaceXML;
            }
        }

        /// <summary>
        /// Same construction over the MTOM endpoint, used by CloseChart.
        /// </summary>
        private static MobileServerService MobileServiceClientInterfaceMTOM
        {
            get
            {
                if (mobileServiceClientInterfaceMTOM == null)
                {
                    if (mobileCEDB == null)
                        mobileCEDB = CreateNewDatabase(connectionManager);
                    String username = mobileCEDB.GetUsername(m_currentUserID);
                    string encryptedPassword = CurrentPassword;

                    mobileServiceClientInterfaceMTOM = new MobileServerService("MTOMBasedMobileComm", username, encryptedPassword, new MobileServiceClientFactory());
                }
                return mobileServiceClientInterfaceMTOM;
            }
        }

        /// <summary>
        /// Returns a new SQLite-backed wrapper on each call, and remembers a non-null manager for
        /// the methods that take none; callers assign the result to mobileCEDB.
        /// </summary>
        private static IMobileDatabase CreateNewDatabase(IConnectionManager connectionManager)
        {
            if (connectionManager != null)
                Communications.connectionManager = connectionManager;
            return new MobileDatabaseSQLite(connectionManager);
        }

        public static DataTable LookupPatientName(string lname, string fname)
        {
            // The omitted first name becomes an empty string and the omitted date of birth
            // DateTime.MinValue.
            return LookupPatientName(lname, fname, DateTime.MinValue);
        }

        public static DataTable LookupPatientName(string lname)
        {
            return LookupPatientName(lname, string.Empty, DateTime.MinValue);
        }

        /// <summary>
        /// Searches server patients by name and optional date of birth through the cached XML
        /// wrapper. SOAP faults get a message suggesting a larger allowed data size; other errors
        /// become ComConfigurationException.
        /// </summary>
        public static DataTable LookupPatientName(string lname, string fname, DateTime dob)
        {
            if (m_currentServiceID < 1)
            {
                throw new ComAuthenticationException("Service ID has not been set.");
            }
            // E-4678 - build table from returns so columns with no rows aren't blank.
            DataTable patients = new DataTable();
            try
            {
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }

                patients = GetDataTableFromXML(MobileServiceClientInterfaceXML.GetPatientDetails2(m_currentServiceID, lname, fname, dob, string.Empty, machineId).ReturnData);
            }
            catch (FaultException fe)
            {
                throw new ComCommunicationsException("Problem getting patient information. Possibly increase allowable data size in configuration file. Please see evteZa Windows Manual." + fe.Message);
            }
            catch (Exception e)
            {
                throw new ComConfigurationException(e.Message);
            }
            return patients;
        }

        public static DataTable LookupPatientSSN(string ssn, string lname, string fname)
        {
            return LookupPatientSSN(ssn, lname, fname, DateTime.MinValue);
        }

        public static DataTable LookupPatientSSN(string ssn, string lname)
        {
            return LookupPatientSSN(ssn, lname, string.Empty, DateTime.MinValue);
        }

        public static DataTable LookupPatientSSN(string ssn)
        {
            return LookupPatientSSN(ssn, string.Empty, string.Empty, DateTime.MinValue);
        }

        /// <summary>
        /// Searches server patients by SSN and the optional name and date of birth. It uses a fresh
        /// raw client and treats a non-zero status as an error.
        /// </summary>
        public static DataTable LookupPatientSSN(string ssn, string lname, string fname, DateTime dob)
        {
            if (m_currentServiceID < 1)
            {
                throw new ComAuthenticationException("Service ID has not been set.");
            }
            DataTable patients = new DataTable();
            meldaRel.MobileServer.GenericReturnType returnValue = new meldaRel.MobileServer.GenericReturnType();
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }

                returnValue = mobileServer.GetPatientDetails2(m_currentServiceID, lname, fname, dob, ssn, machineId);
                if (returnValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(returnValue.StatusMessage);
                }

                patients = GetDataTableFromXML(returnValue.ReturnData);
                mobileServer.Close();
            }
            catch (FaultException fe)
            {
                mobileServer.Abort();
                throw new ComCommunicationsException("Problem getting patient information. Possibly increase allowable data size in configuration file. Please see evteZa Windows Manual." + fe.Message);
            }
            catch (Exception e)
            {
                throw new ComConfigurationException(e.Message);
            }
            return patients;
        }

        /// <summary>
        /// Fetches one patient's full DataSet from the server for this service and machine.
        /// </summary>
        public static DataSet GetPatientInfo(int ptid, IConnectionManager connectionManager)
        {
            DataSet patientDS = new DataSet("PATIENT");
            try
            {
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }

                patientDS = GetDataSetFromXML(MobileServiceClientInterfaceXML.GetPatientInfo2(m_currentServiceID, ptid, machineId).ReturnData);
            }
            catch (Exception e)
            {
                throw new ComConfigurationException(e.Message);
            }
            return patientDS;
        }

        /// <summary>
        /// Imports a server patient into the local chart prid. It returns false when the server
        /// sends no PT_MAIN row, and otherwise returns the import handler's result.
        /// </summary>
        public static bool ImportPatient(int ptid, int prid, IConnectionManager connectionManager)
        {
            bool retVal = true;
            if (mobileCEDB == null)
                mobileCEDB = CreateNewDatabase(connectionManager);
            mobileCEDB.ThrowIfNotExists();
            meldaRel.MobileServer.GenericReturnType returnValue;
            mobileServer = new MobileServiceClient("XMLBasedMobileComm");
            try
            {
                string machineId = string.Empty;
                if (!TryGetMachineId(connectionManager, out machineId))
                {
                    throw new ComCommunicationsException("This device is not properly registered, Both a MachineId and DeviceId could not be located.");
                }

                // Here the executing assembly's version is sent, not the entry assembly's as in
                // the other calls.
                string myMobileVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                returnValue = MobileServiceClientInterfaceXML.GetPatientDataSet2(m_currentServiceID, ptid, m_currentUserID, machineId, myMobileVersion);
                if (returnValue.StatusCode != 0)
                {
                    throw new ComConfigurationException(returnValue.StatusMessage);
                }
                DataSet patientDS = GetDataSetFromXML(returnValue.ReturnData);
                if (!patientDS.Tables.Contains("PT_MAIN") || patientDS.Tables["PT_MAIN"].Rows.Count < 1)
                {
                    return false;
                }

                //Get Date of service for Subscriber Check
                string tempSQL = string.Format("SELECT DT_DISP FROM PR_MAIN WHERE PRID = {0}", prid);
                string dt_disp = (DataAccessHelper.ExecuteScalar(connectionManager, tempSQL))?.ToString();
                if (string.IsNullOrEmpty(dt_disp))
                {
                    throw new ComConfigurationException("Chart PRID: " + prid.ToString() + " does not exist.");
                }
                // The server reports subscriber status for that patient and date, and the import
                // handler uses it.
                int isSubscriber = mobileServer.IsSubscriber(ptid, dt_disp);

                PatientImportHandler piHandler = new PatientImportHandler(connectionManager, patientDS, myMobileVersion);
                piHandler.SetPRID(prid);
                retVal = piHandler.ProcessPatientImport(ptid, isSubscriber);

                mobileServer.Close();
            }
            catch (Exception e)
            {
                mobileServer.Abort();
                throw new ComConfigurationException(e.Message);
            }
            return retVal;
        }
    }
}
