/*
 * Describes a Windows service the program launches or watches, with its names, launch type and
 * last known state. A caller assigns LaunchServiceAction, and StartService then runs it on a
 * BackgroundWorker thread with the state object as its argument. AnnounceServiceStatusChanged lets
 * that code report new statuses to subscribers of ServiceStateChanged. Three subclasses fix the
 * service name, process name and launch type of specific services.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
namespace Galsavio.Communication.Center.Utility
{

    public abstract class ServiceState
    {
        public ServiceState()
        {
            // The field initializer has already created the worker, so it can be subscribed here;
            // subclass constructors reach this constructor implicitly and get the same wiring.
            _serviceLauncher.DoWork += (sender, e) =>
                {
                    // Runs on a thread-pool thread; an exception here is caught by the
                    // BackgroundWorker and does not reach the caller of StartService.
                    LaunchServiceAction(this);
                };
        }

        public ServiceState(string serviceName)
        {
            this.ServiceName = serviceName;
        }

        public abstract LaunchType ServiceLaunchType
        {
            get;
        }

        public string ServiceName
        {
            get;
            set;
        }

        public string ServiceProcessName
        {
            get;
            set;
        }

        public string ServiceIdentificationName
        {
            get;
            set;
        }

        /// <summary>
        /// Only set by callers; nothing in this class updates it.
        /// </summary>
        public ServiceControllerStatus PreviousState
        {
            get;
            set;
        }

        public Action<ServiceState> LaunchServiceAction
        {
            get;
            set;
        }


        public enum LaunchType
        {
            Normal,
            Delayed
        }

        private BackgroundWorker _serviceLauncher = new BackgroundWorker();

        public event Action<ServiceControllerStatus> ServiceStateChanged;

        public void StartService()
        {
            // A call while the worker is still running is ignored rather than queued, so
            // overlapping starts run the action once.
            if(!_serviceLauncher.IsBusy)
                _serviceLauncher.RunWorkerAsync();
        }

        public void AnnounceServiceStatusChanged(ServiceControllerStatus newState)
        {
            // Raised synchronously on the calling thread, which is the worker thread when called
            // from LaunchServiceAction.
            if(ServiceStateChanged != null)
                ServiceStateChanged(newState);
        }
    }

        public class BelmeVikState : ServiceState
        {
            public BelmeVikState()
            {
                // No ServiceProcessName is set here, unlike the other two subclasses, so it stays
                // null.
                base.ServiceName = "Galsavio Communication Center Service";
            }
            public override LaunchType ServiceLaunchType
            {
                get { return LaunchType.Delayed; }
            }
           
        }
        public class WindowsMobile2003BasedDeviceConnectivityServiceState : ServiceState
        {
            public WindowsMobile2003BasedDeviceConnectivityServiceState()
            {
                base.ServiceName = "Windows Mobile-2003-based device connectivity";
                base.ServiceProcessName = "WcesComm";
            }
            public override LaunchType ServiceLaunchType
            {
                get { return LaunchType.Normal; }
            }
        }
        public class WindowsMobileBasedDeviceConnectivityServiceState : ServiceState
        {
            public WindowsMobileBasedDeviceConnectivityServiceState()
            {
                base.ServiceName = "Windows Mobile-based device connectivity";
                base.ServiceProcessName = "RapiMgr";
            }
            public override LaunchType ServiceLaunchType
            {
                get { return LaunchType.Normal; }
            }
        }
}
