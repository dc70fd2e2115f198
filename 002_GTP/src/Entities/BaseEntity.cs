using GTP.Entities.Alternative;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GTP.Entities
{
    /// <summary>
    /// Base of the stored entities (Student, Offering, Teacher, SchoolClass, AdHocOffering ...):
    /// Id, the LastModified concurrency stamp, change notification and validation come from
    /// BaseEntityDateTime. Setters call Set, which raises PropertyChanged only on a real change.
    /// </summary>
    [Serializable]
    public abstract class BaseEntity : BaseEntityDateTime
    {
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
