/*
 * Runs a two-page WPF wizard that installs a Windows service from files bundled next to this
 * executable, then points another installed application at that service. On Next, any service with
 * the entered name is uninstalled and the WS folder is copied to the install folder plus the
 * service name. The service and device ids are then read from the SQLite database in the chosen
 * folder, and the copied service's exe.config fills the second page, with its localhost message
 * URL moved to a free TCP port. On Install, the edited values are written back into that config
 * and InstallUtil runs on a BackgroundWorker, whose Pass or Fails result picks the completion
 * branch. A successful run writes the service name and message URL into the other application's
 * exe.config, found through the registry, and saves the grown port list into this executable's own
 * appSettings. Text boxes and labels carry values from step to step, and the window cannot be
 * closed except through Cancel or Finish.
 */
using evteZaWindows.Common.Logger;
using evteZaWindows.Database;
using evteZaWindows.Framework.Data.Sqlite;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml;
using System.Configuration;
using System.Windows.Threading;

namespace EMSServiceInstallation
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// ExecuteScalar returns only the first column of the first row, so when SERVICES has
        /// several rows only the first row's SERVICE_ID is used; the same holds for the device
        /// query below.
        /// </summary>
        private const string GETSERVICEID = "select SERVICE_ID AS ServiceId from SERVICES";
        private const string GETDEVICEID = "select DeviceID from mobiledb_info";
        /// <summary>
        /// Appended to an executable's name to build its config file name, e.g. "Service" +
        /// ".exe.config" gives "Service.exe.config".
        /// </summary>
        private const string EXECONFIG = ".exe.config";
        private const string NODECONFIGURATION = "configuration";
        private const string PATHSLASH = "\\";
        private const string DISPLAYNAME = "DisplayName";
        /// <summary>
        /// Compared case-insensitively with each product's DisplayName in GetInstallPathMobileApp
        /// to find the other application's install folder.
        /// </summary>
        private const string MOBILEAPPNAME = "RALBEREN emsCharts for Windows V4";
        /// <summary>
        /// MF_BYCOMMAND is zero, so passing MF_GRAYED alone (0x1) equals MF_GRAYED | MF_BYCOMMAND.
        /// EnableMenuItem therefore reads SC_CLOSE as a command id, not as a menu position.
        /// </summary>
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;

        /// <summary>
        /// System-menu command id of the Close item, which HwndSourceHook greys out when the window
        /// is shown.
        /// </summary>
        private const uint SC_CLOSE = 0xF060;

        /// <summary>
        /// Compared as an exact string with the installed tool's DisplayVersion. Any difference,
        /// older or newer, makes BtnExecuteTool_Click run the bundled setup before the tool starts.
        /// </summary>
        private const string diagnostic_tool_ver = "1.1.0";

        private const int WM_SHOWWINDOW = 0x00000018;  //https://msdn.microsoft.com/en-us/library/windows/desktop/ms632614(v=vs.85).aspx.
        /// <summary>
        /// Marked handled in HwndSourceHook, so the window ignores requests to close.
        /// </summary>
        private const int WM_CLOSE = 0x10;

        /// <summary>
        /// Read from this executable's appSettings when the window is created. The worker uses the
        /// installer name, framework folder and parameter name to build the InstallUtil command,
        /// and both config readers and writers use the XML file name.
        /// </summary>
        readonly string WindowsServiceInstallerName = Convert.ToString(ConfigurationManager.AppSettings["WindowsServiceInstallerName"]);
        readonly string MSDotNET_FrameworkVersion = Convert.ToString(ConfigurationManager.AppSettings["MSDotNET_FrameworkVersion"]);
        readonly string WSParameterName = Convert.ToString(ConfigurationManager.AppSettings["WSParameterName"]);
        readonly string WSXMLConfigFileName = Convert.ToString(ConfigurationManager.AppSettings["WindowsServiceXMLConfigFileName"]);

        /// <summary>
        /// Port list split from the strSignalRMessURLPort setting. GetMaxValue sorts this same list
        /// in place into descending order.
        /// </summary>
        ArrayList ArrySignalRMessURLPortNumber;
        /// <summary>
        /// Port chosen by the last GetFreePortSignalRMessURL call. It is 0 until a URL with a
        /// localhost segment has been processed, and it is appended to the saved port list.
        /// </summary>
        int intSignalRMsgURLPort = 0;

        private static readonly ILog _installLogger = evteZaWindows.Common.Logger.LogManager.GetLogger(LogType.InstallationLog);
        IConnectionManager ConnectionManager;
        /// <summary>
        /// Matches every character that is not an ASCII letter or digit. The device-id helpers
        /// delete these matches, e.g. "00:1A:2B" becomes "001A2B".
        /// </summary>
        private static readonly Regex naturalPattern = new Regex("[^0-9A-Za-z]");

        /// <summary>
        /// Install folder of the other application. UpdateConfig_MobileApplication sets it during
        /// completion.
        /// </summary>
        string strGetInstallPathMobileApp = string.Empty;
        /// <summary>
        /// Port list with the newly chosen port appended, e.g. "8080,8081,". It is written back to
        /// this program's config after a successful install, so the next run starts its port search
        /// from the highest recorded port.
        /// </summary>
        string glSignalRMessURLPortNumber = string.Empty;
        /// <summary>
        /// Copied service folder (install path + service name), set by InitializeControlsOnNext and
        /// deleted by Back and Cancel. It is empty before Next, and deleting it then does nothing
        /// because Directory.Exists("") is false.
        /// </summary>
        string strServiceInstallerFolderPath = string.Empty;
        /// <summary>
        /// Replaced by the result of splitting the message URL on '/' in GetFreePortSignalRMessURL.
        /// </summary>
        string[] ArrySignalRMessageURL = new string[8000];

        /// <summary>
        /// Reset to 0 for each install and raised by 3 for each non-blank line InstallUtil writes.
        /// The output handler writes it on a thread-pool thread.
        /// </summary>
        private int progressPercent;
        /// <summary>
        /// Runs InstallUtil off the UI thread; the constructor wires its events. The string its
        /// DoWork leaves in e.Result picks the branch in BcLoad_RunWorkerCompleted.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker bcLoad = new System.ComponentModel.BackgroundWorker();

        // For disabling the close button
        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", EntryPoint = "EnableMenuItem")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the thread that started it, here the UI
        /// thread, so the bar can be set directly.
        /// </summary>
        private void BcLoad_ProgressChanged(Object sender, System.ComponentModel.ProgressChangedEventArgs e)
        { 
            progressBar.Value = e.ProgressPercentage;
        }

        public MainWindow()
        {
            _installLogger.Info("InitializeComponent : On Start Initialize Component & Controls entered");

            // InitializeComponent creates the XAML controls, so it has to run before
            // InitializeControls sets them.
            InitializeComponent();
            InitializeControls();
            // Opens the database from the folder in this executable's settings.
            // OpenLocalDBConnection throws when the file is missing, so the window cannot be
            // created without that file.
            ConnectionManager = OpenLocalDBConnection(ConfigurationManager.AppSettings.Get("DatabasePath"));

            bcLoad.DoWork += new System.ComponentModel.DoWorkEventHandler(BcLoad_DoWork);
            bcLoad.RunWorkerCompleted += BcLoad_RunWorkerCompleted;
            // ReportProgress throws unless WorkerReportsProgress is true, so this must be set
            // before the worker first runs.
            bcLoad.WorkerReportsProgress = true;
            bcLoad.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(BcLoad_ProgressChanged);
            bcLoad.WorkerSupportsCancellation = true;

            _installLogger.Info("InitializeControls : Initialize component & controls execute successfully");
        }

        /// <summary>
        /// Puts the window on its first page: service name, install folder and database folder
        /// inputs with Next and Cancel, filled with defaults from appSettings. Back and Install
        /// Again call it to start over, and it clears any message left from earlier steps.
        /// </summary>
        private void InitializeControls()
        {
            btnNext.Visibility = Visibility.Visible;
            btnServiceInsAgain.Visibility = Visibility.Hidden;
            lblServiceIns.Visibility = Visibility.Visible;
            lblServiceName.Visibility = Visibility.Visible;
            btnBack.Visibility = Visibility.Hidden;
            btnFinish.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Visible;
            btnExecuteDiagnosticTool.Visibility = Visibility.Hidden;
            txtServiceInstallerpath.Visibility = Visibility.Visible;
            txtServiceName.Visibility = Visibility.Visible;
            btnServiceInstaller.Visibility = Visibility.Hidden;
            btnbrowServiceInspath.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Hidden;
            txtDatabasePath.Visibility = Visibility.Visible;
            txtSignalRHUBpath.Visibility = Visibility.Hidden;
            txtSignalRMessURL.Visibility = Visibility.Hidden;
            lblDBpath.Visibility = Visibility.Visible;
            lblSignalRHubPath.Visibility = Visibility.Hidden;
            lblSignalRMessURL.Visibility = Visibility.Hidden;
            btnbrowDBpathSelection.Visibility = Visibility.Visible;
            lblDeviceID.Visibility = Visibility.Hidden;
            lblServiceID.Visibility = Visibility.Hidden;
            lblUpdateInterval.Visibility = Visibility.Hidden;
            lblRestAPITimeOut.Visibility = Visibility.Hidden;
            lblWebAPIURL.Visibility = Visibility.Hidden;
            lblDeviceIDDet.Visibility = Visibility.Hidden;
            lblServiceIDDet.Visibility = Visibility.Hidden;
            txtUpdateInTime.Visibility = Visibility.Hidden;
            txtAPITimeOut.Visibility = Visibility.Hidden;
            txtWebAPIURL.Visibility = Visibility.Hidden;
            txtUpInTimeR.Visibility = Visibility.Hidden;
            txtAPITimeOutR.Visibility = Visibility.Hidden;
            btnCancel.IsEnabled = true;
            btnBack.IsEnabled = true;
            btnServiceInstaller.IsEnabled = true;

            txtServiceName.Text = Convert.ToString(ConfigurationManager.AppSettings["ServiceName"]);
            txtServiceInstallerpath.Text = Convert.ToString(ConfigurationManager.AppSettings["ServiceInstallerpath"]);
            txtDatabasePath.Text = Convert.ToString(ConfigurationManager.AppSettings["DatabasePath"]);
            txtSignalRMessURL.Text = Convert.ToString(ConfigurationManager.AppSettings["SignalRMessageURL"]);

            var version = Assembly.GetEntryAssembly().GetName().Version;
            try
            {
                lblVersion.Content = string.Format("Version: {0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            catch (Exception ex)
            {
                _installLogger.Error("InitializeControls : " + ex.ToString());
            }

            ClearErrorMsg();
        }

        private void BtnbrowServiceInspath_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.ShowNewFolderButton = true;
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen folder is kept with a trailing "\". Later code relies on this
                    // when it appends the service name, e.g. "D:\Svc\" + "MySvc" gives
                    // "D:\Svc\MySvc".
                    txtServiceInstallerpath.Text = fbd.SelectedPath + "\\";
                    ClearErrorMsg();
                }
            }
        }

        private void BtnbrowDBpathSelection_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.ShowNewFolderButton = true;
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // The trailing "\" is kept here too. CheckForEMSChartsDatabase and
                    // OpenLocalDBConnection append another separator and the file name to this
                    // text.
                    txtDatabasePath.Text = fbd.SelectedPath + "\\";
                    ClearErrorMsg();
                }
            }
        }

        private void BtnServiceInstaller_Click(object sender, RoutedEventArgs e)
        {
            // Install button on the second page. It checks the hub URL, the message URL, the
            // device id and the service id in that order, and stops at the first failure with a
            // message.
            if (txtSignalRHUBpath.Text == "")
            {
                lblErrorMsg.Content = "Please enter SignalR HUB path";
                return;
            }
            else
            {
                if (!URLValidation(txtSignalRHUBpath.Text))
                {
                    lblErrorMsg.Content = "Please enter valid SignalR HUB path";
                    return;
                }
            }

            if (txtSignalRMessURL.Text == "")
            {
                lblErrorMsg.Content = "Please enter SignalR message URL";
                return;
            }
            else
            {
                if (!URLValidation(txtSignalRMessURL.Text))
                {
                    lblErrorMsg.Content = "Please enter valid SignalR message URL";
                    return;
                }
            }

            // lblDeviceIDDet holds the id read from the database, or the text
            // GetConfigurationFileDetails put there. Only a blank label stops the install here.
            if (string.IsNullOrWhiteSpace(Convert.ToString(lblDeviceIDDet.Content)))
            {
                lblErrorMsg.Content = "Device Id cannot be blank";
                return;
            }

            if (string.IsNullOrWhiteSpace(Convert.ToString(lblServiceIDDet.Content)))
            {
                lblErrorMsg.Content = "Please enter service id";
                return;
            }

            #region UI controls initialization
            progressBar.Visibility = Visibility.Visible;
            progressPercent = 0;

            // Install, Back and Cancel stay disabled while the worker runs, so RunWorkerAsync
            // cannot be called again while it is busy; the failure and exception paths enable them
            // again.
            btnServiceInstaller.IsEnabled = false;
            btnBack.IsEnabled = false;
            btnCancel.IsEnabled = false;
            lblProgressMsg.Visibility = Visibility.Visible;

            lblProgressMsg.Content = "Installation Started...";
            lblProgressMsg.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
            ClearErrorMsg();
            #endregion

            // The service's config is written before InstallUtil starts the service, which reads it once.
            // If it cannot be written, the service is not installed and the page is usable again.
            if (!UpdateConfigurationDetails(txtServiceInstallerpath.Text + txtServiceName.Text))
            {
                progressBar.Visibility = Visibility.Hidden;
                lblProgressMsg.Visibility = Visibility.Hidden;
                btnServiceInstaller.IsEnabled = true;
                btnBack.IsEnabled = true;
                btnCancel.IsEnabled = true;
                lblErrorMsg.Content = "Sorry! Error occured while installation, please contact admin";
                return;
            }

            // Values are read from the controls here on the UI thread and passed as the argument,
            // because DoWork runs on another thread. Example installer path: "D:\Svc\" + "MySvc" +
            // "\" + the configured installer name.
            bcLoad.RunWorkerAsync(new Dictionary<string, string>
            {
                { "ServiceID", txtServiceName.Text },
                { "_serviceInstallerpath", txtServiceInstallerpath.Text + txtServiceName.Text + PATHSLASH + WindowsServiceInstallerName }
            });
        }

        /// <summary>
        /// Searches the 64-bit HKLM view under the key path taken from the service config's
        /// GetUnInstallPath value, held in txtGetUnInstallPath. Each product subkey's
        /// InstallProperties is opened, and the InstallLocation of a product whose DisplayName
        /// matches MOBILEAPPNAME is returned. Any error, such as a missing key leaving products
        /// null, is logged, and an empty string is returned.
        /// </summary>
        public string GetInstallPathMobileApp()
        {
            var installPath = string.Empty;
            try
            {
                _installLogger.Info("GetInstallPathMobileApp : start to read mobile appalication installation path");

                string keyPath = Convert.ToString(txtGetUnInstallPath.Text);

                // Get installation path of mobile application
                using (RegistryKey currentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey products = currentKey.OpenSubKey(keyPath, false))
                {
                    // There is no break after a match, so a later matching product overwrites the
                    // path found earlier.
                    foreach (string productCode in products.GetSubKeyNames())
                    {
                        using (RegistryKey applicationKey = products.OpenSubKey(productCode + "\\InstallProperties"))
                        {
                            if (applicationKey != null && string.Equals(Convert.ToString(applicationKey.GetValue(DISPLAYNAME)), MOBILEAPPNAME, StringComparison.CurrentCultureIgnoreCase))
                            {
                                //locate installation path in windows installer registry
                                installPath = Convert.ToString(applicationKey.GetValue("InstallLocation"));
                            }
                        }
                    }
                }

                _installLogger.Info("GetInstallPathMobileApp : get mobile appalication installation path successfully.");
            }
            catch (Exception ex)
            {
                _installLogger.Error("GetInstallPathMobileApp : " + ex.ToString());
            }

            return installPath;
        }

        /// <summary>
        /// Directory of the running assembly with URL escapes undone. For example, Location "C:\My
        /// App\Setup.exe" gives uri.Path "C:/My%20App/Setup.exe", which unescapes and reduces to
        /// "C:\My App".
        /// </summary>
        public string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().Location);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));  
            }
        }

        /// <summary>
        /// Copy Service Installer software to specified path
        /// </summary>
        private void CopyInstallerSoftware()
        {
            ClearErrorMsg();
            try
            {
                #region Get Exe Nested Folder path
                // The bundled service files live in a WS folder beside this executable; a missing
                // folder ends the copy with a message below.
                string WSfolderPath = "";
                WSfolderPath = AssemblyDirectory;

                _installLogger.Info("installSoftware : start to read WS folder");

                if (Directory.Exists(WSfolderPath))
                {
                    WSfolderPath = WSfolderPath + "\\WS";
                }

                _installLogger.Info("CopyInstallerSoftware : Get WS folder successfully");
                #endregion

                #region Installation Service Installer process on given location -1
                // Relies on the path box ending in "\", as Browse leaves it. A typed path without
                // one is joined straight to the name, e.g. "D:\Svc" + "MySvc" gives "D:\SvcMySvc".
                string _serviceInstallerpath = txtServiceInstallerpath.Text + txtServiceName.Text;

                _installLogger.Info("CopyInstallerSoftware : read service installer path successfully");

                // Any earlier copy is removed first. DeleteServiceInstallerFolder logs and
                // swallows its failures, and File.Copy below overwrites any files that were left
                // behind.
                if (Directory.Exists(_serviceInstallerpath))
                {
                    DeleteServiceInstallerFolder(_serviceInstallerpath);
                }

                Directory.CreateDirectory(_serviceInstallerpath);

                _installLogger.Info("CopyInstallerSoftware : Start to installation service installer process -1");

                if (Directory.Exists(WSfolderPath))
                {
                    _installLogger.Info("CopyInstallerSoftware : Start to copy/overwrite the files on destination");

                    //copy the directory structure first
                    foreach (string dirPath in Directory.GetDirectories(WSfolderPath, "*", SearchOption.AllDirectories))
                    {
                        // Replacing the source prefix maps each path into the target, e.g.
                        // "C:\App\WS\bin" becomes "D:\Svc\MySvc\bin".
                        Directory.CreateDirectory(dirPath.Replace(WSfolderPath, _serviceInstallerpath));
                    }

                    //copy all the files now
                    foreach (string newPath in Directory.GetFiles(WSfolderPath, "*.*", SearchOption.AllDirectories))
                    {
                        File.Copy(newPath, newPath.Replace(WSfolderPath, _serviceInstallerpath), true);
                    }

                    _installLogger.Info("CopyInstallerSoftware : copy/overwrite the files on destination successfully");
                }
                else
                {
                    // The target folder has already been created empty at this point; Back or
                    // Cancel removes it.
                    lblErrorMsg.Content = "Windows Service files does not exists in given folder";
                    return;
                }
                #endregion

                #region Config file process -2
                _installLogger.Info("CopyInstallerSoftware : Start to read system root directory process -2");

                // The database is looked up in the folder from the Database Path box, and the ids
                // are read from it: that is the database written into the service's config.
                if (CheckForEMSChartsDatabase())
                {
                    // Replaces the manager opened in the constructor with one for the folder the
                    // user chose. If opening throws, the outer catch shows the general error.
                    ConnectionManager = OpenLocalDBConnection(txtDatabasePath.Text);

                    // GetValueFromDatabase sets the error label and returns null on any failure,
                    // including an empty table, where ExecuteScalar gives null.
                    string strServiceID = GetValueFromDatabase(GETSERVICEID);
                    string strDeviceID = string.Empty;

                    try
                    {
                        strDeviceID = GetValueFromDatabase(GETDEVICEID);
                    }
                    catch (Exception ex)
                    {
                        // Ignore: installation goes on without a device id
                        strDeviceID = string.Empty;
                        _installLogger.Error("CopyInstallerSoftware : Error in fetching Device Id from Db." + ex.ToString());
                    }

                    // Fills the second page from the copied service config. The ids go into the
                    // labels that BtnServiceInstaller_Click checks and UpdateConfigurationDetails
                    // writes.
                    GetConfigurationFileDetails(_serviceInstallerpath, strDeviceID, strServiceID);
                }
                else
                {
                    // Without the database file, Install is hidden on the second page; only Back
                    // or Cancel remain.
                    btnServiceInstaller.Visibility = Visibility.Hidden;
                    lblErrorMsg.Content = "Sorry! No database found, please contact admin";
                }
                #endregion
            }
            catch (Exception ex)
            {
                lblErrorMsg.Content = "Sorry! Error occured while installation, please contact admin";
                _installLogger.Error("CopyInstallerSoftware - Main : " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs the query on a fresh connection and returns the first column of the first row as
        /// text; a DBNull value gives "". Any failure, including the null from an empty result,
        /// sets lblErrorMsg and returns null instead of throwing, so callers must run on the UI
        /// thread.
        /// </summary>
        public string GetValueFromDatabase(string query)
        {
            _installLogger.Info("GetValueFromDatabase : Initialize - reading value from database");

            try
            {
                object value;
                using (var connection = ConnectionManager.OpenConnection())
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = query;
                        value = cmd.ExecuteScalar();
                    }
                }

                _installLogger.Info("GetValueFromDatabase :  get data from database successfully");
                return value.ToString();
            }
            catch (Exception ex)
            {
                lblErrorMsg.Content = "Error during reading data from database.";
                _installLogger.Error("GetValueFromDatabase : Error during fetching data from database. - " + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Installation Service Installer process
        /// </summary>
        private void BcLoad_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                progressPercent = 0;
                bcLoad.ReportProgress(progressPercent);

                // The dictionary built in BtnServiceInstaller_Click; the worker reads no controls
                // itself.
                var installArgs = e.Argument as Dictionary<string, string>;

                string SystemRoot = Environment.GetEnvironmentVariable("SystemRoot");
                _installLogger.Info("BcLoad_DoWork : Get system root directory successfully");

                _installLogger.Info("BcLoad_DoWork : Start installation command process -3");

                Process InstallProcess = new Process();
                // Builds "%SystemRoot%\Microsoft.NET\Framework\<configured
                // version>\InstallUtil.exe" from the environment variable and the setting.
                InstallProcess.StartInfo.FileName = Path.Combine(SystemRoot, @"Microsoft.NET\Framework\" + MSDotNET_FrameworkVersion + @"\InstallUtil.exe");
                InstallProcess.StartInfo.Verb = "runas";
                // Double quotes are stripped from both values so each stays one quoted argument.
                // With parameter name P, service "MySvc" and path "D:\Svc\MySvc\Inst.exe", the
                // arguments are /P="MySvc" "D:\Svc\MySvc\Inst.exe".
                InstallProcess.StartInfo.Arguments = "/" + WSParameterName + "=\"" + installArgs["ServiceID"].Replace("\"", string.Empty) + "\" " + "\"" + installArgs["_serviceInstallerpath"].Replace("\"", string.Empty) + "\"";
                InstallProcess.StartInfo.CreateNoWindow = true;
                // Redirecting standard output and error requires UseShellExecute to be false.
                InstallProcess.StartInfo.UseShellExecute = false;
                // set up output redirection
                InstallProcess.StartInfo.RedirectStandardOutput = true;
                InstallProcess.StartInfo.RedirectStandardError = true;
                // see below for output handler
                InstallProcess.EnableRaisingEvents = true;
                StringBuilder output = new StringBuilder();
                int lineCount = 0;

                // Runs on a thread-pool thread for each output line. Blank lines are skipped, so
                // they neither count nor move the bar. Progress is reported before 3 is added, so
                // the first line reports 0 and the second reports 3.
                InstallProcess.OutputDataReceived += (outputSender, outputArgs) =>
                {
                    if (!string.IsNullOrWhiteSpace(outputArgs.Data))
                    {
                        output.Append("\n[" + (++lineCount) + "]: " + outputArgs.Data);

                        bcLoad.ReportProgress(progressPercent);
                        progressPercent = progressPercent + 3;
                    }
                };

                InstallProcess.Start();
                InstallProcess.BeginOutputReadLine();
                // The error output is read too, so a full error pipe cannot block the utility.
                InstallProcess.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // the end of the stream, so the collected output is complete when it is checked
                // below.
                InstallProcess.WaitForExit();

                if (InstallProcess.HasExited)
                {
                    _installLogger.Info("BcLoad_DoWork : executed installation command process -4");

                    // A nonzero exit code or install output containing the rollback success line
                    // is treated as a failed install; any other exit counts as a pass.
                    if (InstallProcess.ExitCode != 0 || output.ToString().Contains("The Rollback phase completed successfully."))
                    {
                        // "Fails" and "Pass" are the only values set. BcLoad_RunWorkerCompleted
                        // compares with "Fails" literally, and the result stays null when an
                        // exception reaches the catch below.
                        e.Result = "Fails";
                    }
                    else
                    {
                        e.Result = "Pass";
                    }
                }
            }
            catch (Exception ex)
            {
                // UI updates from this worker thread have to be marshalled to the dispatcher.
                // Install, Back and Cancel are enabled again, as on a failed install.
                Dispatcher.Invoke(new Action(() =>
                {
                    lblErrorMsg.Content = "Sorry! Error occured while installation, please contact admin";
                    btnServiceInsAgain.Visibility = Visibility.Hidden;
                    btnServiceInstaller.IsEnabled = true;
                    btnCancel.IsEnabled = true;
                    btnBack.IsEnabled = true;
                }));
                _installLogger.Error("BcLoad_DoWork : " + ex.ToString());
            }
        }

        /// <summary>
        /// Start config process on completion of Installation Service Installer process async process
        /// </summary>
        private void BcLoad_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            #region Incase of error
            // Result is null only when DoWork caught an exception, and that handler has already
            // re-enabled the buttons; in that case only the progress bar is hidden below.
            if (e.Result != null)
            {
                if (e.Result.ToString() == "Fails")
                {
                    // A failed InstallUtil run is reported to the user with this credential
                    // message in red.
                    myLabel.Content = "Login failed. Please enter valid Administrator credential.";
                    myLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);

                    // Shows the second page again with Install visible, so the user can retry with
                    // the values still in the boxes; the folder path is recomputed from the same
                    // text.
                    InitializeControlsOnNext();

                    btnServiceInstaller.IsEnabled = true;
                    btnCancel.IsEnabled = true;
                    btnBack.IsEnabled = true;

                    lblProgressMsg.Visibility = Visibility.Hidden;
                }
                else
                {
                    #region Installation completed successfully
                    // The application's config is written, then the port list. RemoveDatafromTextBox
                    // must come after both because they read the text boxes it clears.
                    bool mobileAppConfigUpdated = UpdateConfig_MobileApplication();

                    // update latest port no range
                    UpdateConfigFileValue("strSignalRMessURLPort", glSignalRMessURLPortNumber);

                    // Hides the wizard and clears myLabel. OnSuccessfulInstallation runs after it
                    // so that its message and Finish button are not cleared again.
                    InitializeControlsOnConfirmInstall();
                    RemoveDatafromTextBox();

                    lblProgressMsg.Visibility = Visibility.Hidden;
                    // The service is installed either way; a failed write of the application's config
                    // is shown in place of the success message.
                    OnSuccessfulInstallation(mobileAppConfigUpdated ? "The installation completed successfully" : "The service was installed, but the application's config could not be updated, please contact admin");
                    #endregion
                }
            }

            progressBar.Visibility = Visibility.Hidden;
            #endregion
        }

        /// <summary>
        /// Removes a copied service folder and everything in it. Top-level *.scc files get Normal
        /// attributes first, because Directory.Delete fails on read-only files; files in subfolders
        /// are not reset. Errors are only logged.
        /// </summary>
        private void DeleteServiceInstallerFolder(string path)
        {
            try
            {
                // This code is use to delete all file and folder of service installer folder if exists before copy
                if (Directory.Exists(path))
                {
                    System.IO.DirectoryInfo di = new DirectoryInfo(path);

                    FileInfo[] files = di.GetFiles("*.scc");

                    if (files.Any())
                    {
                        foreach (FileInfo fi in files)
                        {
                            fi.Attributes = FileAttributes.Normal;
                            fi.Delete();
                        }
                    }

                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                _installLogger.Error("DeleteServiceInstallerFolder : " + ex.ToString());
            }
        }

        /// <summary>
        /// Clears the boxes that the completion step read from. InitializeControls refills the
        /// first three from appSettings when the user installs again.
        /// </summary>
        private void RemoveDatafromTextBox()
        {
            txtServiceName.Text = "";
            txtServiceInstallerpath.Text = "";
            txtDatabasePath.Text = "";
            txtemsChartsMobileV3.Text = "";
            txtProcess.Text = "";
            txtGetUnInstallPath.Text = "";
        }

        /// <summary>
        /// Get ConfigurationFile Detail of emsChartsWindowsService and save data in labels
        /// </summary>
        private void GetConfigurationFileDetails(string appConfigPath, string DeviceID, string service_id)
        {
            _installLogger.Info("GetConfigurationFileDetails : Initialize - reading config file");

            try
            {
                // Comma-separated ports recorded by earlier installs in this executable's
                // settings, e.g. "8080,8081,".
                string strSignalRMessURLPortNumber = Convert.ToString(ConfigurationManager.AppSettings["strSignalRMessURLPort"]);

                // Read Device ID & Service ID
                lblDeviceIDDet.Content = DeviceID;
                lblServiceIDDet.Content = service_id;

                //Read All Data From Config File

                string configFile = appConfigPath + PATHSLASH + WSXMLConfigFileName + EXECONFIG;
                XmlDocument doc = new XmlDocument();
                // Load throws when the copied folder lacks the config. The catch below logs it,
                // and the second page then shows only the ids.
                doc.Load(configFile);

                XmlNode configurationElements = null;
                // The root element is found by name; if names repeat, these loops keep the last
                // match.
                foreach (XmlNode node in doc.ChildNodes)
                {
                    if (node.Name == NODECONFIGURATION)
                    {
                        configurationElements = node;
                    }
                }

                if (configurationElements != null)
                {
                    XmlNode appSettings = null;
                    foreach (XmlNode node in configurationElements.ChildNodes)
                    {
                        if (node.Name == "appSettings")
                        {
                            appSettings = node;
                        }
                    }
                    if (appSettings != null)
                    {
                        foreach (XmlNode childNode in appSettings.ChildNodes)
                        {
                            // Only elements with a key attribute are read, and keys not listed
                            // below are ignored. An exception on any entry, such as a non-integer
                            // RestAPITimeout, ends the loop and leaves later keys unread.
                            if (childNode.Attributes != null && childNode.Attributes["key"] != null)
                            {
                                switch (childNode.Attributes["key"].Value)
                                {
                                    case "Process":
                                        txtProcess.Text = childNode.Attributes["value"].Value;
                                        break;
                                    case "GetUnInstallPath":
                                        txtGetUnInstallPath.Text = childNode.Attributes["value"].Value;
                                        break;
                                    case "emsChartsMobileV3":
                                        txtemsChartsMobileV3.Text = childNode.Attributes["value"].Value;
                                        break;
                                    case "SignalRHubPath":
                                        txtSignalRHUBpath.Text = childNode.Attributes["value"].Value;
                                        break;
                                    case "SignalRMessageURL":
                                        // Moves the localhost port to a free one. When that
                                        // returns null, the config's URL is shown unchanged.
                                        txtSignalRMessURL.Text = GetFreePortSignalRMessURL(Convert.ToString(childNode.Attributes["value"].Value), strSignalRMessURLPortNumber) ?? childNode.Attributes["value"].Value;
                                        break;
                                    case "DeviceId":
                                        // The config value itself is ignored here. Only a blank
                                        // database id reacts, replacing the label with a message
                                        // and hiding Install.
                                        if (string.IsNullOrWhiteSpace(Convert.ToString(lblDeviceIDDet.Content)))
                                        {
                                            lblDeviceIDDet.Content = "Device is not registered.Please contact to Admin.";
                                            btnServiceInstaller.Visibility = Visibility.Hidden;
                                        }
                                        break;
                                    case "ServiceId":
                                        if (string.IsNullOrWhiteSpace(Convert.ToString(lblServiceIDDet.Content)))
                                        {
                                            lblServiceIDDet.Content = "Service not available.Please contact to Admin.";
                                            btnServiceInstaller.Visibility = Visibility.Hidden;
                                        }
                                        break;
                                    case "UpdateInterval":
                                        txtUpdateInTime.Text = childNode.Attributes["value"].Value;
                                        txtUpInTimeR.Text = " minute";
                                        break;
                                    case "RestAPITimeout":
                                        // Convert.ToInt32 throws on a non-integer value, which
                                        // ends reading as described above; an integer is shown as
                                        // it is, e.g. "30".
                                        int RestAPITimeout = Convert.ToInt32(childNode.Attributes["value"].Value);
                                        txtAPITimeOut.Text = RestAPITimeout.ToString();
                                        txtAPITimeOutR.Text = " seconds";
                                        break;
                                    case "WebAPIUrl":
                                        txtWebAPIURL.Text = childNode.Attributes["value"].Value;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    _installLogger.Info("GetConfigurationFileDetails : read config file successfully");
                }
            }
            catch (Exception ex)
            {
                _installLogger.Error("GetConfigurationFileDetails : error during read config file : " + ex.ToString());
            }
        }

        /// <summary>
        /// Update Config File of emsChartsWindowsService on specified location
        /// </summary>
        private bool UpdateConfigurationDetails(string appConfigPath)
        {
            try
            {
                _installLogger.Info("UpdateConfigurationDetails : Initialize write config file");

                // start to modify configuration file settings
                string filePath = appConfigPath + PATHSLASH + WSXMLConfigFileName + EXECONFIG;

                // Clears attributes such as read-only so Save can overwrite the file. A missing
                // file makes Load throw, the method returns false, and BtnServiceInstaller_Click
                // stops before the worker starts.
                if (File.Exists(filePath))
                { File.SetAttributes(filePath, FileAttributes.Normal); }

                XmlDocument doc = new XmlDocument();
                doc.Load(filePath);

                XmlNode configurationElements = null;
                foreach (XmlNode node in doc.ChildNodes)
                {
                    if (node.Name == NODECONFIGURATION)
                    {
                        configurationElements = node;
                    }
                }

                if (configurationElements != null)
                {
                    XmlNode appSettings = null;
                    foreach (XmlNode node in configurationElements.ChildNodes)
                    {
                        if (node.Name == "appSettings")
                        {
                            appSettings = node;
                        }
                    }
                    if (appSettings != null)
                    {
                        // Only keys already present are updated; no keys are added. The values
                        // come from the second page's boxes and labels.
                        foreach (XmlNode chileNode in appSettings.ChildNodes)
                        {
                            if (chileNode.Attributes != null && chileNode.Attributes["key"] != null)
                            {
                                switch (chileNode.Attributes["key"].Value)
                                {
                                    case "DatabasePath":
                                        // Browse leaves a trailing '\' on the database folder, so
                                        // the result can contain a doubled separator, e.g.
                                        // "C:\Data\\evteZaWindows.db".
                                        chileNode.Attributes["value"].Value = Convert.ToString(txtDatabasePath.Text + PATHSLASH + "evteZaWindows.db");
                                        break;
                                    case "SignalRHubPath":
                                        chileNode.Attributes["value"].Value = txtSignalRHUBpath.Text;
                                        break;
                                    case "SignalRMessageURL":
                                        chileNode.Attributes["value"].Value = txtSignalRMessURL.Text;
                                        break;
                                    case "DeviceId":
                                        chileNode.Attributes["value"].Value = Convert.ToString(lblDeviceIDDet.Content);
                                        break;
                                    case "ServiceId":
                                        chileNode.Attributes["value"].Value = Convert.ToString(lblServiceIDDet.Content);
                                        break;
                                    case "UpdateInterval":
                                        chileNode.Attributes["value"].Value = txtUpdateInTime.Text;
                                        break;
                                    case "RestAPITimeout":
                                        chileNode.Attributes["value"].Value = txtAPITimeOut.Text;
                                        break;
                                    case "WebAPIUrl":
                                        chileNode.Attributes["value"].Value = txtWebAPIURL.Text;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    // The file is saved only when a configuration root was found. Without one,
                    // nothing is written and true is still returned.
                    doc.Save(filePath);

                    _installLogger.Info("UpdateConfigurationDetails : write config file successfully.");
                }
            }

            catch (Exception ex)
            {
                _installLogger.Error("UpdateConfigurationDetails : error during write config file : " + ex.ToString());
                return false;
            }
            // True means no exception occurred while loading, editing and saving.
            return true;
        }

        /// <summary>
        /// Update Service name on mobile application exe.Config file after successful installation
        /// </summary>
        private bool UpdateConfig_MobileApplication()
        {
            try
            {
                // The executable's name comes from the service config's Process value, and its
                // config is "<install folder>\<name>.exe.config".
                string strMobileApplicationName = Convert.ToString(txtProcess.Text);

                // Get mobile installation path
                strGetInstallPathMobileApp = GetInstallPathMobileApp();

                _installLogger.Info("UpdateConfig_MobileApplication : Initialize update config file of mobile application");

                // start to modify configuration file settings on mobile installation path 
                string filePath = strGetInstallPathMobileApp + PATHSLASH + strMobileApplicationName + EXECONFIG;

                if (File.Exists(filePath))
                { File.SetAttributes(filePath, FileAttributes.Normal); }

                XmlDocument doc = new XmlDocument();
                doc.Load(filePath);

                XmlNode configurationElements = null;
                foreach (XmlNode node in doc.ChildNodes)
                {
                    if (node.Name == NODECONFIGURATION)
                    {
                        configurationElements = node;
                    }
                }

                if (configurationElements != null)
                {
                    XmlNode appSettings = null;
                    foreach (XmlNode node in configurationElements.ChildNodes)
                    {
                        if (node.Name == "appSettings")
                        {
                            appSettings = node;
                        }
                    }
                    if (appSettings != null)
                    {
                        foreach (XmlNode childNode in appSettings.ChildNodes)
                        {
                            if (childNode.Attributes != null && childNode.Attributes["key"] != null)
                            {
                                switch (childNode.Attributes["key"].Value)
                                {
                                    // Writes the installed service's name and the port-adjusted
                                    // message URL into the other application's config.
                                    case "ServiceName":
                                        childNode.Attributes["value"].Value = Convert.ToString(txtServiceName.Text);
                                        break;
                                    case "SignalRMessageURL":
                                        childNode.Attributes["value"].Value = txtSignalRMessURL.Text;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    doc.Save(filePath);

                    _installLogger.Info("UpdateConfig_MobileApplication : re - write config file successfully.");
                }
            }
            catch (Exception ex)
            {
                _installLogger.Error("UpdateConfig_MobileApplication : error during re - write config file : " + ex.ToString());
                return false;
            }
            // True only when the file was loaded and saved without error; the completion handler
            // picks its message from this result.
            return true;
        }

        /// <summary>
        /// Show completion status on myLabel
        /// </summary>
        private void OnSuccessfulInstallation(string message)
        {
            // Called from RunWorkerCompleted, which already runs on the UI thread, so Invoke runs
            // the action at once.
            myLabel.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                myLabel.Content = message;
                myLabel.Visibility = Visibility.Visible;
                myLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                btnFinish.Visibility = Visibility.Visible;
                btnExecuteDiagnosticTool.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Hidden;
            }
            ));
        }

        /// <summary>
        /// url validation
        /// </summary>
        private bool URLValidation(string uriName)
        {
            Uri uriResult;
            return Uri.TryCreate(uriName, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        private void ClearErrorMsg()
        {
            // Clears both message labels; myLabel shows the install's success or failure.
            lblErrorMsg.Content = "";
            myLabel.Content = "";
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            #region Service Installer path Validation
            // Next on the first page. Once the checks pass, it switches to the second page, copies
            // the service files and fills that page.
            if (String.IsNullOrWhiteSpace(txtServiceName.Text))
            {
                lblErrorMsg.Content = "Please enter service name";
                return;
            }
            // Check service if exists then delete from services manager
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == txtServiceName.Text);
            if (service != null)
            {
                ServiceInstaller ServiceInstallerObj = new ServiceInstaller();
                System.Configuration.Install.InstallContext Context = new System.Configuration.Install.InstallContext("", null);

                ServiceInstallerObj.Context = Context;
                ServiceInstallerObj.ServiceName = txtServiceName.Text;
                ServiceInstallerObj.Uninstall(null);
            }

            _installLogger.Info("BtnNext_Click : validation - Service Installer path");

            if (String.IsNullOrWhiteSpace(txtServiceInstallerpath.Text))
            {
                lblErrorMsg.Content = "Please select service installer path";
                return;
            }
            #endregion

            #region Database path Validation
            if (String.IsNullOrWhiteSpace(txtDatabasePath.Text))
            {
                lblErrorMsg.Content = "Please select database path";
                return;
            }
            #endregion

            _installLogger.Info("BtnNext_Click : Initialize controls for next process");
            // InitializeControlsOnNext runs first: it shows Install and records the folder path.
            // CopyInstallerSoftware may then hide Install again when something is missing.
            InitializeControlsOnNext();

            _installLogger.Info("BtnNext_Click : Initialize copy software on selected folder");
            CopyInstallerSoftware();

        }

        private void BtnDBpathSelection_Click(object sender, RoutedEventArgs e)
        {
            #region SignalR HUB & MSG URL Validation
            // Checks the two URLs in order and shows the first failing message; nothing else
            // happens on this click.
            if (String.IsNullOrWhiteSpace(txtSignalRHUBpath.Text))
            {
                lblErrorMsg.Content = "Please enter SignalR HUB path";
                return;
            }
            if (!URLValidation(txtSignalRHUBpath.Text))
            {
                lblErrorMsg.Content = "Please enter valid SignalR HUB path";
                return;
            }
            if (String.IsNullOrWhiteSpace(txtSignalRMessURL.Text))
            {
                lblErrorMsg.Content = "Please enter SignalR message URL";
                return;
            }
            if (!URLValidation(txtSignalRMessURL.Text))
            {
                lblErrorMsg.Content = "Please enter valid SignalR message URL";
                return;
            }
            #endregion
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the folder copied by Next (the path is empty before Next, so nothing is
            // deleted) and returns to the first page.
            DeleteServiceInstallerFolder(strServiceInstallerFolderPath);
            InitializeControls();
        }

        private void InitializeControlsOnNext()
        {
            // Second page: SignalR boxes, id labels and the Web API URL, with Back and Install. It
            // records strServiceInstallerFolderPath from the first page's boxes, so it must run
            // while they still hold the name and path.
            btnServiceInsAgain.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Visible;
            btnFinish.Visibility = Visibility.Hidden;
            btnExecuteDiagnosticTool.Visibility = Visibility.Hidden;
            lblServiceIns.Visibility = Visibility.Hidden;
            lblServiceName.Visibility = Visibility.Hidden;
            txtServiceName.Visibility = Visibility.Hidden;
            txtServiceInstallerpath.Visibility = Visibility.Hidden;
            btnbrowServiceInspath.Visibility = Visibility.Hidden;
            txtDatabasePath.Visibility = Visibility.Hidden;
            lblDBpath.Visibility = Visibility.Hidden;
            btnbrowDBpathSelection.Visibility = Visibility.Hidden;
            btnNext.Visibility = Visibility.Hidden;
            btnServiceInstaller.Visibility = Visibility.Hidden;
            txtSignalRHUBpath.Visibility = Visibility.Visible;
            txtSignalRMessURL.Visibility = Visibility.Visible;
            lblSignalRHubPath.Visibility = Visibility.Visible;
            lblSignalRMessURL.Visibility = Visibility.Visible;
            lblDeviceID.Visibility = Visibility.Visible;
            lblServiceID.Visibility = Visibility.Visible;
            lblWebAPIURL.Visibility = Visibility.Visible;
            lblDeviceIDDet.Visibility = Visibility.Visible;
            lblServiceIDDet.Visibility = Visibility.Visible;
            txtWebAPIURL.Visibility = Visibility.Visible;

            strServiceInstallerFolderPath = txtServiceInstallerpath.Text + txtServiceName.Text;
            btnServiceInstaller.Visibility = Visibility.Visible;
        }

        private void InitializeControlsOnConfirmInstall()
        {
            // Hides every wizard input and leaves Install Again visible; OnSuccessfulInstallation
            // shows Finish and the diagnostic button afterwards.
            btnServiceInsAgain.Visibility = Visibility.Visible;
            btnBack.Visibility = Visibility.Hidden;
            lblServiceIns.Visibility = Visibility.Hidden;
            lblServiceName.Visibility = Visibility.Hidden;
            txtServiceName.Visibility = Visibility.Hidden;
            txtServiceInstallerpath.Visibility = Visibility.Hidden;
            btnbrowServiceInspath.Visibility = Visibility.Hidden;
            btnNext.Visibility = Visibility.Hidden;
            btnServiceInstaller.Visibility = Visibility.Hidden;
            btnFinish.Visibility = Visibility.Hidden;
            btnExecuteDiagnosticTool.Visibility = Visibility.Hidden;
            txtSignalRHUBpath.Visibility = Visibility.Hidden;
            txtSignalRMessURL.Visibility = Visibility.Hidden;
            lblSignalRHubPath.Visibility = Visibility.Hidden;
            lblSignalRMessURL.Visibility = Visibility.Hidden;
            lblDeviceID.Visibility = Visibility.Hidden;
            lblServiceID.Visibility = Visibility.Hidden;
            lblUpdateInterval.Visibility = Visibility.Hidden;
            lblRestAPITimeOut.Visibility = Visibility.Hidden;
            lblWebAPIURL.Visibility = Visibility.Hidden;
            lblDeviceIDDet.Visibility = Visibility.Hidden;
            lblServiceIDDet.Visibility = Visibility.Hidden;
            txtUpdateInTime.Visibility = Visibility.Hidden;
            txtAPITimeOut.Visibility = Visibility.Hidden;
            txtWebAPIURL.Visibility = Visibility.Hidden;
            txtUpInTimeR.Visibility = Visibility.Hidden;
            txtAPITimeOutR.Visibility = Visibility.Hidden;
            ClearErrorMsg();
        }

        private void BtnServiceInsAgain_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the first page; InitializeControls reloads the defaults that
            // RemoveDatafromTextBox cleared.
            InitializeControls();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Yes deletes the copied folder and ends the process with exit code 0, since closing
            // the window is blocked by HwndSourceHook.
            if (MessageBox.Show("Are you sure you want to quit the installation?", "emsCharts Windows Service", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                DeleteServiceInstallerFolder(strServiceInstallerFolderPath);

                Environment.Exit(0);
            }
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            // Ends the process directly, because the window swallows close requests.
            Environment.Exit(0);
        }

        // disable the close button
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook needs the window's native handle, which exists only from
            // OnSourceInitialized on.
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(HwndSourceHook);
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero for every message. Setting handled keeps WPF from processing the
        /// message further.
        /// </summary>
        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Handle messages...
            if (msg == WM_SHOWWINDOW)
            {
                // GetSystemMenu with false returns the window's own menu rather than resetting it.
                // Greying Close there also greys the title-bar close button; when hMenu is zero,
                // nothing changes.
                IntPtr hMenu = GetSystemMenu(hwnd, false);
                if (hMenu != IntPtr.Zero)
                {
                    EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                }
            }
            else if (msg == WM_CLOSE)
            {
                // Close requests from the close button or Alt+F4 arrive as WM_CLOSE; marking it
                // handled keeps the window open.
                handled = true; //if close button will be pressed, it inhibits closing of the window
            }

            return IntPtr.Zero;
        }

        protected void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A character passes only when Char.IsNumber is true, which covers any Unicode number,
            // e.g. '5' and '²'. Convert.ToChar needs e.Text to be exactly one character.
            if (Char.IsNumber(Convert.ToChar(e.Text)))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }

            base.OnPreviewTextInput(e);
        }

        public bool PortInUse(int port)
        {
            // Checks only active TCP listeners on this machine, so a port held by UDP or by an
            // outgoing connection counts as free.
            bool inUse = false;
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipProperties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }
            return inUse;
        }

        private int GetPortNumber(int p, int pmax)
        {
            // The search starts from pmax when it is positive, otherwise from p, and steps up by 1
            // until no listener holds the port. Example: p 8080, pmax 8081 with 8081 listening
            // gives 8082; a free 8081 is returned as it is.
            if (pmax > 0)
            {
                p = pmax;
            }
            bool portInUse;
            do
            {
                if (PortInUse(p))
                {
                    portInUse = true;
                    p += 1;
                }
                else
                {
                    portInUse = false;
                }
            } while (portInUse);
            return p;
        }

        private string GetFreePortSignalRMessURL(string SignalRMessURL, string strSignalRMessURLPortNumber)
        {
            // Rebuilds the URL with its localhost port replaced by a free one, and sets the
            // port-list fields used on completion. It returns null on any error, such as a missing
            // setting or a non-numeric port.
            string MessageURL = null;

            StringBuilder urlBuilder = new StringBuilder();

            _installLogger.Info("GetFreePortSignalRMessURL : start to read free port for signalR message URL");

            try
            {
                // A trailing comma leaves an empty last entry, e.g. "8080,8081," splits into
                // "8080", "8081" and "".
                ArrySignalRMessURLPortNumber = new ArrayList(strSignalRMessURLPortNumber.Split(','));
                string strNewMsgURL;

                int intMaxPortNumber = GetMaxValue(ArrySignalRMessURLPortNumber);

                ArrySignalRMessageURL = SignalRMessURL.Split('/');

                foreach (string strURLPart in ArrySignalRMessageURL)
                {
                    strNewMsgURL = strURLPart;

                    // Only segments containing "localhost" change, and the port is the text after
                    // "localhost:", e.g. "localhost:8080" gives 8080. A bare "localhost" fails
                    // Convert.ToInt32, and the catch returns null.
                    if (strURLPart.Contains("localhost"))
                    {
                        intSignalRMsgURLPort = GetPortNumber(Convert.ToInt32(strURLPart.Replace("localhost:", "")), intMaxPortNumber);

                        strNewMsgURL = "localhost:" + intSignalRMsgURLPort;
                    }

                    urlBuilder.Append(strNewMsgURL);
                    urlBuilder.Append("/");
                }

                MessageURL = urlBuilder.ToString();
                MessageURL = MessageURL.TrimEnd(MessageURL[MessageURL.Length - 1]) + "/";

                _installLogger.Info("GetFreePortSignalRMessURL : get free port for signalR message URL successfully.");

                // Example: "8080," + 8081 + "," gives "8080,8081,". When no segment held
                // localhost, the earlier intSignalRMsgURLPort (0 at first) is appended instead.
                strSignalRMessURLPortNumber = strSignalRMessURLPortNumber + intSignalRMsgURLPort + ",";
                glSignalRMessURLPortNumber = strSignalRMessURLPortNumber;
            }
            catch
            {
                _installLogger.Error("GetFreePortSignalRMessURL : error during get free port");
                return null;
            }
            return MessageURL;
        }

        /// <summary>
        /// Get MAx Value from array
        /// </summary>
        public int GetMaxValue(ArrayList arrList)
        {
            // Sort and Reverse work in place on the caller's list. The entries are compared as
            // numbers, so 10000 sorts above 9000; an empty entry sorts lowest.
            arrList.Sort(Comparer<string>.Create((a, b) => (a == "" ? -1 : Convert.ToInt32(a)).CompareTo(b == "" ? -1 : Convert.ToInt32(b))));
            arrList.Reverse();
            // After the descending sort the largest number comes first. An empty entry is first
            // only when every entry is empty, as in the list from "", which yields 0. A
            // non-numeric entry makes Sort throw, and GetFreePortSignalRMessURL catches that.
            object objvalue = arrList[0];
            if (((string)objvalue) == "")
            {
                objvalue = 0;
            }
            return Convert.ToInt32(objvalue);
        }

        /// <summary>
        /// Update a value in this application's config file
        /// </summary>
        private void UpdateConfigFileValue(string key, string value)
        {
            //It will read the app.config file
            System.Configuration.Configuration _myConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Settings[key] is null for a key not already present in appSettings.
            _myConfig.AppSettings.Settings[key].Value = value;
            _myConfig.Save();
            // Refreshing makes later ConfigurationManager.AppSettings reads, such as the port list
            // on Install Again, see the saved value instead of the cached one.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static string GetApplictionRegistryDetails(string nameOfAppToFind, string resultfield)
        {
            // Looks for a program by DisplayName under three Uninstall keys: current user, local
            // machine, then the 32-bit node. The first non-blank resultfield wins; the result is
            // empty when none matches.
            string result;
            // local user key
            string rootKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            result = ExistsInSubKey(Registry.CurrentUser, rootKeyName, DISPLAYNAME, nameOfAppToFind, resultfield);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            // local machine native
            rootKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            result = ExistsInSubKey(Registry.LocalMachine, rootKeyName, DISPLAYNAME, nameOfAppToFind, resultfield);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            // local machine 32bit on 64bit windows
            rootKeyName = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            result = ExistsInSubKey(Registry.LocalMachine, rootKeyName, DISPLAYNAME, nameOfAppToFind, resultfield);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            return string.Empty;
        }

        private static string ExistsInSubKey(RegistryKey root, string subKeyName, string attributeName, string nameOfAppToFind, string resultfield)
        {
            RegistryKey subKey;
            string displayName;

            // Returns resultfield from the first subkey whose attribute matches
            // case-insensitively. A match without a string resultfield yields null, so the caller
            // moves on to the next root. A missing root key gives an empty string.
            using (RegistryKey key = root.OpenSubKey(subKeyName))  // open subKeyName
            {
                if (key != null)
                {
                    foreach (String kn in key.GetSubKeyNames())     // enumerate subkey
                    {
                        using (subKey = key.OpenSubKey(kn))   // open displayName
                        {
                            displayName = subKey.GetValue(attributeName) as string;
                            if (nameOfAppToFind.Equals(displayName, StringComparison.OrdinalIgnoreCase) == true)
                            {
                                return subKey.GetValue(resultfield) as string;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        public void LaunchDiagnosisToolApplication(object sender, EventArgs e)
        {
            // Subscribed to the setup process's Exited event, so it runs on a thread-pool thread.
            // It reads the install location again and starts the tool's executable with the
            // argument "header.h".
            ProcessStartInfo processStartinfo = new ProcessStartInfo();
            string diagnosistoolInstallFullpath = GetApplictionRegistryDetails("EmsChartsDiagnosticToolSetUp", "InstallLocation");
            processStartinfo.FileName = diagnosistoolInstallFullpath + "\\MobileAdminComponentTest.exe";
            processStartinfo.Arguments = "header.h";
            System.Diagnostics.Process.Start(processStartinfo);
        }

        private void BtnExecuteTool_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks the first running copy of the tool to close, without waiting. It then
                // starts the installed tool when its version matches, or runs the bundled setup
                // and starts the tool when setup exits. An installed tool without a DisplayVersion
                // starts nothing, and errors are only logged.
                ClearErrorMsg();
                btnExecuteDiagnosticTool.Visibility = Visibility.Hidden;

                // get the old process by process name and close it
                Process[] DiagnosisProcess = Process.GetProcessesByName("MobileAdminComponentTest");

                if (DiagnosisProcess.Length > 0)
                {
                    // close the process
                    DiagnosisProcess[0].CloseMainWindow();
                }

                // execute the new process
                ProcessStartInfo processStartinfo = new ProcessStartInfo();
                string diagnosistoolInstallFullpath = GetApplictionRegistryDetails("EmsChartsDiagnosticToolSetUp", "InstallLocation");

                if (!string.IsNullOrWhiteSpace(diagnosistoolInstallFullpath))
                {
                    // check diagnostictool version
                    string diagnostic_tool_installed_ver = GetApplictionRegistryDetails("EmsChartsDiagnosticToolSetUp", "DisplayVersion");
                    if (!string.IsNullOrWhiteSpace(diagnostic_tool_installed_ver))
                    {
                        if (!diagnostic_tool_installed_ver.Equals(diagnostic_tool_ver))
                        {
                            Process InstallProcess = new Process();
                            // Exited is subscribed before Start, and EnableRaisingEvents is set,
                            // so the tool starts once setup ends.
                            InstallProcess.Exited += this.LaunchDiagnosisToolApplication;

                            InstallProcess.StartInfo.FileName = AssemblyDirectory + @"\DiagnosticToolSetup\setup.exe";
                            InstallProcess.EnableRaisingEvents = true;
                            InstallProcess.Start();
                        }
                        else
                        {
                            processStartinfo.FileName = diagnosistoolInstallFullpath + "\\MobileAdminComponentTest.exe";

                            processStartinfo.Arguments = "header.h";
                            System.Diagnostics.Process.Start(processStartinfo);
                        }
                    }
                }
                else
                {
                    Process InstallProcess = new Process();
                    InstallProcess.Exited += this.LaunchDiagnosisToolApplication;

                    InstallProcess.StartInfo.FileName = AssemblyDirectory + @"\DiagnosticToolSetup\setup.exe";
                    InstallProcess.EnableRaisingEvents = true;
                    InstallProcess.Start();
                }
            }
            catch
            {
                _installLogger.Error("BtnExecuteTool_Click : error during running diagnostic tool ");
            }
        }

        //Generate Device ID
        public string GenerateDeviceID()
        {
            // Joins three parts with dots, each stripped to letters and digits, e.g. parts "A1",
            // "B2" and "C3" give "A1.B2.C3".
            string mac = GetMacAddress();
            string processor = GetCPUSerial();
            string OS = GetOSSerial();

            return mac + "." + processor + "." + OS; //MacAddress.ProcessorId.OSSerial
        }

        private static string GetMacAddress()
        {

            string physicalAddress = "";

            try
            {
                // Takes the MacAddress of the last IP-enabled adapter that WMI returns. The second
                // method and the fixed fallback are used only when the query throws; a query that
                // finds no such adapter returns "".
                ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    if ((bool)managementObject["IPEnabled"] == true)
                    {
                        physicalAddress = managementObject["MacAddress"].ToString();
                    }
                }
            }
            catch
            {
                physicalAddress = GetMacAddress2();
                if (string.IsNullOrWhiteSpace(physicalAddress))
                    physicalAddress = "01:23:45:57:89:ab";
            }

            return naturalPattern.Replace(physicalAddress, "");
        }

        private static string GetMacAddress2()
        {
            StringBuilder sMacAddress = new StringBuilder();

            // Both loops stop at the first interface that is up. They use its address only when it
            // is Ethernet (first loop) or Wi-Fi (second loop), so an up loopback listed first
            // yields "". GetPhysicalAddress gives hex with no separators.
            foreach (NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        sMacAddress.Append(nic.GetPhysicalAddress().ToString());
                    }
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(Convert.ToString(sMacAddress)))
            {
                foreach (NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up)
                    {
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            sMacAddress.Append(nic.GetPhysicalAddress().ToString());
                        }
                        break;
                    }
                }
            }

            return sMacAddress.ToString();
        }

        private static string GetCPUSerial()
        {
            string cpuInfo = "";
            try
            {
                //query the Win32_Processor class
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from  Win32_Processor");

                //start our loop for all processors found
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    if (mo["ProcessorId"] != null)
                    {
                        cpuInfo = mo["ProcessorId"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                _installLogger.Error("GetCPUSerial : " + ex.ToString());
            }

            if (string.IsNullOrWhiteSpace(cpuInfo))
                cpuInfo = "NOPROCESSORAVAIL";

            return naturalPattern.Replace(cpuInfo, "");
        }

        private static string GetOSSerial()
        {

            string OSInfo = "";
            try
            {
                //query the Win32_OperatingSystem class
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from  Win32_OperatingSystem");

                //start our loop for all operating systems found
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    if (mo["SerialNumber"] != null)
                    {
                        OSInfo = mo["SerialNumber"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                _installLogger.Error("GetOSSerial : " + ex.ToString());
            }

            if (string.IsNullOrWhiteSpace(OSInfo))
                OSInfo = "NOOSSERIALNUMAVAIL";

            return naturalPattern.Replace(OSInfo, "");
        }

        private bool CheckForEMSChartsDatabase()
        {
            bool IsExists = false;

            //Check ems charts database file availability
            if (File.Exists(txtDatabasePath.Text + PATHSLASH + "evteZaWindows.db"))
            {
                IsExists = true;
            }

            return IsExists;
        }

        #region Misc Helper Methods
        public IConnectionManager OpenLocalDBConnection(string databasePath)
        {
            // The window opens it from the path in this executable's settings; the wizard opens it
            // again from the path the user selected.
            string dbPath = databasePath + PATHSLASH + "evteZaWindows.db";

            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ConfigurationErrorsException("databasePath is missing");

            if (!System.IO.File.Exists(dbPath))
                throw new FileNotFoundException("Database file is not found at '" + dbPath + "'");

            var connManagerConfig = new ConnectionManagerConfiguration(dbPath, "DATABASE_PASSWORD_PLACEHOLDER");
            return new ConnectionManagerSQLite(connManagerConfig);
        }

        #endregion
    }
}
