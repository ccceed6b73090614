using System;
using System.Reflection;
using System.ServiceProcess;

namespace GlobalScreensaverService
{
    /// <summary>
    /// Stand-in for the Service Control Manager's session change notifications, which mono-service
    /// does not send. It runs a service assembly as mono-service does, then hands each line
    /// "&lt;SessionChangeReason&gt; &lt;session id&gt;" of its input to the service's OnSessionChange.
    /// </summary>
    public class SessionHost
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The service that the assembly's Main handed to ServiceBase.Run.
        /// </summary>
        public ServiceBase Service { get; private set; }

        public static void Main(string[] args)
        {
            var host = new SessionHost(args[0]);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2)
                {
                    host.SessionChange((SessionChangeReason)Enum.Parse(typeof(SessionChangeReason), words[0]),
                        int.Parse(words[1]));
                }
            }
            host.Stop();
        }

        /// <summary>
        /// Executes the assembly's Main with ServiceBase.Run's hook set, as mono-service does.
        /// </summary>
        public SessionHost(string assemblyPath)
        {
            var hook = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
            hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, this, "Run"));
            try
            {
                Assembly.LoadFrom(assemblyPath).EntryPoint.Invoke(null, null);
            }
            finally
            {
                hook.SetValue(null, null);
            }
        }

        public void Run(ServiceBase[] services)
        {
            Service = services[0];
        }

        public void Start()
        {
            Call("OnStart", new object[] { new string[0] });
        }

        /// <summary>
        /// Hands the change to OnSessionChange, as Windows does when CanHandleSessionChangeEvent is set.
        /// </summary>
        public void SessionChange(SessionChangeReason reason, int sessionId)
        {
            if (Service.CanHandleSessionChangeEvent)
            {
                var description = Activator.CreateInstance(typeof(SessionChangeDescription), Hidden, null,
                    new object[] { reason, sessionId }, null);
                Call("OnSessionChange", new[] { description });
            }
        }

        public void Stop()
        {
            Call("OnStop", new object[0]);
        }

        private void Call(string method, object[] arguments)
        {
            try
            {
                typeof(ServiceBase).GetMethod(method, Hidden).Invoke(Service, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
