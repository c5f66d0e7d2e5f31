/*
 * Keeps one process-wide set of cover page overrides in memory and mirrors it to an XML file whose
 * path is the static Filename. LoadData fills the set from that file, creating the file when it is
 * absent and rewriting it when it is not valid XML. The save methods change rows and write the
 * whole set back under one shared lock, opening the file through FaxUtils' retrying helpers.
 * Filename must be set before loading or saving. SyncUpdate changes only memory until a later save
 * writes the file.
 */
using System;
using System.IO;

#pragma warning disable 1591
namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Summary description for CoverPageOverrideDB.
    /// </summary>
    public class CoverPageOverrideDB : CoverPageOverrideTable
    {
        /// <summary>
        /// Static, so every caller shares one path; the save methods reject only an empty path,
        /// while LoadData uses whatever value is set.
        /// </summary>
        private static string _sFileName = string.Empty;
        private static CoverPageOverrideDB m_dsCoverPageOverrideDB = null;
        private static readonly object m_instanceLock = new object();
        /// <summary>
        /// Taken by the save methods and SyncUpdate but not by LoadData; a single lock object is
        /// enough because Instance hands out one object.
        /// </summary>
        private object m_lockObject = new object();
        
        // private constructor
        private CoverPageOverrideDB()
        {
        }

        // static public member function
        static public CoverPageOverrideDB Instance
        {
            // The null check is locked, so threads hitting the first access together share one
            // instance.
            get
            {
                lock (m_instanceLock)
                {
                    if (m_dsCoverPageOverrideDB == null)
                    {
                        m_dsCoverPageOverrideDB = new CoverPageOverrideDB();
                    }
                    return m_dsCoverPageOverrideDB;
                }
            }
        }

        static public string Filename
        {
            get { return _sFileName; }
            set { _sFileName = value; }
        }

        /// <summary>
        /// There are three outcomes: an existing file is read into the set, a missing file is
        /// created by writing the set as ClearData left it, and a file that is not valid XML is
        /// overwritten with the set as it stands after the failed read.
        /// </summary>
        public void LoadData()
        {
            ClearData();
            if (File.Exists(_sFileName))
            {
                // WaitForSharedFileRead retries the open every 500 ms and returns null after about
                // 20 failed tries at the 10000 ms default; that null case goes to the else branch.
                using (FileStream fsRead = FaxUtils.WaitForSharedFileRead(_sFileName, FaxUtils.timeoutDefault))
                {
                    if (fsRead != null)
                    {
                        try
                        {
                            GetDataSet().ReadXml(fsRead);
                            fsRead.Close();
                        }
                        catch (System.Xml.XmlException)
                        {
                            // recover by rebuilding the file
                            fsRead.Close();
                            // fsRead is closed first so its handle is released before WriteXml
                            // opens the same path by name.
                            GetDataSet().WriteXml(_sFileName);
                        }
                    }
                    else
                    {
                        throw new NullReferenceException("WaitForSharedFileRead timed out for file " + _sFileName);
                    }
                }
            }
            else
            {
                GetDataSet().WriteXml(_sFileName);
            }
        }

        public void SaveData()
        {
            // The same lock as the other save methods, so the set is not written while being edited.
            lock (this.m_lockObject)
            {
                if (_sFileName != string.Empty)
                {
                    // WaitForSharedFileWrite opens with FileMode.Truncate, so the file must
                    // already exist (LoadData creates it) and its old contents are dropped at open
                    // before the whole set is written.
                    using (FileStream fsWrite = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
                    {
                        if (fsWrite != null)
                        {
                            // save data to the file
                            GetDataSet().WriteXml(fsWrite);

                            fsWrite.Close();
                        }
                        else
                        {
                            throw new NullReferenceException("WaitForSharedFileWrite time dout for file " + _sFileName);
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("The file name is blank");
                }
            }
        }

        public void DeleteRecordAndSave(string dataSource, string id)
        {
            // The lock covers both the row change and the write, so a concurrent UpdateAndSave
            // cannot write a half-edited set. SaveData takes this lock too.
            lock (this.m_lockObject)
            {
                if (_sFileName != string.Empty)
                {
                    // The file is opened before DeleteRow runs, so a timed-out open throws while
                    // the in-memory set is still unchanged.
                    using (FileStream fsWrite = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
                    {
                        if (fsWrite != null)
                        {
                            // delete record from dataset
                            DeleteRow(dataSource, id);

                            // save data to the file
                            GetDataSet().WriteXml(fsWrite);
                            fsWrite.Close();
                        }
                        else
                        {
                            throw new NullReferenceException("WaitForSharedFileWrite time dout for file " + _sFileName);
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("The file name is blank");
                }
            }
        }

        public void UpdateAndSave(CoverPageOverride coverPageOverride)
        {
            lock(this.m_lockObject)
            {
                if (_sFileName != string.Empty)
                {
                    // As in DeleteRecordAndSave, the row changes only after the file is open, so
                    // memory and file are updated in the same locked step.
                    using (FileStream fsWrite = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
                    {
                        if (fsWrite != null)
                        {
                            // update or add data row
                            UpdateRow(coverPageOverride);

                            // save dataset to the file
                            GetDataSet().WriteXml(fsWrite);
                            fsWrite.Close();
                        }
                        else
                        {
                            throw new NullReferenceException("WaitForSharedFileWrite timed out for file " + _sFileName);
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("The file name is blank");
                }
            }
        }

        /// <summary>
        /// Changes the row in memory only; the file keeps its old contents until one of the save
        /// methods writes the whole set.
        /// </summary>
        public void SyncUpdate(CoverPageOverride coverPageOverride)
        {
            lock (this.m_lockObject)
            {
                // update or add data row
                UpdateRow(coverPageOverride);
            }
        }
    }
}
#pragma warning restore 1591
