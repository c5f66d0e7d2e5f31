/*
 * Parses three-part version text into System.Version and detects which schema layout an EMR
 * database uses. The database readers take the newest version text from their table, keep the
 * first digits-dot-digits match and add ".0", so the constructor always gets three parts. VerifyDB
 * accepts a database that has a version table or a db_history table and, in either case, a
 * fax_result table; otherwise it throws ApplicationException.
 */
using System;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;

using GalraNo.Data;
using GalraNo.Core;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Summary description for NgVersion.
    /// </summary>
    public class NgVersion
    {
        private Version _version;

        public Version Version
        {
            get { return _version; }
        }

        // This constructor takes a string representing a version (such as "5.0.0")
        // from the database and parses it into its component 
        public NgVersion(string sVersion)
        {
            int nMajor = 0;
            int nMinor = 0;
            int nBuild = 0;

            int ndx1 = sVersion.IndexOf('.');
            string sMajor = sVersion.Substring(0, ndx1);

            string sTemp = sVersion.Substring(ndx1 + 1);

            ndx1 = sTemp.IndexOf('.');
            string sBuild = sTemp.Substring(ndx1 + 1);

            sTemp = sTemp.Substring(0, ndx1);

            string sMinor = sTemp;

            nMajor = int.Parse(sMajor);
            nMinor = int.Parse(sMinor);
            nBuild = int.Parse(sBuild);

            _version = new Version(nMajor, nMinor, nBuild, 0);
        }

        /// <summary>
        /// CompareTo.
        /// </summary>
        /// <param name="nver"></param>
        /// <returns></returns>
        public int CompareTo(NgVersion nver)
        {
            // The revision is 0 on both sides, so only major, minor and build decide the result.
            return Version.CompareTo(nver.Version);
        }

        public override string ToString()
        {
            // Leaves out the revision, so the output can be fed back into the constructor.
            return string.Format("{0}.{1}.{2}", _version.Major, _version.Minor,
                _version.Build);
        }

        public static bool IsDB3xVersion(FaxQueue queue)
        {
            bool retVal = queue.FindTable("db_history");
            return retVal;
        }

        public static bool IsDB5xVersion(FaxQueue queue)
        {
            bool retVal = queue.FindTable("version");
            return retVal;
        }

        // Returns an NgVersion object that represents the latest
        // version currently installed in the database
        public static NgVersion GetDB3xVersion(FaxQueue queue)
        {
            NgVersion result = null;
            string sSql = "SELECT db_schema, update_comments, modify_timestamp FROM db_history " +
                "WHERE update_comments = 'Succeeded' ORDER BY db_schema DESC, modify_timestamp DESC";

            using (SmartDataTable sdt = new SmartDataTable(sSql, queue.DBClient))
            {
                if (sdt.Count > 0)
                {
                    string sLatestVersion = sdt[0]["db_schema"].GetString();
                    // Major and minor are whole numbers joined by a dot, so "10.2" gives "10.2".
                    Regex rx = new Regex(@"\d+\.\d+");
                    Match m = rx.Match(sLatestVersion);

                    if (m.Success && m.Groups.Count > 0)
                    {
                        // Example: db_schema text "v5.1 beta" matches "5.1" and becomes "5.1.0".
                        // With no rows or no match, the method returns null.
                        result = new NgVersion(m.Groups[0].Value + ".0");
                    }
                }
            }
            return result;
        }

        public static NgVersion GetDB5xVersion(FaxQueue queue)
        {
            NgVersion result = null;
            // Only EMR rows not marked deleted count, and the most recently modified one is read.
            string sSql = "SELECT product_id, version FROM version " +
                "WHERE product_id = 'EMR' AND delete_ind <> 'Y' ORDER BY modify_timestamp DESC ";

            using (SmartDataTable sdt = new SmartDataTable(sSql, queue.DBClient))
            {
                if (sdt.Count > 0)
                {
                    string sLatestVersion = sdt[0]["version"].GetString();
                    Regex rx = new Regex(@"\d+\.\d+");
                    Match m = rx.Match(sLatestVersion);

                    if (m.Success && m.Groups.Count > 0)
                    {
                        result = new NgVersion(m.Groups[0].Value + ".0");
                    }
                }
            }

            return result;
        }

        // Does the the passed in NgVersion correspond to the app we're running?
        private static void ValidateSynchedVersions(NgVersion verApp, NgVersion verDB)
        {
            int ndx = verApp.CompareTo(verDB);

            if (ndx != 0)
            {
                bool bDBOld = (ndx > 0);
                string err = string.Format("{0}  \n\nGalraNo Version:\t{1}  \nDatabase Schema:\t{2}", bDBOld ? "Database Schema Version is not up to date!" : "Software Version is older than the database!", verApp.ToString(), verDB.ToString());
                throw new ApplicationException(err);
            }
        }

        // Is the database in a valid state for use in the Faxing Service?
        public static void VerifyDB(FaxQueue queue)
        {
            //  For execution in Visual Studio - replace the Assembly Version info in the project properties instead of the AssemblyInfo.cs file
            string sApp = string.Format("{0}.{1}.{2}", AppParams.BuildInfo.FileMajorPart, AppParams.BuildInfo.FileMinorPart, AppParams.BuildInfo.FileBuildPart);
            NgVersion verApp = new NgVersion(sApp);
            
            // The version table is checked first, so a database that has both tables takes this
            // branch; both branches require fax_result.
            if (IsDB5xVersion(queue))
            {
                if (queue.FindTable("fax_result") == false)
                {
                    throw new ApplicationException("FAX_RESULT table missing from database");
                }
            }
            else if (IsDB3xVersion(queue))
            {
                if (queue.FindTable("fax_result") == false)
                {
                    throw new ApplicationException("FAX_RESULT table missing from database");
                }
            }
            else
            {
                throw new ApplicationException("Not an EMR database");
            }
        }
    }
}
