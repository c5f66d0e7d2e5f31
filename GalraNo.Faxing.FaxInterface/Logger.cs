/*
 * Sends service messages at four levels to two places: the LogFile singleton and Trace. Each level
 * method appends the formatted message to the log file, where LogFile adds a timestamp and level.
 * It then writes a Formatter version that also names the calling method to Trace. The two
 * Formatter overloads are also used by NgDiags, which strips their header before logging.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
    public class Logger
    {
        public Logger()
        {
        }

        /// <summary>
        /// Writes string passed as first parameter to debug output
        /// and to LogFile
        /// </summary>
        public static void Error(System.Reflection.MethodBase mb, string msg, params object[] args)
        {
            // The log file line has no method name; only the Trace line gets it from Formatter. A
            // bad format string throws here, before the Trace line is written.
            LogFile.Instance().AddLine(LogInfo.ERR, msg, args);

            Trace.WriteLine(Formatter(mb, LogInfo.ERR, msg, args));
        }

        public static void Internal(System.Reflection.MethodBase mb, string msg, params object[] args)
        {
            LogFile.Instance().AddLine(LogInfo.INT, msg, args);

            Trace.WriteLine(Formatter(mb, LogInfo.INT, msg, args));
        }      

        public static void Log(System.Reflection.MethodBase mb, string msg, params object[] args)
        {
            LogFile.Instance().AddLine(LogInfo.LOG, msg, args);

            Trace.WriteLine(Formatter(mb, LogInfo.LOG, msg, args));
        }

        public static void Key(System.Reflection.MethodBase mb, string msg, params object[] args)
        {
            LogFile.Instance().AddLine(LogInfo.KEY, msg, args);

            Trace.WriteLine(Formatter(mb, LogInfo.KEY, msg, args));
        }

        public static string Formatter(System.Reflection.MethodBase mb, LogInfo info, string msg, params object[] args)
        {
            try
            {
                // Only DBG carries the process and thread ids. Example: LOG for A.B.Run with "x
                // {0}" and 5 gives "<FaxSvc> *LOG*  A.B.Run =>>: x 5", with two spaces where the
                // empty id goes.
                string var = string.Format("<FaxSvc> *{0}* {1} {2} =>>: ", info, (info == LogInfo.DBG ? NgDiags.PID() : string.Empty), NgDiags.FullMethodName(mb));
                
                var += string.Format(msg, args);

                return var;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("###### Exception : ###### " + ex.ToString());
                Trace.WriteLine("###### Source : ###### " + ex.Source);
                Trace.WriteLine("###### Message : ###### " + ex.Message);
                Trace.WriteLine("###### Fmt : ###### " + msg);

                foreach (object item in args)
                {
                    // A null item is written as empty, so the original exception is still rethrown.
                    Trace.WriteLine("###### item : ###### " + item);
                }

                Trace.WriteLine("StackTrace : " + ex.StackTrace);
                throw;
            }

        }

        public static string Formatter(System.Reflection.MethodBase mb, Exception ex)
        {
            try
            {
                // Always tagged DBG, so NgDiags.Debug finds its "*DBG* " marker and can strip the
                // header.
                string var = string.Format("<FaxSvc> *DBG* {0} {1} =>>: ", NgDiags.PID(), NgDiags.FullMethodName(mb));

                var += ex.ToString();

                return var;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                throw;
            }
        }
    }
}
