/*
 * Writes the service's trace log to one fixed file and rotates it by size: when the live file
 * grows past the configured limit, it is renamed to the next free number and an empty file takes
 * its place. Every write opens and closes the file under a lock on the single LogFile instance and
 * prefixes each line with a timestamp and level. NgDiags builds debug text with Logger.Formatter
 * and echoes it to Trace, then drops the text up to the level marker and appends the rest through
 * the same LogFile. AppSettingsWrappers reads boolean flags from the appSettings section. Failures
 * while logging go to FaxUtils.DumpCore instead of the caller.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
    #region LogFile
    /// <summary>
    /// Summary description for LogFile.
    /// </summary>
    public class LogFile : IDisposable
    {
        /// <summary>
        /// A lazy singleton whose null check is locked, like CoverPageOverrideDB.Instance.
        /// </summary>
        private static LogFile _logFile = null;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Assigned only in the constructor, so the live log keeps its number-0000 name for the
        /// whole run while archives take 0001 and up. The folder string is used as is, so it must
        /// end with a separator.
        /// </summary>
        private string _logFileName;
        /// <summary>
        /// Used both to build the live name and to recognise numbered archives in ArchiveLogFile.
        /// </summary>
        private static string prefix = "NgFaxMachine-Trace-";
        private LogLevel m_logLevel;

        private LogFile()
        {
            // Both settings are read once, when Instance first builds the object; later changes to
            // ServerParams are not picked up.
            m_logLevel = ServerParams.LogLevel;
            _logFileName = String.Format("{0}{1}{2:0000}.log", WorkingFolders.FaxLogFolder, prefix, 0);
        }

        public string Filename { get { return _logFileName; } }

        public static LogFile Instance()
        {
            lock (_instanceLock)
            {
                if (_logFile == null)
                {
                    _logFile = new LogFile();
                }
                return _logFile;
            }
        }

        /// <summary>
        /// Archives any existing log, starts an empty file and writes the session header. The
        /// header is written after the lock is released because AddLines takes the lock itself.
        /// </summary>
        public void BeginNewLoggingSession()
        {
            try
            {
                lock (this)
                {
                    ArchiveLogFile(_logFileName);
                    // Opening with append set to false creates the file or empties it. Closing it
                    // right away frees the file for the append opens that follow.
                    StreamWriter logfile = new StreamWriter(_logFileName, false);
                    logfile.Close();
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "BeginNewLoggingSession  Logfile={0}", _logFileName);
                }
                BuildHeader();
            }
            catch (Exception ex)
            {
                // Errors are not rethrown; DumpCore appends them to a separate dump file under a
                // named mutex.
                FaxUtils.DumpCore("Log file failure", ex);
            }
        }

        /// <summary>
        /// Reached from AddLine and AddLines when the size limit is passed. The AddLine calls
        /// inside the lock re-enter the same monitor on the same thread, and they find a new empty
        /// file, so they do not rotate again.
        /// </summary>
        public void StartNewLogFile()
        {
            try
            {
                lock (this)
                {
                    ArchiveLogFile(_logFileName);
                    StreamWriter logfile = new StreamWriter(_logFileName, false);
                    logfile.Close();
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "New Log, Logfile={0}", _logFileName);

                    AddLine(LogInfo.LOG, "GalraNo Faxing Service v" + AppParams.BuildInfo.FileVersion);
                    AddLine(LogInfo.LOG, "Service running from directory [" + AppParams.AppDir + "]");
                }
            }
            catch (Exception ex)
            {
                FaxUtils.DumpCore("Log file failure", ex);
            }
        }

        public void AddLine(LogInfo info, string line)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(_logFileName);
                // LogFileSize is counted in thousands of bytes; 500 means a rotation above 500000
                // bytes. A missing file is not rotated; the append below creates it.
                if (fileInfo.Exists && fileInfo.Length > ServerParams.LogFileSize * 1000)
                {
                    // The size check happens before the lock is taken.
                    StartNewLogFile();
                }
                fileInfo = null;
                lock (this)
                {
                    StreamWriter logfile = new StreamWriter(_logFileName, true);
                    try
                    {
                        logfile.WriteLine(LinePrefix(info) + line);
                    }
                    finally
                    {
                        logfile.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                FaxUtils.DumpCore("Log file failure", ex);
            }
        }

        /// <summary>
        /// string.Format runs before AddLine's try block, so a bad format string throws to the
        /// caller. Literal braces in a message with no args still have to be written as {{ and }}.
        /// </summary>
        public void AddLine(LogInfo info, string format, params object[] args)
        {
            AddLine(info, string.Format(format, args));
        }

        /// <summary>
        /// The file is opened once for all the lines under one lock, so another thread's lines
        /// cannot fall between them; each line still gets its own timestamp.
        /// </summary>
        public void AddLines(LogInfo info, string[] saryLines)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(_logFileName);
                if (fileInfo.Exists && fileInfo.Length > ServerParams.LogFileSize * 1000)
                {
                    StartNewLogFile();
                }
                fileInfo = null;
                lock (this)
                {
                    StreamWriter logfile = new StreamWriter(_logFileName, true);
                    try
                    {
                        foreach (string line in saryLines)
                        {
                            logfile.WriteLine(LinePrefix(info) + line);
                        }
                    }
                    finally
                    {
                        logfile.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                FaxUtils.DumpCore("Log file failure", ex);
            }
        }

        /// <summary>
        /// A missing log is created together with its folder, so the first read returns an empty
        /// string instead of failing; any other error also returns an empty string.
        /// </summary>
        public string ReadLog()
        {
            string s = string.Empty;
            try
            {
                if (!File.Exists(_logFileName))
                {
                    FaxUtils.CreateMissingDir(Path.GetDirectoryName(_logFileName));
                    FileStream f = File.Create(_logFileName);
                    if (f != null)
                    {
                        f.Dispose();
                    }
                }
                using (StreamReader fileStream = new StreamReader(_logFileName))
                {
                    s = fileStream.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                FaxUtils.DumpCore("Log file failure", ex);
            }
            return s;
        }

        public static void ArchiveLogFile(string logFile)
        {
            if (File.Exists(logFile))
            {
                string filePath = FaxUtils.MakeDirPath(Path.GetDirectoryName(logFile));

                int nCount = 0;
                // Only files named prefix + number count; any other file in the log folder is
                // skipped.
                foreach (string sFile in Directory.GetFiles(filePath))
                {
                    // Calculate the max number for the new log file name
                    string sNameWithoutExtension = Path.GetFileNameWithoutExtension(sFile);
                    int nNumber;
                    if (sNameWithoutExtension.StartsWith(prefix) &&
                        int.TryParse(sNameWithoutExtension.Substring(prefix.Length), out nNumber))
                    {
                        nCount = Math.Max(nCount, nNumber);
                    }
                }

                // Example: if the folder holds -0000.log (the live file, which parses as 0) and
                // -0003.log, nCount is 3 and the log moves to -0004.log; with no archives it moves
                // to -0001.log.
                nCount = nCount + 1; // issue with rollover on 4 positions
                string newLogFilename = String.Format("{0}{1}{2:0000}.log", filePath, prefix, nCount); 
                File.Move(logFile, newLogFilename);
            }
        }


        private void BuildHeader()
        {
            ArrayList alist = new ArrayList();

            alist.Add("******************* NEW SERVICE INSTANCE " + DateTime.Now + "*******************");
            alist.Add("GalraNo Faxing Service v" + AppParams.BuildInfo.FileVersion);
            alist.Add("Service running from directory [" + AppParams.AppDir + "]");

            AddLines(LogInfo.LOG, (string[])alist.ToArray(typeof(string)));
        }

        /// <summary>
        /// For LogInfo.LOG this gives the invariant timestamp, to milliseconds, followed by " *LOG*
        /// ", with two trailing spaces before the text.
        /// </summary>
        private string LinePrefix(LogInfo info)
        {
            return String.Format("{1} *{0}*  ", info, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.DateTimeFormatInfo.InvariantInfo));
        }

        public void Dispose()
        {
        }
    }
    #endregion Logfile

    #region Diags
    public class NgDiags
    {
        /// <summary>
        /// Returns the name of the method prefixed by the full name of its type
        /// </summary>
        /// <param name="mb"></param>
        public static string FullMethodName(System.Reflection.MethodBase mb)
        {
            // Constructor names such as ".ctor" already start with a dot, so none is added. A
            // method Run on type A.B gives "A.B.Run", and a constructor gives "A.B.ctor".
            return (mb.ReflectedType.FullName +
                (mb.Name.StartsWith(".")? string.Empty : ".") +
                mb.Name);
        }

        /// <summary>
        /// Writes string passed as first parameter to logfile
        /// prefixed by name of calling method with Scope Entry indicator
        /// </summary>
        /// <param name="mb"></param>
        public static void EnterScope(System.Reflection.MethodBase mb)
        {
            string strMsg = Logger.Formatter(mb, LogInfo.DBG, "Enter scope");

            Trace.WriteLine(strMsg);

            // Formatter returns "<FaxSvc> *DBG* <pid:tid>  Name =>>: Enter scope". Skipping past
            // "*DBG* " (6 characters) leaves "<pid:tid>  Name =>>: Enter scope", and LinePrefix
            // then adds the timestamp and level once.
            int nIndexInfoPart = strMsg.IndexOf("*DBG* ");
            if (nIndexInfoPart != -1)
            {
                strMsg = strMsg.Substring(nIndexInfoPart + 6);
            }

            LogFile.Instance().AddLine(LogInfo.DBG, strMsg);
        }   
        
        public static string PID()
        {
            // Example: process 1234, managed thread 7 gives "<1234:7> ", with a trailing space.
            return "<" + Process.GetCurrentProcess().Id.ToString() + ":" + Thread.CurrentThread.ManagedThreadId.ToString() + "> ";
        }

        /// <summary>
        /// Writes string passed as first parameter to logfile
        /// prefixed by name of calling method with Scope Leave indicator
        /// </summary>
        /// <param name="mb"></param>
        public static void LeaveScope(System.Reflection.MethodBase mb)
        {
            string strMsg = Logger.Formatter(mb, LogInfo.DBG, "Leave scope");

            Trace.WriteLine(strMsg);

            int nIndexInfoPart = strMsg.IndexOf("*DBG* ");
            if (nIndexInfoPart != -1)
            {
                strMsg = strMsg.Substring(nIndexInfoPart + 6);
            }
            LogFile.Instance().AddLine(LogInfo.DBG, strMsg);
        }

        /// <summary>
        /// Writes string passed as first parameter to logfile
        /// prefixed by name of calling method
        /// </summary>
        /// <param name="mb"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public static void Debug(System.Reflection.MethodBase mb, string msg, params object[] args)
        {
            // Formatter rethrows on a bad format string, so this Debug overload can throw even
            // though LogFile never does.
            string strMsg = Logger.Formatter(mb, LogInfo.DBG, msg, args);

            Trace.WriteLine(strMsg);

            int nIndexInfoPart = strMsg.IndexOf("*DBG* ");
            if (nIndexInfoPart != -1)
            {
                strMsg = strMsg.Substring(nIndexInfoPart + 6);
            }

            LogFile.Instance().AddLine(LogInfo.DBG, strMsg);
        }

        public static void Debug(System.Reflection.MethodBase mb, Exception ex)
        {
            string strMsg = Logger.Formatter(mb, ex);

            Trace.WriteLine(strMsg);

            int nIndexInfoPart = strMsg.IndexOf("*DBG* ");
            if (nIndexInfoPart != -1)
            {
                strMsg = strMsg.Substring(nIndexInfoPart + 6);
            }

            LogFile.Instance().AddLine(LogInfo.DBG, strMsg);
        }
    }
    #endregion Diags-debug

    #region AppSettings wrappers
    public sealed class AppSettingsWrappers
    {
        private AppSettingsWrappers()
        {
        }

        /// <summary>
        /// Returns false when the key is absent or empty or when InvalidOperationException is
        /// thrown. A value that bool.Parse rejects (anything but true or false, in any letter case)
        /// throws a FormatException, which is not caught here. The config path is AppDir and
        /// AppConfigName joined without a separator.
        /// </summary>
        public static bool Key(string param)
        {
            bool br = false;
            try
            {
                    AppConfigFile cfgFile = new AppConfigFile(AppParams.AppDir + ServerParams.AppConfigName, "appSettings");
                    if (cfgFile != null)
                    {
                        string s = cfgFile[param];
                        if (!string.IsNullOrEmpty(s))
                        {
                            br = bool.Parse(s);
                        }
                    }
            }
            catch (InvalidOperationException)
            {
                // I know, I don't like this but if it fails then the application should behave the normal way.
            }
            return br;
        }
    }
    #endregion AppSettings wrappers
}
