/*
 * Starts and stops the fax server through one static FaxManager instance. Start loads server
 * parameters and dialing rules, opens a logging session, fills the cover page cache when needed,
 * kills leftover fax engine processes and then calls Run. Run loads the fax status database,
 * starts the scheduler's worker threads and arms a daily alarm whose handler launches data cleanup
 * on its own thread. Stop disposes the instance, which signals the scheduler's stop event, waits
 * briefly for two threads, and disposes the scheduler, machine manager and log file. The static
 * m_manager is shared by all of these, and Start resets it to null when starting fails.
 */
#region File attributes

#region Change log

#endregion

#endregion File attributes

#region Using Directives

using System;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;

using GalraNo.Core;
using GalraNo.Core.Configuration;

#endregion Using Directives

namespace GalraNo.Faxing.FaxInterface
{
    public class FaxManager : IDisposable
    {
        /// <summary>
        /// Created lazily by Instance(); Start sets it back to null when Run fails or throws.
        /// </summary>
        static FaxManager			m_manager;
        /// <summary>
        /// Worker threads are created in Run; Dispose joins only the sending and updating threads,
        /// and skips any that are still null.
        /// </summary>
        Thread						m_sendingThread;
        Thread						m_updatingThread;
        Thread						m_fileWatcherThread;
        /// <summary>
        /// Stays null unless DBHealthCheckInterval is greater than zero.
        /// </summary>
        Thread						m_healthCheckThread;
        
        #region Construction

        /// <summary>
        /// Private, so the only way to get a manager is Instance().
        /// </summary>
        FaxManager()
		{
        }

        /// <summary>
        /// Creates the manager on first call and returns that same object on every later call until
        /// m_manager is cleared.
        /// </summary>
        public static FaxManager Instance()
        {
            if (m_manager == null)
            {
                m_manager = new FaxManager();
            }
            return m_manager;
        }
        #endregion Construction

