/*
 * Writes a message to the Windows Application event log under a fixed source, registering the
 * source first when it is absent; any exception from registering or writing is swallowed, so
 * callers never see one.
 */
using System;
using System.Diagnostics;

namespace Syretec
{
    class EventLogger
    {
        private static readonly string source = "SYRETECFile";
        private static readonly string logName = "Application";

        public static void LogEvent(string message, EventLogEntryType entryType)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);
                }
                EventLog.WriteEntry(source, message, entryType);
            }
            catch (Exception)
            {

            }
        }
  
    }
}
