namespace GlobalScreensaverService
{
    #region Session event type definitions...

    /// <summary>
    /// Define the session event type enumeration...
    /// </summary>
    public enum SessionEventType
    {
        /// <summary>
        /// Member order fixes the values, from Lock as 0 to Logoff as 3.
        /// </summary>
        Lock,
        Unlock,
        Logon,
        Logoff        
    }

    #endregion
}
