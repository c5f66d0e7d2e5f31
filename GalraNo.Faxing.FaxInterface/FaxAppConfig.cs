using System;
using System.Collections;


namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// Process-wide singleton. It holds the working folders and the list of fax queues, both read
	/// from the "workingFolderSettings" section of the application config file. Every static member
	/// dereferences m_instance, so Initialize must run before any of them.
	/// </summary>
	public class WorkingFolders
	{
		/// <summary>
		/// Config key for the base data folder. The constructor reads it and the AppDataFolder
		/// setter writes it back.
		/// </summary>
		private const string APPDATA_FOLDER = "AppDataFolder";
		/// <summary>
		/// Config key holding the number of queues. Each queue's keys end with its index in
		/// decimal, so queue 0 uses FaxFolder0, DataSource0, LoginName0 and so on.
		/// </summary>
		private const string FAXQUEUE_COUNT = "FaxQueueCount";

		/// <summary>
		/// Created by the first Initialize call only. Later calls are ignored, so the getOnly value
		/// of that first call decides whether the config file stays writable.
		/// </summary>
		private static WorkingFolders m_instance = null;

		/// <summary>
		/// Kept only when the instance was built with getOnly false. SaveFile, the AppDataFolder
		/// setter, ResetFaxQueues, SetFaxQueue and SetCoverPageOverridePracticeOnTop all write
		/// through it, so they need Initialize(false).
		/// </summary>
		private AppConfigFile m_cfgFile;

		/// <summary>
		/// Builds the singleton on first use. Any later call returns without touching the existing
		/// instance.
		/// </summary>
		public static void Initialize(bool getOnly)
		{
			if (m_instance == null) 
			{
				m_instance = new WorkingFolders(getOnly);
			}
		}

		private string m_appDataFolder = String.Empty;
		/// <summary>
		/// The database and log folders are made by appending a fixed subfolder name to
		/// m_appDataFolder. They are set once, in the constructor.
		/// </summary>
		private string m_faxDbsFolder  = String.Empty;
		private string m_faxLogFolder  = String.Empty;

		/// <summary>
		/// FaxQueue objects in config-index order: list slot i holds the queue read from the keys
		/// ending in i. GetFaxFolder and SetFaxQueue address queues by this same index.
		/// </summary>
		private ArrayList m_faxQueues = new ArrayList();

        /// <summary>
        /// Keyed by DataSource, so queues that share a data source share one Cache. HidrateCache
        /// fills it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Cache>  m_dataCache = new System.Collections.Generic.Dictionary<string, Cache>();

		/// <summary>
		/// Order matters here. The folders are resolved first. The cover page override database is
		/// loaded before the queue loop, because each queue's CoverPageOverrideEnabled flag comes
		/// from those rows. The dialing rule database is loaded last. Any exception from parsing or
		/// loading escapes, and no instance is stored.
		/// </summary>
		private WorkingFolders(bool getOnly)
		{
			// The config path is plain string concatenation of the application directory and the
			// config file name.
			AppConfigFile  cfgFile   = new AppConfigFile(AppParams.AppDir+ServerParams.AppConfigName, "workingFolderSettings");

			// appdata folder
			m_appDataFolder = FaxUtils.MakeDirPath(cfgFile[APPDATA_FOLDER]);
			
			// Create/get dbs subfolder
			m_faxDbsFolder = m_appDataFolder + "FaxDBS\\";
			// Creates the subfolder only when it is absent, so restarting with existing folders is
			// harmless.
			FaxUtils.CreateMissingDir(m_faxDbsFolder);

			// Create/get log subfolder
			m_faxLogFolder = m_appDataFolder + "FaxLOG\\";
			FaxUtils.CreateMissingDir(m_faxLogFolder);

            // Filename must be assigned before Instance.LoadData. Both must happen before the
            // queue loop below calls GetAllRows.
            CoverPageOverrideDB.Filename = m_faxDbsFolder + "CoverPageOverrideDB.xml";
            CoverPageOverrideDB.Instance.LoadData();

			// fax folders
			int count = int.Parse(cfgFile[FAXQUEUE_COUNT]);
			// The count comes from int.Parse. A non-numeric value throws and aborts construction.
			// A count of zero leaves the queue list empty.
			for (int i = 0; i < count; i++)
			{
                // These credentials are optional. They stay empty unless their key is present and
                // non-empty, and only then are they decrypted. LoginName and Password, by
                // contrast, are passed to DecryptAccount unconditionally.
                string tmpRightFaxUserId = string.Empty;
                string tmpRightFaxPassword = string.Empty;

                if ((cfgFile["RightFaxUserId" + i.ToString()] != null) &&
                    (cfgFile["RightFaxUserId" + i.ToString()] != string.Empty))
                {
                    tmpRightFaxUserId = CryptoUtil.DecryptAccount(cfgFile["RightFaxUserId" + i.ToString()]);
                }
                if ((cfgFile["RightFaxPassword" + i.ToString()] != null) &&
                    (cfgFile["RightFaxPassword" + i.ToString()] != string.Empty))
                {
                    tmpRightFaxPassword = CryptoUtil.DecryptAccount(cfgFile["RightFaxPassword" + i.ToString()]);
                }


                // bool.Parse accepts "True" or "False" in any case, which matches what SetFaxQueue
                // writes with bool.ToString. Any other text throws.
                bool tmpCoverPageOverridePracticeOnTop = false;
                if ((cfgFile["CoverPageOverridePracticeOnTop" + i.ToString()] != null) &&
                    (cfgFile["CoverPageOverridePracticeOnTop" + i.ToString()] != string.Empty))
                {
                    tmpCoverPageOverridePracticeOnTop = bool.Parse(cfgFile["CoverPageOverridePracticeOnTop" + i.ToString()]);
                }

                // FaxQueue normalizes the folder path through MakeDirPath in this constructor.
                FaxQueue queSrc = new FaxQueue(cfgFile["FaxFolder" + i.ToString()],
                    cfgFile["DataSource" + i.ToString()],
                    CryptoUtil.DecryptAccount(cfgFile["LoginName" + i.ToString()]),
                    CryptoUtil.DecryptAccount(cfgFile["Password" + i.ToString()]),
                    tmpRightFaxUserId, tmpRightFaxPassword, tmpCoverPageOverridePracticeOnTop);
                // Any override row stored for this queue's data source turns the flag on. With no
                // rows it keeps its default of false.
                System.Data.DataRow[] rows = CoverPageOverrideDB.Instance.GetAllRows(queSrc.DataSource);
                if (rows.GetLength(0) > 0)
                {
                    queSrc.CoverPageOverrideEnabled = true;
                }
				// Appending inside the loop keeps list position equal to the config index i.
				m_faxQueues.Add(queSrc);
			}

			// Assigned only after every queue parsed successfully.
			m_cfgFile = cfgFile;

			// fax dialing rule database
            FaxDialingRuleDB.Filename = m_faxDbsFolder + "FaxDialingRuleDB.xml";
            FaxDialingRuleDB.Instance.LoadData();

            // In get-only mode the config reference is dropped. Folders and queues remain
            // readable, but every member that writes configuration needs m_cfgFile.
            if (getOnly)
            {
                m_cfgFile = null;
            }

			return;
		}

		/// <summary>
		/// Persists every change made through the setters since construction. It needs an instance
		/// built with getOnly false.
		/// </summary>
		public static void SaveFile()
		{
			// write the values of the folders
			m_instance.m_cfgFile.SaveFile();

			return;
		}

		/// <summary>
		/// The setter normalizes the path and writes it to the config. FaxDbsFolder and
		/// FaxLogFolder keep the values derived at construction.
		/// </summary>
		public static string AppDataFolder
		{
			get 
			{
				return m_instance.m_appDataFolder;
			}
			set 
			{
				m_instance.m_appDataFolder = FaxUtils.MakeDirPath(value);
				m_instance.m_cfgFile[APPDATA_FOLDER] = m_instance.m_appDataFolder;
			}
		}
		public static string FaxDbsFolder
		{
			get 
			{
				return m_instance.m_faxDbsFolder;
			}
		}
		public static string FaxLogFolder
		{
			get 
			{
				return m_instance.m_faxLogFolder;
			}
		}

		/// <summary>
		/// Returns the live list, not a copy. Changes made by callers alter the singleton's queues
		/// directly.
		/// </summary>
		public static ArrayList FaxQueues
		{
			get 
			{
				return m_instance.m_faxQueues;
			}
		}
        /// <summary>
        /// Casts slot which to FaxQueue. An index outside the list makes the ArrayList indexer
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public static string GetFaxFolder(int which)
        {
            return ((FaxQueue)m_instance.m_faxQueues[which]).FolderPath;
        }

        /// <summary>
        /// The key removal loop must run before Clear, because it uses the current list count to
        /// decide which indexed keys to delete. For example, going from 3 queues to 2 removes the
        /// keys for indexes 0 to 2, writes "2" as the count, and leaves two default FaxQueue
        /// objects for SetFaxQueue to replace.
        /// </summary>
        public static void ResetFaxQueues(int newCount)
        {
            int i;

            for (i=0; i < m_instance.m_faxQueues.Count; i++)
            {
                m_instance.m_cfgFile.RemoveItem("FaxFolder"+i.ToString());
                m_instance.m_cfgFile.RemoveItem("DataSource"+i.ToString());
                // ServerName and DatabaseName keys are removed too, although the constructor never
                // reads them.
                m_instance.m_cfgFile.RemoveItem("ServerName"+i.ToString());
                m_instance.m_cfgFile.RemoveItem("DatabaseName"+i.ToString());
                m_instance.m_cfgFile.RemoveItem("LoginName"+i.ToString());
                m_instance.m_cfgFile.RemoveItem("Password"+i.ToString());
                m_instance.m_cfgFile.RemoveItem("RightFaxUserId" + i.ToString());
                m_instance.m_cfgFile.RemoveItem("RightFaxPassword" + i.ToString());
                m_instance.m_cfgFile.RemoveItem("CoverPageOverridePracticeOnTop" + i.ToString());
            }
            m_instance.m_faxQueues.Clear();

            m_instance.m_cfgFile[FAXQUEUE_COUNT] = newCount.ToString();
            for (i=0; i < newCount; i++)
            {
                // Default-constructed queues have empty folder, data source and credentials until
                // SetFaxQueue fills each slot.
                m_instance.m_faxQueues.Add(new FaxQueue());
            }
        }

        /// <summary>
        /// Replaces list slot which and writes every per-queue key, encrypting the four credential
        /// values. It does not change the stored count or recompute CoverPageOverrideEnabled. It
        /// does nothing when Initialize was never called. An index of which at or beyond the list
        /// count throws.
        /// </summary>
        public static void SetFaxQueue(int which, FaxQueue queSrc)
        {
            if (m_instance != null)
            {
                m_instance.m_faxQueues[which] = queSrc;
                m_instance.m_cfgFile["FaxFolder"+which.ToString()] = queSrc.FolderPath;
                m_instance.m_cfgFile["DataSource"+which.ToString()] = queSrc.DataSource;
                m_instance.m_cfgFile["LoginName"+which.ToString()] = CryptoUtil.EncryptAccount(queSrc.LoginName);
                m_instance.m_cfgFile["Password"+which.ToString()] = CryptoUtil.EncryptAccount(queSrc.Password);
                m_instance.m_cfgFile["RightFaxUserId"+which.ToString()] = CryptoUtil.EncryptAccount(queSrc.RightFaxUserId);
                m_instance.m_cfgFile["RightFaxPassword"+which.ToString()] = CryptoUtil.EncryptAccount(queSrc.RightFaxPassword);
                // bool.ToString writes "True" or "False", which the constructor reads back with
                // bool.Parse.
                m_instance.m_cfgFile["CoverPageOverridePracticeOnTop" + which.ToString()] = queSrc.CoverPageOverridePracticeOnTop.ToString();
            }
            return;
        }

        /// <summary>
        /// Updates only the config value. The FaxQueue object held in the list keeps its current
        /// CoverPageOverridePracticeOnTop.
        /// </summary>
        public static void SetCoverPageOverridePracticeOnTop(int which, bool newValue)
        {
            if (m_instance != null)
            {
                m_instance.m_cfgFile["CoverPageOverridePracticeOnTop" + which.ToString()] = newValue.ToString();
            }
        }

        /// <summary>
        /// The live dictionary, not a copy.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, Cache> DataCache
        {
            get
            {
                return m_instance.m_dataCache;
            }
        }

        /// <summary>
        /// Works in two passes. The first disposes and removes the cache of every data source used
        /// by a current queue. The second builds one new cache per distinct data source, using the
        /// credentials of the first queue that names it. For queues with sources A, B, A, the pass
        /// creates A from queue 0, then B, and skips the third queue. Entries for data sources no
        /// longer used by any queue are not touched.
        /// </summary>
        public static void HidrateCache()
        {
            foreach (FaxQueue queSrc in m_instance.m_faxQueues)
            {
                if (m_instance.m_dataCache.ContainsKey(queSrc.DataSource))
                {
                    // Dispose runs before Remove, so the old cache is released before its key is
                    // dropped.
                    m_instance.m_dataCache[queSrc.DataSource].Dispose();

                    m_instance.m_dataCache.Remove(queSrc.DataSource);
                }
            }

            foreach (FaxQueue queSrc in m_instance.m_faxQueues)
            {
                if (m_instance.m_dataCache.ContainsKey(queSrc.DataSource) == false)
                {
                    // The ContainsKey check above is what makes a repeated data source get only
                    // one cache. Dictionary.Add throws on a duplicate key.
                    m_instance.m_dataCache.Add(queSrc.DataSource, new Cache(queSrc.DataSource, queSrc.LoginName, queSrc.Password));

                    // The new cache is populated immediately, so a failure here leaves it already
                    // registered in the dictionary.
                    m_instance.m_dataCache[queSrc.DataSource].HidrateCache();
                }
            }
        }
	}


	/// <summary>
	/// Summary description for FaxQueue.
	/// </summary>
	public class FaxQueue
	{

		// **************** Class Data Not Persisted ***************** //
		private bool _haveEmrDbType;
		/// <summary>
		/// _haveEmrDbType records that the fax_result schema has been probed. _newEmrDb becomes
		/// true when that table has a fax_result_id column, which then becomes the key column for
		/// updates and lookups instead of uniq_id.
		/// </summary>
		private bool _newEmrDb;
		private string _folderPath;
		private string _dataSource;
		private string _loginName;
		private string _password;

        private bool m_coverPageOverridePracticeOnTop;

        /// <summary>
        /// Both stay empty unless the seven-argument constructor or the setters assign them.
        /// </summary>
        private string m_rightFaxUserId = string.Empty;
        private string m_rightFaxPassword = string.Empty;

		/// <summary>
		/// Created lazily by the DBClient getter, and disposed and cleared by ReconnectDataBase.
		/// </summary>
		private GalraNo.Data.DatabaseClient _client;
		private bool m_failureNotificationSent = false;
		private DateTime m_lastFailureNotificationTimeStamp = DateTime.Now;

		/// <summary>
		/// Set true when the getter first creates a client and the schema probe succeeds, and kept
		/// up to date by CheckDatabaseConnection.
		/// </summary>
		private bool m_isDBConnected = false;
		private DateTime m_lastLostDBConnection = DateTime.Now;
        private bool m_coverPageOverrideEnabled = false;

		/// <summary>
		/// Set by FindFaxResultColumnInTable when fax_result has a failure_reason column. When
		/// true, UpdateFaxResult also reads and writes that column.
		/// </summary>
		public bool m_haveFailureReasonInDB = false;

		/// <summary>
		/// Serializes this queue's database work. Each FaxQueue has its own lock, so two different
		/// queues do not block each other.
		/// </summary>
		private Object m_thisLock = new Object();
		
		// **************** Class Public Interface ***************** //
		public FaxQueue()
		{
			// Other initializations
			_folderPath = String.Empty;
			_dataSource = String.Empty;
			_loginName  = String.Empty;
			_password   = String.Empty;
			_newEmrDb   = false;
			_client     = null;
            m_coverPageOverridePracticeOnTop = false;
		}

		public FaxQueue(string folderPath, string dataSource, string loginName, string password)
		{
			// MakeDirPath normalizes the folder path here. The FolderPath setter and the
			// parameterless constructor store the value without it.
			_folderPath = FaxUtils.MakeDirPath(folderPath);
			_dataSource = dataSource;
			_loginName  = loginName;
			_password   = password;

			// Other initializations
			_newEmrDb   = false;
			_client     = null;
            m_coverPageOverridePracticeOnTop = false;
		}

		public FaxQueue(string folderPath, string dataSource, string loginName, string password, string rightFaxUserId, string rightFaxPassword, bool coverPageOverridePracticeOnTop)
		{
			// This is the form WorkingFolders uses when it reads a queue from the config file.
			_folderPath = FaxUtils.MakeDirPath(folderPath);
			_dataSource = dataSource;
			_loginName  = loginName;
			_password   = password;

			// Other initializations
			_newEmrDb   = false;
			_client     = null;

            m_rightFaxUserId = rightFaxUserId;
            m_rightFaxPassword = rightFaxPassword;

            m_coverPageOverridePracticeOnTop = coverPageOverridePracticeOnTop;
		}

		/// <summary>
		/// _client is assigned before FindFaxResultColumnInTable runs, so that method's own
		/// DBClient reads get this same client instead of re-entering creation. The getter does not
		/// set _haveEmrDbType, so UpdateFaxResult and GetPracticeIdAndLocationId probe once more on
		/// first use. If the probe throws, _client stays set while m_isDBConnected is left
		/// unchanged.
		/// </summary>
		public GalraNo.Data.DatabaseClient DBClient
		{
			get 
			{
				if (_client == null) 
				{
                    _client = new GalraNo.Data.DatabaseClient(new GalraNo.Core.InstanceMgr("FaxServiceClient"), _dataSource, _loginName, _password);

					if (!_haveEmrDbType) 
					{
						FindFaxResultColumnInTable("fax_result");

						m_isDBConnected = true;
					}
				}
				return _client;
			}
		}


		public bool NewEMRDB 
		{
			get 
			{
				return _newEmrDb;
			}
		}
		public bool HaveFailureReasonInDB
		{
			get 
			{
				return m_haveFailureReasonInDB;
			}
		}

		public string FolderPath
		{
			get 
			{
				return _folderPath;
			}
			set 
			{
				// The value is stored as given, without the MakeDirPath normalization that the
				// constructors apply.
				_folderPath = value;
			}
		}

		public string DataSource
		{
			get 
			{
				return _dataSource;
			}
			set 
			{
				_dataSource = value;
			}
		}
		public string LoginName
		{
			get 
			{
				return _loginName;
			}
			set 
			{
				_loginName = value;
			}
		}
		public string Password
		{
			get 
			{
				return _password;
			}
			set 
			{
				_password = value;
			}
		}

        public string RightFaxUserId
        {
            get
            {
                return m_rightFaxUserId;
            }
            set
            {
                m_rightFaxUserId = value;
            }
        }

        public string RightFaxPassword
        {
            get
            {
                return m_rightFaxPassword;
            }
            set
            {
                m_rightFaxPassword = value;
            }
        }

        public bool CoverPageOverridePracticeOnTop
        {
            get
            {
                return m_coverPageOverridePracticeOnTop;
            }
            set
            {
                m_coverPageOverridePracticeOnTop = value;
            }

        }

        public bool IsDBConnected
		{
			get 
			{
				return m_isDBConnected;
			}
		}
		public DateTime LastLostDBConnection
		{
			get 
			{
				return m_lastLostDBConnection;
			}
			set 
			{
				m_lastLostDBConnection = value;
			}
		}

        public bool CoverPageOverrideEnabled
        {
            get
            {
                return m_coverPageOverrideEnabled;
            }
            set
            {
                m_coverPageOverrideEnabled = value;
            }
        }


		/// <summary>
		/// Disposes the old client, then reads DBClient to force a new client and a schema probe.
		/// Any exception from either step is swallowed, and the result is false.
		/// </summary>
		public bool ReconnectDataBase()
		{
			try 
			{
				if (_client != null)
				{
					_client.Dispose();
					_client = null;
				}
				GalraNo.Data.DatabaseClient db = DBClient;

				return true;
			}
			catch
			{
				return false;
			}

		}

		/// <summary>
		/// When the queue is believed connected, this runs a probe query under the lock and marks
		/// the connection lost on any exception. It then tries one reconnect if the connection is
		/// down, and returns the resulting state.
		/// </summary>
		public bool CheckDatabaseConnection()
		{
			if (m_isDBConnected)
			{
				lock (m_thisLock)
				{
					try
					{
						// The WHERE clause is never true, so no rows come back. The query still
						// fails if the connection or the fax_result table is unavailable.
						string sql = "SELECT * FROM fax_result WHERE 1 = 2";
						using (GalraNo.Data.SmartDataTable table = new GalraNo.Data.SmartDataTable(sql, DBClient))
						{
							m_isDBConnected = true;
							NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "DB Connection {0} Good!", DataSource);
						}
					}
					catch (Exception ex)
					{
						// connection lost
						m_isDBConnected = false;
						m_lastLostDBConnection = DateTime.Now;

						Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), "DB Connection {0} lost at {1} <{2}>", DataSource, m_lastLostDBConnection.ToString(), ex.Message);
					}
				}
					
			}
			// This also runs right after a failed probe in the same call. One call can both detect
			// a loss and attempt a reconnect. The reconnect runs outside the lock.
			if (!m_isDBConnected)
			{
				if (ReconnectDataBase())
				{
					m_isDBConnected = true;
					Logger.Key(System.Reflection.MethodBase.GetCurrentMethod(), "DB Connection {0} re-established!", DataSource);
				}
				else
				{
					NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "DB Connection {0} still down!", DataSource);
				}
			}
			return m_isDBConnected;
		}

		/// <summary>
		/// Probes the schema once, then picks the key column. If fax_result has fax_result_id, the
		/// key is "fax_result_id"; otherwise it is "uniq_id".
		/// </summary>
		public bool UpdateFaxResult(FaxJob job)
		{
			bool ret = false;

            NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "Update EMR database table fax status -- {0}", job.JobStatsInfo);

			if (!_haveEmrDbType) 
			{
				FindFaxResultColumnInTable("fax_result");
				_haveEmrDbType = true;
			}

			ret = UpdateFaxResult(job, _newEmrDb ? "fax_result_id" : "uniq_id");

			return ret;
		}
 
		/// <summary>
		/// NgFaxId is converted with new Guid, so a value that is not a GUID throws. That exception
		/// is caught and logged like a database error, and the method returns false.
		/// </summary>
		private bool UpdateFaxResult(FaxJob job, string key)
		{
			bool ret = false;

			lock (m_thisLock)
			{
				try 
				{ 
					string colList = "fax_id,fax_status,modified_by,modify_timestamp,year_sent,month_sent,day_sent,hour_sent,minute_sent,second_sent,doc_id,doc_type";
                    if (m_haveFailureReasonInDB)
                    {
                        colList += ", failure_reason";
                    }

					// With key uniq_id this produces "select uniq_id,fax_id,...,doc_type from
					// fax_result where uniq_id = @fax_result_id". The parameter name stays the
					// same whichever key is used.
					string sql = string.Format("select {0},{1} from fax_result where {0} = @fax_result_id", key, colList);

                    NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "SQL: <" + sql + "> " + job.FMIFileInfo.NgFaxId);

					using (GalraNo.Data.SmartDataTable table = new GalraNo.Data.SmartDataTable(sql, DBClient, new GalraNo.Data.SmartParam("@fax_result_id", new Guid(job.FMIFileInfo.NgFaxId))))
					{
						// Only the first returned row is modified. Every column assigned below
						// must appear in colList, or the row indexer has no such column.
						if (table.Count > 0)
						{
							table[0]["fax_status"]     = new GalraNo.Data.SmartValue(job.GetJobStatusString());
							table[0]["modify_timestamp"] = new GalraNo.Data.SmartValue(DateTime.Now);

                            NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "{0} Update fax_status to {1}, TimeStamp {2} Provider status {3}", 
                                job.FMIFileInfo.NgFaxId,
                                job.GetJobStatusString(),
                                DateTime.Now.ToString(),
                                job.StatusCode.ToString());

							table[0]["modified_by"]      = new GalraNo.Data.SmartValue(0);
							// The send date and time are split from DeliverTime into separate
							// integer columns.
							table[0]["year_sent"]        = new GalraNo.Data.SmartValue(job.DeliverTime.Year);
							table[0]["month_sent"]       = new GalraNo.Data.SmartValue(job.DeliverTime.Month);
							table[0]["day_sent"]         = new GalraNo.Data.SmartValue(job.DeliverTime.Day);
							table[0]["hour_sent"]        = new GalraNo.Data.SmartValue(job.DeliverTime.Hour);
							table[0]["minute_sent"]      = new GalraNo.Data.SmartValue(job.DeliverTime.Minute);
							table[0]["second_sent"]      = new GalraNo.Data.SmartValue(job.DeliverTime.Second);
                            // doc_id is written only when DocID is exactly the empty string, and
                            // then it gets the fixed GUID text shown. Otherwise the stored doc_id
                            // is left as it was.
                            if (job.FMIFileInfo.DocID == "")
                            {
                                table[0]["doc_id"] = new GalraNo.Data.SmartValue("11111111-1111-1111-1111-111111111111");
                            }

							// fax_id is overwritten only when ServerRefId passes FaxUtils.IsInt32.
							// Otherwise it keeps its stored value.
							if (FaxUtils.IsInt32(job.ServerRefId)) 
							{
								table[0]["fax_id"] = new GalraNo.Data.SmartValue(int.Parse(job.ServerRefId));
							}

                            if (m_haveFailureReasonInDB)
                            {
                                table[0]["failure_reason"] = new GalraNo.Data.SmartValue(job.StatusDescription);
                            }

							table.Update();

							NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "{0} Updated", job.FMIFileInfo.NgFaxId);
						}
					}
					// Reaching this point returns true even when no row matched the key, because
					// nothing was updated but nothing failed.
					ret = true; 
				}
				catch (Exception e) 
				{
					Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed updating EMR database for fax status [{0}]: {1}\r\n", job.FMIFileInfo.NgFaxId, e.Message);
					Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), "DSN= [{0}]\r\n", _dataSource);
					Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Fmi file: {0}", job.FMIFileName);
					FaxErrors.PublishException(e, System.Reflection.MethodBase.GetCurrentMethod());
				}

				return ret;
			}
		}

        /// <summary>
        /// Builds the number to dial. It reads a 3-digit area code from the number, looks it up in
        /// area_code_rules, and returns dial_prefix followed by either the number with the leading
        /// part removed or the whole number. Numbers too short for an area code, numbers with no
        /// matching rule, and numbers that cause any exception are returned trimmed but otherwise
        /// unchanged.
        /// </summary>
        public string ResolveAreaCodeRules(string faxNumber)
        {
            string newNumber = string.Empty;

            lock (m_thisLock)
            {
                try
                {
                    // Get area code from faxNumber
                    string areaCode = string.Empty;
                    int areaCodeStart = 0;
                    // With 11 or more characters and a leading '1', the area code is characters 1
                    // to 3, e.g. "15551234567" gives "555". Otherwise 10 or more characters take
                    // characters 0 to 2, e.g. "5551234567" gives "555" with areaCodeStart 0.
                    if ((faxNumber.Length >= 11) && (faxNumber[0] == '1'))
                    {
                        areaCodeStart = 1;
                        areaCode = faxNumber.Substring(1, 3);
                    }
                    else if (faxNumber.Length >= 10)
                    {
                        areaCode = faxNumber.Substring(0, 3);
                    }

                    if (areaCode != string.Empty)
                    {
                        string sql = "SELECT * FROM area_code_rules WHERE area_code = @area_code";
                        using (GalraNo.Data.SmartDataTable table = new GalraNo.Data.SmartDataTable(sql, DBClient, new GalraNo.Data.SmartParam("@area_code", areaCode)))
                        {
                            if (table.Count > 0)
                            {
                                // Only the first matching rule row is used.
                                GalraNo.Data.SmartRow row = table[0];
                                // A null dial_prefix means no prefix is added.
                                if (row["dial_prefix"].IsNull)
                                {
                                    newNumber = string.Empty;
                                }
                                else
                                {
                                    newNumber = row["dial_prefix"].ToString().Trim();
                                }
                                // When dial_area_code is null or starts with '0', everything up to
                                // the end of the area code found above is cut off. For
                                // "15551234567" that leaves "1234567".
                                if ((row["dial_area_code"].IsNull) || (row["dial_area_code"].GetChar() == '0'))
                                {
                                    newNumber += faxNumber.Substring(areaCodeStart + areaCode.Length);
                                }
                                else
                                {
                                    // The full number is appended. With prefix "9", "15551234567"
                                    // becomes "915551234567".
                                    newNumber += faxNumber;
                                }
                            }
                            else
                            {
                                newNumber = faxNumber;
                            }
                        }
                    }
                    else
                    {
                        newNumber = faxNumber;
                    }

                    // Trim removes any whitespace carried in from the stored prefix or the input.
                    return newNumber.Trim();
                }
                catch (System.Exception ex)
                {
                    // The inner exception, when present, is logged before the outer one.
                    if (ex.InnerException != null)
                    {
                        Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), ex.InnerException.Message);
                    }
                    Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
                    newNumber = faxNumber;


                    return newNumber.Trim();
                }
            }
        }


        /// <summary>
        /// Compares table names case-insensitively by upper-casing both sides, and returns true on
        /// the first match. The table list is fetched inside the lock.
        /// </summary>
        public bool FindTable(string table)
		{
			ArrayList tables = new ArrayList();

			lock (m_thisLock)
			{
				DBClient.DBDriver.GetTables(tables);

				foreach (string t in tables)
				{
					if (t.ToUpper() == table.ToUpper())
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The table list is fetched outside the lock, and the scan runs under it. Only the first
		/// table whose name matches case-insensitively is examined. The two flags are only ever set
		/// to true, never reset. When no table matches or its schema is null, both flags keep their
		/// current values.
		/// </summary>
		public void FindFaxResultColumnInTable(string table)
		{
            NgDiags.EnterScope(System.Reflection.MethodBase.GetCurrentMethod());

            ArrayList tables = new ArrayList();
			DBClient.DBDriver.GetTables(tables);

			lock (m_thisLock)
			{
				foreach (string t in tables)
				{
					if (t.ToUpper() == table.ToUpper())
					{
						// Fields is enumerated as DictionaryEntry items, and each entry's Key is
						// compared by name.
						GalraNo.Data.DBTableSchemaInfo tableInfo = DBClient.DBDriver.GetTableSchema(table);
						if (tableInfo == null)
						{
							break;
						}
						foreach (DictionaryEntry col in tableInfo.Fields)
						{
							if (col.Key.ToString().ToUpper() == "FAX_RESULT_ID")
							{
								_newEmrDb = true;
                                NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "fax_result_id field exists");
							}
							else if (col.Key.ToString().ToUpper() == "FAILURE_REASON")
							{
								m_haveFailureReasonInDB = true;
                                NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "failure_reason field exists");

							}
						}
						break;
					}
				}
			}

            NgDiags.LeaveScope(System.Reflection.MethodBase.GetCurrentMethod());
		}

		/// <summary>
		/// Both out values are set to empty first, so the catch path returns them empty unless
		/// practiceId was already read. If practice_id is read but location_id fails to parse as a
		/// GUID, the exception is caught, practiceId keeps the value read, and the method returns
		/// false.
		/// </summary>
		public bool GetPracticeIdAndLocationId(Guid faxId, out string practiceId, out Guid locationId)
		{
			bool ret = false;
			practiceId = string.Empty;
			locationId = Guid.Empty;

			try
			{
				if (!_haveEmrDbType) 
				{
					FindFaxResultColumnInTable("fax_result");
					_haveEmrDbType = true;
				}
				// The same key choice as UpdateFaxResult: fax_result_id when the schema has it,
				// otherwise uniq_id.
				string key = _newEmrDb ? "fax_result_id" : "uniq_id";

				lock (m_thisLock)
				{
					string selectCols = "practice_id, location_id";

					// The format places the select columns as {1} and the key column as {0}.
					string sql = string.Format("SELECT {1} FROM fax_result WHERE {0} = @fax_result_id", key, selectCols);

                    NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "SQL: <" + sql + ">");

					using (GalraNo.Data.SmartDataTable table = new GalraNo.Data.SmartDataTable(sql, DBClient, new GalraNo.Data.SmartParam("@fax_result_id", faxId)))
					{
						if (table.Count > 0)
						{
							practiceId = table[0]["practice_id"].ToString();
							// location_id is converted through its string form, so a null or
							// non-GUID value throws and goes to the catch block.
							locationId = new Guid(table[0]["location_id"].ToString());
							ret = true; 
						}
						else
						{
							practiceId = string.Empty;
							locationId = Guid.Empty;

							Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Could not get practice_id and location id for fax_id {0} - Fax record not found", faxId);
						}
					}
				}
			}
			catch (Exception e) 
			{
				Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Could not get practice_id and location id for fax_id {0} - {1}", faxId, e.Message);
			}

			return ret;
		}

	}//end public class FaxQueue


    /// <summary>
    /// Summary description for CoverPageOverride.
    /// </summary>
    public class CoverPageOverride
    {
        /// <summary>
        /// Holds one override record. The fields correspond to the DataSource, Type, Id and
        /// CoverPageName columns of CoverPageOverrideTable, and DataSource plus Id identify the
        /// record.
        /// </summary>
        private string m_dataSource;
        private OverrideType m_overrideType;
        private string m_id;
        private string m_coverPageName;

        public string DataSource
        {
            get
            {
                return m_dataSource;
            }
            set
            {
                m_dataSource = value;
            }
        }

        public OverrideType Type
        {
            get
            {
                return m_overrideType;
            }
            set
            {
                m_overrideType = value;
            }
        }

        public string Id
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
            }
        }

        public string CoverPageName
        {
            get
            {
                return m_coverPageName;
            }
            set
            {
                m_coverPageName = value;
            }
        }

    }

    /// <summary>
    /// Summary description for CoverPageOverrideTable.
    /// </summary>
    public class CoverPageOverrideTable
    {
        /// <summary>
        /// Built on first access by GetDataSet. Every method reaches the table through GetDataSet,
        /// so the schema always exists before it is used.
        /// </summary>
        private System.Data.DataSet m_dsDataSet;

        public void ClearData()
        {
            GetDataSet().Tables["CoverPageOverride"].Rows.Clear();
        }

        public System.Data.DataRow[] GetAllRows()
        {
            // The empty filter selects all rows, sorted by DataSource, then Type, then Id.
            return GetDataSet().Tables["CoverPageOverride"].Select("", "DataSource ASC, Type ASC, Id ASC");
        }

        public System.Data.DataRow[] GetAllRows(string dataSource)
        {
            // The data source is placed inside single quotes in a DataTable.Select expression.
            // Rows come back sorted by Type, then Id.
            string filter = string.Format("DataSource = '{0}'", dataSource);

            return GetDataSet().Tables["CoverPageOverride"].Select(filter, "Type ASC, Id ASC");
        }

        /// <summary>
        /// DataSource and Id form the primary key, so Rows.Add throws ConstraintException when that
        /// pair already exists. AcceptChanges then marks the table's rows Unchanged.
        /// </summary>
        public void InsertRow(CoverPageOverride coverPageOverride)
        {
            System.Data.DataTable dataTable = GetDataSet().Tables["CoverPageOverride"];

            System.Data.DataRow row = dataTable.NewRow();

            row["DataSource"] = coverPageOverride.DataSource;
            row["Type"] = coverPageOverride.Type;
            row["Id"] = coverPageOverride.Id;
            row["CoverPageName"] = coverPageOverride.CoverPageName;

            dataTable.Rows.Add(row);

            dataTable.AcceptChanges();
        }

        /// <summary>
        /// Works as an upsert. It overwrites the row whose DataSource and Id match, and inserts a
        /// new row when there is none.
        /// </summary>
        public void UpdateRow(CoverPageOverride coverPageOverride)
        {
            System.Data.DataRow row = GetRow(coverPageOverride);
            if (row != null)
            {
                row["DataSource"] = coverPageOverride.DataSource;
                row["Type"] = coverPageOverride.Type;
                row["Id"] = coverPageOverride.Id;
                row["CoverPageName"] = coverPageOverride.CoverPageName;

                row.Table.AcceptChanges();
            }
            else
            {
                InsertRow(coverPageOverride);
            }
        }

        /// <summary>
        /// A matching row is deleted and committed before the import. Without that, ImportRow would
        /// add a second row with the same DataSource and Id. ImportRow copies newRow's values, so
        /// newRow may belong to another table.
        /// </summary>
        public void UpdateRow(System.Data.DataRow newRow)
        {
            System.Data.DataRow row = GetRow(newRow["DataSource"].ToString(), newRow["Id"].ToString());

            if (row != null)
            {
                row.Delete();
                row.Table.AcceptChanges();
            }

            System.Data.DataTable dataTable = GetDataSet().Tables["CoverPageOverride"];
            dataTable.ImportRow(newRow);
            dataTable.AcceptChanges();
        }

        /// <summary>
        /// Rows.Remove takes the row out of the collection at once. Nothing happens when no row
        /// matches.
        /// </summary>
        public void DeleteRow(CoverPageOverride coverPageOverride)
        {
            System.Data.DataRow row = GetRow(coverPageOverride);
            if (row != null)
            {
                System.Data.DataTable dataTable = row.Table;
                dataTable.Rows.Remove(row);
                dataTable.AcceptChanges();
            }
        }

        public void DeleteRow(string dataSource, string id)
        {
            System.Data.DataRow row = GetRow(dataSource, id);
            if (row != null)
            {
                System.Data.DataTable dataTable = row.Table;
                dataTable.Rows.Remove(row);
                dataTable.AcceptChanges();
            }
        }



        /// <summary>
        /// Returns the first row matching DataSource and Id, or null. The primary key allows at
        /// most one such row.
        /// </summary>
        public System.Data.DataRow GetRow(CoverPageOverride coverPageOverride)
        {
            System.Data.DataTable dataTable = GetDataSet().Tables["CoverPageOverride"];

            string filter = string.Format("DataSource = '{0}' AND Id='{1}'",
                coverPageOverride.DataSource,
                coverPageOverride.Id
                );

            System.Data.DataRow[] rows = dataTable.Select(filter);

            if (rows.Length > 0)
            {
                return rows[0];
            }
            else
            {
                return null;
            }
        }

        public System.Data.DataRow GetRow(string dataSource, string id)
        {
            System.Data.DataTable dataTable = GetDataSet().Tables["CoverPageOverride"];

            string filter = string.Format("DataSource = '{0}' AND Id='{1}'",
                dataSource,
                id
                );

            System.Data.DataRow[] rows = dataTable.Select(filter);

            if (rows.Length > 0)
            {
                return rows[0];
            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// Creates the DataSet and its single table on first call and returns the cached instance
        /// afterwards. All four columns are strings that reject DBNull and default to empty.
        /// </summary>
        public System.Data.DataSet GetDataSet()
        {
            if (m_dsDataSet == null)
            {
                m_dsDataSet = new System.Data.DataSet("DBCoverPageOverride");

                System.Data.DataTable tableCoverPageOverride;


                tableCoverPageOverride = m_dsDataSet.Tables.Add();

                tableCoverPageOverride.TableName = "CoverPageOverride";

                System.Data.DataColumn colDataSource;

                colDataSource = tableCoverPageOverride.Columns.Add();
                colDataSource.ColumnName = "DataSource";
                colDataSource.DataType = System.Type.GetType("System.String");
                colDataSource.AllowDBNull = false;
                colDataSource.DefaultValue = string.Empty;

                System.Data.DataColumn colType;
                colType = tableCoverPageOverride.Columns.Add();
                colType.ColumnName = "Type";
                colType.DataType = System.Type.GetType("System.String");
                colType.AllowDBNull = false;
                colType.DefaultValue = string.Empty;

                System.Data.DataColumn colId;
                colId = tableCoverPageOverride.Columns.Add();
                colId.ColumnName = "Id";
                colId.DataType = System.Type.GetType("System.String");
                colId.AllowDBNull = false;
                colId.DefaultValue = string.Empty;
                // Id alone is not unique, so the same Id can appear under different data sources.
                colId.Unique = false;

                System.Data.DataColumn colCoverPageName;
                colCoverPageName = tableCoverPageOverride.Columns.Add();
                colCoverPageName.ColumnName = "CoverPageName";
                colCoverPageName.DataType = System.Type.GetType("System.String");
                colCoverPageName.AllowDBNull = false;
                colCoverPageName.DefaultValue = string.Empty;

                // The composite key DataSource plus Id is what makes InsertRow reject duplicates
                // and lets the GetRow lookups find at most one row.
                System.Data.DataColumn[] dcPrimaryKey = 
						{
							colDataSource,
							colId
						};
                tableCoverPageOverride.PrimaryKey = dcPrimaryKey;

            }

            return m_dsDataSet;

        }

    }

}
