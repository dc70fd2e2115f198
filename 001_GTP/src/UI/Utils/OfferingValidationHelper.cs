/*
 * Decides whether an offering may be assigned to a student or a class, and words the German
 * message for when it may not. An offering with no linked classes is open to everyone; otherwise a
 * class id must match one of its OfferingSchoolClasses entries. The message method does no
 * availability check itself and only picks the wording.
 */
using GTP.Entities;

namespace GTP.UI.Utils
{
    /// <summary>
    /// Helper-Klasse für die Validierung von Angeboten gegen Schülerklassen
    /// </summary>
    public static class OfferingValidationHelper
    {
        /// <summary>
        /// Prüft, ob ein Angebot für einen bestimmten Schüler verfügbar ist (basierend auf der Klassenzugehörigkeit)
        /// </summary>
        /// <param name="offering">Das zu prüfende Angebot</param>
        /// <param name="student">Der Schüler</param>
        /// <returns>true, wenn das Angebot für diesen Schüler verfügbar ist, sonst false</returns>
        public static bool IsOfferingAvailableForStudent(Offering offering, Student student)
        {
            // For example, an offering linked to classes 3 and 5 is open to a student in class 5
            // and closed to one in class 7. With no links it is open even to a student without a
            // class.
            if (offering == null || student == null)
                return false;

            // Wenn das Angebot keinen Klassenbezug hat, ist es für alle verfügbar
            if (offering.OfferingSchoolClasses == null || !offering.OfferingSchoolClasses.Any())
                return true;

            // Andernfalls nur verfügbar, wenn der Schüler der richtigen Klasse angehört
            return offering.OfferingSchoolClasses.Any(osc => osc.SchoolClassId == student.SchoolClassId);
        }

        /// <summary>
        /// Prüft, ob ein Angebot in der Liste der verfügbaren Angebote für eine bestimmte Klasse enthalten ist
        /// </summary>
        /// <param name="offering">Das zu prüfende Angebot</param>
        /// <param name="schoolClassId">Die ID der Klasse</param>
        /// <returns>true, wenn das Angebot für diese Klasse verfügbar ist, sonst false</returns>
        public static bool IsOfferingAvailableForClass(Offering offering, int schoolClassId)
        {
            // The same rule as the student check, applied to a bare class id, so an unrestricted
            // offering gives true for any id.
            if (offering == null)
                return false;

            // Wenn das Angebot keinen Klassenbezug hat, ist es für alle verfügbar
            if (offering.OfferingSchoolClasses == null || !offering.OfferingSchoolClasses.Any())
                return true;

            // Andernfalls nur verfügbar, wenn die Klasse im Angebot enthalten ist
            return offering.OfferingSchoolClasses.Any(osc => osc.SchoolClassId == schoolClassId);
        }

        /// <summary>
        /// Gibt eine Fehlermeldung zurück, warum ein Angebot für einen Schüler nicht verfügbar ist
        /// </summary>
        /// <param name="offering">Das nicht verfügbare Angebot</param>
        /// <param name="student">Der Schüler</param>
        /// <returns>Eine benutzerfreundliche Fehlermeldung</returns>
        public static string GetOfferingNotAvailableMessage(Offering offering, Student student)
        {
            // The no-class wording is chosen when the student or its loaded SchoolClass is null,
            // even if a class id is set. A null offering shows as empty quotes.
            if (student?.SchoolClass == null)
                return $"Das Angebot '{offering?.Acronym}' kann nicht zugewiesen werden, da der Schüler keiner Klasse zugeordnet ist.";

            // Yields text such as "Das Angebot 'XY' ist nicht für die Klasse '5a' verfügbar."
            return $"Das Angebot '{offering?.Acronym}' ist nicht für die Klasse '{student.SchoolClass.Name}' verfügbar.";
        }
    }
}
