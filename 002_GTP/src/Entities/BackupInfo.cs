namespace GTP.Entities
{
    /// <summary>
    /// A backup file known to the program (table BackupInfos): where it lies, when it was made,
    /// a checksum of its content and a summary of what it holds.
    /// </summary>
    public class BackupInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        public DateTime CreateDate { get; set; }
        public int Checksum { get; set; }
        public string AdditionalInfo { get; set; }
        public BackupType Type { get; set; }
    }
}
