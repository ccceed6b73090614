/*
 * Starts a program inside a chosen Terminal Services session and desktop. It copies the service
 * process's own token, moves the copy into the target session and passes it to
 * CreateProcessAsUser. Inject returns PROCESS_INFORMATION with the process handle still open, and
 * the caller passes that hProcess to IsProcessAlive to poll it and to TerminateProcess to end it.
 * In Inject, a failed native call becomes a Win32Exception carrying the last Win32 error, and
 * token handles opened along the way are closed before it returns or throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GlobalScreensaverService
{
    /// <summary>
    /// Starts, watches and ends a process inside another user's session from the LocalSystem
    /// service.
    /// </summary>
    public class InjectProcess
    {
        /// <summary>
        /// GetExitCodeProcess reports this exit code while the process is still running.
        /// </summary>
        private const uint StillActive = 259;
        private const uint TokenAllAccess = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        /// <summary>
        /// The TokenInformationClass that SetTokenInformation uses to change the session a token
        /// belongs to.
        /// </summary>
        private const int TokenSessionId = 12;

        /// <summary>
        /// The handles and ids of a started process, as CreateProcessAsUser returns them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// CharSet.Auto gives the string fields the same character width as the CharSet.Auto
        /// CreateProcessAsUser import, so lpDesktop reaches the native call in the encoding it
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr tokenHandle, int tokenInformationClass,
            ref int tokenInformation, int tokenInformationLength);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Starts commandLine in the session on the desktop given; throws when the launch fails.
        /// </summary>
        public PROCESS_INFORMATION Inject(string desktop, string applicationName, int sessionId, string commandLine)
        {
            // The service's own token, duplicated as a primary token and moved into the session,
            // starts the process there with the service's rights.
            IntPtr processToken;
            IntPtr primaryToken;
            // Full access is asked for so that the same rights can be granted to the duplicate
            // made from it.
            if (!OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out processToken))
            {
                throw new Win32Exception();
            }
            try
            {
                if (!DuplicateTokenEx(processToken, TokenAllAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary,
                    out primaryToken))
                {
                    // The exception is built, and so reads the last Win32 error, before the
                    // finally block's CloseHandle can overwrite that error.
                    throw new Win32Exception();
                }
            }
            finally
            {
                // Once the duplicate exists the original token is no longer needed, and it is
                // closed whether duplication succeeded or not.
                CloseHandle(processToken);
            }

            try
            {
                // Moving the token into sessionId is what places the new process in that session
                // rather than in the service's own session.
                if (!SetTokenInformation(primaryToken, TokenSessionId, ref sessionId, sizeof(int)))
                {
                    throw new Win32Exception();
                }
                var startupInfo = new STARTUPINFO { lpDesktop = desktop };
                // cb must hold the structure's marshalled size for the native call to accept the
                // structure.
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                PROCESS_INFORMATION processInformation;
                // The child inherits no handles and gets no creation flags, and the null
                // environment and current directory leave both to CreateProcessAsUser's defaults.
                if (!CreateProcessAsUser(primaryToken, applicationName, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0,
                    IntPtr.Zero, null, ref startupInfo, out processInformation))
                {
                    throw new Win32Exception();
                }
                // Only the process handle is kept.
                CloseHandle(processInformation.hThread);
                // hProcess is still open in the returned value, so it stays usable by
                // IsProcessAlive and TerminateProcess until the caller closes it.
                return processInformation;
            }
            finally
            {
                // This runs after the launch or after any failure past duplication, so the primary
                // token never outlives the call.
                CloseHandle(primaryToken);
            }
        }

        public bool IsProcessAlive(IntPtr hProcess)
        {
            uint exitCode;
            // Returns false both when the process has exited and when the query itself fails, for
            // example on a zero or closed handle.
            return GetExitCodeProcess(hProcess, out exitCode) && exitCode == StillActive;
        }

        public bool TerminateProcess(IntPtr hProcess)
        {
            // The constant 1 converts to uint, so this calls the imported TerminateProcess with
            // exit code 1 rather than this method itself. It returns false if the kill fails.
            return TerminateProcess(hProcess, 1);
        }
    }
}
