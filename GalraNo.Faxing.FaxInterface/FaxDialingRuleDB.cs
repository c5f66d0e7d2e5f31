/*
 * Keeps the dialing rules in memory through the inherited DataSet and persists them to the XML
 * file named by the static Filename, which the save methods require to be set. Instance lazily
 * creates one shared object under a lock. LoadData replaces the rows from the file, creating it
 * when missing; the AndSave methods take m_lockObject and open the file for writing before
 * changing the row, so when no stream is returned memory is left untouched. SyncUpdate changes
 * memory only.
 */
using System;
using System.IO;
using System.Xml;

namespace GalraNo.Faxing.FaxInterface
{
	public class FaxDialingRuleDB : FaxDialingRuleTable
	{
		private static string _sFileName = string.Empty;

		private FaxDialingRuleDB()
		{
		}


		private static FaxDialingRuleDB m_dsFaxDialingRuleDB = null;
		private static readonly object m_instanceLock = new object();
		/// <summary>
		/// Intance to be used only if rules arrangement remain unchanged. For any 
		/// modification in the rules DB, Use SyncUpdate function of the instance 
		/// created by calling new() before saving data back to FaxDialing.xml.
		/// </summary>
		public static FaxDialingRuleDB Instance
		{
			get
			{
				lock (m_instanceLock)
				{
					if (m_dsFaxDialingRuleDB == null)
					{
						m_dsFaxDialingRuleDB = new FaxDialingRuleDB();
					}
					return m_dsFaxDialingRuleDB;
				}
			}
		}

		public static string Filename
		{
			get { return _sFileName; }
			set { _sFileName = value; }
		}
		public void LoadData()
		{
			this.ClearData();
      if (File.Exists(_sFileName))
      {
        using (FileStream fs = FaxUtils.WaitForSharedFileRead(_sFileName, FaxUtils.timeoutDefault))
        {
          if (fs != null)
          {
            try
            {
              GetDataSet().ReadXml(fs);
              fs.Close();
            }
            catch (XmlException)
            {
              // The stream is closed before WriteXml opens the same path itself; the rows were
              // cleared above, so a malformed file is replaced by an empty rule set.
              fs.Close();
              GetDataSet().WriteXml(_sFileName);
            }
          }
          else
          {
            // A null stream means the wait for read access gave up after FaxUtils.timeoutDefault;
            // it surfaces as a NullReferenceException.
            throw new NullReferenceException("WaitForSharedFileRead timed out for file " + _sFileName);
          }
        }
      }
      else
			{
      // A missing file is created holding the empty table.
      GetDataSet().WriteXml(_sFileName);
      }
		}
		public void SaveData()
		{
			if (_sFileName != string.Empty)
			{
        using (FileStream returnFs = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
        {
          if (returnFs != null)
          {
            GetDataSet().WriteXml(returnFs);
            returnFs.Close();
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

		/// <summary>
		/// Per-instance lock serializing the save methods and SyncUpdate on this object.
		/// </summary>
		private object m_lockObject = new Object();
		public void DeleteRecordAndSave(string ruleId)
		{
			lock (m_lockObject)
			{
				if (_sFileName != string.Empty)
				{
          using (FileStream returnFs = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
            if (returnFs != null)
            {
              this.DeleteRow(ruleId);
              GetDataSet().WriteXml(returnFs);
              returnFs.Close();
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

		public void UpdateAndSave(FaxDialingRule DialingRule)
		{
			lock (m_lockObject)
			{
				if (_sFileName != string.Empty)
				{
          using (FileStream returnFs = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
            if (returnFs != null)
            {
              this.UpdateRow(DialingRule);
              GetDataSet().WriteXml(returnFs);
              returnFs.Close();
					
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
		/// Changes only the in-memory row, inserting it when RuleId is new; nothing is written
		/// until SaveData.
		/// </summary>
		public void SyncUpdate(FaxDialingRule DialingRule)
		{
			lock (m_lockObject)
			{
				this.UpdateRow(DialingRule);
			}
		}

	}

}
