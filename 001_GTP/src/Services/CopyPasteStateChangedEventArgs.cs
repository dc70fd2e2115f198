using System;

namespace GTP.Services;

/// <summary>
/// Event args for copy-paste state changes
/// </summary>
public class CopyPasteStateChangedEventArgs : EventArgs
{
    public bool IsActive { get; set; }
    public string ButtonText { get; set; }
    public string GroupHeader { get; set; }
    /// <summary>
    /// Cursor is nullable, so a null value can arrive here.
    /// </summary>
    public System.Windows.Input.Cursor? Cursor { get; set; }
    /// <summary>
    /// TabsEnabled is carried with each copy/paste state change.
    /// </summary>
    public bool TabsEnabled { get; set; }
}
