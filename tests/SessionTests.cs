/*
 * Exercises the service's response to session change events. Each test starts the service through
 * ServiceRun with a short relaunch timeout and a cache root inside the run's folder, then sends
 * events for session 0. It checks the screensaver's log lines, the cache folder and the event log.
 * ServiceRun.WaitFor returns silently at its deadline, so the asserts that follow it carry any
 * failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace GlobalScreensaverService
{
    public class SessionTests
    {
        private static ServiceRun StartedRun(string pathCleanup = "1")
        {
            // The cache root is relative to the run's folder, which is the working directory.
            var run = new ServiceRun("RD_LockedScreenSaverTimeOut=2", "RD_Path=cache", "RD_PathCleanup=" + pathCleanup);
            run.Host.Start();
            return run;
        }

        private static ServiceRun LockedRun(string pathCleanup = "1")
        {
            var run = StartedRun(pathCleanup);
            // Under Mono the first event of a new user fails at the folder's ACL, after making
            // the folder.
            run.Send(SessionChangeReason.SessionLogon);
            run.Send(SessionChangeReason.SessionLock);
            // Blocks until the first launch is logged, so each locked test begins with one running
            // screensaver.
            ServiceRun.WaitFor(() => run.Count("started") == 1, 5);
            return run;
        }

        [Fact]
        public void LockLaunchesScreensaverForSessionUserAndMakesCacheFolder()
        {
            using (var run = LockedRun())
            {
                // Session 0's user is root in the machine's domain. Indexing the first entry also
                // fails the test if nothing was launched.
                Assert.EndsWith(" started /u:root /d:" + Environment.MachineName, run.ScreensaverLines()[0]);
                Assert.True(Directory.Exists(run.PlayerCache));
            }
        }

        [Fact]
        public void ScreensaverThatExitsWhileLockedIsLaunchedAgainAfterTimeout()
        {
            using (var run = LockedRun())
            {
                var launched = Stopwatch.StartNew();
                // The stand-in runs five seconds; a poll within a second sees it gone, and the
                // timeout of two seconds launches it again.
                ServiceRun.WaitFor(() => run.Count("started") == 2, 15);
                // Trace: five seconds of running, plus up to one second until the poll, plus the
                // two-second timeout gives about 7 to 8 seconds. A time under 6.5 would mean a
                // relaunch that did not wait out the timeout.
                Assert.InRange(launched.Elapsed.TotalSeconds, 6.5, 10);
                Assert.Equal(new[] { "started", "exited", "started" }, run.ScreensaverEvents());
            }
        }

        [Fact]
        public void UnlockEndsScreensaverAndItStaysEnded()
        {
            using (var run = LockedRun())
            {
                run.Send(SessionChangeReason.SessionUnlock);

                ServiceRun.WaitFor(() => run.Count("ended") == 1, 5);
                // Longer than a poll and the timeout together.
                Thread.Sleep(4000);
                // Exactly these two events prove that no relaunch followed the unlock.
                Assert.Equal(new[] { "started", "ended" }, run.ScreensaverEvents());
            }
        }

        [Theory]
        [InlineData("1", false)]
        [InlineData("0", true)]
        public void LogoffEndsScreensaverAndDeletesCacheFolderOnlyWhenCleanupIsOne(string pathCleanup, bool kept)
        {
            using (var run = LockedRun(pathCleanup))
            {
                run.Send(SessionChangeReason.SessionLogoff);

                ServiceRun.WaitFor(() => run.Count("ended") == 1, 5);
                Assert.Equal(1, run.Count("ended"));
                // RD_PathCleanup=1 deletes the folder on logoff and 0 keeps it.
                Assert.Equal(kept, Directory.Exists(run.PlayerCache));
            }
        }

        [Fact]
        public void ConnectAndDisconnectEventsAreOnlyLogged()
        {
            using (var run = StartedRun())
            {
                run.Send(SessionChangeReason.ConsoleConnect);
                run.Send(SessionChangeReason.RemoteDisconnect);

                // Only entries containing " | " are compared, which leaves out the start-up
                // messages about netpres.ini.
                Assert.Equal(new[] { "ConsoleConnect | 0", "RemoteDisconnect | 0" },
                    Array.FindAll(run.Messages(EventLogEntryType.Information), message => message.Contains(" | ")));
                // Without a logon or lock, no cache folder is made.
                Assert.False(Directory.Exists(Path.Combine(run.Folder, "cache")));
            }
        }
    }
}
