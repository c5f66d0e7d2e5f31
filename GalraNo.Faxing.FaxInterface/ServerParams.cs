/*
 * Holds the core service settings from the "serverCoreSettings" section of the service config in
 * one shared instance. Depending on the configured service type, it also initializes ProtusParams,
 * RightFaxParams or FaxManParams. Initialize must run before any property is used: it sets up
 * AppParams first, because every config path is AppParams.AppDir plus AppConfigName. Setters
 * update the cached value and the config entry together, and nothing reaches disk until SaveFile.
 * The class also keeps dialing rules loaded from the database, picks the highest-weighted match
 * for a number, and remembers the rewritten number for RuleEvaluatedNumber.
 */
using System;
using GalraNo.Core;
using System.Data;
using System.Collections.Generic;
namespace GalraNo.Faxing.FaxInterface
{
	public class ServerParams
	{
		/// <summary>
		/// Some config key names differ from the property names; for example, HttpPort is read from
		/// RemotingPort and MachinePoolSize from FaxMachinePool.
		/// </summary>
		private const string	HTTP_PORT = "RemotingPort";
		private const string	SVR_TYPE = "ServiceType";
		private const string	STATS_UPDATE = "FaxStatusUpdating";
		private const string	MAX_RETRY = "MaxRetries";
		private const string	RETRY_DELAY = "RetryDelay";
		private const string	FAX_BASEPORT = "FaxMachineBasePort";
		private const string	MAX_FAX = "FaxMachinePool";
		private const string	NOTIFY_FLAG = "NotifyFailureOnly";
		private const string	SMTP_SVR = "SmtpServer";
		private const string	SMTP_PORT = "SmtpPort";
		private const string	ADMIN_EMAIL = "AdminEmail";
		private const string	LOG_LEVEL = "LoggingLevel";
		private const string	LOG_SIZE = "LogFileMaxSize";
		private const string	FAX_FROM_PHONE_NUMBER = "FaxFromPhoneNumber";
		private const string    FROM_TELEPHONE_NUMBER = "FromTelephoneNumber";
		private const string    USE_GALRANO_COVERPAGE = "UseGalraNoCoverPage";
		private const string    INBOUND_FAXING_ENABLED = "InboundFaxingEnabled";
		private const string    INBOUND_FAX_FOLDER = "InboundFaxFolder";
		private const string    APPEND_PORT_TO_INBOUND_FAX_FOLDER = "AppendPortToInboundFaxFolder";
		private const string    DATA_MAINTENANCE_RUN_TIME = "DataMaintenanceRunTime";
		private const string    AGED_DATA = "AgedData";
		private const string    PURGE_LOG_FILES_DAYS = "PurgeLogFilesDays";
		private const string    PURGE_FAX_FILES_DAYS = "PurgeFaxFilesDays";
		private const string    DB_HEALTH_CHECK_INTERVAL = "DBHealthCheckInterval";
		private const string    SCHEDULING_DELAY = "SchedulingDelay";
		private const string    PROCESS_EMR_AREA_CODE_RULES = "ProcessEMRAreaCodeRules";
		
		private static ServerParams	m_params;

		private AppConfigFile	m_cfgFile;
		/// <summary>
		/// Each of these initial values is replaced in the constructor, either by the parsed config
		/// value or by the fallback chosen there.
		/// </summary>
		private int				m_httpPort = 8086;
		private ServerType		m_serverType;
		private int				m_statusUpdateCycle = 5;
		private int				m_maxRetriesOnFailure = 3;
		private int				m_retryDelay = 30;

		private int				m_machineBasePort = 9100;
		private int				m_machinePoolSize = 5;
		private bool			m_notifyFailureOnly;
		private string			m_smtpServer = "mail.faxhost.example";
		private int				m_smtpPort = 25;
		private string			m_adminEmail = "fax_admin@mail.faxhost.example";
		private LogLevel		m_logLevel = LogLevel.Everything;
		private int				m_logFileSize;
		private string			m_faxFromPhoneNumber = "15555551212";
		private string			m_fromTelephoneNumber = "15555551213";
		private bool            m_useGalraNoCoverPage;
		private bool            m_inboundFaxingEnabled;
		private string          m_inboundFaxFolder = string.Empty;
        private bool            m_appendPortToInboundFaxFolder;
		private TimeSpan        m_dataMaintenanceRunTime = new DateTime(0).TimeOfDay;
		private int             m_agedData = 30;
		private int             m_purgeLogFilesDays;
		private int             m_purgeFaxFilesDays;
		private int             m_DBHealthCheckInterval = 300;
		private int             m_SchedulingDelay = 10;
		private bool            m_processEMRAreaCodeRules = true;
        /// <summary>
        /// Filled only by LoadDialingRules, not by the constructor, so it stays empty and
        /// EvaluateDialingRule returns -1 until rules are loaded.
        /// </summary>
        private List<FaxDialingRule> m_faxDialingRule = new List<FaxDialingRule>();
        /// <summary>
        /// Holds the rewritten number from the most recent winning rule in EvaluateDialingRule.
        /// </summary>
        private string m_ruleEvaluatedNumber = string.Empty;

