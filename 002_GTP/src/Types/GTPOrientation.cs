namespace GTP.Printer
{
    /// <summary>
    /// Page orientation of a printout.
    /// </summary>
    public enum GTPOrientation
    {
        PORTRAIT,
        LANDSCAPE
    }
}
