using System;
using System.Timers;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Raises OnAlarmTimeEvent on timer ticks at or after AlarmTime on any day later than the date
    /// of LastDayChangeTimestamp; the timer and state are shared by the whole process.
    /// </summary>
    public static class AlarmTimeCheck
    {
        public const string NeverRanDate = "1980-01-01 12:00:00";
        public static TimeSpan m_alarmTime = new TimeSpan();

        /// <summary>
        /// Ticks every 60 000 ms; OnTimedEvent drops this to 1000 ms when the alarm time is near.
        /// </summary>
        private static Timer m_dateChangedTimer = new Timer(1 * 60 * 1000);
        private static DateTime m_lastDayChangeTimestamp = DateTime.Parse(NeverRanDate);
        private static ElapsedEventHandler m_EventHandler = new ElapsedEventHandler(OnTimedEvent);

        public static event EventHandler<EventArgs> OnAlarmTimeEvent;
        

        public static DateTime LastDayChangeTimestamp
        {
            get { return m_lastDayChangeTimestamp; }
            set { m_lastDayChangeTimestamp = value; }
        }
        public static TimeSpan AlarmTime
        {
            get { return m_alarmTime; }
            set { m_alarmTime = value; }
        }

        public static void StartChecking()
        {
            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Enter scope.");
            // Example with AlarmTime 06:00: starting at 03:00 records yesterday, so the event
            // fires at 06:00 today; starting at 09:00 records today, so the first event comes
            // tomorrow at 06:00.
            if (DateTime.Now.TimeOfDay < m_alarmTime)
            {
                //If current time is before alarmTime set previous day
                //This pathway for services started after midnight but before alarmtime
                m_lastDayChangeTimestamp = DateTime.Now.Subtract(new TimeSpan(1,0,0,0));
            }
            else
            {
                //If current time is after alarmTime set current day
                //This pathway for services started before midnight and after alarmtime
                //Or services started after midnight and after alarmtime
                m_lastDayChangeTimestamp = DateTime.Now;
            }
            // Each call adds the handler again, so calling this twice without StopChecking runs
            // the check twice per tick.
            m_dateChangedTimer.Elapsed += m_EventHandler;
            m_dateChangedTimer.Enabled = true;
            m_dateChangedTimer.AutoReset = true;
            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Leave scope.");

        }

        public static void StopChecking()
        {
            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Enter scope.");
            m_dateChangedTimer.Enabled = false;
            m_dateChangedTimer.Elapsed -= m_EventHandler;
            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Leave scope.");

        }

        /// <summary>
        /// raises OnAlarmTimeEvent once the alarm time of a new day has been reached
        /// and shortens the check interval when the alarm time is near
        /// </summary>
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // This class changes LastDayChangeTimestamp only in StartChecking and through its
            // setter; until it holds today's date, every tick at or after AlarmTime raises the
            // event again.
            if (m_lastDayChangeTimestamp.Date.CompareTo(DateTime.Now.Date) < 0)
            {
                if (DateTime.Now.TimeOfDay >= m_alarmTime)
                {
                    // now should be past the alarm time - assumming a call was missed, so lets do it
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "Alarm time detected");
                    try
                    {
                        if (OnAlarmTimeEvent != null)
                        {
                            NgDiags.Debug(MethodBase.GetCurrentMethod(), "Raising OnAlarmTimeEvent");
                            OnAlarmTimeEvent(source, e);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Handler exceptions are logged here so they never reach the timer, and
                        // later ticks still run.
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Exception: " + ex.Message);
                    }
                }
            }
            // check every minute, or every second when the alarm time is close.
            if (DateTime.Now.TimeOfDay > m_alarmTime || new TimeSpan(m_alarmTime.Ticks - DateTime.Now.TimeOfDay.Ticks).Minutes > 1)
            {
                // Minutes is only the minutes part of the span: with the alarm 5 minutes ahead the
                // interval stays one minute, with it 1 minute 30 seconds ahead it becomes one
                // second.
                m_dateChangedTimer.Interval = 1 * 60 * 1000;
            }
            else
            {
                m_dateChangedTimer.Interval = 1000;
            }
        }


    }
}
