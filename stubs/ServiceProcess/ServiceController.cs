// Stand-in for the Windows Service Control Manager, used off Windows where there is none; it holds
// only what FontsCacheToolkit calls. A service is installed when its key
// HKLM\SYSTEM\CurrentControlSet\Services\<name> exists, and its state is kept in that key's
// "StandInStatus" value (absent means Stopped), so that it lasts from one run to the next. A service
// whose key holds "StandInStopDelay" (milliseconds) is StopPending for that long after a Stop.
using Microsoft.Win32;
using System;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private const string StatusValueName = "StandInStatus";
        private const string StoppedAtValueName = "StandInStoppedAt";
        private readonly string _name;
        private ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>Throws InvalidOperationException when the service is not installed.</summary>
        public string ServiceName
        {
            get
            {
                OpenKey(false).Close();
                return _name;
            }
        }

        /// <summary>The state read at the first use or at the last Refresh.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                    Refresh();
                return _status.Value;
            }
        }

        public void Refresh()
        {
            RegistryKey key = OpenKey(false);
            _status = (ServiceControllerStatus)(int)key.GetValue(StatusValueName, (int)ServiceControllerStatus.Stopped);
            if (_status == ServiceControllerStatus.StopPending && DateTime.UtcNow.Ticks >= long.Parse((string)key.GetValue(StoppedAtValueName)))
                _status = ServiceControllerStatus.Stopped;
            key.Close();
        }

        public void Start()
        {
            RegistryKey key = OpenKey(true);
            try
            {
                // Start value 4 is disabled, and a disabled service cannot be started.
                if (key.GetValue("Start") is int start && start == 4)
                    throw new InvalidOperationException(string.Format("Cannot start service {0}: it is disabled.", _name));
                key.SetValue(StatusValueName, (int)ServiceControllerStatus.Running);
            }
            finally
            {
                key.Close();
            }
        }

        public void Stop()
        {
            RegistryKey key = OpenKey(true);
            int delay = (int)key.GetValue("StandInStopDelay", 0);
            key.SetValue(StatusValueName, (int)(delay > 0 ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped));
            key.SetValue(StoppedAtValueName, DateTime.UtcNow.AddMilliseconds(delay).Ticks.ToString());
            key.Close();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            Refresh();
            while (_status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(string.Format("Service {0} did not reach status {1} in time.", _name, desiredStatus));
                Thread.Sleep(100);
                Refresh();
            }
        }

        private RegistryKey OpenKey(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _name, writable);
            if (key == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found.", _name));
            return key;
        }
    }
}
