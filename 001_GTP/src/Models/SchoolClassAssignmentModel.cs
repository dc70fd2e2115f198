using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;

namespace GTP.Models
{
    /// <summary>
    /// Wrapper model for SchoolClass with IsAssigned property for UI binding
    /// </summary>
    public partial class SchoolClassAssignmentModel : ObservableObject
    {
        public SchoolClass SchoolClass { get; }
        
        [ObservableProperty]
        private bool _isAssigned;

        public SchoolClassAssignmentModel(SchoolClass schoolClass, bool isAssigned = false)
        {
            SchoolClass = schoolClass;
            IsAssigned = isAssigned;
        }

        public string DisplayName => SchoolClass.Name;
    }
}
