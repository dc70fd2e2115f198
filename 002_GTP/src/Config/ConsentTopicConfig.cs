namespace GTP.Config
{
    /// <summary>
    /// A topic parents are asked to consent to (e.g. photos on the website); Key identifies it in
    /// the parents' answers.
    /// </summary>
    public class ConsentTopicConfig
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public bool IsActive { get; set; }
    }
}
