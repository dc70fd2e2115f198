namespace GTP.Config
{
    /// <summary>
    /// Available color themes of the application
    /// </summary>
    public enum AppTheme
    {
        /// <summary>
        /// The numbers are fixed values, so a stored theme still maps to the same member when
        /// others are added.
        /// </summary>
        OceanBlue = 0,
        VibrantPurple = 1,
        FreshGreen = 2,
        SunsetOrange = 3,
        RosePink = 4,
        SoftRose = 5,
        DeepOcean = 6,
        RadiantYellow = 7,
        MysticIndigo = 8,

        /// <summary>
        /// Themes without a palette of their own; they show the standard palette (OceanBlue).
        /// </summary>
        Default = 9,
        Windows11 = 10
    }
}
