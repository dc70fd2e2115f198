using System.Linq;
using GTP.Entities;

namespace GTP.UI.Utils;

/// <summary>
/// Both availability checks treat an offering with no class assignments as open to every class.
/// </summary>
public static class OfferingValidationHelper
{
    public static bool IsOfferingAvailableForStudent(Offering offering, Student student)
    {
        // A null student is rejected here even though the offering might be open to all classes.
        if (offering == null || student == null)
            return false;

        // Wenn das Angebot keine Klassen-Zuordnungen hat, ist es für alle verfügbar
        if (offering.OfferingSchoolClasses == null || !offering.OfferingSchoolClasses.Any())
            return true;

        // Prüfen ob die Schülerklasse in den OfferingSchoolClasses enthalten ist
        return offering.OfferingSchoolClasses.Any(osc => osc.SchoolClassId == student.SchoolClassId);
    }

    /// <summary>
    /// Same rule as the student overload, but takes a class id directly, so a student without a
    /// class can be checked by passing their id.
    /// </summary>
    public static bool IsOfferingAvailableForClass(Offering offering, int schoolClassId)
    {
        if (offering == null)
            return false;

        // Wenn das Angebot keine Klassen-Zuordnungen hat, ist es für alle verfügbar
        if (offering.OfferingSchoolClasses == null || !offering.OfferingSchoolClasses.Any())
            return true;

        // Prüfen ob die Klasse in den OfferingSchoolClasses enthalten ist
        return offering.OfferingSchoolClasses.Any(osc => osc.SchoolClassId == schoolClassId);
    }

    /// <summary>
    /// Only picks the wording; it does not check availability, so callers should call it only after
    /// a failed check.
    /// </summary>
    public static string GetOfferingNotAvailableMessage(Offering offering, Student student)
    {
        // A null offering still yields a message, with empty quotes where the acronym would be.
        if (student?.SchoolClass == null)
            return $"Das Angebot '{offering?.Acronym}' kann nicht zugewiesen werden, da der Schüler keiner Klasse zugeordnet ist.";

        return $"Das Angebot '{offering?.Acronym}' ist nicht für die Klasse '{student.SchoolClass.Name}' verfügbar.";
    }
}
