namespace GTP.Models
{
    public class HandbookChapter
    {
        public string Number { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string Icon { get; set; } = "Solid_Book";
        public string Description { get; set; } = string.Empty;
        public bool IsAvailable { get; set; } = true;
    }
}
