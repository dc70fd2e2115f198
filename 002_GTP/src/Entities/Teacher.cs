/*
 * Holds a staff member's record as a change-notifying entity. Each setter goes through
 * BaseEntity.Set, so a binding is notified only when a value really changes, and no setter checks
 * or converts its value.
 */
namespace GTP.Entities
{
    /// <summary>
    /// A member of staff (table Teachers). Name is the short name shown in lists; FullName the
    /// written-out name used on printouts and in the parent portal.
    /// </summary>
    public class Teacher : BaseEntity
    {
        private string _name;
        private string _fullName;
        private string _additionalInformation;
        private string _color;
        /// <summary>
        /// Takes any string; the setter does not compare it with EmploymentTypes.All.
        /// </summary>
        private string _employmentType;
        /// <summary>
        /// Entry and exit dates are independent and nullable, and the setters accept any pair of
        /// them.
        /// </summary>
        private DateTime? _entryDate;
        private DateTime? _exitDate;
        private string _personnelNumber;
        private string _qualifications;
        private string _roleTitle;
        /// <summary>
        /// A decimal keeps part hours such as 19.5 exact, and null leaves the hours unset.
        /// </summary>
        private decimal? _weeklyHours;
        private string _workEmail;
        private string _workPhone;

        public string Name { get => _name; set => Set(ref _name, value); }
        public string FullName { get => _fullName; set => Set(ref _fullName, value); }
        public string AdditionalInformation { get => _additionalInformation; set => Set(ref _additionalInformation, value); }
        /// <summary>
        /// The colour is kept as text and is not parsed here.
        /// </summary>
        public string Color { get => _color; set => Set(ref _color, value); }
        public string EmploymentType { get => _employmentType; set => Set(ref _employmentType, value); }
        public DateTime? EntryDate { get => _entryDate; set => Set(ref _entryDate, value); }
        public DateTime? ExitDate { get => _exitDate; set => Set(ref _exitDate, value); }
        public string PersonnelNumber { get => _personnelNumber; set => Set(ref _personnelNumber, value); }
        public string Qualifications { get => _qualifications; set => Set(ref _qualifications, value); }
        public string RoleTitle { get => _roleTitle; set => Set(ref _roleTitle, value); }
        public decimal? WeeklyHours { get => _weeklyHours; set => Set(ref _weeklyHours, value); }
        public string WorkEmail { get => _workEmail; set => Set(ref _workEmail, value); }
        public string WorkPhone { get => _workPhone; set => Set(ref _workPhone, value); }
    }
}
