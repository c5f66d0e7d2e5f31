/*
 * Starts, stops and queries a Windows service by its fixed service name through a
 * ServiceController, and reads its start mode from the service's registry key. StartSvc and
 * StopSvc wait for the target state and report success by re-reading the status afterwards.
 * Exceptions are caught and turned into false, except that StopSvc reports true when the service's
 * process no longer exists.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Timers;
using Microsoft.Win32;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
    public class FaxSvcControl
    {
        private static string _SvcName = "GalraNo Faxing Service";
        private ServiceController _svcCtrl;

        public FaxSvcControl()
        {
            _svcCtrl = new ServiceController(_SvcName);
        }
        public static bool DoesProcessExist()
        {
            return (GetServiceProcess() != null);
        }
        public static Process GetServiceProcess()
        {
            Process proc = null;
            // Matches processes by name without extension; the first is returned when several
            // exist, null when none.
            Process[] procs = Process.GetProcessesByName("GalraNo.Faxing.FaxService");
            if (procs != null && procs.Length > 0)
            {
                proc = procs[0];
            }
            return proc;
        }
        public static string ServiceName
        {
            get { return _SvcName; }
        }

        public bool StartSvc()
        {
            bool bRes = false;
            try
            {
                // A service that is still stopping is waited for, then started.
                _svcCtrl.Refresh();
                if (_svcCtrl.Status == ServiceControllerStatus.StopPending)
                {
                    // 300000000 ticks of 100 ns is 30 seconds; a timeout throws into the catch, so
                    // StartSvc returns false.
                    _svcCtrl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(300000000L));
                }
                if (IsStopped)
                {
                    _svcCtrl.Start();
                    // 800000000 ticks is 80 seconds to reach Running.
                    _svcCtrl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(800000000L));
                    bRes = IsRunning;
                }
                else
                {
                    // Any state other than Stopped, such as Running, StartPending or Paused, is
                    // treated as already started.
                    bRes = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
            }
            return bRes;
        }
        /// <summary>
        /// A service that is not running is left alone and reported as success; otherwise both a
        /// stop and a start must succeed, and the start is skipped when the stop fails.
        /// </summary>
        public bool RestartSvc()
        {
            bool bRes = true;
            if (IsRunning)
            {
                bRes = false;
                if (StopSvc() && StartSvc())
                {
                    bRes = true;
                }
            }
            return bRes;
        }

        public bool StopSvc()
        {
            bool bRes = false;
            try
            {
                if (IsRunning)
                {
                    _svcCtrl.Stop();
                    _svcCtrl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(300000000L));
                    bRes = IsStopped;
                }
                else
                {
                    bRes = true;
                }
            }
            catch (Exception ex)
            {
                // A failure still counts as a successful stop when no process with the service's
                // executable name exists.
                if (!DoesProcessExist())
                {
                    bRes = true;
                    Logger.Log(MethodBase.GetCurrentMethod(), "Service is not found");

                }
                else
                {
                    Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
                }
            }
            return bRes;
        }

        public bool IsRunning
        {
            get
            {
                // Refresh reads the current state; Status alone keeps the first value it read.
                _svcCtrl.Refresh();
                return _svcCtrl.Status == ServiceControllerStatus.Running;
            }
        }

        public bool IsStopped
        {
            get
            {
                _svcCtrl.Refresh();
                return _svcCtrl.Status == ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Each of these three properties reads the registry again through GetSvcStartMode.
        /// </summary>
        public static bool IsStartTypeAutomatic
        {
            get
            {
                ServiceStartMode ssm = FaxSvcControl.GetSvcStartMode();
                return (ssm == ServiceStartMode.Automatic);
            }
        }

        public static bool IsStartTypeManual
        {
            get
            {
                ServiceStartMode ssm = FaxSvcControl.GetSvcStartMode();
                return (ssm == ServiceStartMode.Manual);
            }
        }

        public static bool IsStartTypeDisabled
        {
            get
            {
                ServiceStartMode ssm = FaxSvcControl.GetSvcStartMode();
                return (ssm == ServiceStartMode.Disabled);
            }
        }

        /// <summary>
        /// The key's Start value is parsed by number into ServiceStartMode, e.g. 2 gives Automatic,
        /// 3 Manual and 4 Disabled; a missing key or value, or any other failure, leaves the
        /// Disabled default.
        /// </summary>
        public static ServiceStartMode GetSvcStartMode()
        {
            ServiceStartMode ssm = ServiceStartMode.Disabled;

            try
            {
                using (RegistryKey SvcStartKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _SvcName))
                {
                    Object SvcStartKeyValue = SvcStartKey.GetValue("Start");
                    ssm = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), SvcStartKeyValue.ToString());
                }
            }
            catch
            {
            }
            return ssm;
        }

    }
}
