/*
 * Hosts a Windows service process and installs it. Main hands EMSMobileService to the service
 * control manager. ProjectInstaller registers the service to start automatically, naming it from
 * the SERVICENAME install parameter or a built-in default. It starts the service once installation
 * finishes. LiveDevice and SampleMessage are plain string-property data holders.
 */
using EMSWindowsBusinessLayer;
using EMSWindowsCommon.Log;
using EMSWindowsCommon.Log.Common.Log4Net;
using EMSWindowsDataAccess;
using EMSWindowsPropertyLayer;
using Firebase.Database;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Owin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Net.Http;
using System.ServiceProcess;

namespace EMSWindowsService
{
    public class LiveDevice
    {
        public string Active { get; set; }

        public string Device { get; set; }
    }

    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Blocks until the service control manager stops the hosted service.
            ServiceBase.Run(new ServiceBase[]
            {
                new EMSMobileService()
            });
        }
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        // Designer Variables
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        // Other Variables
        private readonly ExceptionMessage objExceptionMessage = new ExceptionMessage();

        #region Constructor

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #endregion Constructor

        #region On Functions

        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            // Uses whatever name RetrieveServiceName assigned, so a custom SERVICENAME install
            // starts the service under that name; the controller is disposed once Start is
            // requested.
            using (ServiceController sc = new ServiceController(serviceInstaller1.ServiceName))
            {
                sc.Start();
            }
        }

        private void RetrieveServiceName()
        {
            string serviceName = !String.IsNullOrEmpty(Context.Parameters["SERVICENAME"]) ? Context.Parameters["SERVICENAME"] : "evteZa Mobile Background Service";

            if (!String.IsNullOrEmpty(serviceName))
            {
                serviceInstaller1.ServiceName = serviceName;
                serviceInstaller1.DisplayName = serviceName;

                // Get the Assembly Version
                try
                {
                    serviceInstaller1.Description = serviceName + " Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (Exception Ex)
                {
                    // A version lookup failure is logged at Info level and the install continues
                    // without a description.
                    ILogService objLogService = new FileLogService(typeof(EMSMobileService));
                    objLogService.Info("EMSWindowsService", "RetrieveServiceName ", Ex.Message);
                }
            }
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            // Any failure here rolls the install back, and the error reaches the install tool.
            try
            {
                base.OnBeforeInstall(savedState);
                // The base Install raises this event before running the nested installers, so the
                // name and description are set before the service is registered.
                RetrieveServiceName();
            }
            catch (Exception)
            {
                // Undoes any partial state before rethrowing, so the original exception still
                // reaches the caller.
                base.Rollback(savedState);
                throw;
            }
        }

        #endregion On Functions

        #region OverRides

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // Reapplies the same parameter-or-default name after the nested installers have run.
            serviceInstaller1.ServiceName = !String.IsNullOrEmpty(Context.Parameters["SERVICENAME"]) ? Context.Parameters["SERVICENAME"] : "evteZa Mobile Background Service";

            RetrieveServiceName();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            try
            {
                base.Commit(savedState);
            }
            catch (Exception)
            {
                // A failed commit is rolled back and then rethrown.
                base.Rollback(savedState);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion OverRides

        #region Installer Methods

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.ServiceName = "evteZa Mobile Background Service";
            serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }

        #endregion Installer Methods
    }

    public class SampleMessage
    {
        public string Message { get; set; }
        public string Time { get; set; }
    }
}
