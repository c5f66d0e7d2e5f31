/*
 * Loads the "protusSettings" section of the service config into one shared instance: an account
 * number and a password kept encrypted through CryptoUtil, plus two service addresses. Loading
 * decrypts the credentials, and every credential setter re-encrypts before storing, so the cached
 * fields hold plain values while the config holds the encrypted form. Changes reach disk only via
 * SaveFile, which needs the instance to have been created with getOnly false.
 */
using System;
using GalraNo.Core;

namespace GalraNo.Faxing.FaxInterface
{
	public class ProtusParams
	{
		private const string	ACCOUNT = "Account";
		private const string	PASSWORD = "Password";
		private const string	MSG_URL = "MessagingURL";
		private const string	RPT_URL = "ReportingURL";

		private static ProtusParams	m_instance;

		private AppConfigFile	m_cfgFile;
		private int				m_usrId;
		private string			m_usrPwd = string.Empty;
		private string			m_messagingURL = "https://www.protusfax.com/protus/xmlwebservices/xmlsubmitter/messaging.asmx";
		private string			m_reportingURL = "https://www.protusfax.com/protus/XMLWebServices/XMLReports/reports.asmx";

		/// <summary>
		/// Repeat calls are ignored, so the getOnly value of the first call decides whether setters
		/// and SaveFile can be used later.
		/// </summary>
		public static void Initialize(bool getOnly)
		{
			if (m_instance == null)
			{
				m_instance = new ProtusParams(getOnly);
			}
		}

		/// <summary>
		/// An empty or missing value is treated as unset, and the default is written back into the
		/// config. For example, a blank Account stores the encrypted form of 0.
		/// </summary>
		private ProtusParams(bool getOnly)
		{
			m_cfgFile = new AppConfigFile(AppParams.AppDir+ServerParams.AppConfigName, "protusSettings");
			if (!string.IsNullOrEmpty(m_cfgFile[ACCOUNT]))
			{
				// The decrypted text must be a whole number; anything else makes Int32.Parse throw
				// and the constructor fail.
				m_usrId = Int32.Parse(CryptoUtil.DecryptAccount(m_cfgFile[ACCOUNT]));
			}
			else
			{
				m_cfgFile[ACCOUNT] = CryptoUtil.EncryptAccount(m_usrId.ToString());
			}

			if (!string.IsNullOrEmpty(m_cfgFile[PASSWORD]))
			{
				m_usrPwd = CryptoUtil.DecryptAccount(m_cfgFile[PASSWORD]);
			}
			else
			{
				m_cfgFile[PASSWORD] = CryptoUtil.EncryptAccount(m_usrPwd);
			}

			if (!string.IsNullOrEmpty(m_cfgFile[MSG_URL]))
			{
				m_messagingURL = m_cfgFile[MSG_URL];
			}
			else
			{
				m_cfgFile[MSG_URL] = m_messagingURL;
			}

			if (!string.IsNullOrEmpty(m_cfgFile[RPT_URL]))
			{
				m_reportingURL = m_cfgFile[RPT_URL];
			}
			else
			{
				m_cfgFile[RPT_URL] = m_reportingURL;
			}

			// With getOnly, the config handle is dropped, so every setter and SaveFile need an
			// instance built with getOnly false.
			if (getOnly) m_cfgFile = null;
		}

		public static void SaveFile()
		{
			m_instance.m_cfgFile.SaveFile();
		}

		public static int UsrId
		{
			get
			{
				return m_instance.m_usrId;
			}
			// The value is stored as encrypted decimal text; for example, 4021 becomes
			// EncryptAccount("4021"), matching what the constructor decrypts and parses.
			set
			{
				m_instance.m_usrId = value;
				m_instance.m_cfgFile[ACCOUNT] = CryptoUtil.EncryptAccount(value.ToString());
			}
		}

		public static string UsrPwd
		{
			get
			{
				return m_instance.m_usrPwd;
			}
			set
			{
				m_instance.m_usrPwd = value;
				m_instance.m_cfgFile[PASSWORD] = CryptoUtil.EncryptAccount(value);
			}
		}

		public static string MessagingURL
		{
			get
			{
				return m_instance.m_messagingURL;
			}
			set
			{
				m_instance.m_messagingURL = value;
				m_instance.m_cfgFile[MSG_URL] = value;
			}
		}

		public static string ReportingURL
		{
			get
			{
				return m_instance.m_reportingURL;
			}
			set
			{
				m_instance.m_reportingURL = value;
				m_instance.m_cfgFile[RPT_URL] = value;
			}
		}
	}
}
