using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Galsavio.Communication.Center.Utility
{
    /// <summary>
    /// Windows services through ServiceController. The monitored services are polled every second and
    /// each state announces its status when it changes; a stopped WMDC service is started again.
    /// </summary>
    public static class ServiceUtility
    {
        private static readonly BelmeVikState _belmeVikState = new BelmeVikState();
        private static readonly List<ServiceState> _monitoredServices = new List<ServiceState> { _belmeVikState };
        private static readonly Timer _monitorTimer = new Timer(MonitorServices, null, 1000, 1000);

        public static IEnumerable<ServiceState> MonitoredServices
        {
            get { lock (_monitoredServices) return _monitoredServices.ToArray(); }
        }

        public static ServiceControllerStatus BelmeVikStatus
        {
            get { return ServiceStatus(_belmeVikState.ServiceName); }
        }

        public static void StartBelmeVik()
        {
            StartService(_belmeVikState.ServiceName);
        }

        public static void StopBelmeVik()
        {
            StopService(_belmeVikState.ServiceName);
        }

        /// <summary>
        /// The name may be the service name or its display name
        /// </summary>
        public static bool VerifyServiceExist(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName) || s.DisplayName.Equals(serviceName));
        }

        public static ServiceControllerStatus ServiceStatus(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
                return service.Status;
        }

        /// <summary>
        /// Returns once the start is requested; callers poll the status for Running.
        /// </summary>
        public static void StartService(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                    service.Start();
            }
        }

        /// <summary>
        /// Returns when the service has stopped, so it can be started again at once.
        /// </summary>
        public static void StopService(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }

        /// <summary>
        /// Runs the installers of the service assembly at path (as installutil does)
        /// </summary>
        public static void InstallService(string path, string serviceName)
        {
            ManagedInstallerClass.InstallHelper(new string[] { path });
        }

        public static void UninstallService(string path, string serviceName)
        {
            ManagedInstallerClass.InstallHelper(new string[] { "/u", path });
        }

        /// <summary>
        /// Adds the Windows Mobile device connectivity services to the monitored services
        /// </summary>
        public static void StartMonitoringWMDCServices()
        {
            lock (_monitoredServices)
            {
                if (_monitoredServices.Count > 1)
                    return;
                _monitoredServices.Add(new WindowsMobile2003BasedDeviceConnectivityServiceState { LaunchServiceAction = s => StartService(s.ServiceName) });
                _monitoredServices.Add(new WindowsMobileBasedDeviceConnectivityServiceState { LaunchServiceAction = s => StartService(s.ServiceName) });
            }
        }

        private static void MonitorServices(object state)
        {
            foreach (ServiceState service in MonitoredServices)
            {
                try
                {
                    ServiceControllerStatus status = ServiceStatus(service.ServiceName);
                    if (status == service.PreviousState)
                        continue;
                    service.PreviousState = status;
                    service.AnnounceServiceStatusChanged(status);
                    if (status == ServiceControllerStatus.Stopped && service.LaunchServiceAction != null)
                        service.StartService();
                }
                catch
                {
                    // Not installed (or no service control manager): nothing to announce
                }
            }
        }
    }
}
