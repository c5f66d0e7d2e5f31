using System;
using System.Diagnostics;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Summary description for WindowsEventLogging.
    /// </summary>
    public class WindowsEventLogging
    {
        static private string _eventSourceName = "GalraNo Faxing Service";
        static private string _eventLogName = "Faxing";
        static EventLog _logInstance;

        public WindowsEventLogging()
        {
        }

        static public EventLog GetEventLog()
        {
            // Runs on every call. SourceExists, DeleteEventSource and CreateEventSource need
            // administrative rights and throw without them.
            BindToEventSource();
            if (_logInstance == null)
            {
                _logInstance = new EventLog(_eventLogName, ".", _eventSourceName);

                try
                {
                    // 16384 KB is a 16 MB log cap.
                    _logInstance.MaximumKilobytes = 16384; // 1024 * 16
                    // Once the log is full, entries older than 15 days may be overwritten.
                    _logInstance.ModifyOverflowPolicy(OverflowAction.OverwriteOlder, 15);    // retention.
                }
                catch (NotSupportedException)
                {
                    // Mono's event logs have no size cap or retention policy.
                }
            }
            return _logInstance;
        }

        static private void BindToEventSource()
        {
            if (EventLog.SourceExists(_eventSourceName))   // change to event source name lookup
            {
                string oldName = EventLog.LogNameFromSourceName(_eventSourceName, ".");
                // A source registered to another log is removed and registered again under
                // "Faxing", so entries go to this service's log.
                if (oldName != _eventLogName)
                {
                    // Event source name did exist but for a different log file.
                    EventLog.DeleteEventSource(_eventSourceName);
                }
            }
            if (!EventLog.SourceExists(_eventSourceName))   // change to event source name lookup
            {
                EventLog.CreateEventSource(_eventSourceName, _eventLogName);
            }
        }

        static public void LogException(Exception ex)
        {
            GetEventLog().WriteEntry(ex.ToString(), EventLogEntryType.Error);
        }

        static public void LogInfo(string sMessage)
        {
            GetEventLog().WriteEntry(sMessage, EventLogEntryType.Information);
        }

        static public void LogWarning(string sMessage)
        {
            GetEventLog().WriteEntry(sMessage, EventLogEntryType.Warning);
        }
    } //end class	
}