        #region Public Methods
        public static void Start(string serviceName)
        {
            ServerParams.Initialize(true);
            ServerParams.LoadDialingRules();
            LogFile.Instance().BeginNewLoggingSession(); // do this after params're in

            // Log service start
            Logger.Log(MethodInfo.GetCurrentMethod(), "{0} is Starting - {1}", serviceName, ServerParams.FaxService.ToString());

            if (FaxUtils.IsModeEmulation())
            {
                Logger.Log(MethodInfo.GetCurrentMethod(), "Running in EMULATION mode");
            }

            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
            // GetLength(0) on this one-dimensional array is its row count, so a single override
            // row is enough to fill the cache.
            DataRow[] rows = CoverPageOverrideDB.Instance.GetAllRows();
            if (rows.GetLength(0) > 0 || ServerParams.UseGalraNoCoverPage)
            {
                // If either NG cover page is turned on or any Override row exists, Hydrate the cache
                WorkingFolders.HidrateCache();
            }
            try
            {
                // When a manager already exists, the engine kill, agent setup and Run are skipped;
                // the parameter reload and cache steps above still run.
                if (m_manager == null)
                {
                    // Any fax engine process still running is killed before ServerAgent.Initialize
                    // and before Run starts the threads.
                    ShutDownFaxEngines();

                    ServerAgent.Initialize();

                    // A failed Run clears the instance too, so a later Start can retry.
                    if (!FaxManager.Instance().Run())
                    {
                        m_manager = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception clears the instance in the same way as a failed Run, so a later
                // Start can try again.
                m_manager = null;
                FaxUtils.DumpCore("Faxing server Start failure", ex);
                FaxErrors.PublishException(ex, MethodInfo.GetCurrentMethod());
            }
            finally
            {
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
                // This message is logged in the finally block, so it also appears after a failed
                // start; the failure itself is published in the catch above.
                Logger.Log(MethodInfo.GetCurrentMethod(), "{0} is Started", serviceName);
            }
        }

        /// <summary>
        /// Stop the server
        /// </summary>
        public static void Stop(string serviceName)
        {
            try
            {
                NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
            Logger.Log(MethodInfo.GetCurrentMethod(), "{0} is Stopping", serviceName);

            // Instance() creates a fresh manager when none exists, and its Dispose then skips the
            // threads that were never started.
            Instance().Dispose();
            }
            finally
            {
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
            Logger.Log(MethodInfo.GetCurrentMethod(), "{0} is Stopped", serviceName);
            }
        }

        /// <summary>
        /// Returns true only when every step up to subscribing the alarm handler completes; any
        /// exception is published and gives false, which Start turns into clearing the instance.
        /// </summary>
        public bool Run()
        {
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());

            // initialize the FAXSTATUS database cache
            bool bRunning = false;
            try
            {
                MachineManager.Instance().Initialize();

                // The path is built by plain concatenation, so FaxDbsFolder must already end with
                // a directory separator.
                FaxStatusDB.Filename = WorkingFolders.FaxDbsFolder + "FaxStatusDB.xml";
                FaxStatusDB.Instance.LoadData();
                Logger.Internal(MethodInfo.GetCurrentMethod(), "FaxStatus DB filename is [{0}]", FaxStatusDB.Filename);

                // Watchers are set up before the file-watcher thread starts.
                FaxJobScheduler.Instance().InitializeWatchers();

                m_sendingThread = new Thread(new ThreadStart(FaxJobScheduler.Instance().SchedulingThread));
                m_updatingThread = new Thread(new ThreadStart(FaxJobScheduler.Instance().StatusThread));
                m_fileWatcherThread = new Thread(new ThreadStart(FaxJobScheduler.Instance().FileWatcherThread));
                m_sendingThread.Start();
                m_updatingThread.Start();
                m_fileWatcherThread.Start();

                // A zero or negative interval turns the health check off.
                if (ServerParams.DBHealthCheckInterval > 0)
                {
                    m_healthCheckThread = new Thread(new ThreadStart(FaxJobScheduler.Instance().HealthCheckThread));
                    m_healthCheckThread.Start();
                }

                // The alarm time is set before checking starts; each call to Run adds one more
                // subscription of the cleanup handler.
                AlarmTimeCheck.AlarmTime = ServerParams.DataMaintenanceRunTime;
                AlarmTimeCheck.StartChecking();
                AlarmTimeCheck.OnAlarmTimeEvent += new EventHandler<EventArgs>(DataCleanup_OnDataCleanup);

                bRunning = true;
            }
            catch (Exception ex)
            {
                FaxErrors.PublishException(ex,MethodInfo.GetCurrentMethod());
            }
            finally
            {
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
            }

            return bRunning;
        }
        /// <summary>
        /// Runs the cleanup on a new thread, so the alarm event returns at once.
        /// </summary>
        private void DataCleanup_OnDataCleanup(object sender, EventArgs e)
        {
            Thread myThread = new Thread(new ThreadStart(DataCleanupThread));
            myThread.Start();

        }
        private void DataCleanupThread()
        {
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());

            try
            {
                DateTime dtLastDayChangeTimestamp = DateTime.Parse(AlarmTimeCheck.NeverRanDate);
                dtLastDayChangeTimestamp = DateTime.Now;
                // Records the time this cleanup began as the last day-change timestamp.
                AlarmTimeCheck.LastDayChangeTimestamp = dtLastDayChangeTimestamp;


               // AgedData is a count of days to keep: with AgedData = 30, the cutoff is 30 days
               // before now, and only its date part is logged.
               DateTime dtLastDayToSave = DateTime.Now.AddDays(ServerParams.AgedData * -1);

               Logger.Log(MethodInfo.GetCurrentMethod(),
                             "Aged data archiving: Last day to save is " + dtLastDayToSave.Date.ToString());
               // Only for a FaxMan service with inbound faxing on: auto-receive is switched off
               // and the thread sleeps 300000 ms (5 minutes) before the scrubber starts.
               if (ServerParams.InboundFaxingEnabled && ServerParams.FaxService == ServerType.FaxMan)
               {
                    DataTech.FaxManNet.FaxMan fm = new DataTech.FaxManNet.FaxMan();
                   Logger.Log(MethodInfo.GetCurrentMethod(), "Stop AutoReceive and wait 5 minutes");
                   fm.Server.AutoReceive = false;
                   Thread.Sleep(300000);
               }
               Logger.Log(MethodInfo.GetCurrentMethod(), "Starting FaxManScrubber!");
               using (System.Diagnostics.Process prs = new System.Diagnostics.Process())
               {
                   // AppDir is joined by concatenation, so it must end with a separator.
                   prs.StartInfo.FileName = AppParams.AppDir + "FaxManScrubber.exe";
                   // The scrubber is started and not awaited, so this thread ends while the
                   // scrubber keeps running; disposing the process object releases only its handle.
                   prs.Start();
               }
               

            }
            catch (Exception ex)
            {
                // Errors are only logged here, not published through FaxErrors.
                Logger.Error(MethodInfo.GetCurrentMethod(), ex.Message);
            }
            finally
            {
                // Clears the scheduler's pause flag whether cleanup succeeded or threw.
                FaxJobScheduler.Instance().PauseAllThreads = false;
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
            }
        }
        /// <summary>
        /// Shutdown all faxengines currently running
        /// </summary>
        static void ShutDownFaxEngines()
        {
            // check for any running fax engines and close them
            Process[] p = Process.GetProcessesByName(FaxMachine.FaxEngineApp);
            // GetProcessesByName matches the process name without its extension; each match is
            // killed, and nothing waits for it to exit.
            foreach (Process myp in p)
            {
                myp.Kill();
            }
        }
        #endregion Public Methods

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
                // Stops the alarm first, so no new cleanup thread is started during shutdown.
                AlarmTimeCheck.StopChecking();

                // Sets the scheduler's stop event, then waits up to 2500 ms for the sending thread
                // and up to 2000 ms for the updating thread. The Join results are ignored, so
                // shutdown continues even when a thread has not ended.
                FaxJobScheduler.Instance().EVStopThreads.Set();

                if (m_sendingThread != null)
                    m_sendingThread.Join(2500);

                if (m_updatingThread != null)
                    m_updatingThread.Join(2000);
            }
            catch (Exception ex)
            {
                FaxErrors.PublishException(ex, MethodInfo.GetCurrentMethod());
            }
            finally
            {
                // Runs even when stopping the threads threw: the scheduler, machine manager and
                // log file are disposed in that order.
                FaxJobScheduler.Instance().Dispose();      
            
                MachineManager.Instance().Dispose();

                LogFile.Instance().Dispose();
                
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
            }
        }

        #endregion
    }
}
