using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Summary description for FaxUtils.
    /// </summary>
    public class FaxUtils
    {
        internal const int timeoutDefault = 10000;   // 10 secs
        const int sleepDefault = 500;   // 0.5 sec
        #region Number utils
        public static string CleanPhoneNumber(string dirtyNumber)
        {
            // A null input throws NullReferenceException.
            char[] cAry = dirtyNumber.ToCharArray();

            StringBuilder sb = new StringBuilder();
            foreach (char c in cAry)
            {
                // Commas and '#' are kept because they are dial characters. For example, "(555)
                // 123-4567 ext.9" becomes "55512345679".
                if ((c >= '0' && c <= '9') || c == ',' || c == '#')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
        public static string FormatUSPhoneNumber(string originalNumber)
        {
            StringBuilder maskBuf = new StringBuilder();
            string formattedNumber = string.Empty;
            string cleanNumber = CleanPhoneNumber(originalNumber);

            // The mask is picked by digit count. Ten digits such as "5551234567" become "(555)
            // 123-4567". Eleven digits that start with 1 get a leading country digit. Other
            // eleven-digit numbers treat the last digit as an extension, for example "55512345678"
            // becomes "(555) 123-4567 x8".
            switch (cleanNumber.Length)
            {
                case 7:
                    maskBuf.Append("000-0000");
                    break;
                case 10:
                    maskBuf.Append("(000) 000-0000");
                    break;
                case 11:
                    if (cleanNumber[0] == '1')
                    {
                        maskBuf.Append("0 (000) 000-0000");
                    }
                    else
                    {
                        maskBuf.Append("(000) 000-0000 x");
                        // Yields one extension placeholder, since this case is always 11 long.
                        maskBuf.Append('0', cleanNumber.Length - 10);
                    }
                    break;
                default:
                    // Lengths other than 7, 10 and 11 that are 11 or under give no mask, so the
                    // original text is returned unchanged.
                    if (cleanNumber.Length > 11)
                    {
                        if (cleanNumber[0] == '1')
                        {
                            maskBuf.Append("0 (000) 000-0000 x");
                            // For a 13-digit number that starts with 1, this adds 2 extension
                            // digits: 1 + 10 digits in the number, then 2.
                            maskBuf.Append('0', cleanNumber.Length - 11);
                        }
                        else
                        {
                            maskBuf.Append("(000) 000-0000 x");
                            maskBuf.Append('0', cleanNumber.Length - 10);
                        }
                    }
                    break;
            }

            if (maskBuf.Length > 0)
            {
                MaskedTextProvider ctrlMask = new MaskedTextProvider(maskBuf.ToString());
                // A ',' or '#' is not a digit, so the '0' mask positions reject it and the rest of
                // the insert does not happen.
                ctrlMask.InsertAt(cleanNumber, 0);
                formattedNumber = ctrlMask.ToDisplayString();
            }
            else
            {
                formattedNumber = originalNumber;   // we don't have recognizable mask?
            }
            return formattedNumber;
        }
        #endregion Number utils

        public static string ModifyStatusDetailsForRetries(string sMessage, int nRetries)
        {
            string modMessage = string.Empty;

            // Add retry information to status details
            switch (nRetries)
            {
                case 0:
                    // No change.
                    modMessage = sMessage;
                    break;
                case 1:
                case 2:
                case 3:
                    // Only retries 1 to 3 get a number; any other non-zero count, including a
                    // negative one, is reported as all retries failed.
                    modMessage = sMessage + string.Format(" [Retry #{0}]", nRetries);
                    break;
                default:
                    modMessage = sMessage + string.Format(" [Failed all retry attempts]");
                    break;
            }

            return modMessage;
        }
        
        public static bool IsInt32(string str)
        {
            try
            {
                // int.Parse is used only for its exception. Null, empty, and out-of-range values
                // all return false.
                int.Parse(str);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsModeEmulation()
        {
            // Reads the EmulationMode key through AppSettingsWrappers.Key.
            return GalraNo.Faxing.FaxInterface.AppSettingsWrappers.Key("EmulationMode");    // returns false of failure
        }

        /// <summary>
        /// From the given full directory path
        /// If the folder path is missing, then create all missing folder path
        /// </summary>
        /// <param name="path">Full path with directory path</param>
        public static void CreateMissingDir(string path)
        {
            try
            {
                // Create a new subfolder under the current directory.
                if (Directory.Exists(path) == false)
                {
                    DirectoryInfo di = Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                // Only the error message is logged, and the caller goes on; MoveFilesByName then
                // rechecks that both folders exist.
                Logger.Error(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Make sure there is a '\' at the end of the directory path
        /// </summary>
        /// <param name="path">Path portion of the directory path</param>
        /// <returns>Path with ending '\'</returns>
        public static string MakeDirPath(string path)
        {
            // Accepts either slash so that a path ending in '/' does not get a second separator.
            return (path.EndsWith("\\") || path.EndsWith("/")) ? path : path + '\\';
        }

        /// <summary>
        /// srcPath and destPath must already end with a separator, because names are built by plain
        /// concatenation.
        /// </summary>
        public static void MoveFilesByName(string srcPath, string destPath, string name, bool removePdf)
        {
            try
            {
                CreateMissingDir(srcPath);
                CreateMissingDir(destPath);

                if (Directory.Exists(destPath) && Directory.Exists(srcPath))
                {
                    // The pattern name + ".*" matches only files whose name has no further dots
                    // after the ID, which is why the ".Cover.PDF" companion is removed in a
                    // separate pass.
                    string[] files = Directory.GetFiles(srcPath, name + ".*");
                    foreach (string sf in files)
                    {
                        string ext = Path.GetExtension(sf).ToLower();
                        string df = destPath + name + ext;
                        string file = srcPath + name + Path.GetExtension(sf);
                        // ".fmf" files are always deleted rather than moved. PDFs are deleted only
                        // when removePdf is set, and are moved otherwise.
                        if (ext == ".fmf" || (ext == ".pdf" && removePdf == true))   // ".FMF"
                        {
                            File.Delete(file);
                        }
                        else
                        {
                            MoveFile(file, df);
                        }
                    }

                    // Cover pages are deleted from the source and never moved, whatever removePdf
                    // says.
                    files = Directory.GetFiles(srcPath, name + ".Cover.PDF");
                    foreach (string sf in files)
                    {
                        File.Delete(sf);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O failure stops the rest of this job's files; it is logged only at debug
                // level and not passed back up.
                NgDiags.Debug(MethodBase.GetCurrentMethod(), ex);
            }
        }
        public static void RecoverFaxJobFiles(string faxID, string rootPath, string sRecoverFromFolderName)
        {
            // There are other files in board directory that are for other faxes.
            string currentDir = string.Empty;
            string rootDir = MakeDirPath(rootPath);
        
            // if recoverFrom is empty, then search both folders

            if (sRecoverFromFolderName.Length > 0)
            {
                currentDir = rootDir + sRecoverFromFolderName + "\\";
                MoveFilesByName(currentDir, rootDir, faxID, false);
            }
            else
            {
                currentDir = rootDir + "Failed\\";
                MoveFilesByName(currentDir, rootDir, faxID, false);

                currentDir = rootDir + "Sent\\";
                MoveFilesByName(currentDir, rootDir, faxID, false);
            }
        }
        public static void RemoveFaxJobFiles(string faxID, string rootPath, string sRemoveToFolderName, bool removePdf)
        {
            // There are other files in board directory that are for other faxes.
            string rootDir = MakeDirPath(rootPath);
            string failedDir = rootDir + sRemoveToFolderName + "\\";

            // The same routine moves or deletes files; which one it does depends on each file's
            // extension and on removePdf.
            MoveFilesByName(rootDir, failedDir, faxID, removePdf);    // can use same function for moving and deleting
        }

        private static void MoveFile(string srcFile, string destFile)
        {
            // The srcFile does not exist has been checked on the FileWatcher OnFileCreate
            if (srcFile != destFile)    // only if not the same
            {
                #region Fix handles leak
                // Fix file (board) handles leak. We won't be needing the handle. The src deleted,
                // and the dest is what was originally being used for the front-end uploader.
                // Allows for the file to be deleted on the next fax upload.
                if (File.Exists(srcFile))
                {
                    // File.Move will not overwrite an existing file, so the target is deleted
                    // first; File.Delete does not complain when the file is missing.
                    File.Delete(destFile);
                    File.Move(srcFile, destFile);
                }
                #endregion Fix handles leak
            }
        }

        // Find the currently latest file based on the prefix.
        public static int GetFileMaxIndex(string fileFolder, string filePrefix, int maxFileSize)
        {
            int nMaximumIndex = 0;
            int nIndex;
            int nPosStart;
            FileInfo fileMax = null;

            DirectoryInfo theDir = new DirectoryInfo(fileFolder);
            // Each file matching the prefix must be prefix + integer + extension; any other
            // matching file makes int.Parse throw.
            FileInfo[] arrFile = theDir.GetFiles(filePrefix + "*");

            foreach (FileInfo fileInfo in arrFile)
            {
                nPosStart = filePrefix.Length;
                nIndex = int.Parse(fileInfo.Name.Substring(nPosStart, fileInfo.Name.LastIndexOf('.') - nPosStart));
                // Uses >=, so when two indexes tie, the file found later becomes fileMax.
                if (nIndex >= nMaximumIndex)
                {
                    nMaximumIndex = nIndex;
                    fileMax = fileInfo;
                }
            }
            //
            // If the file that with the maximum index exceeded the predetermined size
            // then return the next index for new file.
            // Else, continue to use this file
            //
            if (fileMax != null && fileMax.Length > maxFileSize)
                ++nMaximumIndex;
     
            arrFile = null;
            theDir = null;
            return nMaximumIndex;
        }

        /// <summary>
        /// The file is only opened and closed again to prove it can be read within the timeout; no
        /// stream is handed back.
        /// </summary>
        public static bool IsSharedFileReady(string fileFullPath, int timeoutMillis)
        {
            bool bFlag = false;
            using (FileStream fsRead = FaxUtils.WaitForSharedFileRead(fileFullPath, timeoutMillis))
            {
                if (fsRead != null)
                {
                    fsRead.Close();
                    bFlag = true;
                }
            }
            return bFlag;
        }

        public static FileStream WaitForSharedFileRead(string fileFullPath)
        {
            return WaitForSharedFile(fileFullPath, FileMode.Open, FileAccess.Read, timeoutMillis: timeoutDefault);
        }

        public static FileStream WaitForSharedFileRead(string fileFullPath, int timeoutMillis)
        {
            return WaitForSharedFile(fileFullPath, FileMode.Open, FileAccess.Read, timeoutMillis);
        }

        public static FileStream WaitForSharedFileWrite(string fileFullPath, int timeoutMillis)
        {
            // Truncate empties the file as soon as it opens, so a failed write afterwards leaves
            // an empty file, not the old contents.
            return WaitForSharedFile(fileFullPath, FileMode.Truncate, FileAccess.Write, timeoutMillis);
        }

        public static FileStream WaitForSharedFile(string fileFullPath, FileMode fileMode, FileAccess fileAccess, int timeoutMillis)
        {
            FileStream fs = null;
            // Every failed attempt sleeps 500 ms, so 10000 ms gives at most 20 attempts. A timeout
            // under 1000 ms still gets one attempt, and it fails without a retry.
            int nTimeout = timeoutMillis / sleepDefault;
            do
            {
                try
                {
                    //NOTE: mode will be ignored when accessing a file other than a hard disk file
                    // in a case such as network ??
                    fs = new FileStream(fileFullPath, fileMode, fileAccess);
                }
                catch
                {
                    fs = null;
                    Thread.Sleep(sleepDefault);
                }
                if (fs != null)
                {
                    break;
                }
            } while (--nTimeout > 0);
            // Null means the timeout ran out; callers must check for null instead of catching an
            // exception.
            return fs;
        }

        public static void VerifySharedFile(string sFile)
        {
            if (!File.Exists(sFile))
            {
                throw FaxErrors.NewErr(FaxErrors.DocPrepare, "Missing document: " + sFile);
            }
            // A file that exists but stays locked for 10 s gets the same "Missing document" error.
            if (!FaxUtils.IsSharedFileReady(sFile, FaxUtils.timeoutDefault))
            {
                throw FaxErrors.NewErr(FaxErrors.DocPrepare, "Missing document: " + sFile);
            }
        }

        public static void DumpCore(string source, Exception e)
        {
            try
            {
                // The named mutex keeps writes to the dump file from several processes or threads
                // from interleaving. A new Mutex object is created on every call and is never
                // disposed.
                using (MutexCS mtxLock = new MutexCS(new Mutex(false, "GalraNo.Faxing.DumpCode.Mutex")))
                {
                    StreamWriter sw = new StreamWriter(@"C:\NgFaxMachineDump.log", true);
                    sw.WriteLine("Incident Time: {0}", DateTime.Now);
                    sw.WriteLine("{0}: {1}", source, e.ToString());
                    sw.Close();
                }
            }
            catch
            {
                // If the dump file cannot be written, the trace output is the only record of the
                // failure.
                Trace.WriteLine("DumpCore - " + e.ToString());
            }
        }
    }
}
