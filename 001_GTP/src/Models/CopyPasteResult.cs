namespace GTP.Models
{
    /// <summary>
    /// Represents the result of a copy or paste operation.
    /// </summary>
    public class CopyPasteResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
