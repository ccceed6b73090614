using System.ServiceProcess;
using System.Timers;

namespace GlobalScreensaverService
{
    /// <summary>
    /// What Gss keeps for one Windows session: its user, cache folder, timers and screensaver.
    /// </summary>
    public class SessionObject
    {
        public int SessionId { get; set; }
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string PlayerCache { get; set; }
        public Timer TimeoutTimer { get; set; }
        public Timer PollingTimer { get; set; }
        public SessionChangeDescription ChangeDescription { get; set; }

        /// <summary>
        /// The screensaver launched in this session; its hProcess stays zero until the first launch.
        /// </summary>
        public InjectProcess.PROCESS_INFORMATION ProcessInformation { get; set; }
    }
}
