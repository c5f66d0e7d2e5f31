/*
 * Loads the "rightfaxSettings" section of the service config into one shared instance: a server
 * name, two authentication flags, and a user name and password held encrypted through CryptoUtil.
 * Missing keys are filled with defaults (empty text, NTAuth false, shared authentication true), so
 * a later SaveFile writes them out. Setters keep the cached value and the config entry in step;
 * the credential setters encrypt first.
 */
using System;
using GalraNo.Core;

namespace GalraNo.Faxing.FaxInterface
{
	public class RightFaxParams
	{
		private const string	SERVER_NAME = "ServerName";
		private const string	NT_AUTH = "NTAuth";
		private const string	AUTH_USER = "AuthUser";
		private const string	AUTH_PSWD = "AuthPswd";
		private const string	USE_SAME_AUTHENTICATION_FOR_ALL_QUEUE = "UseSameAuthenticationForAllQueues";

		private static RightFaxParams	m_instance;

		private AppConfigFile	m_cfgFile;
		private bool			m_NTAuth;
		private string			m_ServerName = "";
		private string			m_AuthUser = "";
		private string			m_AuthPswd = "";
		private bool            m_useSameAuthenticationForAllQueues = true;
		/// <summary>
		/// Only the first call builds the instance. Passing getOnly true then leaves setters and
		/// SaveFile with no config to write into.
		/// </summary>
		public static void Initialize(bool getOnly)
		{
			if (m_instance == null)
			{
				m_instance = new RightFaxParams(getOnly);
			}
		}

		private RightFaxParams(bool getOnly)
		{
			m_cfgFile = new AppConfigFile(AppParams.AppDir+ServerParams.AppConfigName, "rightfaxSettings");

			// A missing key gets an encrypted empty value written back. A present but empty key is
			// left as it is and is not decrypted, so the user name stays empty either way.
			if (m_cfgFile[AUTH_USER] != null)
			{
				if (m_cfgFile[AUTH_USER].Length > 0)
				{
					m_AuthUser = CryptoUtil.DecryptAccount(m_cfgFile[AUTH_USER]);
				}
			}
			else
			{
				m_cfgFile[AUTH_USER] = CryptoUtil.EncryptAccount(m_AuthUser);
			}

			if (m_cfgFile[AUTH_PSWD] != null)
			{
				if (m_cfgFile[AUTH_PSWD].Length > 0)
				{
					m_AuthPswd = CryptoUtil.DecryptAccount(m_cfgFile[AUTH_PSWD]);
				}
			}
			else
			{
				m_cfgFile[AUTH_PSWD] = CryptoUtil.EncryptAccount(m_AuthPswd);
			}

			if (m_cfgFile[NT_AUTH] != null)
			{
				// Boolean.Parse accepts True or False in any case; other text throws and aborts
				// the constructor.
				m_NTAuth = Boolean.Parse(m_cfgFile[NT_AUTH]);
			}
			else
			{
				m_cfgFile[NT_AUTH] = m_NTAuth.ToString();
			}

			if (m_cfgFile[USE_SAME_AUTHENTICATION_FOR_ALL_QUEUE] != null)
			{
				m_useSameAuthenticationForAllQueues = Boolean.Parse(m_cfgFile[USE_SAME_AUTHENTICATION_FOR_ALL_QUEUE]);
			}
			else
			{
				m_cfgFile[USE_SAME_AUTHENTICATION_FOR_ALL_QUEUE] = m_useSameAuthenticationForAllQueues.ToString();
			}

			// The server name is stored as plain text, unlike the credentials.
			if (m_cfgFile[SERVER_NAME] != null)
			{
				m_ServerName = m_cfgFile[SERVER_NAME];
			}
			else
			{
				m_cfgFile[SERVER_NAME] = m_ServerName;
			}


			if (getOnly) m_cfgFile = null;
		}

		public static void SaveFile()
		{
			m_instance.m_cfgFile.SaveFile();
		}

		public static string ServerName
		{
			get
			{
				return m_instance.m_ServerName;
			}
			set
			{
				m_instance.m_ServerName = value;
				m_instance.m_cfgFile[SERVER_NAME] = value;
			}
		}

		public static bool NTAuthentication
		{
			get
			{
				return m_instance.m_NTAuth;
			}
			set
			{
				m_instance.m_NTAuth = value;
				m_instance.m_cfgFile[NT_AUTH] = value.ToString();
			}
		}

		public static string AuthorizationUserID
		{
			get
			{
				return m_instance.m_AuthUser;
			}
			// The value is cached in plain form but written to the config encrypted, mirroring the
			// decrypt done on load.
			set
			{
				m_instance.m_AuthUser = value;
				m_instance.m_cfgFile[AUTH_USER] = CryptoUtil.EncryptAccount(value);
			}
		}

		public static string AuthorizationUserPassword
		{
			get
			{
				return m_instance.m_AuthPswd;
			}
			set
			{
				m_instance.m_AuthPswd = value;
				m_instance.m_cfgFile[AUTH_PSWD] = CryptoUtil.EncryptAccount(value);
			}
		}

		public static bool UseSameAuthenticationForAllQueues
		{
			get
			{
				return m_instance.m_useSameAuthenticationForAllQueues;
			}
			set
			{
				m_instance.m_useSameAuthenticationForAllQueues = value;
				m_instance.m_cfgFile[USE_SAME_AUTHENTICATION_FOR_ALL_QUEUE] = value.ToString();
			}
		}
	}
}
