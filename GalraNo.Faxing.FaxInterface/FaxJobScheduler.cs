/*
 * Turns .fmi files found in each configured fax queue folder into FaxJob objects and moves them
 * through two synchronized queues on a single shared scheduler. SchedulingThread drains the
 * schedule queue and hands ready jobs to thread-pool SubmitFaxThread calls. StatusThread drains
 * the polling queue and, after asking the machine, polls again, reschedules or finishes each job.
 * InitializeWatchers runs a one-time startup scan of existing files, and FileWatcherThread rescans
 * every 10 seconds; both record each fax id in masterFaxFileQueue so a file is scheduled once, and
 * StatusThread removes the id when a job finishes. Every loop, including HealthCheckThread's
 * database check, repeats until StopThreads sets the shared stop event, which Dispose later
 * closes.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Data;
using System.Threading;
using System.Collections;
using System.Collections.Generic;


namespace GalraNo.Faxing.FaxInterface
{
	public class FaxJobScheduler : IDisposable
	{
		const int WAIT_BEFORE_INITIALIZE_FMI = 10;  // seconds

		/// <summary>
		/// Manual-reset event shared by every loop here: once Set it stays signaled, so each loop's
		/// WaitOne returns true at once and the loop exits after its current pass.
		/// </summary>
		private ManualResetEvent m_evStopThreads = new ManualResetEvent(false);

        /// <summary>
        /// Jobs waiting to be sent. Besides the synchronized wrapper, ScheduleJob, SchedulingThread
        /// and Dispose lock its SyncRoot, so that checking Count, dequeuing, initializing FMI info
        /// and re-enqueuing happen as one step.
        /// </summary>
        private Queue m_synchScheduleQueue;
        /// <summary>
        /// Jobs whose fax status must be queried, consumed by StatusThread one per pass.
        /// </summary>
        private Queue m_synchPollingQueue;
        /// <summary>
        /// Fax ids (fmi file names without extension) already handed to the scheduler, stored as
        /// both key and value. Code locks the dictionary itself before touching it. The two
        /// watchers add ids and StatusThread removes one when its job finishes; adding an id
        /// already present throws ArgumentException.
        /// </summary>
        private Dictionary<string, string> masterFaxFileQueue;

        /// <summary>
        /// Returns the one shared scheduler, creating it on the first call; the constructor is
        /// private, so this is the only way to obtain an instance.
        /// </summary>
        public static FaxJobScheduler Instance()
        {
            if (m_Instance == null)
            {
                m_Instance = new FaxJobScheduler();
            }
            return m_Instance;
        }
        
        /// <summary>
        /// Wraps both queues with Queue.Synchronized, which makes each single Enqueue, Dequeue or
        /// Count call thread-safe; multi-step sequences still need the SyncRoot locks used below.
        /// </summary>
        private FaxJobScheduler()
		{
            m_synchScheduleQueue = Queue.Synchronized(new Queue());
			m_synchPollingQueue = Queue.Synchronized(new Queue());
            masterFaxFileQueue = new Dictionary<string, string>();
		}

        /// <summary>
        /// Guards m_pauseAllThreads so the flag is read and written under one lock.
        /// </summary>
        private object pauseLock = new object();

        private bool m_pauseAllThreads = false;

        /// <summary>
        /// SchedulingThread reads this at the top of each pass and leaves the schedule queue
        /// untouched while it is true; the other loops in this class do not read it.
        /// </summary>
        public bool PauseAllThreads
        {
            get
            {
                lock (pauseLock)
                {
                    return m_pauseAllThreads;
                }
            }
            set
            {
                lock (pauseLock)
                {
                    m_pauseAllThreads = value;
                }
            }
        }

        /// <summary>
        /// Hands out the same event that StopThreads sets and the loops wait on.
        /// </summary>
        public ManualResetEvent EVStopThreads
		{
			get
			{
				return m_evStopThreads;
			}
		}

		/// <summary>
		/// Null jobs are ignored. With initializeFMIInfo true, the FMI file is read from
		/// QueueFolder + FMIFileName (joined directly, so QueueFolder has to end with a path
		/// separator), and fax data is loaded when a cover page override or the GalraNo cover page
		/// is in use. The job always ends up at the tail of the schedule queue.
		/// </summary>
		public void ScheduleJob(FaxJob job, bool initializeFMIInfo)
		{
            if (job == null)
            {
                return;
            }

            // SchedulingThread calls this method while it already holds this lock; Monitor locks
            // are reentrant, so the same thread enters again without blocking.
            lock (m_synchScheduleQueue.SyncRoot)
			{
                if (initializeFMIInfo)
                {
                    // some masofax servers include the fax data xml in the status section of the fmi, some add the xml in a new fxdata section
                    job.FMIFileInfo.Initialize(job.QueueFolder + job.FMIFileName, true);
                    // Fax data is needed up front only for cover page handling; without either
                    // setting the job proceeds with the FMI info alone.
                    if ((job.FaxQueue.CoverPageOverrideEnabled) || (ServerParams.UseGalraNoCoverPage))
                    {
                        job.LoadFaxData();
                    }
                }

                // only an initialized fmi info gets its status updated
                if (!string.IsNullOrEmpty(job.FMIFileInfo.NgFaxId))
                {
                    // The status row is written as scheduled only once a fax id exists to write it
                    // under; jobs still waiting for FMI initialization skip this.
                    job.UpdateStatus(FaxStatus.scheduled, "Scheduled for faxing", job.ServerRefId);
                }

                // Enqueueing at the tail means a rescheduled job waits behind every job already
                // queued.
                m_synchScheduleQueue.Enqueue(job);
            }
		}

        /// <summary>
        /// Resumes a job rebuilt from an existing status row. A job already in submitted state was
        /// sent earlier, so it goes straight to polling with no delay. Any other state goes through
        /// ScheduleJob with FMI initialization, so its file data is read again before sending.
        /// </summary>
        public void ContinueJob(FaxJob job)
        {
            if (job == null)
            {
                return;
            }
            if (job.StatusCode == FaxStatus.submitted)
            {
                job.NoPollDelay();
                this.QueueJobPolling(job);
            }
            else
            {
                ScheduleJob(job, true);
            }
        }

        /// <summary>
        /// Appends to the polling queue; StatusThread takes at most one job every 250 ms, so a job
        /// waits behind every job queued ahead of it.
        /// </summary>
        public void QueueJobPolling(FaxJob job)
		{
			lock (m_synchPollingQueue)
			{
				m_synchPollingQueue.Enqueue(job);
			}
		}

        /// <summary>
        /// Resets the job number seed to 1001, then starts the startup scan on a new thread and
        /// returns without waiting for it.
        /// </summary>
        public void InitializeWatchers()
        {
            try
            {
                // set the Start Conversation Id, this only happens during scheduler startup
                NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
                // this startup is here to minimize the impact of synching the incoming fax poll on the outbound fax poll
                FaxJob.ResetJobNumberSeed(1001);
                // The scan runs concurrently with the caller and with any loops already started,
                // which is why it takes the masterFaxFileQueue lock.
                Thread th = new Thread(new ThreadStart(this.InitializeWatchersThread));
                th.Start();
            }
            finally
            {
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Holds the masterFaxFileQueue lock for the whole scan, so FileWatcherThread cannot
        /// schedule the same files while it runs. For each queue it verifies the database, makes
        /// sure the folder exists, then resumes or schedules every .fmi file created before the
        /// scan of that queue began.
        /// </summary>
        public void InitializeWatchersThread()
        {
            try
            {
                lock (masterFaxFileQueue)
                {
                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"masterFaxFileWatcher Locked!");

                    // Queues are scanned one after another in list order; one queue's failures do
                    // not stop the others.
                    for (int queueIndex = 0; queueIndex < WorkingFolders.FaxQueues.Count; queueIndex++)
                    {
                        FaxQueue currentQueue = (FaxQueue)WorkingFolders.FaxQueues[queueIndex];
                        // A database check failure is only logged; the folder is still created and
                        // scanned.
                        try
                        {
                            NgVersion.VerifyDB(currentQueue);
                            Logger.Log(MethodInfo.GetCurrentMethod(), @"Monitoring fax queue [{0}] for incoming faxes ...", currentQueue.FolderPath);
                            Logger.Log(MethodInfo.GetCurrentMethod(), string.Format("ODBC DSN={0} : Test successful -- using FaxQueue={1}", currentQueue.DataSource, currentQueue.FolderPath));
                        }
                        catch (Exception e)
                        {
                            Logger.Error(MethodInfo.GetCurrentMethod(), string.Format("ODBC DSN={0} : {1}  -- using FaxQueue={2}", currentQueue.DataSource, e.Message, currentQueue.FolderPath));
                        }

                        // on startup, verify that the fax queue exists - if not create it
                        FaxUtils.CreateMissingDir(currentQueue.FolderPath);

                        // Cutoff for this queue: files created after this moment are left to
                        // FileWatcherThread.
                        DateTime processingTime = DateTime.Now;

                        DirectoryInfo dir = new DirectoryInfo(currentQueue.FolderPath);

                        // do not process fax files created after masterFaxFileWatcher started
                        foreach (FileInfo file in dir.GetFiles("*.fmi"))
                        {
                            // A file created one second after processingTime is skipped here. Its
                            // id then stays out of masterFaxFileQueue, so the next
                            // FileWatcherThread pass schedules it.
                            if (file.CreationTime < processingTime)
                            {
                                try
                                {
                                    // For "1234.fmi" the key is "1234"; the same key is used for
                                    // the status row lookup and in masterFaxFileQueue.
                                    string faxIdKey = Path.GetFileNameWithoutExtension(file.Name);
                                    // A row means the fax already has a status record, so its job
                                    // is rebuilt from that record instead of being created fresh
                                    // from the file.
                                    DataRow row = FaxStatusDB.Instance.GetRow(faxIdKey);
                                    if (row != null)
                                    {
                                        // continue processing the fax
                                        ContinueJob(FaxJob.ContinueJob(currentQueue, row));
                                    }
                                    else
                                    {
                                        // schedule the fax for processing
                                        ScheduleJob(FaxJob.NewJob(currentQueue, file.Name), false);
                                    }
                                    // add this fmi to the masterFaxFileQueue
                                    masterFaxFileQueue.Add(faxIdKey, faxIdKey);
                                }
                                catch (System.Exception e)
                                {
                                    // log until the exception is handled in the FaxJob processing
                                    FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
                                    // If the failure happens before the Add, the id stays out of
                                    // masterFaxFileQueue and FileWatcherThread tries the file
                                    // again on a later pass.
                                    continue;
                                }
                            }
                        } // foreach
                    }
                }
                // Logged after the lock is released, once every queue has been scanned.
                NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"masterFaxFileWatcher Unlocked!");
            }
            finally
            {
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Every 10 seconds, scans each queue folder for .fmi files and schedules those whose id is
        /// not yet in masterFaxFileQueue, adding the id so later passes skip them. Files are taken
        /// oldest first, so faxes enter the schedule queue in creation order.
        /// </summary>
        public void FileWatcherThread()
        {
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
            // The body runs before the first wait. The loop then waits up to 10 seconds and ends
            // as soon as the stop event is set.
            do
            {
                try
                {
                    // loop through the fax queues
                    foreach (FaxQueue queue in WorkingFolders.FaxQueues)
                    {
                        DateTime processingTime = DateTime.Now;
                        // The lock is held for one queue folder at a time and blocks while the
                        // startup scan holds it.
                        lock (masterFaxFileQueue)
                        {
                            DirectoryInfo dir = new DirectoryInfo(queue.FolderPath);
                            FileInfo[] files = dir.GetFiles("*.fmi");

                            // Sorting is skipped for an empty folder; CompareFilesByDateCreated
                            // puts the oldest file first.
                            if (files.Length > 0)
                            {
                                // process the oldest first
                                Array.Sort(files, new CompareFilesByDateCreated());
                            }

                            foreach (FileInfo file in files)
                            {
                                try
                                {
                                    string faxIdKey = Path.GetFileNameWithoutExtension(file.Name);
                                    // This check keeps a file that stays on disk from being
                                    // scheduled again on every 10-second pass.
                                    if ((!masterFaxFileQueue.ContainsKey(faxIdKey)))
                                    {
                                        Logger.Internal(MethodInfo.GetCurrentMethod(), "Fax has been scheduled -- [{0}]", file.FullName);
                                        // schedule the fax for processing
                                        ScheduleJob(FaxJob.NewJob(queue, file.Name), false);
                                        // add this fmi to the masterFaxFileQueue
                                        masterFaxFileQueue.Add(faxIdKey, faxIdKey);
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    // log until the exception is handled in the FaxJob processing
                                    FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
                                    // One bad file is published and skipped; the rest of the
                                    // folder is still processed.
                                    continue;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // A failure outside the per-file handling, such as an unreadable folder, ends
                    // only this pass; the loop waits and tries again.
                    Logger.Error(MethodInfo.GetCurrentMethod(), e.Message);
                }
            }
            while (m_evStopThreads.WaitOne(10000, false) == false);
            NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Takes at most one job from the schedule queue per pass and waits one second between
        /// passes, so 30 queued jobs take at least 30 seconds to each be looked at once. A job
        /// either goes to a pool thread for sending, returns to the tail, waits for its FMI info or
        /// attachment, or is marked submission_failure and polled.
        /// </summary>
        public void SchedulingThread()
        {
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
            // Each pass, including one that finds the queue empty or paused, is followed by a wait
            // of up to one second, which the stop event cuts short.
            do
            {
                try
                {
                    if (this.PauseAllThreads == false)
                    {
					lock (m_synchScheduleQueue.SyncRoot)
					{
                        if (m_synchScheduleQueue.Count > 0)
						{
                            // scheduleJob true means the job goes back to the schedule queue at
                            // the end of this pass; sendNextJob marks a job that is not yet ready
                            // to send.
                            bool scheduleJob = true;
                            bool sendNextJob = false;

							// The job leaves the queue here; each path below must re-enqueue it,
							// hand it to another thread or queue it for polling, or it is no
							// longer tracked by either queue.
							FaxJob job = (FaxJob)m_synchScheduleQueue.Dequeue();

							// An empty fax id means the FMI file has not been read yet.
							if (string.IsNullOrEmpty(job.FMIFileInfo.NgFaxId))
							{
								// the fmi has not been initialized, schedule for sending next job
                                sendNextJob = true;
							}
							else
							{
								// verify that the fax document file exists
								string[] matchingFilename = System.IO.Directory.GetFiles(job.QueueFolder, job.FMIFileInfo.NgFaxId + ".*");
								// At least two files must share the fax id, the .fmi and the
								// document. With only "1234.fmi" the upper bound is 0 and the job
								// is treated as waiting for its attachment; with "1234.fmi" and
								// "1234.pdf" it is 1.
								if (matchingFilename.GetUpperBound(0) >= 1)
								{
									try
									{
                                        // try to send the fax
                                        if (job.SchedulingIntervalElapsed())
										{
                                            // If job requires non Sql server check if database is connected only then
                                            // attempt to send unless job doesnt require database resources.
                                            if (job.FaxQueue.IsDBConnected || !job.FMIFileInfo.UserAreaCodeRules)
                                            {
                                                // Sending goes ahead when the queue's database is
                                                // connected, or when the job does not use area code
                                                // rules.
                                                NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"SchedulingIntervalElapsed");
                                                MachineAcquisition machine = new MachineAcquisition(job);
                                                // Once the work item is queued, SubmitFaxThread owns
                                                // the job and disposes the MachineAcquisition, so
                                                // the job is not re-enqueued here.
                                                if (ThreadPool.QueueUserWorkItem(new WaitCallback(this.SubmitFaxThread), machine))
                                                {
                                                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"started SubmitFaxThread");
                                                    scheduleJob = false;
                                                }
                                            }
                                        }
                                        // Covers an interval that has not elapsed, a disconnected
                                        // database and a refused work item; the job returns to the
                                        // tail and is checked again later.
                                        if (scheduleJob)
                                        {
											// job cannot be sent to the machine at this time, reschedule, place at the end of the queue
											ScheduleJob(job, false);
										}
									}
									catch (ServiceStopException)
									{}
									catch (System.Exception e)
									{
                                        // A failure while sending marks the job submission_failure
                                        // and queues it for polling at once; it does not return to
                                        // the schedule queue.
                                        NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"Unwinding stack = " + e.GetType().Name);

										FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod() );
										job.UpdateStatus(FaxStatus.submission_failure, e.Message);

                                        job.NoPollDelay();
                                        QueueJobPolling(job);
									}
								}
								else
								{
									// the fax document does not exist, schedule for sending next job
                                    sendNextJob = true;
								}
							}
                            // Handles a job whose FMI info is unread or whose attachment is
                            // missing: it either keeps waiting (scheduleJob true) or is failed
                            // (scheduleJob false).
                            if (sendNextJob)
                            {
                                scheduleJob = true;
								// the fmi has not been initialized (or the fax document attachment is missing), schedule for sending next job
                                string waitingMsg = string.Empty;
                                // Potential null ref exception for concurrent faxes
                                if (File.Exists(job.QueueFolder + job.FMIFileName))
                                {
                                    // FMI info is unread. It is read once SchedulingDelay seconds
                                    // have passed since ScheduleTime; before that the job only
                                    // waits.
                                    if (string.IsNullOrEmpty(job.FMIFileInfo.NgFaxId))
                                    {
                                        // With SchedulingDelay 5, a job scheduled 3 seconds ago
                                        // has upTime 3 and keeps waiting; after 5 seconds its FMI
                                        // file is read.
                                        TimeSpan upTime = DateTime.Now.Subtract(job.ScheduleTime);
                                        // wait the SchedulingDelay before initializing the fmi
                                        if ((upTime.TotalSeconds >= ServerParams.SchedulingDelay) &&
                                            (string.IsNullOrEmpty(job.FMIFileInfo.NgFaxId)))
                                        {
                                            try
                                            {
                                                // After a successful read the job is re-enqueued
                                                // below with a fax id, so its next pass checks for
                                                // the attachment instead.
                                                job.FMIFileInfo.Initialize(job.QueueFolder + job.FMIFileName, true);
                                                if ((job.FaxQueue.CoverPageOverrideEnabled) || (ServerParams.UseGalraNoCoverPage))
                                                {
                                                    // This is checking for the coverpage override.  Keep in mind this code needs to be here because
                                                    // both FaxMan and GalraNo send faxes through this method.  If using GalraNo code, and
                                                    // the coverpage override feature is enabled. 
                                                    job.LoadFaxData();
                                                    // The override lookup runs only when the queue
                                                    // enables it, and then only for FaxMan or when the
                                                    // GalraNo cover page is used.
                                                    if (job.FaxQueue.CoverPageOverrideEnabled)
                                                    {
                                                        // GalraNo coverpage used.  final check for coverpage override. Stop at first
                                                        // match, in this order : location coverpage, practice coverpage.
                                                        if ((ServerParams.FaxService == ServerType.FaxMan) || (ServerParams.UseGalraNoCoverPage))
                                                        {
                                                            Logger.Log(MethodInfo.GetCurrentMethod(),
                                                                "Check for coverpage override, Location {0}, Practice {1}",
                                                                job.LocationData.Name, job.PracticeData.Name);
                                                            string result = string.Empty;

                                                            // Stop at first match
                                                            DataRow dr = null;
                                                            // Lookup order: by default the location id is tried
                                                            // first and then the practice id; with
                                                            // CoverPageOverridePracticeOnTop the practice comes
                                                            // first. The first row found wins.
                                                            if (job.FaxQueue.CoverPageOverridePracticeOnTop == false)
                                                            {
                                                                dr = CoverPageOverrideDB.Instance.GetRow(job.FaxQueue.DataSource, job.LocationData.LocationId.ToString());
                                                                if (dr == null)
                                                                {
                                                                    dr = CoverPageOverrideDB.Instance.GetRow(job.FaxQueue.DataSource, job.PracticeData.PracticeId.ToString());
                                                                }
                                                            }
                                                            else
                                                            {
                                                                dr = CoverPageOverrideDB.Instance.GetRow(job.FaxQueue.DataSource, job.PracticeData.PracticeId.ToString());
                                                                if (dr == null)
                                                                {
                                                                    dr = CoverPageOverrideDB.Instance.GetRow(job.FaxQueue.DataSource, job.LocationData.LocationId.ToString());
                                                                }

                                                            }
                                                            // With no matching row the cover page read from the
                                                            // FMI file is kept.
                                                            if (dr != null)
                                                            {
                                                                job.FMIFileInfo.CoverPage = dr["CoverPageName"].ToString();
                                                                Logger.Log(MethodInfo.GetCurrentMethod(), "Coverpage overridden, new cover is {0}", job.FMIFileInfo.CoverPage);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (System.ApplicationException ae)
                                            {
                                                // An ApplicationException while reading the FMI info
                                                // fails the job with that message instead of
                                                // retrying.
                                                waitingMsg = ae.Message;
                                                scheduleJob = false;
                                            }
                                        }
									
                                        // Sets the waiting message only while the delay has not
                                        // passed; when initialization was tried, any failure
                                        // message set above stays.
                                        if (upTime.TotalSeconds < ServerParams.SchedulingDelay)
										{
											waitingMsg = "Waiting to initialize fmi info";
										}
									}
                                    else
                                    {
                                        // Check on the fax attachment
                                        FileInfo queuedFax = new FileInfo(job.QueueFolder + job.FMIFileName);
                                        // Fax id is known but no attachment was found: the FMI
                                        // file's last write time decides between waiting and
                                        // failing.
                                        if (queuedFax != null)
                                        {
                                            DateTime now = DateTime.Now;
                                            TimeSpan timeQueued = now.Subtract(queuedFax.LastWriteTime);
                                            // An FMI file last written 11 minutes ago fails the
                                            // job; one written 9 minutes ago keeps it waiting.
                                            if (timeQueued.TotalMinutes > 10)
                                            {
                                                scheduleJob = false;
                                                Logger.Error(MethodInfo.GetCurrentMethod(), "Can't find fax attachment for fmi " + job.QueueFolder + job.FMIFileName);

                                                waitingMsg = "Fax submission error, can't find fax attachment for fmi " +
                                                    job.QueueFolder + job.FMIFileName;
                                            }
                                            else
                                            {
                                                waitingMsg = "Waiting for fax document attachment for fmi " + job.QueueFolder + job.FMIFileName;
                                            }
                                        }
                                        else
                                        {
                                            scheduleJob = false;
                                            Logger.Error(MethodInfo.GetCurrentMethod(), "Can't find fmi file " + job.QueueFolder + job.FMIFileName);
                                            waitingMsg = "Fax submission error, can't find fmi file " + job.QueueFolder + job.FMIFileName;
                                        }
                                    }
                                }
                                else
                                {
                                    // The FMI file itself is gone, so the job cannot be
                                    // initialized or sent and is failed.
                                    scheduleJob = false;
                                    Logger.Error(MethodInfo.GetCurrentMethod(), "Can't find fmi file " + job.QueueFolder + job.FMIFileName);
                                    waitingMsg = "Fax submission error, can't find fmi file " + job.QueueFolder + job.FMIFileName;
                                }
                                if (!scheduleJob)
                                {
                                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"Fax submission error, the fax document attachment is missing");

                                    // A failure needs a fax id for its status record; if the FMI
                                    // file was never read, the fmi file name without extension is
                                    // used, so "1234.fmi" gives "1234".
                                    if (string.IsNullOrEmpty(job.FMIFileInfo.NgFaxId))
                                    {
                                        job.FMIFileInfo.NgFaxId = Path.GetFileNameWithoutExtension(job.QueueFolder + job.FMIFileName);
                                    }
                                    job.UpdateStatus(FaxStatus.submission_failure, waitingMsg);

                                    // A failed job is polled at once, which retries it or records
                                    // its final status.
                                    job.NoPollDelay();
                                    QueueJobPolling(job);
                                }
                                else
                                {
                                    // Waiting messages are only written to the debug log; the
                                    // job's status is not changed while it waits.
                                    if (string.IsNullOrEmpty(waitingMsg) == false)
                                    {
                                        NgDiags.Debug(MethodInfo.GetCurrentMethod(), waitingMsg);
                                    }
                                    try
                                    {
                                        // Re-enqueues without reading the FMI file again; after a
                                        // successful initialization this call also records the
                                        // scheduled status.
                                        ScheduleJob(job, false);
                                    }
                                    catch (System.ArgumentException ae)
                                    {
                                        // If re-enqueuing throws ArgumentException, the job is
                                        // marked failed without saving and finished, and it leaves
                                        // both queues.
                                        NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"Unwinding stack = " + ae.GetType().Name);

                                        FaxErrors.PublishException(ae, MethodInfo.GetCurrentMethod());
                                        job.UpdateStatusWithoutSave(FaxStatus.submission_failure, ae.Message);
                                        job.Finished();
                                    }
                                }
                            }
						}
					}
				    }
                }
                catch (System.Exception e)
                {
                    // Any other error ends only this pass; the dequeued job is not put back.
                    Logger.Error(MethodInfo.GetCurrentMethod(), e.Message);
                }
            }
            while (m_evStopThreads.WaitOne(1000, false) == false);
            NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
        }

		/// <summary>
		/// Runs on a thread-pool thread with the MachineAcquisition built by SchedulingThread,
		/// which the using block disposes. If a machine is acquired, the fax is sent and the job is
		/// polled after the normal delay. If not, the job returns to the schedule queue. A failed
		/// send is marked submission_failure and polled at once.
		/// </summary>
		private void SubmitFaxThread(object obj)
		{
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());

			MachineAcquisition machine = (MachineAcquisition)obj;

            Console.WriteLine("Enter using...");
            using (machine)
            {
                try
                {
                    if (machine.TryAcquire())
                    {
                        machine.SendFax();
                        NgDiags.Debug(MethodInfo.GetCurrentMethod(), "QueuePollingJob");
                        machine.Job.ResetPollDelay();
                        this.QueueJobPolling(machine.Job);
                    }
                    else
                    {
                        // No machine is free; the job goes to the tail of the schedule queue and
                        // is tried again later.
                        ScheduleJob(machine.Job, false);
                    }
                }
                catch (ServiceStopException)
                { }
                catch (System.Exception e)
                {
                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"STOP Unwinding stack = " + e.GetType().Name);
                    FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());

                    machine.Job.UpdateStatus(FaxStatus.submission_failure, e.Message);

                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"QueuePollingJob");
                    machine.Job.NoPollDelay();

                    this.QueueJobPolling(machine.Job);
                }
            }
            NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
		}

        /// <summary>
        /// Takes at most one job from the polling queue every 250 ms, so at most four status checks
        /// run per second. A job that is not due yet, whose database is disconnected, or that gets
        /// no machine goes back to the tail. Otherwise the machine's answer decides whether the job
        /// is polled again, sent again or finished.
        /// </summary>
        public void StatusThread()
        {
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
            do
            {
                try
                {
                        if (m_synchPollingQueue.Count > 0)
                    {
                        FaxJob job = (FaxJob)m_synchPollingQueue.Dequeue();

                            if ((job.PollingIntervalElapsed()) &&
                                (job.FaxQueue.IsDBConnected))
                            {
                                MachineAcquisition machine = new MachineAcquisition(job);
                                using (machine)
                            {
                                if (machine.TryAcquire())
                                {
                                    // query status with the machine
                                    switch (machine.QueryFax())
									{
									// Still in progress: polled again after the normal delay.
									case FaxJob.PollingStatus.Query:
                                            NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"QueryFax = Query");
                                            machine.Job.ResetPollDelay();
                                            this.QueueJobPolling(machine.Job);
										break;

									// Returns to the schedule queue without reading the FMI file
									// again, so it keeps its fax id and goes straight to the
									// attachment check.
									case FaxJob.PollingStatus.Reschedule:
                                            // there was a problem sending the fax, try to send again
                                            NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"QueryFax = Reschedule");
                                            ScheduleJob(machine.Job, false);
										break;

									default:
                                            // finished
                                            NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"QueryFax = Finished");
                                            // When Finished succeeds the id leaves
                                            // masterFaxFileQueue, so a later .fmi file with the
                                            // same name would be scheduled as a new job; otherwise
                                            // the job keeps being polled.
                                            if (machine.Job.Finished())
                                            {
                                                lock (masterFaxFileQueue)
                                                {
                                                    masterFaxFileQueue.Remove(machine.Job.FMIFileInfo.NgFaxId);
                                                }
                                            }
                                            else
                                            {
                                                machine.Job.ResetPollDelay();
                                                this.QueueJobPolling(machine.Job);
                                            }
										break;
									}
                                }
                                else
                                {
                                    // couldn't acquire the resource
                                    this.QueueJobPolling(job);
                                    }
								}
                            }
                            else
                            {
                                // Not due yet or its database is disconnected: back to the tail
                                // without acquiring a machine.
                                this.QueueJobPolling(job);
                        }
                    }
                }
                catch (ServiceStopException)
                {}
                catch (System.Exception e)
                {
                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"STOP Unwinding stack in = " + e.GetType().Name);
                    FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
                }
            }
            while (m_evStopThreads.WaitOne(250, false) == false);
            NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Checks every queue's database connection once per DBHealthCheckInterval seconds; the
        /// first pass is skipped, so the first check comes one interval after start. An email goes
        /// to AdminEmail only when all queues were connected on the previous pass and at least one
        /// is not now.
        /// </summary>
        public void HealthCheckThread()
        {
            bool firstTime = true;
            // Starts as connected, so a database that is already down at the first check still
            // triggers an email.
            bool statusDBConnected = true;
            bool qDBConnected;
            NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
            do
            {
                try
                {
                    if (!firstTime)
                    {
                        qDBConnected = true;
                        NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"Health Check! master Q {0}", masterFaxFileQueue.Count.ToString());
                        // Every queue is checked even after one fails, so each
                        // CheckDatabaseConnection call runs on each pass.
                        foreach (FaxQueue q in WorkingFolders.FaxQueues)
                        {
                            NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"DB Connection {0} Checking!", q.DataSource);
                            if (!q.CheckDatabaseConnection())
                            {
                                qDBConnected = false;
                            }
                        }
                        if (!qDBConnected)
                        {
                            // Passes of connected, down, down send one email on the second pass;
                            // after a reconnect, a new disconnection sends another.
                            if (statusDBConnected)
                            {
                                NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"Health Check! Send email notification for DB Disconnect!");
                                // With no admin address configured the disconnection is only
                                // written to the debug log.
                                if (ServerParams.AdminEmail != string.Empty)
                                {
                                    ServerStatus ss = new ServerStatus();
                                    string body = ss.GetDBConnectionStatusDetails() + "\n" + DateTime.Now.ToString();
                                    MailSender.SendText(ServerParams.AdminEmail, "Database disconnected", body);
                                    ss = null;
                                }
                            }
                        }
                        // Remembers this pass's result for the next comparison.
                        statusDBConnected = qDBConnected;
                    }
                    else
                    {
                        NgDiags.Debug(MethodInfo.GetCurrentMethod(), @"Health Check! bypass first time");
                        firstTime = false;
                    }
                }
                catch (System.Exception e)
                {
                    // A failed pass is published, and the next one runs after the interval.
                    FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
                }
            }
            while (m_evStopThreads.WaitOne(ServerParams.DBHealthCheckInterval * 1000, false) == false);
            NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
        }
        /// <summary>
        /// Loops finish their current pass and then exit; SubmitFaxThread work items already queued
        /// are not affected.
        /// </summary>
        public void StopThreads()
		{
			m_evStopThreads.Set();
		}

		/// <summary>
		/// Clears both queues under their SyncRoot locks, discarding jobs without any status
		/// update, then closes the stop event. After Close the event can no longer be waited on or
		/// set, so StopThreads should be called and the loops allowed to exit before this runs.
		/// </summary>
		public void Dispose()
		{
			try
			{
                NgDiags.EnterScope(MethodInfo.GetCurrentMethod());

                lock (m_synchScheduleQueue.SyncRoot)
				{
					m_synchScheduleQueue.Clear();
				}
				lock (m_synchPollingQueue.SyncRoot)
				{
					m_synchPollingQueue.Clear();
				}
				m_evStopThreads.Close();
			}
			finally
			{
                NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
			}
		}

        /// <summary>
        /// Backing field for Instance(); null until its first call.
        /// </summary>
        private static FaxJobScheduler m_Instance;
	}

}
