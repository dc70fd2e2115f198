/*
 * Holds one CSV column's index, header and sample values together with the target field chosen for
 * it. Only MappedField raises PropertyChanged, and only when the new value differs, so a bound
 * field picker follows later changes. The other properties raise no notification.
 */
using GTP.Types;
using System.Collections.Generic;
using System.ComponentModel;

namespace GTP.Models
{
    /// <summary>
    /// Represents a single column mapping between CSV column and target field
    /// </summary>
    public class CsvColumnMapping : INotifyPropertyChanged
    {
        /// <summary>
        /// Zero-based index of the column in CSV
        /// </summary>
        public int ColumnIndex { get; set; }

        /// <summary>
        /// Original header name from CSV
        /// </summary>
        public string OriginalHeaderName { get; set; }

        /// <summary>
        /// Sample values from this column (first 5-10 rows)
        /// </summary>
        public List<string> SampleValues { get; set; } = new List<string>();

        /// <summary>
        /// Holds the enum's default value until a suggestion or a user choice is assigned.
        /// </summary>
        private CsvFieldType _mappedField;
        /// <summary>
        /// Target field this column is mapped to
        /// </summary>
        public CsvFieldType MappedField
        {
            get => _mappedField;
            set
            {
                if (_mappedField != value)
                {
                    _mappedField = value;
                    // Passes the name explicitly, which gives the same result here as the
                    // CallerMemberName default.
                    OnPropertyChanged(nameof(MappedField));
                }
            }
        }

        /// <summary>
        /// Is this an automatic suggestion (true) or manual user selection (false)?
        /// </summary>
        public bool IsAutoSuggestion { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
