/*
 * Registers the Windows event-log source when the application starts. It also provides static
 * helpers that write entries under that source, all with one event id, at Information, Warning or
 * Error level.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;

namespace ProxyService
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Runs once when the application starts, before any request is processed.
            Logger.createEventLog();
        }
    }

    public static class Logger
    {
        private static readonly string EVENT_SOURCE = "RIA Proxy Service";
        private static readonly string EVENT_LOG = "Galvato Briveto RIA Proxy Service";
        private static readonly int EVENT_ID = 234;

        public static void Information(string value)
        {
            System.Diagnostics.EventLog.WriteEntry(
                EVENT_SOURCE, value, System.Diagnostics.EventLogEntryType.Information, EVENT_ID);
        }

        public static void Error(string value)
        {
            System.Diagnostics.EventLog.WriteEntry(
                EVENT_SOURCE, value, System.Diagnostics.EventLogEntryType.Error, EVENT_ID);
        }

        public static void Error(object[] values)
        {
            var sb = new System.Text.StringBuilder();

            // Each value is followed by a blank line, so the values show as separate paragraphs
            // within one event.
            foreach (string value in values)
            {
                sb.Append(value);
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
            }

            System.Diagnostics.EventLog.WriteEntry(EVENT_SOURCE, sb.ToString(),
                System.Diagnostics.EventLogEntryType.Error, EVENT_ID);
        }

        public static void Warn(string value)
        {
            System.Diagnostics.EventLog.WriteEntry(
                EVENT_SOURCE, value, System.Diagnostics.EventLogEntryType.Warning, EVENT_ID);
        }

        public static void Fatal(string value)
        {
            // Fatal writes at Error level, the same as Error.
            System.Diagnostics.EventLog.WriteEntry(
                EVENT_SOURCE, value, System.Diagnostics.EventLogEntryType.Error, EVENT_ID);
        }

        public static void createEventLog()
        {
            // Creating an event source needs administrative rights; it is skipped when the source
            // already exists.
            if (!System.Diagnostics.EventLog.SourceExists(EVENT_SOURCE))
            {
                System.Diagnostics.EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG);
            }
        }
    }
}
