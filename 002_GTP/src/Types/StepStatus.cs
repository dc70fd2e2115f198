namespace GTP.ViewModels
{
    /// <summary>
    /// State of a step shown during start-up.
    /// </summary>
    public enum StepStatus
    {
        Pending,
        InProgress,
        Completed
    }
}
