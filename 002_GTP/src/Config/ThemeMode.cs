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
        Dark = 1,

        /// <summary>
        /// Follow the system setting; everything that only tests for Dark shows it light.
        /// </summary>
        System = 2
    }
}
