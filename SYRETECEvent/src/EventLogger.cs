/*
 * Writes a message to the Application event log under the JalvoLio source, creating that source
 * when it is missing. Any exception is swallowed, so callers never see a logging failure.
 */
namespace Syretec
{
    using System;
    using System.Diagnostics;

    public static class EventLogger
    {
        private static readonly string source = "JalvoLio";
        private static readonly string logName = "Application";

        public static void LogEvent(string message, EventLogEntryType entryType)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, logName);
                EventLog.WriteEntry(source, message, entryType);
            }
            catch (Exception)
            {
                // doing nothing about it.
            }
        }
    }
}
