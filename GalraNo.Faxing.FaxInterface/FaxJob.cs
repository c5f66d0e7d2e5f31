/*
 * Tracks one outgoing fax from creation to completion. NewJob builds a job from an fmi filename
 * and gives it the next number from a static job seed; ContinueJob rebuilds a job from a saved
 * status row. GetPollingStatus turns the current FaxStatus into a polling decision, and on
 * failures it raises the retry count and moves the schedule time forward. UpdateStatus and
 * ExecuteUpdateStatus record status changes and save the job through the FaxStatusDB singleton.
 * Finished hands the job to its queue and, if the queue accepts it, saves the job, moves its
 * files, logs the result and may send a mail notice.
 */
#region Using

using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text;

using GalraNo.Data;
using GalraNo.Core;

#endregion

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// Life time of a Faxjob:
	/// A job is created with the FMI filename. i.e. 300-001-5683.fmi
	/// The job contains a reference to the FMI.
	/// It has a resolved -Fax number by associating AreaCodZip rules
	/// It refreshes the FMI file status.
	/// It references to the Queue associates with the job
	/// </summary>
	public class FaxJob
	{
		//
		// CONSTANTS
		public const string FaxFailed    = "Failed";
		/// <summary>
		/// GetJobStatusString returns one of these three strings, and MoveJobFiles switches on them
		/// to decide whether files are removed.
		/// </summary>
		public const string FaxPending   = "Pending";
		public const string FaxSent      = "Sent";
		//
		static int _nJobNumSeed = 1;

		/// <summary>
		/// To be used by FaxPollingThread class
		/// </summary>
		/// 
		public enum PollingStatus
		{
			/// <summary>
			/// GetPollingStatus returns Query by default, when the status code matches none of its
			/// cases.
			/// </summary>
			Query,
			Reschedule,
			Sent,
			Failed,
			Abort
		};

		/// <summary>
		/// Set by NewJob and ContinueJob. QueueFolder checks it for null, but Finished,
		/// MoveJobFiles, Dump and GetFullAttachmentName use it directly, so it must be set before
		/// those calls.
		/// </summary>
		private FaxQueue	 _faxQueue;
		/// <summary>
		/// ContinueJob first gives this a bare FmiFile holding only the row's fax id, then replaces
		/// it with the FmiFile loaded from the queue folder.
		/// </summary>
		private FmiFile		 _FMIFileInfo;
		/// <summary>
		/// GetPollingStatus increments this on each failure status. ModifyStatusDetailsForRetries
		/// folds it into the saved status text.
		/// </summary>
		private int			 _retryTimes;
		private string		 _jobId = string.Empty;
        private string _filename = string.Empty;
		private FaxStatus     _statusCode;
		private string		 _statusDescription = string.Empty;
		private string		 _serverRefID = "0";
		/// <summary>
		/// SchedulingIntervalElapsed compares against this, a retry pushes it RetryDelay seconds
		/// ahead, and it is saved as the row's ModifiedTime.
		/// </summary>
		private DateTime      _scheduleTime = DateTime.Now;
		private DateTime		 _deliverTime = DateTime.Now;
		private ServerType     _faxService = ServerType.RightFax;
		/// <summary>
		/// PollingIntervalElapsed compares against this. NoPollDelay sets it to now, and
		/// ResetPollDelay sets it to now plus StatusUpdateCycle seconds.
		/// </summary>
		private DateTime      _pollTime = DateTime.Now;
		/// <summary>
		/// Holds the description as last saved, with retry details applied. HasStatusChanged
		/// compares new text against this rather than against _statusDescription.
		/// </summary>
		private string		 _extendedDescription = string.Empty;

		/// <summary>
		/// LoadFaxData fills both of these fields. They stay null until it has run.
		/// </summary>
		private PracticeData m_practiceData = null;
		private LocationData m_locationData = null;
 
		/// <summary>
		/// Private, so a job can only be created through NewJob or ContinueJob.
		/// </summary>
		private FaxJob()
		{
		}
		
		/// <summary>
		/// FaxJob
		/// </summary>
		/// <param name="faxQueue"></param>
		/// <param name="sFilename"></param>
		/// <returns>FaxJob</returns>
		public static FaxJob NewJob( FaxQueue faxQueue, string sFilename)
		{
            NgDiags.Debug( MethodBase.GetCurrentMethod(), "NewJob - Enter Scope");

            FaxJob  job = new FaxJob();
			try
			{
				// The id is the seed's current value, and the seed is then incremented. For
				// example, seed 5 gives job "5" and leaves 6 for the next job.
				job._jobId			= string.Format("{0}",_nJobNumSeed++);
				job._faxQueue		= faxQueue;
				job._filename		= sFilename;
				job._retryTimes	= 0;
				job._FMIFileInfo	= new FmiFile();
				// A new job takes its service from the global setting, while ContinueJob reads it
				// from the stored row.
				job.FaxService		= ServerParams.FaxService;
			}
			catch (System.Exception e)
			{
                NgDiags.Debug( MethodBase.GetCurrentMethod(), "NewJob - Exception");
                FaxErrors.PublishException( e, MethodBase.GetCurrentMethod());

				// UpdateStatus saves the failure, and Finished reports it through the queue. The
				// caller then receives null instead of a half-built job.
				job.UpdateStatus( FaxStatus.submission_failure, e.Message); // needs to have new status
				job.Finished();

				job = null;
			}

			return job;
		}


		/// <summary>
		/// Continue Job
		/// Assigns the values from the FaxStatus Database to the current Job
		/// </summary>
		/// <param name="faxQueue"></param>
		/// <param name="row"></param>
		/// <returns></returns>
		public static FaxJob ContinueJob( FaxQueue faxQueue, DataRow row)
		{
			// Both guards throw with only the parameter name as the message.
			if (faxQueue == null)
			{
				throw new ApplicationException( "faxQueue");
			}

			if (row == null)
			{
				throw new ApplicationException( "row");
			}
            
			FaxJob job = new FaxJob();
			try
			{
				job._jobId            = row["JobID"].ToString();
				job._filename         = row["FaxID"].ToString() + ".fmi";
				job._faxQueue         = faxQueue;
				// Until the fmi is read below, the job carries the row's fax id, so that a failure
				// is saved and reported under that id.
				job._FMIFileInfo      = new FmiFile();
				job._FMIFileInfo.NgFaxId = row["FaxID"].ToString();
				// The status code is parsed without regard to case. The FaxService parse below
				// does not ignore case, so its stored text must match the enum name exactly.
				job._statusCode       = (FaxStatus) Enum.Parse(typeof(FaxStatus), row["StatusCode"].ToString(),true);
				job._statusDescription= row["StatusInfo"].ToString();
				job._serverRefID      = row["SrvrRefID"].ToString();
				// Any missing or malformed column value throws here and is handled by the catch,
				// which marks the job as a submission failure.
				job._scheduleTime	  = DateTime.Parse( row["ModifiedTime"].ToString());
				job._deliverTime      = DateTime.Parse( row["SentTime"].ToString());
				job._retryTimes       = Int32.Parse( row["Retries"].ToString());
				job._faxService       = (ServerType)Enum.Parse( typeof(ServerType), row["FaxService"].ToString());
				// MakeDirPath is applied to the queue folder before the filename is appended.
				job._FMIFileInfo      = new FmiFile( FaxUtils.MakeDirPath( faxQueue.FolderPath) + job._filename, true);

				NgDiags.Debug( MethodBase.GetCurrentMethod(), "ContinueJob - {0} StatusCode = {1}", row["FaxID"].ToString(), job.StatusCode);
			}
			catch (System.Exception e)
			{
                FaxErrors.PublishException( e, MethodBase.GetCurrentMethod());

				job.UpdateStatus( FaxStatus.submission_failure, e.Message); // needs to have new status
				job.Finished();

				job = null;
			}

			return job;
		}

		public static void ResetJobNumberSeed( int nDefaultJobNumSeed)
		{

			// Sets the seed to one past the highest stored JobID, or to the default when no row
			// has a positive JobID. The status rows must already be loaded for this to see them.
			_nJobNumSeed = FaxStatusDB.Instance.GetNewJobNumSeed( nDefaultJobNumSeed);
		}
		

		/// <summary>
		/// GetJobStatusString()
		/// </summary>
		/// <param name="faxStatus"></param>
		/// <returns>string</returns>
		public static string GetJobStatusString( FaxStatus faxStatus)
		{
			// Any status other than those listed below maps to "Failed". For example,
			// deliver_failure and fatal both give "Failed".
			string szResult = FaxFailed;

			switch(faxStatus)
			{
				case FaxStatus.delivered:
					szResult = FaxSent;
					break;

				case FaxStatus.scheduled:
				case FaxStatus.request:
				case FaxStatus.submitted:
					szResult = FaxPending;
					break;
			}

			return szResult;
		}
		
		/// <summary>
		/// GetJobStatusStringFromCode()
		/// </summary>
		/// <param name="objCode"></param>
		/// <returns>string</returns>
		public static string GetJobStatusStringFromCode( object objCode)
		{
			if (objCode == null)
			{
				throw new ArgumentNullException("objCode");
			}

			// This parse is case-sensitive, so objCode's text must match a FaxStatus name exactly,
			// or Enum.Parse throws.
			return GetJobStatusString( (FaxStatus) Enum.Parse( typeof(FaxStatus), objCode.ToString()));
		}

		/// <summary>
		/// GetJobStatusString()
		/// </summary>
		/// <returns></returns>
		public string GetJobStatusString()
		{
			return GetJobStatusString( _statusCode);
		}


		public string JobId				
		{ 
			get { return _jobId;  }
		}

		public string FMIFileName	
		{ 
			get { return _filename;   }
		}

		public string QueueFolder		
		{
			get 
			{ 
				// Returns an empty string when the job has no queue.
				if (_faxQueue != null)
				{
					return _faxQueue.FolderPath;
				}
				return string.Empty;
			}
		}

		public FaxQueue FaxQueue        
		{ 
			get { return _faxQueue;   }
		}

		public FmiFile FMIFileInfo	
		{ 
			get { return _FMIFileInfo; }
		}

		public int RetryTimes
		{
			get 
			{ 
				return _retryTimes; 
			}
			set
			{ 
				_retryTimes = value; 
			}
		}

		public FaxStatus StatusCode 
		{ 
			get { return _statusCode; }
		}

		public string StatusDescription
		{
			get { return _statusDescription; }
		}
						
		public string ServerRefId
		{
			get { return _serverRefID; }
		}

		public DateTime ScheduleTime
		{
			get { return _scheduleTime; }
			set { _scheduleTime = value; }
		}

		public DateTime DeliverTime
		{
			get { return _deliverTime; }
			set { _deliverTime = value; }
		}

		public ServerType FaxService
		{
			get { return _faxService; }
			set { _faxService = value; }
		}

		public void NoPollDelay()
		{
			_pollTime = DateTime.Now;
		}

		public void ResetPollDelay()
		{
			// For example, with a StatusUpdateCycle of 30, PollingIntervalElapsed stays false for
			// the next 30 seconds.
			_pollTime = DateTime.Now.AddSeconds(ServerParams.StatusUpdateCycle);
		}

		/// <summary>
		/// SchedulingIntervalElapsed()
		/// </summary>
		/// <returns>boolean</returns>
		public bool SchedulingIntervalElapsed()
		{
			DateTime currentTime = DateTime.Now;

			// True only when the current time is strictly later than the scheduled time.
			return (DateTime.Compare( currentTime, _scheduleTime) > 0);
		}

		/// <summary>
		/// PollElapsedTime()
		/// </summary>
		/// <returns>boolean</returns>
		public bool PollingIntervalElapsed()
		{
			DateTime currentTime = DateTime.Now;

			return (DateTime.Compare( currentTime, _pollTime) > 0);
		}

		
		//
		// Inspect the status code
		// StatusCode 
		//		and 
		// Retry 
		//
		public PollingStatus GetPollingStatus()
		{
            NgDiags.Debug( MethodBase.GetCurrentMethod(), "{0} Code={1}", JobStatsInfo, _statusCode);

            PollingStatus ps = PollingStatus.Query;

			// This switch changes state as well as reading it: each call made while the status is
			// a failure code adds a retry. Calling it twice counts two retries.
			switch(_statusCode)
			{
				case FaxStatus.delivered :
					ps = PollingStatus.Sent;
					break;

				case FaxStatus.document_error :	
				case FaxStatus.fatal:
					ps = PollingStatus.Failed;
					break;

				case FaxStatus.submission_failure:
				case FaxStatus.deliver_failure:
					// This checks the global service setting, not this job's FaxService property.
					// Under FaxMan, a failure is final at once.
					if (ServerParams.FaxService == ServerType.FaxMan)
					{
						Logger.Log( MethodBase.GetCurrentMethod(), "All retry attempts have failed: {0}", JobStatsInfo);
						ps = PollingStatus.Failed;
					}
					else
					{                            
						_retryTimes++;
						// For example, with RetryTimesOnFailure set to 3, failures 1 to 3
						// reschedule and the fourth returns Failed.
						if (_retryTimes <= ServerParams.RetryTimesOnFailure )
						{
							// Pushing the schedule forward keeps SchedulingIntervalElapsed false
							// until RetryDelay seconds have passed.
							_scheduleTime = DateTime.Now.AddSeconds(ServerParams.RetryDelay);
							NgDiags.Debug( MethodBase.GetCurrentMethod(), "Bump retry: {0}", JobStatsInfo);
							ps = PollingStatus.Reschedule;									
						}
						else
						{
                            Logger.Log( MethodBase.GetCurrentMethod(), "All retry attempts have failed: {0}", JobStatsInfo);
							ps = PollingStatus.Failed;
						}
					}
					break;
				}
			return ps;
		}


		public void UpdateStatus( FaxStatus statusCodeNew, string statusDescriptionNew)
		{
			// This overload keeps the current server reference id. Nothing is saved unless the
			// code, the description or the reference id differs.
			if (HasStatusChanged( statusCodeNew, statusDescriptionNew, _serverRefID))
			{
				ExecuteUpdateStatus( statusCodeNew, statusDescriptionNew, _serverRefID);
			}
		}

		public void UpdateStatus( FaxStatus statusCodeNew, string statusDescriptionNew, string serverRefId)
		{
			if (HasStatusChanged( statusCodeNew, statusDescriptionNew, serverRefId))
			{
				ExecuteUpdateStatus( statusCodeNew, statusDescriptionNew, serverRefId);
			}
		}

		/// <summary>
		/// Determines if something that needs to be updated does change.
		/// </summary>
		/// <param name="statusCodeNew"></param>
		/// <param name="statusDescriptionNew"></param>
		/// <param name="serverRefId"></param>
		/// <returns></returns>
		public bool HasStatusChanged( FaxStatus statusCodeNew, string statusDescriptionNew, string serverRefId)
		{
			// Applies the same retry transformation that ExecuteUpdateStatus stores in
			// _extendedDescription. A repeated identical call therefore reports no change unless
			// the retry count has moved.
			string szNewStatus = FaxUtils.ModifyStatusDetailsForRetries( statusDescriptionNew,_retryTimes);

			bool notJobStatus     = (_statusCode != statusCodeNew);
			bool notJobDetails    = (_extendedDescription != szNewStatus);
			bool notServerRefId   = (_serverRefID != serverRefId);

			return (notJobStatus || notJobDetails || notServerRefId);
		}
		
		
		public void ForceStatusChange()
		{
			// Saves even when nothing has changed. Retry details are applied again to the plain
			// _statusDescription.
			ExecuteUpdateStatus( _statusCode, _statusDescription, _serverRefID);
			return;
		}

		/// <summary>
		/// Saves the work.
		/// </summary>
		/// <param name="statusCodeNew"></param>
		/// <param name="statusDescriptionNew"></param>
		/// <param name="serverRefId"></param>
		public void ExecuteUpdateStatus( FaxStatus statusCodeNew, string statusDescriptionNew, string serverRefId)
		{
			// The fields hold the retry-decorated text while UpdateAndSave runs, so the saved row
			// and the log line both carry it. Afterwards _statusDescription goes back to the plain
			// text. If the save throws, the last two assignments are skipped and
			// _statusDescription keeps the decorated text.
			string szWPDetails = FaxUtils.ModifyStatusDetailsForRetries( statusDescriptionNew, _retryTimes);

			// Update Current Status
			_statusCode			 = statusCodeNew; 
			_serverRefID		 = serverRefId;
			_statusDescription	 = szWPDetails;

            if( JobStatsInfo.Length > 0)
            {
                Logger.Log( MethodBase.GetCurrentMethod(), "Status changed -- {0}", JobStatsInfo);
            }

			// Save to FaxStatusDB
			FaxStatusDB.Instance.UpdateAndSave( this);

			_extendedDescription = szWPDetails;
			_statusDescription	 = statusDescriptionNew;  // This is the only case where statusDescriptionNew is used instead of the szWPStatus
		}

        /// <summary>
        /// Special case for saving
        /// </summary>
        /// <param name="statusCodeNew"></param>
        /// <param name="statusDescriptionNew"></param>
        public void UpdateStatusWithoutSave(FaxStatus statusCodeNew, string statusDescriptionNew)
        {
            // Update Current Status
            _statusCode = statusCodeNew;
            // Leaves both the database and _extendedDescription untouched. A later
            // HasStatusChanged still compares against the last saved description.
            _statusDescription = statusDescriptionNew;

            if (JobStatsInfo.Length > 0)
            {
                Logger.Log(MethodBase.GetCurrentMethod(), "Status changed -- {0}", JobStatsInfo);
            }
        }

		/// <summary>
		/// MoveJobFiles()
		/// </summary>
		/// <returns></returns>
		public void MoveJobFiles()
		{ 
			// Sent and Failed jobs have their files removed, and the last argument is false only
			// for PDF documents. Pending jobs only log a warning and keep their files.
			string szStatus = this.GetJobStatusString();

			switch(szStatus)
			{
				case FaxSent:
				case FaxFailed:
					// FileType must not be null here, because ToUpper is called on it.
					if (FMIFileInfo.FileType.ToUpper() == "PDF")
						FaxUtils.RemoveFaxJobFiles( _FMIFileInfo.NgFaxId, _faxQueue.FolderPath, szStatus, false);
					else
						FaxUtils.RemoveFaxJobFiles( _FMIFileInfo.NgFaxId, _faxQueue.FolderPath, szStatus, true);
					break;

				case FaxPending:
				default:
					NgDiags.Debug( MethodBase.GetCurrentMethod(), "Warning - MoveJobFiles status={0} [{1}]", szStatus, _FMIFileInfo.NgFaxId);
					break;
			}
		}
		
		//
		// Once Job is completed, 
		// Update all UI
		// 
		// Return TRUE for successful de-queue
		//
		public bool Finished()
		{
			// Returns false when the queue rejects the result. In that case nothing is saved,
			// moved, logged or mailed.
			bool	success = false;

			try
			{
                NgDiags.EnterScope( MethodBase.GetCurrentMethod());

				//
				// Set Expected Delivery Time
				//
				if (StatusCode == FaxStatus.delivered)
				{
					// Only delivered jobs get a delivery timestamp. Other jobs keep their earlier
					// DeliverTime.
					this.DeliverTime = DateTime.Now; 
				}

				//
				// Notify queue 
				//
				if (_faxQueue.UpdateFaxResult(this))
				{
					// Update the Fax Status DB
					try
					{
						// A failed save is logged and swallowed, so the files are still moved and
						// the notice still sent.
						FaxStatusDB.Instance.UpdateAndSave(this);   
					}
					catch (System.Exception ex)
					{
					    Logger.Error( MethodBase.GetCurrentMethod(), ex.Message);
					}

					// Move Job Files
					MoveJobFiles();
					// Log
					LogResult();
					// Notify User
					if (!ServerParams.NotifyFailureOnly || StatusCode != FaxStatus.delivered)
					{
						// When NotifyFailureOnly is false every job is mailed; when it is true,
						// only jobs that were not delivered are mailed.
						MailSender.NotifyFaxStatus(this);						
					}

					success = true;
				}
			}
			finally
			{
                // LeaveScope runs even when an exception escapes, so it always pairs with
                // EnterScope.
                NgDiags.LeaveScope( MethodBase.GetCurrentMethod());
			}

			return success;
		}


		// Log
		private void LogResult()
		{
			switch (_statusCode)
			{
				case FaxStatus.deliver_failure:
					Logger.Error( MethodBase.GetCurrentMethod(), "Delivery failed -- {0}", JobStatsInfo);
					break;

				case FaxStatus.delivered:
					Logger.Key( MethodBase.GetCurrentMethod(), "Delivered OK -- {0}", JobStatsInfo);
					break;

				case FaxStatus.submission_failure:
					Logger.Error( MethodBase.GetCurrentMethod(), "Submission failure -- {0}", JobStatsInfo);
					break;

				default:
					// Every status other than the three above, pending ones included, is logged as
					// an error with "Sending failed".
					Logger.Error( MethodBase.GetCurrentMethod(), "Sending failed -- {0}", JobStatsInfo);
					break;
			}
		}

		public string JobStatsInfo
		{
			get 
			{
				// Produces text such as "Job#=7 Ph#<number> -- <description>".
				return string.Format(
					"Job#={0} Ph#{1} -- {2}",
					_jobId, 
					_FMIFileInfo.ToFaxNumber, 
					_statusDescription
					);
			}
		}

		public string GetFullAttachmentName
		{
			get 
			{
				StringBuilder sb = new StringBuilder();
				// The folder path is joined with no separator added, so FolderPath must already
				// end with one. For example, "C:\q\" with id "abc" and type "pdf" gives
				// "C:\q\abc.pdf".
				sb.AppendFormat( "{0}{1}.{2}", _faxQueue.FolderPath, _FMIFileInfo.NgFaxId, _FMIFileInfo.FileType);

				return sb.ToString();					
			}
		}

		public void Dump()
		{
			Trace.WriteLine( "FaxJob >>>>>>>>>>>>> ");

			// 
			Trace.WriteLine( "FaxJob.JobId = " + _jobId);
			Trace.WriteLine( "FaxJob.QueueFolder = " + _faxQueue.FolderPath);
			Trace.WriteLine( "FaxJob.FMIFileName = " + _filename);

			// 
			_FMIFileInfo.Dump();
			Trace.WriteLine( ">>>>>>>>>>>>> ");
			Trace.WriteLine( "");
		}


		///////////////////////////////
		public string ResolvedToFaxNumber()
		{
			// The number is cleaned first, and then the queue's area code rules are applied to it.
			return _faxQueue.ResolveAreaCodeRules( FaxUtils.CleanPhoneNumber( FMIFileInfo.ToFaxNumber));
		}

		public PracticeData PracticeData
		{
			get 
			{
				return m_practiceData;
			}
		}

		public LocationData LocationData
		{
			get
			{
				return m_locationData;
			}
		}

		public bool LoadFaxData()
		{
			bool found = false;

			string finalPracticeId = string.Empty;
			Guid finalLocationId = Guid.Empty;

			// NgFaxId must be a GUID string, or new Guid throws.
			if (_faxQueue.GetPracticeIdAndLocationId( new Guid( _FMIFileInfo.NgFaxId), out finalPracticeId, out finalLocationId))
			{
				// Will need to go through the cache from the queue
				this.m_practiceData  = WorkingFolders.DataCache[this._faxQueue.DataSource].GetPractice( finalPracticeId);
				this.m_locationData  = WorkingFolders.DataCache[this._faxQueue.DataSource].GetLocation( finalLocationId);
				found = true;
			}
			else
			{
				// Server Param Defaults
				m_practiceData = new PracticeData( "", _FMIFileInfo.FromCompany, "", "", "", "", "", ServerParams.FromTelephoneNumber, ServerParams.FaxFromPhoneNumber);
				m_locationData = new LocationData( Guid.Empty, _FMIFileInfo.FromCompany, "", "", "", "", "", ServerParams.FromTelephoneNumber, ServerParams.FaxFromPhoneNumber);
			}

			// True when the practice and location were found for the fax.
			return found;
		}
	}
}
