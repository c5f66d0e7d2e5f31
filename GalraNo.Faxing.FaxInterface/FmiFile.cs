/*
 * Holds the fields of an FMI fax-job file, an INI-format text file read and written through the
 * Windows profile-string APIs. Initialize reads the Fax, From and To sections plus one document
 * section, turns the two area-code flags into booleans, and checks that a unique id and a fax
 * number are present. Save writes every field back to an existing file, and Dump formats them for
 * tracing. The properties get and set the fields directly, so a caller can read a file, change
 * values and then save them.
 */
#region File attributes

#region Change log

#endregion

#endregion File attributes

#region Using Directives

using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;

using GalraNo.Core.Configuration;

#endregion Using Directives

namespace GalraNo.Faxing.FaxInterface
{
    public class FmiFile
    {
        private string _ngFaxId = string.Empty;
        private string _coverPage = string.Empty;
        private string _fileType = string.Empty;
        private string _fromName = string.Empty;
        private string _fromCompany = string.Empty;
        private string _toName = string.Empty;
        private string _toCompany = string.Empty;
        private string _toFaxNumber = string.Empty;
        private string _toFaxComments = string.Empty;
        /// <summary>
        /// Read as true when the file's DialAreaCode value contains "Y" or "y"; Save writes it back
        /// as "Yes" or "No".
        /// </summary>
        private bool _DialAreaCode;
        private bool _UserAreaCodeRules;
        /// <summary>
        /// Filled from whichever document section Initialize finds first: PatientRecord, then
        /// PatDoc, then PatMed. It stays empty when none of them has any content.
        /// </summary>
        private string _docID = string.Empty;
        private string _docType = string.Empty;

        public FmiFile()
        {

        }

        /// <summary>
        /// Reads the file straight away, so this constructor throws the same exceptions as
        /// Initialize.
        /// </summary>
        public FmiFile(string filePath, bool dumpToLog)
        {
            Initialize(filePath, dumpToLog);
        }

        #region Properties

        public string NgFaxId
        {
            get { return _ngFaxId; }
            set { _ngFaxId = value; }
        }

        public string CoverPage
        {
            get { return _coverPage; }
            set { _coverPage = value; }
        }

        public string FileType
        {
            get { return _fileType; }
            set { _fileType = value; }
        }

        public string FromName
        {
            get { return _fromName; }
            set { _fromName = value; }
        }

        public string FromCompany
        {
            get { return _fromCompany; }
            set { _fromCompany = value; }
        }

        public string ToName
        {
            get { return _toName; }
            set { _toName = value; }
        }

        public string ToCompany
        {
            get { return _toCompany; }
            set { _toCompany = value; }
        }

        public string ToFaxNumber
        {
            get { return _toFaxNumber; }
            set { _toFaxNumber = value; }
        }

        public string ToFaxComments
        {
            get { return _toFaxComments; }
            set { _toFaxComments = value; }
        }

        public bool DialAreaCode
        {
            get { return _DialAreaCode; }
            set { _DialAreaCode = value; }
        }

        public bool UserAreaCodeRules
        {
            get { return _UserAreaCodeRules; }
            set { _UserAreaCodeRules = value; }
        }

        public string DocID
        {
            get { return _docID; }
            set { _docID = value; }
        }

        public string DocType
        {
            get { return _docType; }
            set { _docType = value; }
        }
        #endregion Properties

        #region Public Methods

        public void Initialize(string filepath, bool dumpToLog)
        {
            // A file that does not exist gives FileNotFoundException, and no field is changed.
            if(File.Exists(filepath))
            {
                // Every key is read with an empty default, so a missing key leaves its field empty
                // instead of throwing.
                _ngFaxId = ProfileWrapper.GetPrivateProfileString("Fax", "UniqueId", "", filepath);
                _coverPage = ProfileWrapper.GetPrivateProfileString("Fax", "CoverPage", "", filepath);
                _fileType = ProfileWrapper.GetPrivateProfileString("Fax", "FileType", "", filepath);
                _fromName = ProfileWrapper.GetPrivateProfileString("From", "UserName", "", filepath);
                _fromCompany = ProfileWrapper.GetPrivateProfileString("From", "UserCompany", "", filepath);
                _toName = ProfileWrapper.GetPrivateProfileString("To", "FaxName", "", filepath);
                _toCompany = ProfileWrapper.GetPrivateProfileString("To", "FaxCompany", "", filepath);
                _toFaxNumber = ProfileWrapper.GetPrivateProfileString("To", "FaxNumber", "", filepath);
                _toFaxComments = ProfileWrapper.GetPrivateProfileString("To", "FaxComments", "", filepath);
                string sDialAreaCode = ProfileWrapper.GetPrivateProfileString("To", "DialAreaCode", "", filepath);
                string sUseAreaCodeRules = ProfileWrapper.GetPrivateProfileString("To", "UseAreaCodeRules", "", filepath);

                _DialAreaCode = false;
                _UserAreaCodeRules = false;
                // Any "Y" or "y" in the value means true: "Yes", "yes" and "Y" give true, while
                // "No", "1" and an empty value give false.
                if (sDialAreaCode.Contains("Y") || sDialAreaCode.Contains("y"))
                {
                    _DialAreaCode = true;
                }
                if (sUseAreaCodeRules.Contains("Y") || sUseAreaCodeRules.Contains("y"))
                {
                    _UserAreaCodeRules = true;
                }
                 
                string docid = string.Empty;
                string doctype = string.Empty;
                // Check to see if there is a PatientRecord(NgFaxing), PatDoc(HealthKeep), PatMed(HealthKeepRX) section 
                if (GetPrivateProfileSection("PatientRecord", filepath))
                {
                    // If there is PatientRecord(NgFaxing) section, ignore PatDoc and PatMed if they exist.
                    docid = ProfileWrapper.GetPrivateProfileString("PatientRecord", "RecordID", "", filepath);
                    // The record type is taken from the file only for PatientRecord; the other two
                    // sections supply a fixed type.
                    doctype = ProfileWrapper.GetPrivateProfileString("PatientRecord", "RecordType", "", filepath);
                }
                else if (GetPrivateProfileSection("PatDoc", filepath))
                {
                    // PatDoc and PatMed carry only an id, so the type is set to "Document" or
                    // "Medication" here.
                    docid = ProfileWrapper.GetPrivateProfileString("PatDoc", "PatDocID", "", filepath);
                    doctype = "Document";
                }
                else if (GetPrivateProfileSection("PatMed", filepath))
                {
                    docid = ProfileWrapper.GetPrivateProfileString("PatMed", "PatMedID", "", filepath);
                    doctype = "Medication";
                }

                _docID = docid;
                _docType = doctype;

                // The dump is written before validation, so a file that is about to be rejected is
                // still logged.
                if (dumpToLog)
                {
                    NgDiags.Debug(MethodInfo.GetCurrentMethod(), Dump());
                }

                // The fax id and the fax number are required; each missing value raises an
                // ApplicationException that names the file path.
                if (_ngFaxId == string.Empty)
                {
                    throw new ApplicationException(string.Format("FMI file {0} is missing the unique fax id", filepath));
                }

                if (_toFaxNumber.Length <= 0)
                {
                    throw new ApplicationException(string.Format("FMI file {0} is missing a fax number", filepath));
                }

                if (_toName.Length <= 0)
                {
                    // A missing recipient name is replaced by a placeholder instead of failing.
                    // Save then writes this placeholder back to the file.
                    _toName = "(No Name)";
                }
            }
            else
            {
                throw new FileNotFoundException(string.Format("FMI file {0} does not exist", filepath));
            }
        }

