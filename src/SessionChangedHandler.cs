/*
 * Reads the user name and domain of a session from the local Terminal Services server, with one
 * WTSQuerySessionInformation call per value. Each native string is copied into a managed one
 * before its buffer is freed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GlobalScreensaverService
{
    /// <summary>
    /// Looks up who is logged on to a Terminal Services session.
    /// </summary>
    public static class SessionChangedHandler
    {
        private const int WTSUserName = 5;
        private const int WTSDomainName = 7;
        /// <summary>
        /// A zero server handle selects the server the code runs on.
        /// </summary>
        private static readonly IntPtr WtsCurrentServerHandle = IntPtr.Zero;

        [DllImport("wtsapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass,
            out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Returns the user name at [0] and the domain at [1] of the session.
        /// </summary>
        public static string[] GetUserAndDomainBySessionId(int sessionId)
        {
            // The user is queried before the domain. If either query fails, its Win32Exception
            // propagates and no array is returned.
            return new[]
            {
                QuerySessionInformation(sessionId, WTSUserName),
                QuerySessionInformation(sessionId, WTSDomainName)
            };
        }

        private static string QuerySessionInformation(int sessionId, int wtsInfoClass)
        {
            IntPtr buffer;
            int bytesReturned;
            if (!WTSQuerySessionInformation(WtsCurrentServerHandle, sessionId, wtsInfoClass, out buffer, out bytesReturned))
            {
                throw new Win32Exception();
            }
            try
            {
                // PtrToStringAuto copies the text into a managed string, so the native buffer can
                // be released right after.
                return Marshal.PtrToStringAuto(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
