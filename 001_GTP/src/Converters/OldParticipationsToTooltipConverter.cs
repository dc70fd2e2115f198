using GTP.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Converter für Revert-Button Tooltip
    /// Extrahiert Offering-Akronyme aus OldParticipations und zeigt sie im Tooltip an
    /// </summary>
    public class OldParticipationsToTooltipConverter : IValueConverter
    {
        /// <summary>
        /// Only a List&lt;Participation&gt; is recognised. Null, other collection types and empty
        /// lists get the generic text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Input: List<Participation>? (OldParticipations)
            // Output: Tooltip-Text mit Offering-Akronymen

            if (value is not List<Participation> oldParticipations || oldParticipations.Count == 0)
            {
                return "Ursprünglichen Wert wiederherstellen";
            }

            // Extrahiere Offering-Akronyme aus OldParticipations
            var offeringAcronyms = oldParticipations
                .Select(p => p.Offering?.Acronym)
                .Where(a => !string.IsNullOrEmpty(a))
                .ToList();

            // If every acronym was dropped, the generic text is used.
            if (offeringAcronyms.Count > 0)
            {
                // Verbinde mit "/" als Trennzeichen (z.B. "FA/WK")
                var offeringsText = string.Join("/", offeringAcronyms);
                // Acronyms FA and WK give "FA/WK wiederherstellen".
                return $"{offeringsText} wiederherstellen";
            }

            return "Ursprünglichen Wert wiederherstellen";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