        /// <summary>
        /// Writes only to an existing file; each value replaces its key or adds it. The document
        /// fields always go to the PatientRecord section. For example, a file read with PatDocID 12
        /// gets RecordID=12 and RecordType=Document when saved, and on the next Initialize the new
        /// PatientRecord section is read instead of PatDoc.
        /// </summary>
        public void Save(string filepath)
        {
            if (File.Exists(filepath))
            {
                ProfileWrapper.WritePrivateProfileStringAPI("Fax", "UniqueId", _ngFaxId, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("Fax", "CoverPage", _coverPage, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("Fax", "FileType", _fileType, filepath);

                ProfileWrapper.WritePrivateProfileStringAPI("From", "UserName", _fromName, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("From", "UserCompany", _fromCompany, filepath);

                ProfileWrapper.WritePrivateProfileStringAPI("To", "FaxName", _toName, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("To", "FaxCompany", _toCompany, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("To", "FaxNumber", _toFaxNumber, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("To", "FaxComments", _toFaxComments, filepath);
                // "Yes" and "No" are written so that the Contains check in Initialize reads the
                // flag back correctly.
                ProfileWrapper.WritePrivateProfileStringAPI("To", "DialAreaCode", _DialAreaCode ? "Yes" : "No", filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("To", "UseAreaCodeRules", _UserAreaCodeRules ? "Yes" : "No", filepath);

                ProfileWrapper.WritePrivateProfileStringAPI("PatientRecord", "RecordID", _docID, filepath);
                ProfileWrapper.WritePrivateProfileStringAPI("PatientRecord", "RecordType", _docType, filepath);
            }
            else
            {
                // A missing file throws ApplicationException here, while Initialize throws
                // FileNotFoundException.
                throw new ApplicationException("FMI file does not exist");
            }
        }

        /// <summary>
        /// Builds one "FmiFile.Name = value" line per field, each ending with "\n"; booleans print
        /// as True or False. The same text is sent to Trace and returned.
        /// </summary>
        public string Dump()
        {
            StringBuilder sbDump = new StringBuilder();

            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "NgFaxId", _ngFaxId);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "CoverPage", _coverPage);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "FileType", _fileType);

            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "FromName", _fromName);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "FromCompany", _fromCompany);

            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "ToName", _toName);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "ToCompany", _toCompany);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "ToFaxNumber", _toFaxNumber);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "ToFaxComments", _toFaxComments);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "DialAreaCode", _DialAreaCode);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "UserAreaCodeRules", _UserAreaCodeRules);

            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "DocID", _docID);
            sbDump.AppendFormat("{0}.{1} = {2}\n", "FmiFile", "DocType", _docType);

            Trace.WriteLine(sbDump.ToString());
            return sbDump.ToString();
        }

        #endregion Public Methods

        /// <summary>
        /// Win32 GetPrivateProfileSection fills the buffer with the section's key=value pairs and
        /// returns the number of characters copied, without the final null.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private extern static int GetPrivateProfileSection(
                    [In] string lpAppName,     // points to section name
                    [Out] StringBuilder lpReturnedString,     // points to return buffer
                    [In] int nSize,            // size of return buffer
                    [In] string lpFileName   // points to initialization filename
                    );

        /// <summary>
        /// Returns true only if the section exists and holds at least one character of content: a
        /// missing file, a missing section and an empty section all give false. A section longer
        /// than the 1024-character buffer is cut off but still gives true.
        /// </summary>
        public static bool GetPrivateProfileSection(string sSection, string sFileName)
        {
            // Allocate space.
            int nSize = 1024;
            StringBuilder sReturn = new StringBuilder(nSize);

            // Call the function.
            int charactersCopied = GetPrivateProfileSection(sSection, sReturn, sReturn.Capacity, sFileName);
            return charactersCopied > 0;
        }
    }
}