		/// <summary>
		/// Order matters: AppParams must exist before the constructor builds its config path. Only
		/// the first call creates the instance, so its getOnly choice sticks for this class and for
		/// the service parameter class that the constructor initializes.
		/// </summary>
		public static void Initialize(bool getOnly)
		{
			AppParams.Initialize();
			WorkingFolders.Initialize(getOnly);
			if (m_params == null)
			{
				m_params = new ServerParams(getOnly);
			}
		}

		/// <summary>
		/// Static and independent of the instance, which is why the service parameter classes can
		/// use it while this constructor is still running.
		/// </summary>
		public static string AppConfigName
		{
			get
			{
				return "GalraNo.Faxing.Service.config";
			}
		}

		private ServerParams(bool getOnly)
		{
			m_cfgFile = new AppConfigFile(AppParams.AppDir+AppConfigName, "serverCoreSettings");

			// Int32.Parse and the other plain Parse calls below throw if their key is missing or
			// malformed, which fails construction. Only settings read with TryParse or inside the
			// catch have fallbacks.
			m_httpPort = Int32.Parse(m_cfgFile[HTTP_PORT]);

			try
			{
				// Enum.Parse throws ArgumentException for an unknown name, and
				// ArgumentNullException (a subclass) for null, so both cases fall back to MyFax.
				m_serverType = (ServerType)Enum.Parse(typeof(ServerType), m_cfgFile[SVR_TYPE]);
			}
			catch (ArgumentException)
			{
				m_serverType = ServerType.MyFax;
			}

			// The status cycle is floored at 15, and the MyFax case below raises it to at least
			// 180. For example, a configured 60 stays 60 for RightFax but becomes 180 for MyFax.
			m_statusUpdateCycle = Int32.Parse(m_cfgFile[STATS_UPDATE]);
			if (m_statusUpdateCycle < 15) m_statusUpdateCycle = 15;

			m_maxRetriesOnFailure = Int32.Parse(m_cfgFile[MAX_RETRY]);
			m_retryDelay = Int32.Parse(m_cfgFile[RETRY_DELAY]);
			m_machinePoolSize = Int32.Parse(m_cfgFile[MAX_FAX]);
			m_machineBasePort = Int32.Parse(m_cfgFile[FAX_BASEPORT]);
			m_notifyFailureOnly = Boolean.Parse(m_cfgFile[NOTIFY_FLAG]);
			m_smtpServer = m_cfgFile[SMTP_SVR];
			m_smtpPort = Int32.Parse(m_cfgFile[SMTP_PORT]);
			m_adminEmail = m_cfgFile[ADMIN_EMAIL];
			m_logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), m_cfgFile[LOG_LEVEL]);
			m_logFileSize = Int32.Parse(m_cfgFile[LOG_SIZE]);
			m_faxFromPhoneNumber = m_cfgFile[FAX_FROM_PHONE_NUMBER];
			m_fromTelephoneNumber = m_cfgFile[FROM_TELEPHONE_NUMBER];
			// Boolean.TryParse sets the field to false when the text is missing or is not
			// True/False, so unset flags mean false.
			Boolean.TryParse(m_cfgFile[USE_GALRANO_COVERPAGE], out m_useGalraNoCoverPage);
			// Only this flag defaults to true when its text cannot be parsed, matching its field
			// default.
			if(!Boolean.TryParse(m_cfgFile[PROCESS_EMR_AREA_CODE_RULES], out m_processEMRAreaCodeRules))
				m_processEMRAreaCodeRules = true;
			
			// Inbound faxing parameters
			Boolean.TryParse(m_cfgFile[INBOUND_FAXING_ENABLED], out m_inboundFaxingEnabled);
			m_inboundFaxFolder = m_cfgFile[INBOUND_FAX_FOLDER];
			Boolean.TryParse(m_cfgFile[APPEND_PORT_TO_INBOUND_FAX_FOLDER], out m_appendPortToInboundFaxFolder);

			int holder = 0;

