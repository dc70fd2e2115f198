/*
 * Base class for entities that report property changes and keep validation errors per property,
 * taken from data annotations. RaisePropertyChanged stamps LastModified with the current UTC time,
 * notifies listeners, and then revalidates the whole object through Validate. Validate drops
 * stored errors for properties that no longer fail, stores the new messages for each property and
 * raises ErrorsChanged. Equality and hashing rest on Id alone.
 */
using GTP.Services;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;

namespace GTP.Entities.Alternative
{
    [Serializable]
    public abstract class BaseEntityDateTime : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        #region NodifyPropertyChanged

        /// <summary>
        /// Id is the only identity used by Equals and GetHashCode, so two unsaved entities that are
        /// both still at Id 0 compare equal.
        /// </summary>
        public int Id { get; set; }

        // Using a concurrent dictionary supports async operations.
        private ConcurrentDictionary<string, List<string>> errors = new ConcurrentDictionary<string, List<string>>();

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // The stamp is skipped for LastModified itself, so notifying that property keeps the
            // value just assigned instead of overwriting it.
            if (propertyName != nameof(LastModified))
            {
                LastModified = DateTime.UtcNow;
            }
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            // Validation runs after the PropertyChanged handlers, so listeners see the new value
            // before ErrorsChanged fires for it.
            Validate(propertyName);
        }

        #endregion

        #region INotifyDataErrorInfo

        [ConcurrencyCheck]
        public DateTime LastModified { get; set; } = DateTime.UtcNow;

        public bool HasErrors
        {
            get
            {
                // HasErrors is true only when some property holds at least one message; empty
                // lists left in the dictionary count as no error.
                return errors.Any(kv => kv.Value != null && kv.Value.Count > 0);
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // A property with no stored errors yields null, not an empty sequence.
            errors.TryGetValue(propertyName, out var errorsForName);
            return errorsForName;
        }

        protected void OnErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
            {
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The argument only chooses which ErrorsChanged events fire; every property is validated
        /// on each call.
        /// </summary>
        public void Validate(string propertyName = null)
        {
            var context = new ValidationContext(this);
            var validationResults = new List<ValidationResult>();

            // if the property name is null we do a validation for every property
            Validator.TryValidateObject(this, context, validationResults, true);

            // Remove old errors
            foreach (var kv in errors.ToList())
            {
                // no new error for that property
                if (validationResults.All(r => r.MemberNames.All(m => m != kv.Key)))
                {
                    errors.TryRemove(kv.Key, out List<string> _);

                    // process event
                    if (propertyName == null)
                    {
                        OnErrorsChanged(kv.Key);
                    }
                    else if (kv.Key == propertyName)
                    {
                        OnErrorsChanged(kv.Key);
                        // When a property is named, the removal pass stops once that property is
                        // handled, so stale entries enumerated after it stay until a later call.
                        break;
                    }
                }
            }

            // Add new errors
            foreach (var entry in validationResults
                .SelectMany(result => result.MemberNames
                    .Select(memberName => new { result, memberName }))
                .GroupBy(g => g.memberName, g => g.result))
            {
                // Results are grouped by member name, so two failing attributes on one property
                // give one list holding both messages.
                var messages = entry.Select(r => r.ErrorMessage).ToList();

                if (errors.ContainsKey(entry.Key))
                { // update or remove existing error
                    errors.TryRemove(entry.Key, out List<string> errs);
                }
                errors.TryAdd(entry.Key, messages); // Concurrent dictionary does not support add or update

                if (propertyName == null)
                {
                    OnErrorsChanged(entry.Key);
                }
                else if (entry.Key == propertyName)
                {
                    OnErrorsChanged(entry.Key);
                    break;
                }
            }
        }

        #endregion

        #region IEquatable

        public override bool Equals(object? obj)
        {
            if(obj is BaseEntityDateTime)
            {
                return ((BaseEntityDateTime)obj).Id == Id;
            }
            // Anything that is not a BaseEntityDateTime, null included, is unequal, because
            // default for bool is false.
            return default;
        }
        #endregion

        #region Object

        public override int GetHashCode()
        { 
           return Id;
        }

        #endregion
    }
}
