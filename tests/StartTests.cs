/*
 * Checks what OnStart logs and decides while reading netpres.ini, windir and the installed
 * screensaver. It expects an informational entry for each value taken, and warnings for a missing
 * file or missing values together with their defaults. When a prerequisite is absent, it expects
 * an error entry followed by a failed start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GlobalScreensaverService
{
    public class StartTests
    {
        [Fact]
        public void StartTakesNetpresIniValuesButNotUseRdPath()
        {
            // The section header and the useRD_Path key are expected to be ignored, so only the
            // exact key names appear in the log.
            using (var run = new ServiceRun("[Settings]", "RD_LockedScreenSaverTimeOut=5", "useRD_Path=/elsewhere",
                "RD_Path=/cache", "RD_PathCleanup=0"))
            {
                run.Host.Start();

                Assert.Equal(new[]
                {
                    "Netpres.ini found at: " + Path.Combine(run.Folder, "netpres.ini"),
                    "RD_LockedScreenSaverTimeOut=5", "RD_Path=/cache", "RD_PathCleanup=0"
                }, run.Messages(EventLogEntryType.Information));
                // All three keys are present, so no default is announced.
                Assert.Empty(run.Messages(EventLogEntryType.Warning));
            }
        }

        [Fact]
        public void StartWithoutNetpresIniWarnsAndUsesDefaults()
        {
            using (var run = new ServiceRun())
            {
                run.Host.Start();

                Assert.Equal(new[] { Path.Combine(run.Folder, "netpres.ini") + " not found." },
                    run.Messages(EventLogEntryType.Warning));
            }
        }

        [Fact]
        public void StartWithMissingKeysOrZeroTimeoutWarnsAndUsesDefaults()
        {
            using (var run = new ServiceRun("RD_LockedScreenSaverTimeOut=0"))
            {
                run.Host.Start();

                // A timeout of 0 is reported like a missing key, and the warnings come in the
                // order timeout, path, cleanup.
                Assert.Equal(new[]
                {
                    "No value found for RD_LockedScreenSaverTimeOut. Default (60000) will be used.",
                    "No value found for RD_Path. Default (C:\\Program Files (x86)\\Cylerio\\gss) will be used.",
                    "No value found for RD_PathCleanup. Default (1) will be used."
                }, run.Messages(EventLogEntryType.Warning));
            }
        }

        [Theory]
        [InlineData(true, "Unable to determine windir")]
        [InlineData(false, "Screensaver not installed.")]
        public void StartWithoutWindirOrScreensaverLogsErrorAndFails(bool windirMissing, string error)
        {
            using (var run = new ServiceRun("RD_LockedScreenSaverTimeOut=5"))
            {
                if (windirMissing)
                {
                    Environment.SetEnvironmentVariable("windir", null);
                }
                else
                {
                    // The relative name resolves against the run's folder, which is the working
                    // directory, so this removes the copy ServiceRun made.
                    File.Delete("C:\\Windows\\Cylerio.scr");
                }

                // SessionHost unwraps the reflection exception, so the service's own exception
                // type reaches this assert.
                Assert.Throws<ApplicationException>(() => run.Host.Start());
                // Requires exactly one error entry, whose text may continue past the expected
                // start.
                Assert.StartsWith(error, Assert.Single(run.Messages(EventLogEntryType.Error)));
            }
        }
    }
}
