/*
 * Pairs a school class with an observable flag that shows whether it is assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;

namespace GTP.Models
{
    public partial class SchoolClassAssignmentModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates the IsAssigned property from this field, along with its change
        /// notifications.
        /// </summary>
        [ObservableProperty]
        private bool isAssigned;

        public SchoolClass SchoolClass { get; }

        public SchoolClassAssignmentModel(SchoolClass schoolClass, bool isAssigned = false)
        {
            SchoolClass = schoolClass;
            IsAssigned = isAssigned;
        }

        /// <summary>
        /// Reads SchoolClass.Name directly, so the constructor needs a non-null class.
        /// </summary>
        public string DisplayName => SchoolClass.Name;
    }
}
