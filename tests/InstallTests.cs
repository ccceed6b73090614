using System.Collections;
using System.Diagnostics;
using Xunit;

namespace GlobalScreensaverService
{
    public class InstallTests
    {
        [Fact]
        public void InstallCreatesEventSource()
        {
            // Mono's installers register no service, so this runs what ProjectInstaller adds.
            using (new ServiceRun())
            {
                new ProjectInstaller().Install(new Hashtable());

                Assert.True(EventLog.SourceExists("NP Gss"));
            }
        }
    }
}
