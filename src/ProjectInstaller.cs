/*
 * Registers the service to run as LocalSystem with automatic start and calls GssEventLog.Create
 * after installing. Once the install commits, it starts the service. Uninstall stops the service,
 * deletes its event log source and its Parameters registry key, and reports any failure through
 * GssEventLog. Base removal still runs after a failure.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.ComponentModel;
using System.ServiceProcess;

namespace GlobalScreensaverService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The base call runs the process and service installers added in InitializeComponent
        /// before GssEventLog.Create runs.
        /// </summary>
        public override void Install(IDictionary stateServer)
        {
            base.Install(stateServer);
            GssEventLog.Create();
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            using (ServiceController checkStatus = new ServiceController(GssServiceInstaller.ServiceName))
            {
                // Automatic start type alone would only start the service at the next boot, so it
                // is started here once the install transaction has committed.
                checkStatus.Start();
            }
        }

        public override void Uninstall(IDictionary stateServer)
        {
            try
            {
                using (ServiceController checkStatus = new ServiceController(GssServiceInstaller.ServiceName))
                {
                    // Stop is requested only for a running or paused service, because calling Stop
                    // on a stopped service throws.
                    if (checkStatus.Status != ServiceControllerStatus.Stopped && checkStatus.Status != ServiceControllerStatus.StopPending)
                    {
                        checkStatus.Stop();
                    }

                    // Waits up to 20 seconds. If the service is still not stopped, WaitForStatus
                    // throws, and the catch below skips the remaining cleanup.
                    checkStatus.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(20000));
                }

                //
                // Get rid of the event log source.
                //
                EventLog.DeleteEventSource(GssServiceInstaller.ServiceName);

                //
                // Get rid of the Parameters setting we might have set.
                // 
                Microsoft.Win32.RegistryKey regLocalMachine = Microsoft.Win32.Registry.LocalMachine;
                // Only the service's own key is opened writable, since deleting Parameters is the
                // only change made.
                using (Microsoft.Win32.RegistryKey regSystem = regLocalMachine.OpenSubKey("System"))
                using (Microsoft.Win32.RegistryKey regCurrentControlSet = regSystem.OpenSubKey("CurrentControlSet"))
                using (Microsoft.Win32.RegistryKey regServices = regCurrentControlSet.OpenSubKey("Services"))
                using (Microsoft.Win32.RegistryKey regGssSubKey = regServices.OpenSubKey(GssServiceInstaller.ServiceName, true))
                {
                    // A service that never had a Parameters key is no failure.
                    regGssSubKey.DeleteSubKeyTree("Parameters", false);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the uninstall goes on.
                GssEventLog.Write2WindowsEventLog("Exception encountered while uninstalling service:\n" + e.Message, EventLogEntryType.Error);
            }
            finally
            {
                // Runs in finally, so the service registration is removed even when the stop or
                // the cleanup failed.
                base.Uninstall(stateServer);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.GssServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.GssServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // GssServiceProcessInstaller
            // 
            this.GssServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.GssServiceProcessInstaller.Password = null;
            this.GssServiceProcessInstaller.Username = null;
            // 
            // GssServiceInstaller
            // 
            this.GssServiceInstaller.Description = "Administer NP screensavers in user sessions";
            this.GssServiceInstaller.DisplayName = "Cylerio Global Screensaver Service";
            this.GssServiceInstaller.ServiceName = "NP Gss";
            this.GssServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.GssServiceProcessInstaller,
            this.GssServiceInstaller});

        }

        private ServiceProcessInstaller GssServiceProcessInstaller;
        /// <summary>
        /// Its ServiceName is the name used to start and stop the service and to delete its event
        /// source.
        /// </summary>
        private ServiceInstaller GssServiceInstaller;
        private IContainer components;

        #endregion
    }
}
