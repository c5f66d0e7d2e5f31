/*
 * Loads the "FaxManSettings" section of the service config file into one shared instance and
 * exposes its settings as static properties. Each setting is read if its key exists; otherwise its
 * default is added as a new node, so a later SaveFile writes a complete section. Setters update
 * both the cached value and the config entry, and changes reach disk only through SaveFile.
 */
using System;
using GalraNo.Core;

namespace GalraNo.Faxing.FaxInterface
{
	public class FaxManParams
	{
		private const string	FAX_BANNER = "FaxBanner";
		private const string	FAX_RESOLUTION = "FaxResolution";
		private const string	DIAL_PREFIX = "DialPrefix";
		private const string	STATION_ID = "StationID";

		private static FaxManParams	m_instance;

		private AppConfigFile	m_cfgFile;
		private string			m_faxBanner = "%d %t |%m    Fax: %x| Page %c of %p";
		private DataTech.FaxManNet.FaxResolution	m_faxResolution = DataTech.FaxManNet.FaxResolution.Fine;
		private string			m_dialPrefix = string.Empty;
		private string			m_stationId = string.Empty;

		/// <summary>
		/// Only the first call builds the instance. With getOnly true, the config handle is dropped
		/// afterwards, so setters and SaveFile then have nothing to write to.
		/// </summary>
		public static void Initialize(bool getOnly)
		{
			if (m_instance == null)
			{
				m_instance = new FaxManParams(getOnly);
			}
		}

		private FaxManParams(bool getOnly)
		{
			m_cfgFile = new AppConfigFile(AppParams.AppDir+ServerParams.AppConfigName, "FaxManSettings");

			// Fax Banner
			if (m_cfgFile[FAX_BANNER] != null)
			{
				m_faxBanner = m_cfgFile[FAX_BANNER];
			}
			else
			{
				m_cfgFile.AddNode(FAX_BANNER, m_faxBanner);
			}
			// Fax Resolution
			if (m_cfgFile[FAX_RESOLUTION] != null)
			{
				// Enum.Parse needs a member name such as Fine, matching case. Any other text
				// throws ArgumentException and the constructor fails.
				m_faxResolution = (DataTech.FaxManNet.FaxResolution)Enum.Parse(typeof(DataTech.FaxManNet.FaxResolution), m_cfgFile[FAX_RESOLUTION]);
			}
			else
			{
				m_cfgFile.AddNode(FAX_RESOLUTION, m_faxResolution.ToString());
			}
			// Dial Prefix
			if (m_cfgFile[DIAL_PREFIX] != null)
			{
				m_dialPrefix = m_cfgFile[DIAL_PREFIX];
			}
			else
			{
				m_cfgFile.AddNode(DIAL_PREFIX, m_dialPrefix);
			}
			// Station ID
			if (m_cfgFile[STATION_ID] != null)
			{
				m_stationId = m_cfgFile[STATION_ID];
			}
			else
			{
				m_cfgFile.AddNode(STATION_ID, m_stationId);
			}

			if (getOnly) m_cfgFile = null;
		}

		public static void SaveFile()
		{
			m_instance.m_cfgFile.SaveFile();
		}

		public static string FaxBanner
		{
			get
			{
				return m_instance.m_faxBanner;
			}
			set
			{
				m_instance.m_faxBanner = value;
				m_instance.m_cfgFile[FAX_BANNER] = value;
			}
		}

		public static DataTech.FaxManNet.FaxResolution FaxResolution
		{
			get
			{
				return m_instance.m_faxResolution;
			}
			set
			{
				m_instance.m_faxResolution = value;
				m_instance.m_cfgFile[FAX_RESOLUTION] = value.ToString();
			}
		}

		public static string DialPrefix
		{
			get
			{
				return m_instance.m_dialPrefix;
			}
			set
			{
				m_instance.m_dialPrefix = value;
				m_instance.m_cfgFile[DIAL_PREFIX] = value;
			}
		}

		public static string StationId
		{
			get
			{
				return m_instance.m_stationId;
			}
			set
			{
				m_instance.m_stationId = value;
				m_instance.m_cfgFile[STATION_ID] = value;
			}
		}
	}
}
