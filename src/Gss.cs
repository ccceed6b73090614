/*
 * Runs as a Windows service that starts a screensaver executable in a user's session on the
 * Winlogon desktop when that session locks, and stops it on unlock or logoff. InitializeApp runs
 * at service start and reads the timeout, the store folder and the cleanup flag from an ini file
 * under windir, falling back to defaults. OnSessionChange keeps one SessionObject per session id
 * in _sessionObjects, creating it, along with its per-user cache folder and two timers, on the
 * first event that is not a connect, disconnect or remote-control change. After a launch, a
 * one-second polling timer watches the process; if it has exited and the session was not unlocked,
 * the timeout timer relaunches it after _timeout milliseconds. Session handling and both timer
 * handlers all hold the lock on _sessionObjects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Timers;

namespace GlobalScreensaverService
{
    /// <summary>
    ///     Global Screensaver Service (aka Gss)
    ///     The service is running under the radar of the user, this means we can't launch processes into the user
    ///     interface directly.
    ///     Processes are therefore started inside the user's session on the Winlogon desktop (process injection).
    /// </summary>
    public class Gss : ServiceBase
    {
        /// <summary>
        /// Milliseconds, so 60 seconds; used when the ini file is absent or yields no timeout.
        /// </summary>
        private const int DefaultTimeout = 60000;
        /// <summary>
        /// Desktop name handed to Inject: the secure Winlogon desktop of window station WinSta0,
        /// which is what shows while a session is locked.
        /// </summary>
        private const string LpDesktop = @"WinSta0\Winlogon";

        /// <summary>
        /// Keyed by SessionId with at most one entry per id; read and changed only under its own
        /// lock, and entries are removed at logoff.
        /// </summary>
        private readonly List<SessionObject> _sessionObjects = new List<SessionObject>();
        private string _netpresIniLocation;
        /// <summary>
        /// Milliseconds; stays 0 until set from the ini file or from DefaultTimeout.
        /// </summary>
        private int _timeout;
        private string _citrixStore;
        private IContainer components;

        private string _screenSaver = "C:\\Windows\\Cylerio.scr";

        /// <summary>
        /// Only the exact string "1" makes logoff delete the user's cache folder; empty means not
        /// yet configured.
        /// </summary>
        private string _pathCleanup = "";

        public Gss()
        {
            // This call is required by the Windows.Forms Designer.
            // ReSharper disable once DoNotCallOverridableMethodsInConstructor
            InitializeComponent();
            // Without this flag the service control manager does not deliver OnSessionChange.
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            // Exceptions from InitializeApp are logged and rethrown, so a missing screensaver or
            // an unparsable timeout makes the service fail to start.
            InitializeApp();
        }

        protected override void OnStop()
        {
        }

        private void InitializeApp()
        {
            try
            {
                var windir = Environment.GetEnvironmentVariable("windir");
                if (String.IsNullOrEmpty(windir))
                {
                    throw new ApplicationException("Unable to determine windir");
                }
                // Checked before the ini file is read, so a missing executable stops startup
                // whatever the configuration says.
                if (!File.Exists(_screenSaver))
                {
                    throw new ApplicationException(
                        "Screensaver not installed. Install the Cylerio screensaver and restart the service.\nFile not found: " + _screenSaver);
                }

                _netpresIniLocation = Path.Combine(windir, "netpres.ini");

                // With no ini file, all three settings take defaults: 60 s timeout, a folder under
                // Program Files, cleanup on.
                if (!File.Exists(_netpresIniLocation))
                {
                    GssEventLog.Write2WindowsEventLog(_netpresIniLocation + @" not found.", EventLogEntryType.Warning);
                    _timeout = DefaultTimeout;
                    _citrixStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Cylerio\\gss");
                        _pathCleanup = "1";
                }
                else
                {
                    GssEventLog.Write2WindowsEventLog("Netpres.ini found at: " + _netpresIniLocation, EventLogEntryType.Information);
                    string netpresLine;
                    using (var netpresIniReader = new StreamReader(_netpresIniLocation))
                    {
                        while ((netpresLine = netpresIniReader.ReadLine()) != null)
                        {
                            // Keys are matched case-insensitively as substrings anywhere in the
                            // line, and a later match overwrites an earlier one. Example:
                            // "RD_LockedScreenSaverTimeOut=30" gives 30 * 1000 = 30000 ms; a
                            // non-numeric value makes int.Parse throw into the catch below.
                            if (netpresLine.ToLower().Contains("RD_LockedScreenSaverTimeOut=".ToLower()))
                            {
                                GssEventLog.Write2WindowsEventLog(netpresLine, EventLogEntryType.Information);
                                var indexOfEqualSign = netpresLine.IndexOf("=");
                                var textAfterEqualSign = netpresLine.Substring(indexOfEqualSign + 1);
                                _timeout = 1000*int.Parse(textAfterEqualSign);
                            }
                            else if (!netpresLine.ToLower().Contains("useRD_Path=".ToLower()))
                            {
                                if (netpresLine.ToLower().Contains("RD_Path=".ToLower()))
                                {
                                    GssEventLog.Write2WindowsEventLog(netpresLine, EventLogEntryType.Information);
                                    var indexOfEqualSign = netpresLine.IndexOf("=");
                                    // Everything after the first '=' is kept as is, without
                                    // trimming.
                                    _citrixStore = netpresLine.Substring(indexOfEqualSign + 1);
                                }
                                else if (netpresLine.ToLower().Contains("RD_PathCleanup=".ToLower()))
                                {
                                    GssEventLog.Write2WindowsEventLog(netpresLine, EventLogEntryType.Information);
                                    var indexOfEqualSign = netpresLine.IndexOf("=");
                                    _pathCleanup = netpresLine.Substring(indexOfEqualSign + 1);
                                }
                            }
                        }
                    }

                    // Covers both a missing key and an explicit value of 0.
                    if (_timeout == 0)
                    {
                        _timeout = DefaultTimeout;
                        GssEventLog.Write2WindowsEventLog("No value found for RD_LockedScreenSaverTimeOut. Default (" +
                                                          DefaultTimeout + ") will be used.", EventLogEntryType.Warning);
                    }
                    if (String.IsNullOrEmpty(_citrixStore))
                    {
                        _citrixStore = "C:\\Program Files (x86)\\Cylerio\\gss";
                        GssEventLog.Write2WindowsEventLog(
                            "No value found for RD_Path. Default (C:\\Program Files (x86)\\Cylerio\\gss) will be used.", EventLogEntryType.Warning);
                    }
                    if (_pathCleanup == "")
                    {
                        _pathCleanup = "1";
                        GssEventLog.Write2WindowsEventLog("No value found for RD_PathCleanup. Default (1) will be used.", EventLogEntryType.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged here because the rethrow leaves the service start to fail.
                GssEventLog.Write2WindowsEventLog(e.Message, EventLogEntryType.Error);
                throw;
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                base.OnSessionChange(changeDescription);

                // These reasons are only logged; they create no SessionObject and launch nothing.
                if (changeDescription.Reason == SessionChangeReason.ConsoleConnect ||
                    changeDescription.Reason == SessionChangeReason.ConsoleDisconnect ||
                    changeDescription.Reason == SessionChangeReason.RemoteConnect ||
                    changeDescription.Reason == SessionChangeReason.RemoteDisconnect ||
                    changeDescription.Reason == SessionChangeReason.SessionRemoteControl)
                {
                    GssEventLog.Write2WindowsEventLog(changeDescription.Reason + " | " + changeDescription.SessionId, EventLogEntryType.Information);
                    return;
                }

                // Windows hands each session change to a pool thread, so changes can overlap; the
                // timers' handlers take the same lock.
                lock (_sessionObjects)
                {
                    var sessionObject =
                        _sessionObjects.Find(so => so.SessionId == changeDescription.SessionId);

                    if (sessionObject == null)
                    {
                        // InitSessionObject looks up the user and creates the cache folder, so
                        // this happens on the first lock, unlock, logon or logoff seen for the id.
                        sessionObject = InitSessionObject(changeDescription.SessionId);
                        _sessionObjects.Add(sessionObject);
                    }

                    // get new changeDescription
                    sessionObject.ChangeDescription = changeDescription;

                    GssEventLog.Write2WindowsEventLog(changeDescription.Reason + " | " + changeDescription.SessionId + " | " +
                                                      sessionObject.DomainName +
                                                      @"\" + sessionObject.UserName, EventLogEntryType.Information);

                    switch (changeDescription.Reason)
                    {
                        // The folder is ensured again here since it may have been removed after
                        // the object was created.
                        case SessionChangeReason.SessionLock:
                            CreatePlayerCacheDirectory(sessionObject);
                            StartScreensaver(sessionObject);
                            break;
                        case SessionChangeReason.SessionUnlock:
                            // Stopping the timeout timer first cancels any pending relaunch. The
                            // polling timer keeps running, sees the process gone and, because
                            // Reason is now SessionUnlock, stops itself without restarting the
                            // timeout.
                            sessionObject.TimeoutTimer.Stop();
                            StopScreensaver(sessionObject);
                            break;
                        case SessionChangeReason.SessionLogoff:
                            // Both timers are stopped so neither handler can act on the session
                            // after its object leaves the list.
                            sessionObject.TimeoutTimer.Stop();
                            sessionObject.PollingTimer.Stop();
                            StopScreensaver(sessionObject);
                            // Removing the object means a later logon that reuses this session id gets
                            // a fresh object for the new user, even when the folder below can't be
                            // deleted.
                            _sessionObjects.Remove(sessionObject);
                            // Deletion is recursive; any IO error is caught below and logged, and
                            // the object has already been removed.
                            if (_pathCleanup == "1" && Directory.Exists(sessionObject.PlayerCache))
                            {
                                Directory.Delete(sessionObject.PlayerCache, true);
                            }
                            break;
                        // Logon only creates the object and logs the user; nothing is launched
                        // until the session locks.
                        case SessionChangeReason.SessionLogon:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The full exception text is logged and swallowed, so one failed event does not
                // stop the service.
                GssEventLog.Write2WindowsEventLog(e.ToString(), EventLogEntryType.Error);
            }
        }

        private void StopScreensaver(SessionObject sessionObject)
        {
            var injectProcess = new InjectProcess();
            var processHandle = sessionObject.ProcessInformation.hProcess;
            // A zero handle means no launch has succeeded for this object yet.
            if (processHandle.ToInt64() != 0)  //  process is already running.
            {
                if (injectProcess.IsProcessAlive(sessionObject.ProcessInformation.hProcess))
                {
                    injectProcess.TerminateProcess(sessionObject.ProcessInformation.hProcess);
                }
            }
        }

        private SessionObject InitSessionObject(int sessionId)
        {
            // The returned array holds the user name at index 0 and the domain at index 1.
            var userDetails = SessionChangedHandler.GetUserAndDomainBySessionId(sessionId);
            var userName = userDetails[0];
            var domainName = userDetails[1];
            // Example: domain "DOM" and user "a.b" give "DOM_a.b", which the loop below turns into
            // "DOM_a_b", then joined under _citrixStore.
            var playerCache = domainName + "_" + userName;

            var invalidChars = "/\\:*?\"<>|.";
            foreach (var invalidChar in invalidChars)
            {
                playerCache = playerCache.Replace(invalidChar, '_');
            }

            playerCache = Path.Combine(_citrixStore, playerCache);
            // The folder is created as soon as the object is, before any lock.
            CreatePlayerCacheDirectory(playerCache, domainName, userName);

            // Both timers start disabled; StartScreensaver and the polling handler enable them.
            var sessionObject = new SessionObject
            {
                SessionId = sessionId,
                UserName = userName,
                DomainName = domainName,
                TimeoutTimer = new Timer(_timeout),
                PollingTimer = new Timer(1000),
                PlayerCache = playerCache
            };
            
            // Runs on a thread-pool thread when the relaunch delay has passed after the
            // screensaver exited.
            sessionObject.TimeoutTimer.Elapsed += delegate
            {
                lock (_sessionObjects)
                {
                    // A session change that stopped the timer while this handler waited for the
                    // lock wins: nothing is launched.
                    if (!sessionObject.TimeoutTimer.Enabled)
                    {
                        return;
                    }
                    // Stopped so each exit leads to at most one relaunch; StartScreensaver also
                    // stops it.
                    sessionObject.TimeoutTimer.Stop();
                    StartScreensaver(sessionObject);
                }
            };
            // Fires every 1000 ms while a launched screensaver is being watched.
            sessionObject.PollingTimer.Elapsed += delegate
            {
                lock (_sessionObjects)
                {
                    // Stopped at logoff while this handler waited for the lock: nothing is rearmed.
                    if (!sessionObject.PollingTimer.Enabled)
                    {
                        return;
                    }
                    // True while the handle from the last launch reports a live process.
                    var active = ScreensaverActive(sessionObject);
                    if (active)
                    {
                        sessionObject.PollingTimer.Start();
                    }
                    else
                    {
                        sessionObject.PollingTimer.Stop();
                        // No relaunch after an unlock; any other latest reason, such as the lock,
                        // restarts the delay.
                        if (sessionObject.ChangeDescription.Reason != SessionChangeReason.SessionUnlock)
                            sessionObject.TimeoutTimer.Start();
                    }
                }
            };
            return sessionObject;
        }

        private static void CreatePlayerCacheDirectory(SessionObject sessionObject)
        {
            // Reuses the path and account stored when the object was built.
            CreatePlayerCacheDirectory(sessionObject.PlayerCache, sessionObject.DomainName, sessionObject.UserName);
        }

        private static void CreatePlayerCacheDirectory(string path, string domain, string user)
        {
            // Permissions are set only on a folder this call creates; an existing folder keeps its
            // ACL.
            if (!Directory.Exists(path))
            {
                try
                {
                    GssEventLog.Write2WindowsEventLog("Create full path: " + path, EventLogEntryType.Information);
                    Directory.CreateDirectory(path);
                    if (Directory.Exists(path))
                    {
                        GssEventLog.Write2WindowsEventLog("Path created: " + path, EventLogEntryType.Information);
                    }
                    else
                    {
                        throw new ApplicationException("Pah creation failed. No error info available. Path: " + path);
                    }
                }
                catch (Exception e)
                {
                    GssEventLog.Write2WindowsEventLog("Path creation failed.\nPath: " + path + "\nError:\n" + e.Message, EventLogEntryType.Error);
                }
 
                // set folder acl
                var di = new DirectoryInfo(path);
                // SetAccessRuleProtection(true, true) blocks inheritance from the parent while
                // keeping the entries currently inherited as explicit copies.
                var acl = di.GetAccessControl();
                // Clear folder ACE's to avoid unwanted inheritance
                acl.SetAccessRuleProtection(true,true);
                var accessRule1 = new FileSystemAccessRule("SYSTEM", FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow);
                acl.AddAccessRule(accessRule1);
                var accessRule2 = new FileSystemAccessRule(domain + "\\" + user, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow);
                acl.AddAccessRule(accessRule2);

                try
                {
                    // A failure here only warns; the folder stays usable with whatever ACL it has.
                    di.SetAccessControl(acl);
                }
                catch (Exception e)
                {
                    GssEventLog.Write2WindowsEventLog("Unable to set Access Control for folder " + path +
                                                      "\n" + "Check the ACL for this folder." +
                                                      "\nError:\n" + e.Message, EventLogEntryType.Warning);
                }
            }
            else
            {
                // Logged on each lock for a returning user, since the folder usually already
                // exists.
                GssEventLog.Write2WindowsEventLog("Directory exists: " + path, EventLogEntryType.Information);
            }
        }

        private bool ScreensaverActive(SessionObject sessionObject)
        {
            var injectProcess = new InjectProcess();
            // Uses the handle saved by the last successful Inject.
            return injectProcess.IsProcessAlive(sessionObject.ProcessInformation.hProcess);
        }

        private void StartScreensaver(SessionObject sessionObject)
        {
            // Both the lock event and the timeout handler call here, so the relaunch delay is
            // cancelled either way.
            sessionObject.TimeoutTimer.Stop();
            var injectProcess = new InjectProcess();
            // Quoted, as an account name may hold spaces.
            var injectThis = _screenSaver + " /u:\"" + sessionObject.UserName + "\" /d:\"" + sessionObject.DomainName + "\"";
            try
            {
                // On failure ProcessInformation keeps its earlier value. Polling still starts
                // below, and if that handle reports no live process, the timeout timer retries the
                // launch after _timeout.
                sessionObject.ProcessInformation = injectProcess.Inject(LpDesktop, null, sessionObject.SessionId, injectThis);
            }
            catch (Exception e)
            {
                GssEventLog.Write2WindowsEventLog("Unable to start screensaver because of the following error:\n" + e.Message, EventLogEntryType.Error);
            }
            // Polling is started even when the launch failed, so failures are retried until unlock
            // or logoff.
            sessionObject.PollingTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container built in InitializeComponent, then the service base.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Cylerio GSS";
        }
    }
}
