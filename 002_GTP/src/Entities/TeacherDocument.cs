namespace GTP.Entities
{
    /// <summary>
    /// A file kept for a teacher (table TeacherDocuments), content included.
    /// </summary>
    public class TeacherDocument
    {
        public int Id { get; set; }
        public int TeacherId { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
        public byte[] Content { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
