namespace GTP.Config
{
    /// <summary>
    /// Where the database file lies: on this computer, on a network share, or behind a WebDAV
    /// address.
    /// </summary>
    public enum DatabaseConnectionKind
    {
        Local = 0,
        NetworkShare = 1,
        WebDav = 2
    }
}
