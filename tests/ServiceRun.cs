using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

// Each run sets the process's working directory and environment, so runs take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlobalScreensaverService
{
    /// <summary>
    /// One run of the service in a folder of its own, which is windir, the working directory with
    /// the screensaver stand-in, and the event log.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        public const int SessionId = 0;

        public ServiceRun(params string[] netpresLines)
        {
            Folder = Path.Combine(Path.GetTempPath(), "gss-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            if (netpresLines.Length > 0)
            {
                File.WriteAllLines(Path.Combine(Folder, "netpres.ini"), netpresLines);
            }
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cylerio.scr"),
                Path.Combine(Folder, "C:\\Windows\\Cylerio.scr"));
            Environment.CurrentDirectory = Folder;
            Environment.SetEnvironmentVariable("windir", Folder);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
            Host = new SessionHost(typeof(Gss).Assembly.Location);
        }

        public string Folder { get; private set; }
        public SessionHost Host { get; private set; }

        /// <summary>
        /// The cache folder of session 0's user, root, in this machine's domain.
        /// </summary>
        public string PlayerCache
        {
            get { return Path.Combine(Folder, "cache", Environment.MachineName.Replace('.', '_') + "_root"); }
        }

        public void Send(SessionChangeReason reason)
        {
            Host.SessionChange(reason, SessionId);
        }

        public string[] Messages(EventLogEntryType type)
        {
            var log = new EventLog("Application");
            return log.Entries.Cast<EventLogEntry>()
                .Where(entry => entry.Source == "NP Gss" && entry.EntryType == type)
                .Select(entry => entry.Message).ToArray();
        }

        /// <summary>
        /// The lines that the screensaver stand-in wrote: "pid started args", "pid ended" or
        /// "pid exited".
        /// </summary>
        public string[] ScreensaverLines()
        {
            var path = Path.Combine(Folder, "screensaver.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// What became of each launch, in order: started, ended (killed) or exited.
        /// </summary>
        public string[] ScreensaverEvents()
        {
            return ScreensaverLines().Select(line => line.Split(' ')[1]).ToArray();
        }

        public int Count(string screensaverEvent)
        {
            return ScreensaverEvents().Count(e => e == screensaverEvent);
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // A logoff stops the session's timers, so they launch nothing into a later run.
            Send(SessionChangeReason.SessionLogoff);
            Host.Stop();
        }
    }
}
