/*
 * Counts how many students hold a participation in each offering, and turns any count above an
 * offering's positive participant limit into a CapacityViolation. It then asks the user whether to
 * proceed. FindViolations measures the state exactly as passed in. FindProjectedViolations
 * measures a planned assignment: it counts everyone except the assignees, then adds the assignees.
 * Both results can go to ConfirmViolations, which builds the text with BuildMessage and opens
 * DialogService.Confirm only when at least one violation exists. Nothing is kept between calls;
 * every result is computed from the collections given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using GTP.Entities;
using GTP.Types;

namespace GTP.Services
{
    /// <summary>
    /// Prüft, ob durch eine Zuweisung von Schülern eine Angebothöchstteilnehmerzahl (MaxParticipants)
    /// überschritten wird, und bittet den Benutzer ggf. um Bestätigung.
    /// </summary>
    public static class OfferingCapacityService
    {
        /// <summary>
        /// Zählt, wie viele Schüler aktuell dem Angebot (per Id) zugewiesen sind.
        /// </summary>
        public static int CountOccupancy(IEnumerable<Student> allStudents, int offeringId)
        {
            // A null student collection means zero occupancy instead of an exception.
            if (allStudents == null) return 0;
            // A participation matches either by its key OfferingId or by the Id of a loaded
            // Offering navigation, so a student is found when only one of the two is filled in.
            // Each student counts at most once, even with several matching participations.
            return allStudents.Count(s => s?.Participations != null &&
                                          s.Participations.Any(p => p != null &&
                                              (p.OfferingId == offeringId ||
                                               (p.Offering != null && p.Offering.Id == offeringId))));
        }

        /// <summary>
        /// Ermittelt alle Angebote (eindeutig nach Id), deren MaxParticipants > 0 ist und die,
        /// gemessen an den übergebenen Schülern, über ihrem erlaubten Maximum liegen.
        /// </summary>
        public static List<CapacityViolation> FindViolations(
            IEnumerable<Student> allStudents,
            IEnumerable<Offering> candidateOfferings)
        {
            var violations = new List<CapacityViolation>();
            if (candidateOfferings == null) return violations;

            // Materialized once because CountOccupancy walks it again for every offering. A null
            // input becomes an empty list, so every count is zero and nothing is reported.
            var students = allStudents?.ToList() ?? new List<Student>();

            // Jedes Angebot (Id) nur einmal prüfen — es wird von der ersten Instanz zum Zeitpunkt
            // der Prüfung gemessen; gleiche Angebote liefern dieselbe Belegungszahl.
            foreach (var o in candidateOfferings.Where(o => o != null).GroupBy(o => o.Id).Select(g => g.First()))
            {
                // A null or non-positive MaxParticipants means there is no limit, so the offering
                // is skipped entirely.
                var max = o.MaxParticipants ?? 0;
                if (max <= 0) continue;

                var current = CountOccupancy(students, o.Id);
                // The comparison is strictly greater: with Max 12, a count of 12 passes and only
                // 13 or more is reported.
                if (current > max)
                    violations.Add(new CapacityViolation { Offering = o, Current = current, Max = max });
            }
            return violations;
        }

        // Prüft, ob ein Schüler dem Angebot (per Id) zugewiesen ist.
        private static bool HasOffering(Student student, int offeringId)
        {
            // Uses the same key-or-navigation matching as CountOccupancy, applied to one student
            // so the projection can leave assignees out before testing membership.
            return student?.Participations != null &&
                   student.Participations.Any(p => p != null &&
                       (p.OfferingId == offeringId ||
                        (p.Offering != null && p.Offering.Id == offeringId)));
        }

        /// <summary>
        /// Prognostizierte Überschreitungen für eine beabsichtigte Zuweisung: misst die Belegung
        /// <b>ohne</b> die zuzuweisenden Schüler (Basisbestand) und addiert die Zuweisungen, damit
        /// ein bereits zugewiesener Schüler beim erneuten Zuweisen nicht doppelt gezählt wird.
        /// Prüft jedes Angebot (Id) höchstens einmal; Angebote mit MaxParticipants &lt;= 0
        /// werden nicht geprüft.
        /// </summary>
        public static List<CapacityViolation> FindProjectedViolations(
            IEnumerable<Student> allStudents,
            IEnumerable<Student> assignees,
            IEnumerable<Offering> assignedOfferings)
        {
            var violations = new List<CapacityViolation>();
            if (assignedOfferings == null) return violations;

            var students = allStudents?.ToList() ?? new List<Student>();
            // Assignees are reduced to distinct Ids, so a student listed twice is added once and
            // null entries are dropped.
            var assigneeIds = new HashSet<int>(
                (assignees ?? Enumerable.Empty<Student>()).Where(s => s != null).Select(s => s.Id));
            var assigneeCount = assigneeIds.Count;

            foreach (var o in assignedOfferings.Where(o => o != null).GroupBy(o => o.Id).Select(g => g.First()))
            {
                var max = o.MaxParticipants ?? 0;
                if (max <= 0) continue; // <= 0 = keine Prüfung
                // The baseline leaves out every assignee, whether or not they already hold this
                // offering. This is why re-assigning a student who is already a member is not
                // counted twice.
                var baseline = students.Count(s => s != null && !assigneeIds.Contains(s.Id) && HasOffering(s, o.Id));
                // Every assignee is added to every listed offering. Example: Max 10, eight
                // students hold the offering, two of them among three assignees. The baseline is 8
                // - 2 = 6 and the projection is 6 + 3 = 9, so there is no violation. A plain count
                // plus three would have given 11.
                var projected = baseline + assigneeCount;
                if (projected > max)
                    violations.Add(new CapacityViolation { Offering = o, Current = projected, Max = max });
            }
            return violations;
        }

        /// <summary>
        /// Baut die Bestätigungsmeldung anhand einer Liste von Überschreitungen auf.
        /// </summary>
        public static string BuildMessage(IReadOnlyCollection<CapacityViolation> violations)
        {
            var sb = new StringBuilder();
            // The heading uses singular or plural wording depending on whether exactly one
            // offering is over its limit.
            sb.AppendLine(violations.Count == 1
                ? "Die folgende Gruppe überschreitet damit die maximale Teilnehmerzahl:"
                : "Die folgenden Gruppen überschreiten damit die maximale Teilnehmerzahl:");
            sb.AppendLine();

            // Lines are ordered by offering acronym, independent of the order in which the
            // violations were found.
            foreach (var v in violations.OrderBy(v => v.Offering.Acronym))
            {
                // Only the acronym is shown when the name is blank; otherwise the acronym and the
                // name are joined by a dash.
                var name = string.IsNullOrWhiteSpace(v.Offering.Name)
                    ? v.Offering.Acronym
                    : $"{v.Offering.Acronym} – {v.Offering.Name}";
                // Each line shows occupancy over maximum, for example 13 / 12 belegt.
                sb.AppendLine($"• {name}: {v.Current} / {v.Max} belegt");
            }

            sb.AppendLine();
            sb.Append("Möchten Sie die Zuweisung trotzdem durchführen?");
            return sb.ToString();
        }

        /// <summary>
        /// Prüft und fragt ggf. nach. Gibt <c>true</c> zurück, wenn die Zuweisung fortgesetzt werden
        /// soll (Nutzer hat überschrieben oder es gibt keine Überschreitung), <c>false</c> wenn der
        /// Nutzer die Zuweisung abgebrochen hat.
        /// </summary>
        public static bool ConfirmOverCapacity(
            IEnumerable<Student> allStudents,
            IEnumerable<Offering> candidateOfferings,
            Window owner = null)
        {
            // Measures occupancy as passed in. For a planned assignment, FindProjectedViolations
            // handed to ConfirmViolations avoids counting a re-assigned student twice.
            return ConfirmViolations(FindViolations(allStudents, candidateOfferings), owner);
        }

        /// <summary>
        /// Zeigt für die übergebenen Überschreitungen den Bestätigungsdialog.
        /// </summary>
        public static bool ConfirmViolations(IReadOnlyCollection<CapacityViolation> violations, Window owner = null)
        {
            // Null or empty input skips the dialog and returns true, so proceeding is the default
            // when nothing exceeds a limit.
            if (violations == null || violations.Count == 0) return true;

            return DialogService.Confirm(
                BuildMessage(violations),
                owner,
                title: "Teilnehmerbegrenzung überschritten",
                confirmText: "Trotzdem zuweisen",
                cancelText: "Abbrechen");
        }

        /// <summary>
        /// Describes one over-limit offering. Current is the measured or the projected count,
        /// depending on which finder created it. The values are init-only, so they are fixed once
        /// the object is created.
        /// </summary>
        public sealed class CapacityViolation
        {
            public Offering Offering { get; init; }
            public int Current { get; init; }
            public int Max { get; init; }
        }
    }
}
