/*
 * Writes each message to the console and, unless consoleOnly is set, also to the Windows event log
 * under the SSLGateNet source, as an Error by default.
 */
using System;
using System.Diagnostics;

namespace SSLGateNet
{
    public static class Utils
    {
        private const string EventLogName = "SSLGateNet";

        public static void WriteToEventLog(string message, EventLogEntryType type = EventLogEntryType.Error, bool consoleOnly = false)
        {
            Console.WriteLine(message);
            if (!consoleOnly)
            {
                EventLog.WriteEntry(EventLogName, message, type);
            }
        }
    }
}
