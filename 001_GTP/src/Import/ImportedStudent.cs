/*
 * Holds one student row read by an importer. The importers always fill the names and class; only
 * the Excel/CSV importer sets SPU, bus and email. That importer stores a missing class as an empty
 * string.
 */
using System;

namespace GTP.Import
{
    public class ImportedStudent
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SchoolClassName { get; set; }

        public string AddInfo { get; set; }
        public bool IsBusChild { get; set; }
        /// <summary>
        /// The Excel/CSV importer sets this to a label naming the import source only when
        /// IsBusChild is true, and leaves it null otherwise.
        /// </summary>
        public string BusInfo { get; set; }

        /// <summary>
        /// Wenn <c>true</c> ist ein Schüler behindert (SPU/IPSU).
        /// </summary>
        public bool NeedsSpecialEducation { get; set; }
        public bool IsDuplicate { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string AdditionalInformation { get; set; }
        public string Email { get; set; }
    }
}
