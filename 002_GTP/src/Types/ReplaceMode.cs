namespace GTP.Models
{
    /// <summary>
    /// How offerings are replaced: matched by name, or for the children of chosen classes.
    /// </summary>
    public enum ReplaceMode
    {
        ByName,
        ByClass
    }
}
