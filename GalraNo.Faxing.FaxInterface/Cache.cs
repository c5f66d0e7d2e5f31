/*
 * Holds in-memory lookups of practices keyed by their id text and of locations keyed by Guid.
 * HidrateCache fills them from the database with the connection settings given to the constructor.
 * Until HidrateCache has run, GetPractice and GetLocation return null for every id. The Practices
 * and Locations properties hand out the same dictionaries the lookups read, and Dispose empties
 * them.
 */
namespace
            GalraNo.Faxing.FaxInterface
{
#region Imports
using System;
using System.Collections.Generic;
#endregion
#region Summary
/// <summary>
/// Summary for Cache
/// </summary>
#endregion
public class Cache : IDisposable
{
    #region DataMembers
    /// <summary>
    /// Connection settings passed to the database client each time HidrateCache runs; changing them
    /// through the properties affects only later loads.
    /// </summary>
    private string m_dsn;
    private string m_userName;
    private string m_password;

    /// <summary>
    /// Keyed by the practice_id column as text, the same string stored as the entry's PracticeId.
    /// </summary>
    private Dictionary<string, PracticeData> m_practice = new Dictionary<string, PracticeData>();
    /// <summary>
    /// Keyed by the location_id column parsed into a Guid.
    /// </summary>
    private Dictionary<Guid, LocationData> m_location = new Dictionary<Guid, LocationData>();
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="T:Cache"/> class.
    /// </summary>
    public Cache(string dsn, string userName, string password)
    {
        m_dsn = dsn;
        m_userName = userName;
        m_password = password;
     }
    #endregion

    #region Public
    #region Properties
    #region DSN
    #region Summary
    /// <summary>
    /// Gets or sets the DSN.
    /// </summary>
    #endregion
    public string DSN
    {
        get
        {
            return m_dsn;
        }
        set
        {
            m_dsn = value;
        }
    }
    #endregion
    #region UserName
    #region Summary
    /// <summary>
    /// Gets or sets the database user name.
    /// </summary>
    #endregion
    public string UserName
    {
        get
        {
            return m_userName;
        }
        set
        {
            m_userName = value;
        }
    }
    #endregion
    #region Password
    #region Summary
    /// <summary>
    /// Gets or sets the database password.
    /// </summary>
    #endregion
    public string Password
    {
        get
        {
            return m_password;
        }
        set
        {
            m_password = value;
        }
    }
    #endregion
    #region Practices
    #region Summary
    /// <summary>
    /// Gets the practices.
    /// </summary>
    #endregion
    public Dictionary<string, PracticeData> Practices
    {
        get
        {
            // Returns the live dictionary, not a copy, so entries a caller adds or removes change
            // what GetPractice finds.
            return m_practice;
        }
    }
    #endregion
    #region Locations
    #region Summary
    /// <summary>
    /// Gets the locations.
    /// </summary>
    #endregion
    public Dictionary<Guid, LocationData> Locations
    {
        get
        {
            return m_location;
        }
    }
    #endregion
    #endregion
    #region GetPractice
    #region Summary
    /// <summary>
    /// Gets the practice.
    /// </summary>
    #endregion
    public PracticeData GetPractice(string practiceId)
    {
        // ContainsKey throws ArgumentNullException for a null id, so callers must pass a non-null
        // string; an id that is not present yields null rather than an exception.
        if (m_practice.ContainsKey(practiceId))
        {
            return m_practice[practiceId];
        }

        return null;
    }
    #endregion
    #region GetLocation
    #region Summary
    /// <summary>
    /// Gets the location.
    /// </summary>
    #endregion
    public LocationData GetLocation(Guid locationId)
    {
        if (m_location.ContainsKey(locationId))
        {
            return m_location[locationId];
        }

        return null;
    }
    #endregion
    #region HidrateCache
    #region Summary
    /// <summary>
    /// Loads the practices and locations from the database.
    /// </summary>
    #endregion
    public void HidrateCache()
    {
        // One client serves both queries and is disposed once both tables have been read.
        using (GalraNo.Data.DatabaseClient cons = new GalraNo.Data.DatabaseClient(new GalraNo.Core.InstanceMgr("FaxService"), m_dsn, m_userName, m_password))
        {
            // Practice
            string strSQL = "SELECT * FROM practice WHERE delete_ind = 'N' Order by practice_name";
            int ix;
            using (GalraNo.Data.SmartDataTable dt = new GalraNo.Data.SmartDataTable(strSQL, cons))
            {
                // Dictionary.Add throws ArgumentException on a key already present, so a second
                // load without Dispose in between stops at the first practice id that was loaded
                // before.
                for (ix = 0; ix < dt.Count; ix++)
                {
                    m_practice.Add(dt[ix]["practice_id"].ToString(), new PracticeData(dt[ix]["practice_id"].ToString(), dt[ix]["practice_name"].ToString(),
                       dt[ix]["address_line_1"].ToString(), dt[ix]["address_line_2"].ToString(), dt[ix]["city"].ToString(), dt[ix]["state"].ToString(), dt[ix]["zip"].ToString(),
                       dt[ix]["phone"].ToString(), dt[ix]["fax"].ToString()));
                }
                // After the loop ix equals the row count, so for 12 rows the log line ends with
                // "12 records".
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod(), "Practice cache loaded - DSN: " + m_dsn + " " + ix.ToString() + " records");
            }

            strSQL = "SELECT * FROM location_mstr WHERE delete_ind = 'N' Order by location_name";

            using (GalraNo.Data.SmartDataTable dt = new GalraNo.Data.SmartDataTable(strSQL, cons))
            {
                for (ix = 0; ix < dt.Count; ix++)
                {
                    // new Guid throws FormatException if the location_id text is not a Guid, which
                    // stops the load with the earlier rows already added.
                    m_location.Add(new Guid(dt[ix]["location_id"].ToString()), new LocationData(new Guid(dt[ix]["location_id"].ToString()), dt[ix]["location_name"].ToString(),
                       dt[ix]["address_line_1"].ToString(), dt[ix]["address_line_2"].ToString(), dt[ix]["city"].ToString(), dt[ix]["state"].ToString(), dt[ix]["zip"].ToString(),
                       dt[ix]["phone"].ToString(), dt[ix]["fax"].ToString()));
                }
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod(), "Location cache loaded - DSN: " + m_dsn + " " + ix.ToString() + " records");
            }

        }
    }

    #endregion
    #region IDisposable Members
    #region Summary
    /// <summary>
    /// Clears the cached data.
    /// </summary>
    #endregion
    public void Dispose()
    {
        // Only the dictionaries are emptied; the connection settings stay, so HidrateCache can be
        // run again afterwards.
        this.m_practice.Clear();
        this.m_location.Clear();
    }
    #endregion
    #endregion
}
}
