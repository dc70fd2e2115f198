namespace GTP.Entities
{
    /// <summary>
    /// A school class (table SchoolClasses). An Absent class (e.g. on a school trip) is left out
    /// of the reports.
    /// </summary>
    public class SchoolClass : BaseEntity
    {
        private string _name;
        private bool _absent;
        private string _additionalInformation;
        private int? _teacherId;
        private Teacher _teacher;

        public string Name { get => _name; set => Set(ref _name, value); }
        public bool Absent { get => _absent; set => Set(ref _absent, value); }
        public string AdditionalInformation { get => _additionalInformation; set => Set(ref _additionalInformation, value); }
        public int? TeacherId { get => _teacherId; set => Set(ref _teacherId, value); }
        public Teacher Teacher { get => _teacher; set => Set(ref _teacher, value); }

        /// <summary>The grid prints read the student grid's class column (UniqueName "SchoolClass") as text.</summary>
        public override string ToString() => Name;
    }
}
