namespace GTP.ViewModels
{
    /// <summary>
    /// What a copy/paste request asks StudentView to do (StudentView.OnCopyPasteRequested).
    /// </summary>
    public enum CopyPasteAction
    {
        Toggle,
        Cancel
    }
}
