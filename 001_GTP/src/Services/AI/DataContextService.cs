/*
 * Builds German plain-text blocks that describe the school's students, offerings, teachers and
 * classes as context for an AI chat, reading everything through IDataServiceProxy.
 * GetContextualDataAsync always starts with the database summary and then adds one section per
 * selected id in ChatContext, in the fixed order student, offering, class, teacher, followed by
 * the current view. Each public method catches its own exceptions, logs them and returns a German
 * error sentence instead of throwing, so a failing part still yields text. Related records are
 * found by loading full lists from the proxy and filtering them in memory. Two static helpers turn
 * the OfferingType and Day enums into display names.
 */
using GTP.Entities;
using GTP.Extensions;
using GTP.Services.AI;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GTP.Services.AI
{
    /// <summary>
    /// Implementierung des DataContext-Service für die GTP-Anwendung.
    /// Lädt und formatiert Daten aus der Datenbank für AI-Kontext.
    /// </summary>
    public class DataContextService : IDataContextService
    {
        /// <summary>
        /// Every database read in this class goes through this proxy; no other data source is used.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        /// <summary>
        /// Used only in the catch blocks and in the debug output of the summary.
        /// </summary>
        private readonly ILogger<DataContextService> _logger;

        /// <summary>
        /// The proxy parameter is named unitOfWork but is stored as the data proxy.
        /// </summary>
        public DataContextService(IDataServiceProxy unitOfWork, ILogger<DataContextService> logger)
        {
            // A null dependency fails here at construction rather than later on first use.
            _dataServiceProxy = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Lädt kontextspezifische Daten basierend auf den übergebenen Parametern.
        /// </summary>
        public async Task<string> GetContextualDataAsync(ChatContext context)
        {
            // Any exception in here is caught below, including a null context, which throws when
            // the first Selected id is read after the summary has been loaded.
            try
            {
                var contextData = new StringBuilder();

                // Immer: Datenbank-Übersicht laden
                var dbSummary = await GetDatabaseSummaryAsync();
                // The overview is added even when it is itself an error sentence, because
                // GetDatabaseSummaryAsync returns text instead of throwing.
                contextData.AppendLine("=== AKTUELLE DATENBANK-ÜBERSICHT ===");
                contextData.AppendLine(dbSummary);
                // Every section ends with a blank line, which keeps the headers apart in the final
                // text.
                contextData.AppendLine();

                // Bei ausgewähltem Schüler: Schülerdetails hinzufügen
                if (context.SelectedStudentId.HasValue)
                {
                    contextData.AppendLine("=== AUSGEWÄHLTER SCHÜLER ===");
                    // A missing id does not drop the section: the header is still written,
                    // followed by the "not found" sentence the detail method returns.
                    var studentDetails = await GetStudentDetailsAsync(context.SelectedStudentId.Value);
                    contextData.AppendLine(studentDetails);
                    contextData.AppendLine();
                }

                // Bei ausgewähltem Angebot: Angebotsdetails hinzufügen
                if (context.SelectedOfferingId.HasValue)
                {
                    contextData.AppendLine("=== AUSGEWÄHLTES ANGEBOT ===");
                    // Sections are independent, so with SelectedStudentId 5 and SelectedClassId 3
                    // the text holds overview, student and class blocks in that order, and no
                    // offering or teacher block.
                    var offeringDetails = await GetOfferingDetailsAsync(context.SelectedOfferingId.Value);
                    contextData.AppendLine(offeringDetails);
                    contextData.AppendLine();
                }

                // Bei ausgewählter Klasse: Klassendetails hinzufügen
                if (context.SelectedClassId.HasValue)
                {
                    contextData.AppendLine("=== AUSGEWÄHLTE KLASSE ===");
                    var classDetails = await GetClassDetailsAsync(context.SelectedClassId.Value);
                    contextData.AppendLine(classDetails);
                    contextData.AppendLine();
                }

                // Bei ausgewählter Lehrkraft: Lehrkraftdetails hinzufügen
                if (context.SelectedTeacherId.HasValue)
                {
                    contextData.AppendLine("=== AUSGEWÄHLTE LEHRKRAFT ===");
                    var teacherDetails = await GetTeacherDetailsAsync(context.SelectedTeacherId.Value);
                    contextData.AppendLine(teacherDetails);
                    contextData.AppendLine();
                }

                // Aktuelle Ansicht hinzufügen
                if (!string.IsNullOrEmpty(context.CurrentView))
                {
                    contextData.AppendLine("=== AKTUELLE ANSICHT ===");
                    // CurrentView is only tested for null or empty, so a value of spaces still
                    // produces this sentence.
                    contextData.AppendLine($"Der Benutzer befindet sich gerade in der '{context.CurrentView}'-Ansicht der Anwendung.");
                    contextData.AppendLine();
                }

                return contextData.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Erstellen der Kontextdaten");
                // The caller receives this fixed sentence in place of everything built so far.
                return "Fehler beim Laden der Kontextdaten.";
            }
        }

        /// <summary>
        /// Lädt eine Zusammenfassung der Datenbankstatistiken.
        /// </summary>
        public async Task<string> GetDatabaseSummaryAsync()
        {
            try
            {
                // The four lists below are loaded one after another, each awaited before the next
                // request starts.
                _logger.LogDebug("📊 Lade Datenbank-Übersicht...");

                var students = await _dataServiceProxy.GetAllStudentsAsync();
                var offerings = await _dataServiceProxy.GetAllOfferingsAsync();
                var teachers = await _dataServiceProxy.GetAllTeachersAsync();
                var classes = await _dataServiceProxy.GetAllSchoolClassesAsync();

                // Count() is used on each collection, so they are counted again for the log and
                // for the summary lines.
                _logger.LogDebug("📊 Datenbank-Statistiken: {Students} Schüler, {Offerings} Angebote, {Teachers} Lehrkräfte, {Classes} Klassen", students.Count(), offerings.Count(), teachers.Count(), classes.Count());

                var summary = new StringBuilder();
                summary.AppendLine($"Schüler gesamt: {students.Count()}");
                summary.AppendLine($"Angebote gesamt: {offerings.Count()}");
                summary.AppendLine($"Lehrkräfte gesamt: {teachers.Count()}");
                summary.AppendLine($"Klassen gesamt: {classes.Count()}");

                // Angebote nach Art aufschlüsseln
                var offeringsByType = offerings.GroupBy(o => o.OfferingType).ToList();
                if (offeringsByType.Any())
                {
                    summary.AppendLine();
                    summary.AppendLine("Angebote nach Art:");
                    foreach (var group in offeringsByType)
                    {
                        var typeName = GetOfferingTypeName(group.Key);
                        summary.AppendLine($"  - {typeName}: {group.Count()}");
                    }
                }

                // Angebote nach Wochentag aufschlüsseln
                var offeringsByDay = offerings.GroupBy(o => o.Day).ToList();
                if (offeringsByDay.Any())
                {
                    summary.AppendLine();
                    summary.AppendLine("Angebote nach Wochentag:");
                    // Days are sorted by the Day enum's underlying value before their German names
                    // are looked up.
                    foreach (var group in offeringsByDay.OrderBy(g => g.Key))
                    {
                        var dayName = GetDayName(group.Key);
                        summary.AppendLine($"  - {dayName}: {group.Count()}");
                    }
                }

                // Buskinder-Statistik
                var busChildren = students.Count(s => s.IsBusChild);
                // The bus line and its leading blank line appear only when at least one student is
                // a bus child.
                if (busChildren > 0)
                {
                    summary.AppendLine();
                    summary.AppendLine($"Buskinder: {busChildren} von {students.Count()} Schülern");
                }

                // Sonderpädagogischer Bedarf
                var specialEducation = students.Count(s => s.NeedsSpecialEducation);
                if (specialEducation > 0)
                {
                    // This line has no blank line before it, so it sits directly under the bus
                    // line, or under the weekday breakdown when there are no bus children.
                    summary.AppendLine($"Schüler mit sonderpädagogischem Bedarf: {specialEducation}");
                }

                // Klassenverteilung
                if (classes.Any())
                {
                    summary.AppendLine();
                    summary.AppendLine("=== KLASSEN-ÜBERSICHT ===");
                    foreach (var schoolClass in classes.OrderBy(c => c.Name))
                    {
                        // Each class filters the full student list again by SchoolClassId.
                        var studentsInClass = students.Where(s => s.SchoolClassId == schoolClass.Id).ToList();
                        summary.AppendLine($"Klasse {schoolClass.Name}: {studentsInClass.Count} Schüler");

                        if (studentsInClass.Any())
                        {
                            // Example: class 5a holding Max Bauer and Anna Alt prints "Klasse 5a:
                            // 2 Schüler" and then "  Schüler: Anna Alt, Max Bauer", sorted by last
                            // name and then first name.
                            var studentNames = studentsInClass.OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
                                .Select(s => $"{s.FirstName} {s.LastName}")
                                .ToList();
                            summary.AppendLine($"  Schüler: {string.Join(", ", studentNames)}");
                        }
                        // Every class block ends with a blank line, even a class with no students.
                        summary.AppendLine();
                    }
                }

                return summary.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Erstellen der Datenbankzusammenfassung");
                // Because of this return, GetContextualDataAsync places the error sentence under
                // the overview header.
                return "Fehler beim Laden der Datenbankstatistiken.";
            }
        }

        /// <summary>
        /// Lädt Details zu einem spezifischen Schüler.
        /// </summary>
        public async Task<string> GetStudentDetailsAsync(int studentId)
        {
            try
            {
                // The navigation properties SchoolClass and Participations are used as the proxy
                // returns them; a null SchoolClass prints "Nicht zugeordnet".
                var student = await _dataServiceProxy.GetStudentByIdAsync(studentId);
                if (student == null)
                {
                    return $"Schüler mit ID {studentId} nicht gefunden.";
                }

                var details = new StringBuilder();
                details.AppendLine($"Name: {student.FirstName} {student.LastName}");
                details.AppendLine($"Klasse: {student.SchoolClass?.Name ?? "Nicht zugeordnet"}");

                if (student.IsBusChild)
                {
                    details.AppendLine("Buskind: Ja");
                    // BusInfo is printed only for bus children, and only when it is not null or
                    // empty.
                    if (!string.IsNullOrEmpty(student.BusInfo))
                        details.AppendLine($"Bus-Info: {student.BusInfo}");
                }

                if (student.NeedsSpecialEducation)
                {
                    details.AppendLine("Sonderpädagogischer Bedarf: Ja");
                }

                if (!string.IsNullOrEmpty(student.AddInfo))
                {
                    details.AppendLine($"Zusatzinformationen: {student.AddInfo}");
                }

                // Teilnahmen anzeigen
                if (student.Participations?.Any() == true)
                {
                    details.AppendLine();
                    details.AppendLine("Teilnahmen:");
                    // Participations without an Offering are skipped. The rest are grouped by the
                    // offering's day in enum order, and the acronyms within a day keep the order
                    // of the collection.
                    var participationsByDay = student.Participations
                        .Where(p => p.Offering != null)
                        .GroupBy(p => p.Offering.Day)
                        .OrderBy(g => g.Key);

                    foreach (var dayGroup in participationsByDay)
                    {
                        var dayName = GetDayName(dayGroup.Key);
                        var offerings = string.Join(", ", dayGroup.Select(p => p.Offering.Acronym));
                        // Example: one Monday offering "CH" and two Tuesday offerings "SP" and
                        // "KU" give "  - Montag: CH" and "  - Dienstag: SP, KU".
                        details.AppendLine($"  - {dayName}: {offerings}");
                    }

                    // SumFullTimeWeek is printed as stored. If every participation lacks an
                    // Offering, this line follows the "Teilnahmen:" header with no day lines
                    // between them.
                    details.AppendLine($"Ganztage pro Woche: {student.SumFullTimeWeek}");
                }
                else
                {
                    details.AppendLine("Keine Angebots-Teilnahmen.");
                }

                return details.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Schülerdetails für ID {StudentId}", studentId);
                return $"Fehler beim Laden der Details für Schüler {studentId}.";
            }
        }

        /// <summary>
        /// Lädt Details zu einem spezifischen Angebot.
        /// </summary>
        public async Task<string> GetOfferingDetailsAsync(int offeringId)
        {
            try
            {
                var offering = await _dataServiceProxy.GetOfferingByIdAsync(offeringId);
                if (offering == null)
                {
                    return $"Angebot mit ID {offeringId} nicht gefunden.";
                }

                var details = new StringBuilder();
                details.AppendLine($"Kürzel: {offering.Acronym}");
                // A null Name is replaced, but Acronym is printed as it is.
                details.AppendLine($"Name: {offering.Name ?? "Nicht angegeben"}");
                details.AppendLine($"Art: {GetOfferingTypeName(offering.OfferingType)}");
                details.AppendLine($"Wochentag: {GetDayName(offering.Day)}");
                // FullDay is shown as "Ja" or "Nein".
                details.AppendLine($"Ganztag: {(offering.FullDay ? "Ja" : "Nein")}");

                if (offering.Teacher != null)
                {
                    details.AppendLine($"Lehrkraft: {offering.Teacher.Name}");
                }

                if (!string.IsNullOrEmpty(offering.Room))
                {
                    details.AppendLine($"Raum: {offering.Room}");
                }

                if (!string.IsNullOrEmpty(offering.AdditionalInformation))
                {
                    details.AppendLine($"Zusatzinformationen: {offering.AdditionalInformation}");
                }

                // Teilnehmende Schüler anzeigen
                var participatingStudents = (await _dataServiceProxy.GetAllStudentsAsync())
                    .Where(s => s.Participations.Any(p => p.OfferingId == offeringId))
                    .ToList();

                // The participant count is always printed, including 0; the name list follows only
                // when the count is above 0.
                details.AppendLine($"Teilnehmer: {participatingStudents.Count}");

                if (participatingStudents.Any())
                {
                    details.AppendLine("Teilnehmende Schüler:");
                    foreach (var student in participatingStudents.OrderBy(p => p.LastName)
                        .ThenBy(p => p.FirstName))
                    {
                        // Participants are sorted by last name and then first name, and each shows
                        // the class name or "Keine Klasse".
                        details.AppendLine($"  - {student.FirstName} {student.LastName} ({student.SchoolClass?.Name ?? "Keine Klasse"})");
                    }
                }

                return details.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Angebotsdetails für ID {OfferingId}", offeringId);
                return $"Fehler beim Laden der Details für Angebot {offeringId}.";
            }
        }

        /// <summary>
        /// Lädt Details zu einer spezifischen Klasse.
        /// </summary>
        public async Task<string> GetClassDetailsAsync(int classId)
        {
            try
            {
                var schoolClass = await _dataServiceProxy.GetSchoolClassByIdAsync(classId);
                if (schoolClass == null)
                {
                    return $"Klasse mit ID {classId} nicht gefunden.";
                }

                var details = new StringBuilder();
                details.AppendLine($"Klassenname: {schoolClass.Name}");

                if (schoolClass.Teacher != null)
                {
                    details.AppendLine($"Klassenlehrkraft: {schoolClass.Teacher.Name}");
                }

                // Only a true Absent adds a status line; a class that is present gets no status
                // line.
                if (schoolClass.Absent)
                {
                    details.AppendLine("Status: Abwesend");
                }

                if (!string.IsNullOrEmpty(schoolClass.AdditionalInformation))
                {
                    details.AppendLine($"Zusatzinformationen: {schoolClass.AdditionalInformation}");
                }

                // Schüler der Klasse anzeigen
                var studentsInClass = (await _dataServiceProxy.GetAllStudentsAsync())
                    .Where(s => s.SchoolClassId == classId)
                    .ToList();

                details.AppendLine($"Schüleranzahl: {studentsInClass.Count}");

                if (studentsInClass.Any())
                {
                    // The two counters are printed only when they are above 0, so a class with no
                    // bus children shows no bus line.
                    var busChildren = studentsInClass.Count(s => s.IsBusChild);
                    var specialEducation = studentsInClass.Count(s => s.NeedsSpecialEducation);

                    if (busChildren > 0)
                        details.AppendLine($"Buskinder: {busChildren}");
                    if (specialEducation > 0)
                        details.AppendLine($"Schüler mit sonderpädagogischem Bedarf: {specialEducation}");

                    details.AppendLine();
                    details.AppendLine("Schüler der Klasse:");
                    foreach (var student in studentsInClass.OrderBy(s => s.LastName).ThenBy(s => s.FirstName))
                    {
                        // Example: a student who is a bus child and needs special education gets "
                        // (Bus, *)", a student with neither flag gets no suffix.
                        var flags = new List<string>();
                        if (student.IsBusChild) flags.Add("Bus");
                        if (student.NeedsSpecialEducation) flags.Add("*");

                        var flagText = flags.Any() ? $" ({string.Join(", ", flags)})" : "";
                        details.AppendLine($"  - {student.FirstName} {student.LastName}{flagText}");
                    }
                }

                return details.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Klassendetails für ID {ClassId}", classId);
                return $"Fehler beim Laden der Details für Klasse {classId}.";
            }
        }

        /// <summary>
        /// Lädt Details zu einer spezifischen Lehrkraft.
        /// </summary>
        public async Task<string> GetTeacherDetailsAsync(int teacherId)
        {
            try
            {
                var teacher = await _dataServiceProxy.GetTeacherByIdAsync(teacherId);
                if (teacher == null)
                {
                    return $"Lehrkraft mit ID {teacherId} nicht gefunden.";
                }

                var details = new StringBuilder();
                details.AppendLine($"Name: {teacher.Name}");

                if (!string.IsNullOrEmpty(teacher.AdditionalInformation))
                {
                    details.AppendLine($"Zusatzinformationen: {teacher.AdditionalInformation}");
                }

                // Angebote der Lehrkraft anzeigen
                var teacherOfferings = (await _dataServiceProxy.GetAllOfferingsAsync())
                    .Where(o => o.TeacherId == teacherId)
                    .ToList();

                // The number of offerings is always written, even when it is 0.
                details.AppendLine($"Anzahl Angebote: {teacherOfferings.Count}");

                if (teacherOfferings.Any())
                {
                    details.AppendLine();
                    details.AppendLine("Angebote:");
                    // Sorted by the Day enum value and then by acronym. A null offering Name
                    // leaves empty parentheses, because interpolating null produces an empty
                    // string.
                    foreach (var offering in teacherOfferings.OrderBy(o => o.Day).ThenBy(o => o.Acronym))
                    {
                        var dayName = GetDayName(offering.Day);
                        var typeName = GetOfferingTypeName(offering.OfferingType);
                        details.AppendLine($"  - {offering.Acronym} ({offering.Name}) - {dayName}, {typeName}");
                    }
                }

                // Klassen, bei denen die Lehrkraft Klassenlehrkraft ist
                var classes = (await _dataServiceProxy.GetAllSchoolClassesAsync())
                    .Where(c => c.TeacherId == teacherId)
                    .ToList();

                if (classes.Any())
                {
                    details.AppendLine();
                    details.AppendLine("Klassenlehrkraft für:");
                    foreach (var schoolClass in classes.OrderBy(c => c.Name))
                    {
                        details.AppendLine($"  - {schoolClass.Name}");
                    }
                }

                return details.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Lehrkraftdetails für ID {TeacherId}", teacherId);
                // The id is written into the text, so the caller can tell which teacher failed.
                return $"Fehler beim Laden der Details für Lehrkraft {teacherId}.";
            }
        }

        #region Hilfsmethoden

        /// <summary>
        /// Passes the enum to the GetDescription extension and returns its text unchanged; the
        /// summary, offering and teacher sections all use this one mapping.
        /// </summary>
        private static string GetOfferingTypeName(OfferingType type)
        {
            return type.GetDescription();
        }

        /// <summary>
        /// Maps the five weekdays to their German names. Any other Day value falls back to
        /// ToString(), which gives the member name, or the number for a value with no defined
        /// member.
        /// </summary>
        private static string GetDayName(Day day)
        {
            return day switch
            {
                Day.MONDAY => "Montag",
                Day.TUESDAY => "Dienstag",
                Day.WEDNESDAY => "Mittwoch",
                Day.THURSDAY => "Donnerstag",
                Day.FRIDAY => "Freitag",
                _ => day.ToString()
            };
        }

        #endregion
    }
}
