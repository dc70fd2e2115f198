namespace GTP.Entities
{
    /// <summary>
    /// A teacher's file as listed, without its content.
    /// </summary>
    public class TeacherDocumentInfo
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
