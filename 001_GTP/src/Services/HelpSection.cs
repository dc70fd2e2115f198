namespace GTP.Services;

/// <summary>
/// One section of a help topic: heading, text, bullet list and an optional tip box.
/// </summary>
public class HelpSection
{
    public string Header { get; set; }
    public string Content { get; set; }
    /// <summary>
    /// Starts as an empty list, so sections without bullets are never null.
    /// </summary>
    public List<string> BulletPoints { get; set; } = new();
    public string InfoPanel { get; set; }
}