			DateTime dateHolder;

			// Only the time of day is kept; for example, "02:30" gives 02:30:00, and unparsable
			// text gives midnight, since new DateTime(0) has a zero time of day. The setter writes
			// TimeSpan text such as "02:30:00", which parses back to the same time.
			m_dataMaintenanceRunTime = DateTime.TryParse(m_cfgFile[DATA_MAINTENANCE_RUN_TIME], out dateHolder)
										   ? dateHolder.TimeOfDay
										   : new DateTime(0).TimeOfDay;

			// Missing or unparsable values fall back to 0 here and for the two purge settings, to
			// 60 for the health check interval and to 10 for the scheduling delay. Values loaded
			// here skip the clamping done by the DBHealthCheckInterval and SchedulingDelay
			// setters.
			m_agedData = Int32.TryParse(m_cfgFile[AGED_DATA], out holder) ? holder : 0;
			m_purgeLogFilesDays = Int32.TryParse(m_cfgFile[PURGE_LOG_FILES_DAYS], out holder) ? holder : 0;
			m_purgeFaxFilesDays = Int32.TryParse(m_cfgFile[PURGE_FAX_FILES_DAYS], out holder) ? holder : 0;
			m_DBHealthCheckInterval = Int32.TryParse(m_cfgFile[DB_HEALTH_CHECK_INTERVAL], out holder) ? holder : 60;
			m_SchedulingDelay = Int32.TryParse(m_cfgFile[SCHEDULING_DELAY], out holder) ? holder : 10;

			// Initializes only the parameter class matching the service type, so the other
			// classes' properties must not be read for this type.
			switch (m_serverType)
			{
				case ServerType.MyFax:
					ProtusParams.Initialize(getOnly);
					if (m_statusUpdateCycle < 180) m_statusUpdateCycle = 180;
					break;
				case ServerType.RightFax:
					RightFaxParams.Initialize(getOnly);
					break;
				case ServerType.FaxMan:
					FaxManParams.Initialize(getOnly);
					break;
			}

