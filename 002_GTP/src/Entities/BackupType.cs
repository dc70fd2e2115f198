namespace GTP.Entities
{
    /// <summary>
    /// Enumeration of backup types in the system
    /// </summary>
    public enum BackupType
    {
        /// <summary>
        /// Manual backup created by user action
        /// </summary>
        Manual = 0,
        
        /// <summary>
        /// Automatic backup created by timer or scheduled process
        /// </summary>
        Automatic = 1
    }
}
