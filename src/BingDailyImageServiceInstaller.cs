/*
 * Registers the service with Windows and drives it from the command line. The constructor
 * configures a LocalSystem, automatic-start service under the shared name, and RunInstaller lets
 * the install helper find it in this assembly. The static methods check state through
 * ServiceController before acting. Install runs the helper, writes the registry settings and
 * starts the service. Start and stop wait up to 30 seconds for the target status. Uninstall stops
 * the service, removes it and deletes the settings, and query prints the state along with the
 * stored settings. Every outcome is reported through DisplayNotification or DisplayException.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;

namespace BingDailyImage {
    /// <summary>
    /// Without this attribute, InstallHelper would not pick up this installer when it runs over the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class BingDailyImageServiceInstaller : Installer {
        /// <summary>
        /// Sets the account the service process runs under.
        /// </summary>
        ServiceProcessInstaller processInstaller;
        /// <summary>
        /// Sets the name, display text and start mode of the single service.
        /// </summary>
        ServiceInstaller serviceInstaller;

        public BingDailyImageServiceInstaller() {
            this.processInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            // NOTE: service runs under the security context of the LocalSystem account
            this.processInstaller.Account = ServiceAccount.LocalSystem;
            // Automatic start has Windows launch the service at boot without a manual start.
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ServiceName must equal those on the ServiceBase derived classes.
            this.serviceInstaller.ServiceName = Constants.BingDailyImageServiceName;
            this.serviceInstaller.DisplayName = Constants.BingDailyImageServiceDisplayName;
            this.serviceInstaller.Description = Constants.BingDailyImageServiceDescription;

            // Add installers to collection. Order is not important.
            Installers.Add(this.serviceInstaller);
            Installers.Add(this.processInstaller);
        }

        #region Installer interface
        /// <summary>
        /// When the service is already installed, this returns before writing settings, so new
        /// arguments do not replace the stored ones. Settings are written after a successful
        /// install and before StartService, so they exist when the first tick reads them.
        /// </summary>
        public static void InstallService(string saveFolder, int timeout, bool addText, BingDailyImage.TextPosition textPosition) {
            if (IsServiceInstalled()) {
                BingDailyImage.DisplayException(String.Format("Service {0} ({1}) is already installed.", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
                return;
            }

            BingDailyImage.DisplayNotification(String.Format("Installing service {0} ({1})..", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
            // Runs the installers in this same executable; if it throws, the registry write and
            // the start that follow are skipped.
            ManagedInstallerClass.InstallHelper(new[] { typeof(BingDailyImageServiceInstaller).Assembly.Location, "/logtoconsole=false" });
            BingDailyImage.DisplayNotification(String.Format("Service installed."));

            BingDailyImage.RegistryWriteValues(saveFolder, timeout, addText, textPosition);

            StartService();
        }

        /// <summary>
        /// IsServiceRunning matches only Running, so a service that is start-pending or paused gets
        /// past the second check and a start is attempted.
        /// </summary>
        public static void StartService() {
            if (!IsServiceInstalled()) {
                BingDailyImage.DisplayException(String.Format("Service {0} ({1}) is not installed.", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
                return;
            }
            if (IsServiceRunning()) {
                BingDailyImage.DisplayException(String.Format("Service {0} ({1}) is already starting.", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
                return;
            }
            BingDailyImage.DisplayNotification(String.Format("Starting service {0} ({1})..", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));

            using (ServiceController serviceController = new ServiceController(Constants.BingDailyImageServiceName)) {
                serviceController.Start();
                // WaitForStatus throws a timeout exception after 30 seconds, in which case the
                // final notification is not shown.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30.0));
            }

            BingDailyImage.DisplayNotification(String.Format("Service started."));
        }

        /// <summary>
        /// A paused service is not Running, so it gets the already-stopped message and is not
        /// stopped.
        /// </summary>
        public static void StopService() {
            if (!IsServiceInstalled()) {
                BingDailyImage.DisplayException(String.Format("Service {0} ({1}) is not installed.", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
                return;
            }
            if (!IsServiceRunning()) {
                BingDailyImage.DisplayException(String.Format("Service {0} ({1}) is already stopped.", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
                return;
            }
            BingDailyImage.DisplayNotification(String.Format("Stopping service {0} ({1})..", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));

            using (ServiceController serviceController = new ServiceController(Constants.BingDailyImageServiceName)) {
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30.0));
            }

            BingDailyImage.DisplayNotification(String.Format("Service stopped."));
        }

        public static void UninstallService() {
            if (!IsServiceInstalled()) {
                BingDailyImage.DisplayException(String.Format("Service {0} ({1}) is not installed.", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
                return;
            }
            if (IsServiceRunning()) {
                // Stopping first keeps the uninstall from running against a live service.
                StopService();
            }

            BingDailyImage.DisplayNotification(String.Format("Uninstalling service {0} ({1})..", Constants.BingDailyImageServiceName, Constants.BingDailyImageServiceDisplayName));
            ManagedInstallerClass.InstallHelper(new[] { typeof(BingDailyImageServiceInstaller).Assembly.Location, "/u", "/logtoconsole=false" });
            BingDailyImage.DisplayNotification(String.Format("Service uninstalled."));

            // Settings are deleted only after the uninstall call returns.
            BingDailyImage.RegistryDelete();
        }

        public static void QueryService() {
            if (IsServiceInstalled()) {
                BingDailyImage.DisplayNotification("Service installed.");
                if (IsServiceRunning()) {
                    BingDailyImage.DisplayNotification("Service started.");
                    BingDailyImage.DisplayNotification(String.Format("Service fetching images to '{0}'.", BingDailyImage.RegistryReadFolder()));
                    // Converts milliseconds to whole minutes with integer division: 60000 gives 1,
                    // and 90000 also gives 1.
                    BingDailyImage.DisplayNotification(String.Format("Service fetching every {0} minutes.", (BingDailyImage.RegistryReadTimeout() / 1000 / 60)));
                    if (BingDailyImage.RegistryReadAddText()) {
                        BingDailyImage.DisplayNotification(String.Format("Service is adding text to images, location: {0}.", BingDailyImage.RegistryReadTextPosition().ToString()));
                    } else {
                        BingDailyImage.DisplayNotification("Service not adding text to images.");
                    }
                } else {
                    BingDailyImage.DisplayNotification("Service stopped.");
                }
            } else {
                BingDailyImage.DisplayNotification("Service not installed.");
            }
        }
        #endregion

        /// <summary>
        /// Creating a ServiceController does not contact the service manager; reading Status does,
        /// and it throws for an unknown service. Any exception is treated as not installed.
        /// </summary>
        public static bool IsServiceInstalled() {
            // http://stackoverflow.com/questions/270380/how-can-i-determine-if-a-windows-service-is-installed
            using (ServiceController service = new ServiceController(Constants.BingDailyImageServiceName)) {
                try {
                    var status = service.Status;
                } catch {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reading Status throws for a service that does not exist, so every caller in this class
        /// checks IsServiceInstalled first.
        /// </summary>
        public static bool IsServiceRunning() {
            using (ServiceController service = new ServiceController(Constants.BingDailyImageServiceName)) {
                return (service.Status == ServiceControllerStatus.Running);
            }
        }
    }
}
