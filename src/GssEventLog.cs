using System.Diagnostics;

namespace GlobalScreensaverService
{
    /// <summary>
    /// Writes the service's entries to the Windows event log under the installer's service name.
    /// </summary>
    public static class GssEventLog
    {
        // The installer registers the service, and so this source, as "NP Gss"; Uninstall deletes
        // the source of that name.
        private const string Source = "NP Gss";
        private const string LogName = "Application";

        /// <summary>
        /// Creates the event source, unless the service's registration already made it.
        /// </summary>
        public static void Create()
        {
            if (!EventLog.SourceExists(Source))
            {
                EventLog.CreateEventSource(Source, LogName);
            }
        }

        public static void Write2WindowsEventLog(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(Source, message, type);
        }
    }
}