			// With getOnly, the config handle is dropped, so the setters and SaveFile need an
			// instance built with getOnly false.
			if (getOnly) m_cfgFile = null;
		}

		public static void SaveFile()
		{
			m_params.m_cfgFile.SaveFile();
		}

		/// <summary>
		/// HttpPort and MachineBasePort have no setter, so they change only by editing the config
		/// file.
		/// </summary>
		public static int HttpPort
		{
			get
			{
				return m_params.m_httpPort;
			}
		}

		public static ServerType FaxService
		{
			get
			{
				return m_params.m_serverType;
			}
			// Changing the type only updates this value and the config entry; the service
			// parameter class chosen by the constructor is not re-initialized here.
			set
			{
				m_params.m_serverType = value;
				m_params.m_cfgFile[SVR_TYPE] = value.ToString();
			}
		}

		public static int StatusUpdateCycle
		{
			get
			{
				return m_params.m_statusUpdateCycle;
			}
			set
			{
				// Applies the same floor of 15 as the constructor.
				if(value<15)value=15;
				m_params.m_statusUpdateCycle = value;
				m_params.m_cfgFile[STATS_UPDATE] = value.ToString();
			}
		}

		public static int RetryTimesOnFailure
		{
			get
			{
				return m_params.m_maxRetriesOnFailure;
			}
			set
			{
				m_params.m_maxRetriesOnFailure = value;
				m_params.m_cfgFile[MAX_RETRY] = value.ToString();
			}
		}

		public static int RetryDelay
		{
			get
			{
				return m_params.m_retryDelay;
			}
			set
			{
				m_params.m_retryDelay = value;
				m_params.m_cfgFile[RETRY_DELAY] = value.ToString();
			}
		}

		public static int MachineBasePort
		{
			get
			{
				return m_params.m_machineBasePort;
			}
		}

		public static int MachinePoolSize
		{
			get
			{
				return m_params.m_machinePoolSize;
			}
			set
			{
				m_params.m_machinePoolSize = value;
				m_params.m_cfgFile[MAX_FAX] = value.ToString();
			}
		}

		public static bool NotifyFailureOnly
		{
			get
			{
				return m_params.m_notifyFailureOnly;
			}
			set
			{
				m_params.m_notifyFailureOnly = value;
				m_params.m_cfgFile[NOTIFY_FLAG] = value.ToString();
			}
		}

		public static string SmtpServer
		{
			get
			{
				return m_params.m_smtpServer;
			}
			set
			{
				m_params.m_smtpServer = value;
				m_params.m_cfgFile[SMTP_SVR] = value;
			}
		}

		public static int SmtpPort
		{
			get
			{
				return m_params.m_smtpPort;
			}
			set
			{
				m_params.m_smtpPort = value;
				m_params.m_cfgFile[SMTP_PORT] = value.ToString();
			}
		}

		public static string AdminEmail
		{
			get
			{
				return m_params.m_adminEmail;
			}
			set
			{
				m_params.m_adminEmail = value;
				m_params.m_cfgFile[ADMIN_EMAIL] = value;
			}
		}

		public static LogLevel LogLevel
		{
			get
			{
				return m_params.m_logLevel;
			}
			set
			{
				m_params.m_logLevel = value;
				m_params.m_cfgFile[LOG_LEVEL] = value.ToString();
			}
		}

		public static int LogFileSize
		{
			get
			{
				return m_params.m_logFileSize;
			}
			set
			{
				m_params.m_logFileSize = value;
				m_params.m_cfgFile[LOG_SIZE] = value.ToString();
			}
		}

		public static string FaxFromPhoneNumber
		{
			get
			{
				return m_params.m_faxFromPhoneNumber;
			}
			set
			{
				m_params.m_faxFromPhoneNumber = value;
				m_params.m_cfgFile[FAX_FROM_PHONE_NUMBER] = value;
			}
		}

		public static string FromTelephoneNumber
		{
			get
			{
				return m_params.m_fromTelephoneNumber;
			}
			set
			{
				m_params.m_fromTelephoneNumber = value;
				m_params.m_cfgFile[FROM_TELEPHONE_NUMBER] = value;
			}
		}
		
		public static bool UseGalraNoCoverPage
		{
			get
			{
				return m_params.m_useGalraNoCoverPage;
			}
			set
			{
				m_params.m_useGalraNoCoverPage = value;
				m_params.m_cfgFile[USE_GALRANO_COVERPAGE] = value.ToString();
			}
		}

		public static bool InboundFaxingEnabled
		{
			get
			{
				return m_params.m_inboundFaxingEnabled;
			}
			set
			{
				m_params.m_inboundFaxingEnabled = value;
				m_params.m_cfgFile[INBOUND_FAXING_ENABLED] = value.ToString();
			}
		}

		public static string InboundFaxFolder
		{
			get
			{
				return m_params.m_inboundFaxFolder;
			}
			set
			{
				m_params.m_inboundFaxFolder = value;
				m_params.m_cfgFile[INBOUND_FAX_FOLDER] = value;
			}
		}

		public static bool AppendPortToInboundFaxFolder
		{
			get
			{
				return m_params.m_appendPortToInboundFaxFolder;
			}
			set
			{
				m_params.m_appendPortToInboundFaxFolder = value;
				m_params.m_cfgFile[APPEND_PORT_TO_INBOUND_FAX_FOLDER] = value.ToString();
			}
		}

		public static TimeSpan DataMaintenanceRunTime
		{
			get
			{
				return m_params.m_dataMaintenanceRunTime;
			}
			set
			{
				m_params.m_dataMaintenanceRunTime = value;
				m_params.m_cfgFile[DATA_MAINTENANCE_RUN_TIME] = value.ToString();
			}
		}

		public static int AgedData
		{
			get
			{
				return m_params.m_agedData;
			}
			set
			{
				m_params.m_agedData = value;
				m_params.m_cfgFile[AGED_DATA] = value.ToString();
			}
		}

		/// <summary>
		///		Get or Set the number of days on which to purge log files.
		/// </summary>
		public static int PurgeLogFilesDays
		{
			get
			{
				return m_params.m_purgeLogFilesDays;
			}
			set
			{
				m_params.m_purgeLogFilesDays = value;
				m_params.m_cfgFile[PURGE_LOG_FILES_DAYS] = value.ToString();
			}
		}

		public static int PurgeFaxFilesDays
		{
			get
			{
				return m_params.m_purgeFaxFilesDays;
			}
			set
			{
				m_params.m_purgeFaxFilesDays = value;
				m_params.m_cfgFile[PURGE_FAX_FILES_DAYS] = value.ToString();
			}
		}

		/// <summary>
		///     Get/set the number of seconds to pause between DB health checks in the worker thread routine.
		///     A value of 0 indicates that DB health check feature has been disabled in the .config file.
		/// </summary>
		public static int DBHealthCheckInterval
		{
			get
			{
				return m_params.m_DBHealthCheckInterval;
			}
			set
			{
				// Clamps to 0 (disabled) or to the range 30 to 300 seconds: for example, -5
				// becomes 0, 10 becomes 30, 600 becomes 300, and 0 stays 0.
				if (value < 0)
					value = 0;

				if (value > 0 && value < 30)
					value = 30;

				if (value > 5 * 60)
					value = 5 * 60;

				m_params.m_DBHealthCheckInterval = value;
				m_params.m_cfgFile[DB_HEALTH_CHECK_INTERVAL] = value.ToString();
			}
		}

		/// <summary>
		///		Get/set the number of seconds to wait before an entry is earmarked for instant fax delivery.
		/// </summary>
		public static int SchedulingDelay
		{
			get
			{
				return m_params.m_SchedulingDelay;
			}
			set
			{
				// Clamps into the range 10 to 60 seconds; for example, 5 becomes 10 and 90 becomes
				// 60.
				if (value < 10) value = 10;

				if (value > 60) value = 60;

				m_params.m_SchedulingDelay = value;
				m_params.m_cfgFile[SCHEDULING_DELAY] = value.ToString();
			}
		}

		public static bool ProcessEMRAreaCodeRules
		{
			get
			{
				return m_params.m_processEMRAreaCodeRules;
			}
			set
			{
				m_params.m_processEMRAreaCodeRules = value;
				m_params.m_cfgFile[PROCESS_EMR_AREA_CODE_RULES] = value.ToString();
			}
		}

        /// <summary>
        ///   Returns a copy of the list of dialing rules.  Changes made
        ///   to the returned list do not affect the loaded rules.
        /// </summary>
        public static List<FaxDialingRule> FaxDialingRules
        {
            get
            {
                return new List<FaxDialingRule>(m_params.m_faxDialingRule);
            }
        }

        /// <summary>
        /// Loads the dialing rules from the database
        /// </summary>
        public static void LoadDialingRules()
        {
            // Clearing first makes a reload replace the rules rather than append to them. If a row
            // fails to parse, the exception leaves only the rules added before it.
            m_params.m_faxDialingRule.Clear();
            DataRow[] ruleRows = FaxDialingRuleDB.Instance.GetAllRows();
            foreach (DataRow ruleRow in ruleRows)
            {
                FaxDialingRule newRule = new FaxDialingRule();
                // Each column goes through ToString and then a Parse, so a DBNull or non-numeric
                // value throws.
                newRule.RuleId = int.Parse(ruleRow["RuleId"].ToString());
                newRule.Enabled = bool.Parse(ruleRow["Enabled"].ToString());
                newRule.Mask = ruleRow["Mask"].ToString();
                newRule.StripAtPosition = int.Parse(ruleRow["StripAtPosition"].ToString());
                newRule.StripAtDigitCount = int.Parse(ruleRow["StripAtDigitCount"].ToString());
                newRule.Prepend = ruleRow["Prepend"].ToString();
                newRule.StripTrailingCount = int.Parse(ruleRow["StripTrailingCount"].ToString());
                newRule.Append = ruleRow["Append"].ToString();
                m_params.m_faxDialingRule.Add(newRule);
            }
        }

        /// <summary>
        ///     Evaluated the dialing rules for a given fax number.  If a rule evaluates to true
        ///     the number will be adjust based on the rule.
        /// </summary>
        /// <param name="faxNumber">Fax Number to evaluate</param>
        /// <returns>-1 if no rules were evaluated or the Rule ID </returns>
        public static int EvaluateDialingRule(string faxNumber)
        {
            Int32 retVal = -1;
            // Weight starts at 0 and must be strictly exceeded, so a matching rule with weight 0
            // or less is never chosen, and among equal weights the earliest rule in the list wins.
            // For example, matches with weights 2, 5 and 5 pick the first rule of weight 5.
            Int32 weight = 0;
            foreach (FaxDialingRule rule in m_params.m_faxDialingRule)
            {
                if (rule.Enabled && rule.Evaluate(faxNumber) && rule.RuleWeight > weight)
                {
                    retVal = rule.RuleId;
                    weight = rule.RuleWeight;
                    // Only a winning rule overwrites the stored number, so when the call returns
                    // -1, RuleEvaluatedNumber still holds the result of an earlier call.
                    m_params.m_ruleEvaluatedNumber = rule.EvaluatedResult;
                }
            }

            return retVal;
        }
        /// <summary>
        ///   Returns the number to dial from a dialing rule, if applicable.
        ///   Requires EvaluateDialingRule() to be called first.
        /// </summary>
        public static string RuleEvaluatedNumber
        {
            get
            {
                return m_params.m_ruleEvaluatedNumber;
            }
        }

	}
}
