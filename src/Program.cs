/*
 * Hosts a single Gss instance as a Windows service in this process.
 */
using System.ServiceProcess;

namespace GlobalScreensaverService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new Gss() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
