namespace GTP.Config
{
    /// <summary>
    /// Light or dark appearance of the application
    /// </summary>
    public enum ThemeMode
    {
        /// <summary>
        /// Fixed numbers keep a stored mode valid.
        /// </summary>
        Light = 0,
        Dark = 1
    }
}
