/*
 * Answers staff questions for an AI client through tool methods whose Description attributes tell
 * the client when to call each one and what to pass. Each tool loads complete lists from the data
 * service proxy and filters, groups and sorts them in memory. Each tool returns a German text
 * block, and problems such as unknown input or a rejected query are reported as text rather than
 * thrown. RunSqlQuery passes its text through ValidateSql, which may rewrite it, then runs it
 * through the proxy and formats the rows with FormatResult. ParseDay and GetDayName are shared by
 * every tool that reads or prints a weekday, and the class holds no mutable state.
 */
using GTP.Extensions;
using GTP.Types;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;

namespace GTP.Services.AI.Tools;

/// <summary>
/// KI-Tools für schreibgeschützte Abfragen gegen die GTP-Daten.
/// </summary>
/// <remarks>
/// Der KI-Client ruft diese C#-Methoden bei Datenfragen automatisch auf
/// (Function Calling). Alle Tools lesen ausschließlich über den
/// IDataServiceProxy – es findet keine Manipulation statt.
/// </remarks>
public class DataQueryTools
{
    private readonly UI.Services.Proxy.IDataServiceProxy _dataService;
    private readonly ILogger<DataQueryTools> _logger;

    /// <summary>
    /// Lowercase names of the tables the fallback query may read. ValidateSql lowercases each table
    /// name it finds after FROM or JOIN before comparing, so "Students" and "students" are treated
    /// alike.
    /// </summary>
    private static readonly string[] AllowedTables =
    {
        "students", "schoolclasses", "teachers", "offerings", "participations", "offeringschoolclasses"
    };

    /// <summary>
    /// Caps fallback output in two places: ValidateSql appends "LIMIT 100" when the query has no
    /// LIMIT, and FormatResult prints at most 100 rows even if a query's own LIMIT allowed more.
    /// </summary>
    private const int MaxSqlRows = 100;

    public DataQueryTools(UI.Services.Proxy.IDataServiceProxy dataService, ILogger<DataQueryTools> logger)
    {
        _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Awaits the four full lists one after another and derives every figure in memory. The class
    /// line counts students per class by SchoolClassId, so a class with no students still appears
    /// with "0 Schüler".
    /// </summary>
    [Description("Liefert eine Übersicht über den Datenbestand: Anzahl Schüler, Klassen, Lehrkräfte und Angebote sowie Angebote nach Art und Wochentag, Buskinder und Schüler mit sonderpädagogischem Bedarf.")]
    public async Task<string> GetDatabaseSummary()
    {
        _logger.LogInformation("📊 [Tool] GetDatabaseSummary");

        var students = (await _dataService.GetAllStudentsAsync()).ToList();
        var offerings = (await _dataService.GetAllOfferingsAsync()).ToList();
        var teachers = (await _dataService.GetAllTeachersAsync()).ToList();
        var classes = (await _dataService.GetAllSchoolClassesAsync()).ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"Schüler: {students.Count}, Klassen: {classes.Count}, Lehrkräfte: {teachers.Count}, Angebote: {offerings.Count}");
        sb.AppendLine($"Buskinder: {students.Count(s => s.IsBusChild)}");
        sb.AppendLine($"Schüler mit sonderpädagogischem Bedarf: {students.Count(s => s.NeedsSpecialEducation)}");

        sb.AppendLine("Angebote nach Art:");
        // Groups appear in the order their OfferingType first occurs in the loaded list, while the
        // weekday groups below are sorted by the Day enum value.
        foreach (var group in offerings.GroupBy(o => o.OfferingType))
        {
            sb.AppendLine($"  - {group.Key.GetDescription()}: {group.Count()}");
        }

        sb.AppendLine("Angebote nach Wochentag:");
        foreach (var group in offerings.GroupBy(o => o.Day).OrderBy(g => g.Key))
        {
            sb.AppendLine($"  - {GetDayName(group.Key)}: {group.Count()}");
        }

        sb.AppendLine("Klassen: " + string.Join(", ", classes.OrderBy(c => c.Name).Select(c =>
            $"{c.Name} ({students.Count(s => s.SchoolClassId == c.Id)} Schüler)")));

        return sb.ToString();
    }

    /// <summary>
    /// Counts participants per offering by scanning every student's Participations for the
    /// offering's Id, so the figure reflects the student records rather than a stored count.
    /// </summary>
    [Description("Listet die REGULÄREN wöchentlichen Angebote (AGs, Betreuung, Lernzeit, Mittagessen) mit Wochentag, Art, Lehrkraft und Teilnehmerzahl. Optional gefiltert nach Wochentag (z. B. 'Montag'). NICHT für Tagesangebote – dafür ListDailyOfferings verwenden.")]
    public async Task<string> ListOfferings(
        [Description("Optional: Wochentag (Montag, Dienstag, Mittwoch, Donnerstag, Freitag)")] string? weekday = null)
    {
        _logger.LogInformation("📋 [Tool] ListOfferings: {Weekday}", weekday ?? "(alle)");

        var offerings = (await _dataService.GetAllOfferingsAsync()).ToList();
        var students = (await _dataService.GetAllStudentsAsync()).ToList();

        // ParseDay returns null both for an empty argument and for an unrecognised one; the check
        // below tells them apart. An empty value means no filter, while "Samstag" yields null with
        // non-empty input and gets the error reply.
        var day = ParseDay(weekday);
        if (!string.IsNullOrWhiteSpace(weekday) && day == null)
        {
            return $"Unbekannter Wochentag '{weekday}'. Gültig: Montag bis Freitag.";
        }

        // Without a day filter the loaded list is used as it is; sorting happens later in the
        // loop, so both paths share one output format.
        var filtered = day.HasValue ? offerings.Where(o => o.Day == day.Value).ToList() : offerings;
        if (filtered.Count == 0)
        {
            return day.HasValue ? $"Am {GetDayName(day.Value)} gibt es keine Angebote." : "Es sind keine Angebote angelegt.";
        }

        var sb = new StringBuilder();
        sb.AppendLine(day.HasValue ? $"Angebote am {GetDayName(day.Value)}:" : "Alle Angebote:");
        foreach (var offering in filtered.OrderBy(o => o.Day).ThenBy(o => o.Name))
        {
            var participantCount = students.Count(s => s.Participations.Any(p => p.OfferingId == offering.Id));
            sb.AppendLine($"- {offering.Name} ({offering.Acronym}), {GetDayName(offering.Day)}, {offering.OfferingType.GetDescription()}, Lehrkraft: {offering.Teacher?.Name ?? "-"}, Teilnehmer: {participantCount}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads ad-hoc offerings through their own proxy call, and each line is built only from the
    /// fields that are present. No participant count is given, and the closing note explains that
    /// to the AI client.
    /// </summary>
    [Description("Listet die TAGESANGEBOTE (Ad-hoc-Angebote, die Kinder morgens per QR-Code für den aktuellen Tag wählen) mit Wochentag, Art, Uhrzeit, Raum, Lehrkraft, Teilnehmerlimit und Online-Status (veröffentlicht oder nicht). Hilft auch bei der Frage, warum ein Tagesangebot nicht online sichtbar ist. Optional gefiltert nach Wochentag. NICHT für reguläre wöchentliche Angebote – dafür ListOfferings verwenden.")]
    public async Task<string> ListDailyOfferings(
        [Description("Optional: Wochentag (Montag, Dienstag, Mittwoch, Donnerstag, Freitag)")] string? weekday = null)
    {
        _logger.LogInformation("📅 [Tool] ListDailyOfferings: {Weekday}", weekday ?? "(alle)");

        var offerings = (await _dataService.GetAllAdHocOfferingsAsync()).ToList();

        var day = ParseDay(weekday);
        if (!string.IsNullOrWhiteSpace(weekday) && day == null)
        {
            return $"Unbekannter Wochentag '{weekday}'. Gültig: Montag bis Freitag.";
        }

        var filtered = day.HasValue ? offerings.Where(o => o.Day == day.Value).ToList() : offerings;
        if (filtered.Count == 0)
        {
            return day.HasValue ? $"Am {GetDayName(day.Value)} gibt es keine Tagesangebote." : "Es sind keine Tagesangebote angelegt.";
        }

        var sb = new StringBuilder();
        sb.AppendLine(day.HasValue ? $"Tagesangebote am {GetDayName(day.Value)}:" : "Alle Tagesangebote:");
        foreach (var offering in filtered.OrderBy(o => o.Day).ThenBy(o => o.Name))
        {
            var details = new List<string>
            {
                GetDayName(offering.Day),
                offering.OfferingType.GetDescription()
            };

            if (!string.IsNullOrWhiteSpace(offering.TimeRange))
            {
                details.Add($"{offering.TimeRange} Uhr");
            }

            if (!string.IsNullOrWhiteSpace(offering.Room))
            {
                details.Add($"Raum {offering.Room}");
            }

            details.Add($"Lehrkraft: {offering.Teacher?.Name ?? "-"}");

            // A null, zero or negative MaxParticipants is reported as having no limit; only a
            // positive value is printed as "max. N Kinder".
            details.Add(offering.MaxParticipants is > 0
                ? $"max. {offering.MaxParticipants} Kinder"
                : "ohne Teilnehmerlimit");

            // Prints the status value's text form as it stands, which lets the client explain why
            // an offering is not visible online.
            details.Add($"Status: {offering.OnlinePublishStatus}");

            sb.AppendLine($"- {offering.Name} ({offering.Acronym}): {string.Join(", ", details)}");
        }

        sb.AppendLine();
        // Appended after the list whenever at least one offering was printed; the empty cases
        // return earlier without it.
        sb.AppendLine("Hinweis: Die Anmeldungen zu Tagesangeboten treffen die Kinder morgens per QR-Code online; tagesaktuelle Teilnehmerzahlen liegen daher nicht in der lokalen Datenbank vor.");

        return sb.ToString();
    }

    /// <summary>
    /// An offering matches when its name contains the term or its acronym equals it, both ignoring
    /// case, and every match is reported. For example, "ag" matches the acronym "AG" exactly but
    /// not "AG2", yet it also matches any name containing "ag", such as "Mittagessen".
    /// </summary>
    [Description("Liefert Teilnehmerzahl und Teilnehmerliste eines REGULÄREN Angebots (AG, Betreuung, Lernzeit, Mittagessen). Beantwortet Fragen wie 'Wie viele Kinder sind im Angebot X?'. Der Name muss nicht exakt sein.")]
    public async Task<string> GetOfferingParticipants(
        [Description("Name oder Kürzel des Angebots, z. B. 'Draußenspiele' oder 'AG2'")] string offeringName)
    {
        if (string.IsNullOrWhiteSpace(offeringName))
        {
            return "Bitte den Namen des Angebots angeben.";
        }

        _logger.LogInformation("👥 [Tool] GetOfferingParticipants: {Offering}", offeringName);

        var offerings = (await _dataService.GetAllOfferingsAsync()).ToList();
        var term = offeringName.Trim();

        var matches = offerings.Where(o =>
            (o.Name?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (o.Acronym?.Equals(term, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        // On no match the reply lists all offerings, so the client can retry with an exact name;
        // students are loaded only after a match exists.
        if (matches.Count == 0)
        {
            var all = string.Join(", ", offerings.OrderBy(o => o.Name).Select(o => $"{o.Name} ({o.Acronym})"));
            return $"Kein Angebot mit Namen '{term}' gefunden. Vorhandene Angebote: {all}";
        }

        var students = (await _dataService.GetAllStudentsAsync()).ToList();
        var sb = new StringBuilder();

        foreach (var offering in matches)
        {
            // Participants are sorted by last name, then first name, and each match gets its own
            // block separated by a blank line.
            var participants = students
                .Where(s => s.Participations.Any(p => p.OfferingId == offering.Id))
                .OrderBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ToList();

            sb.AppendLine($"Angebot \"{offering.Name}\" ({offering.Acronym}), {GetDayName(offering.Day)}, {offering.OfferingType.GetDescription()}: {participants.Count} Teilnehmer");
            foreach (var student in participants)
            {
                sb.AppendLine($"  - {student.FirstName} {student.LastName} (Klasse {student.SchoolClass?.Name ?? "-"})");
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    [Description("Liefert alle Schüler einer Klasse inkl. Anzahl, Buskinder und sonderpädagogischem Bedarf.")]
    public async Task<string> GetClassStudents(
        [Description("Klassenname, z. B. '3b'")] string className)
    {
        if (string.IsNullOrWhiteSpace(className))
        {
            return "Bitte einen Klassennamen angeben.";
        }

        _logger.LogInformation("🏫 [Tool] GetClassStudents: {Class}", className);

        var classes = (await _dataService.GetAllSchoolClassesAsync()).ToList();
        // An exact name match, ignoring case, wins first; otherwise the first class whose name
        // contains the text in load order is used. For example, "3" with classes "3a" and "3b" and
        // no class named "3" returns only one of them.
        var schoolClass = classes.FirstOrDefault(c => c.Name.Equals(className.Trim(), StringComparison.OrdinalIgnoreCase))
                          ?? classes.FirstOrDefault(c => c.Name.Contains(className.Trim(), StringComparison.OrdinalIgnoreCase));

        if (schoolClass == null)
        {
            return $"Klasse '{className}' nicht gefunden. Vorhandene Klassen: {string.Join(", ", classes.OrderBy(c => c.Name).Select(c => c.Name))}";
        }

        // Students are selected by SchoolClassId against the found class and sorted by last name,
        // then first name.
        var students = (await _dataService.GetAllStudentsAsync())
            .Where(s => s.SchoolClassId == schoolClass.Id)
            .OrderBy(s => s.LastName)
            .ThenBy(s => s.FirstName)
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"Klasse {schoolClass.Name}: {students.Count} Schüler" +
                      (schoolClass.Teacher != null ? $", Klassenleitung: {schoolClass.Teacher.Name}" : ""));
        foreach (var student in students)
        {
            // Traits are listed only when set; a bus child's BusInfo is added in parentheses only
            // when it is not empty.
            var traits = new List<string>();
            if (student.IsBusChild)
                traits.Add("Buskind" + (string.IsNullOrEmpty(student.BusInfo) ? "" : $" ({student.BusInfo})"));
            if (student.NeedsSpecialEducation)
                traits.Add("sonderpäd. Bedarf");
            sb.AppendLine($"  - {student.FirstName} {student.LastName}" +
                          (traits.Count > 0 ? " – " + string.Join(", ", traits) : ""));
        }

        return sb.ToString();
    }

    [Description("Sucht einen Schüler nach Namen und liefert Details: Klasse, Bus-Informationen und alle Angebots-Teilnahmen nach Wochentag (mit Uhrzeit, falls hinterlegt). Beantwortet damit auch Fragen wie 'Wo ist Kind X heute?' – der Wochenplan zeigt, in welchem Angebot das Kind an einem Tag ist.")]
    public async Task<string> FindStudent(
        [Description("Vor- und/oder Nachname des Schülers")] string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Bitte einen Namen angeben.";
        }

        _logger.LogInformation("🧒 [Tool] FindStudent: {Name}", name);

        var students = (await _dataService.GetAllStudentsAsync()).ToList();
        // Each space-separated word must occur in the first or last name, ignoring case. For
        // example, "Anna Mü" matches a student whose first name contains "Anna" and whose last
        // name contains "Mü", in either order.
        var terms = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var matches = students
            .Where(s => terms.All(t =>
                s.FirstName.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                s.LastName.Contains(t, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(s => s.LastName)
            .ThenBy(s => s.FirstName)
            .ToList();

        if (matches.Count == 0)
        {
            return $"Kein Schüler mit Namen '{name}' gefunden.";
        }

        // More than five hits returns a request to narrow the search instead of details. With 20
        // matches the reply states 20 but names only the first 15 in sorted order.
        if (matches.Count > 5)
        {
            return $"{matches.Count} Schüler gefunden – bitte genauer eingrenzen: " +
                   string.Join(", ", matches.Take(15).Select(s => $"{s.FirstName} {s.LastName} ({s.SchoolClass?.Name ?? "-"})"));
        }

        var sb = new StringBuilder();
        foreach (var student in matches)
        {
            sb.AppendLine($"{student.FirstName} {student.LastName}, Klasse {student.SchoolClass?.Name ?? "-"}");
            if (student.IsBusChild)
                sb.AppendLine($"  Buskind: Ja{(string.IsNullOrEmpty(student.BusInfo) ? "" : $", Station: {student.BusInfo}")}");
            if (student.NeedsSpecialEducation)
                sb.AppendLine("  Sonderpädagogischer Bedarf: Ja");

            // Participations without a loaded Offering are skipped. The rest are grouped by the
            // offering's Day in enum order, which gives the weekly plan used to answer where a
            // child is on a given day.
            var participations = student.Participations?.Where(p => p.Offering != null).ToList();
            if (participations?.Count > 0)
            {
                sb.AppendLine("  Teilnahmen (Wochenplan):");
                foreach (var day in participations.GroupBy(p => p.Offering.Day).OrderBy(g => g.Key))
                {
                    var entries = day.Select(p => FormatOfferingWithTime(p.Offering));
                    sb.AppendLine($"    - {GetDayName(day.Key)}: {string.Join(", ", entries)}");
                }
            }
            else
            {
                sb.AppendLine("  Keine Angebots-Teilnahmen (nicht im Ganztag).");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    [Description("Liefert alle Buskinder gruppiert nach Bus-Station/Haltestelle. Optional gefiltert auf eine Station.")]
    public async Task<string> GetBusChildren(
        [Description("Optional: Name der Bus-Station, z. B. 'Marktplatz'")] string? station = null)
    {
        _logger.LogInformation("🚌 [Tool] GetBusChildren: {Station}", station ?? "(alle)");

        // Only bus children are kept, and the empty case is answered before any station filter is
        // applied.
        var students = (await _dataService.GetAllStudentsAsync()).Where(s => s.IsBusChild).ToList();
        if (students.Count == 0)
        {
            return "Es sind keine Buskinder eingetragen.";
        }

        if (!string.IsNullOrWhiteSpace(station))
        {
            // The station is matched as a case-insensitive substring of BusInfo, so children with
            // null BusInfo drop out whenever a station is given.
            students = students.Where(s => s.BusInfo?.Contains(station.Trim(), StringComparison.OrdinalIgnoreCase) == true).ToList();
            if (students.Count == 0)
            {
                return $"Keine Buskinder für Station '{station}' gefunden.";
            }
        }

        var sb = new StringBuilder();
        // Children without BusInfo are grouped under "(ohne Station)". The groups are sorted by
        // station text, and the children in each group by last name, then first name.
        foreach (var group in students.GroupBy(s => string.IsNullOrEmpty(s.BusInfo) ? "(ohne Station)" : s.BusInfo).OrderBy(g => g.Key))
        {
            sb.AppendLine($"{group.Key}: {group.Count()} Kinder");
            foreach (var student in group.OrderBy(s => s.LastName).ThenBy(s => s.FirstName))
            {
                sb.AppendLine($"  - {student.FirstName} {student.LastName} (Klasse {student.SchoolClass?.Name ?? "-"})");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The Description carries the table schema and the numeric codes for Day and OfferingType,
    /// because the client writes raw SQL against the stored values. Validation rewrites sql by
    /// reference, so the statement executed is the trimmed one, possibly with LIMIT appended.
    /// </summary>
    [Description("Fallback für Datenfragen, die kein anderes Tool beantwortet: führt eine einzelne SELECT-Abfrage (SQLite) aus. Schema: " +
                 "Students(Id, FirstName, LastName, SchoolClassId, NeedsSpecialEducation 0/1, IsBusChild 0/1, BusInfo, AddInfo); " +
                 "SchoolClasses(Id, Name, TeacherId, Absent 0/1); Teachers(Id, Name, FullName); " +
                 "Offerings(Id, Acronym, Name, Day, OfferingType, TeacherId, Room, FullDay 0/1); " +
                 "Participations(Id, OfferingId, Student_Id) – ACHTUNG: Spalte heißt Student_Id; " +
                 "OfferingSchoolClasses(Id, OfferingId, SchoolClassId). " +
                 "Day: 0=Montag, 1=Dienstag, 2=Mittwoch, 3=Donnerstag, 4=Freitag. " +
                 "OfferingType: 0=Betreuung, 1=Mittagessen, 2=Lernzeit, 3=AG. " +
                 "Nur SELECT erlaubt, keine Semikolons, maximal 100 Zeilen.")]
    public async Task<string> RunSqlQuery(
        [Description("Eine einzelne SELECT-Abfrage in SQLite-Syntax")] string sql)
    {
        // Logs the raw text as the client sent it, before ValidateSql trims it or appends a LIMIT.
        _logger.LogInformation("⚡ [Tool] RunSqlQuery: {Sql}", sql);

        var validationError = ValidateSql(ref sql);
        if (validationError != null)
        {
            return $"Abfrage abgelehnt: {validationError}";
        }

        try
        {
            // A failed result and a thrown exception both become an "SQL-Fehler" text for the
            // client; only the exception is also logged with the executed statement.
            var result = await _dataService.ExecuteQueryAsync(sql);
            if (!result.IsSuccess)
            {
                return $"SQL-Fehler: {result.ErrorMessage}";
            }

            return FormatResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei SQL-Ausführung: {Sql}", sql);
            return $"SQL-Fehler: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns null when the query is accepted, otherwise a German reason; sql is rewritten in
    /// place. The checks run in order, and the first failure ends the method.
    /// </summary>
    private static string? ValidateSql(ref string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return "Leere Abfrage.";
        }

        // Trailing semicolons are removed first so a single statement like "SELECT * FROM students
        // ;; " is accepted as "SELECT * FROM students"; any semicolon still left means a second
        // statement and is rejected next.
        sql = sql.Trim().TrimEnd(';').Trim();

        if (sql.Contains(';'))
        {
            return "Nur eine einzelne Abfrage ist erlaubt (kein Semikolon).";
        }

        if (sql.Contains("--") || sql.Contains("/*"))
        {
            return "Kommentare sind nicht erlaubt.";
        }

        // The query must begin with the whole word SELECT, so a query starting with WITH is
        // rejected.
        if (!Regex.IsMatch(sql, @"^\s*SELECT\b", RegexOptions.IgnoreCase))
        {
            return "Nur SELECT-Abfragen sind erlaubt.";
        }

        // Matches these words anywhere as whole words, ignoring case, so a call to the REPLACE()
        // string function or a literal containing "update" is rejected as well.
        var forbidden = new Regex(@"\b(INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|ATTACH|DETACH|PRAGMA|VACUUM|REPLACE|TRUNCATE|REINDEX)\b", RegexOptions.IgnoreCase);
        if (forbidden.IsMatch(sql))
        {
            return "Die Abfrage enthält nicht erlaubte Schlüsselwörter (nur lesende SELECT-Abfragen sind zulässig).";
        }

        // One source in a FROM or JOIN list: either a parenthesised subquery beginning with SELECT,
        // balanced through the .NET balancing group "d", or a bare name, possibly inside
        // parentheses. The bare name may be wrapped in double quotes, brackets, backticks or single
        // quotes and is captured as "table". An optional alias, with or without AS, may follow.
        // Group "p" counts the parentheses opened before the name, so only as many are closed
        // before or after the alias and a list never runs past the end of a subquery.
        const string sourceItem =
            @"(?:\((?=[\s(]*SELECT\b)(?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)|(?:\(\s*(?<p>))*[""\[`']?(?<table>\w+)[""\]`']?)(?:\s*\)(?<-p>))*(?:\s+(?:AS\s+)?\w+)?(?:\s*\)(?<-p>))*";
        // The lookahead consumes nothing, so the FROM inside a subquery is matched again on its
        // own. Each match collects one "table" capture per name in a comma-separated list. For
        // example, "FROM students s, teachers t" captures "students" and "teachers", while "FROM
        // (SELECT …) x" captures nothing for the outer item.
        var sourceList = new Regex($@"\b(?:FROM|JOIN)\s+(?={sourceItem}(?:\s*,\s*{sourceItem})*)", RegexOptions.IgnoreCase);

        foreach (Match match in sourceList.Matches(sql))
        {
            foreach (Capture capture in match.Groups["table"].Captures)
            {
                // Lowercasing the captured name allows quoted or mixed-case spellings such as
                // "[Offerings]" to match the lowercase allow-list.
                var table = capture.Value.ToLowerInvariant();
                if (!AllowedTables.Contains(table))
                {
                    return $"Zugriff auf Tabelle '{capture.Value}' ist nicht erlaubt.";
                }
            }
        }

        // A LIMIT anywhere in the text, even inside a subquery, counts as present. Otherwise "
        // LIMIT 100" is appended, so "SELECT Name FROM offerings" runs as "SELECT Name FROM
        // offerings LIMIT 100".
        if (!Regex.IsMatch(sql, @"\bLIMIT\s+\d+", RegexOptions.IgnoreCase))
        {
            sql += $" LIMIT {MaxSqlRows}";
        }

        return null;
    }

    /// <summary>
    /// Builds a header of column names and one row per line, with values separated by " | " and
    /// null values printed as empty. At most MaxSqlRows rows are printed, while the footer reports
    /// the full RowCount, which can be larger.
    /// </summary>
    private static string FormatResult(GTP.Services.QueryResult result)
    {
        if (result.IsEmpty)
        {
            return "Die Abfrage lieferte keine Ergebnisse.";
        }

        var columns = result.ColumnNames;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(" | ", columns));

        for (var row = 0; row < result.RowCount && row < MaxSqlRows; row++)
        {
            var values = columns.Select(c => result.GetValue(row, c)?.ToString() ?? "");
            sb.AppendLine(string.Join(" | ", values));
        }

        sb.AppendLine($"({result.RowCount} Zeilen)");
        return sb.ToString();
    }

    /// <summary>
    /// The time is added only when both StartTime and EndTime hold text, after trimming. For
    /// example, "14:00 " and "15:30" produce "Name (Acronym, 14:00–15:30 Uhr)"; otherwise the
    /// result is just "Name (Acronym)".
    /// </summary>
    private static string FormatOfferingWithTime(GTP.Entities.Offering offering)
    {
        var time = "";
        if (!string.IsNullOrWhiteSpace(offering.StartTime) && !string.IsNullOrWhiteSpace(offering.EndTime))
        {
            time = $", {offering.StartTime.Trim()}–{offering.EndTime.Trim()} Uhr";
        }
        return $"{offering.Name} ({offering.Acronym}{time})";
    }

    /// <summary>
    /// Any Day value outside Monday to Friday falls back to its enum name rather than a German
    /// label.
    /// </summary>
    private static string GetDayName(Day day) => day switch
    {
        Day.MONDAY => "Montag",
        Day.TUESDAY => "Dienstag",
        Day.WEDNESDAY => "Mittwoch",
        Day.THURSDAY => "Donnerstag",
        Day.FRIDAY => "Freitag",
        _ => day.ToString()
    };

    /// <summary>
    /// Recognises a day by its first two letters after trimming and lowercasing, so "Mo.", "montag"
    /// and English "monday" all give Monday, and "Mi" and "Mo" stay distinct. Input such as
    /// "tuesday" or "Sa" returns null, which the calling tools report as an unknown weekday.
    /// </summary>
    private static Day? ParseDay(string? weekday)
    {
        if (string.IsNullOrWhiteSpace(weekday))
        {
            return null;
        }

        var value = weekday.Trim().ToLowerInvariant();
        if (value.StartsWith("mo")) return Day.MONDAY;
        if (value.StartsWith("di")) return Day.TUESDAY;
        if (value.StartsWith("mi")) return Day.WEDNESDAY;
        if (value.StartsWith("do")) return Day.THURSDAY;
        if (value.StartsWith("fr")) return Day.FRIDAY;
        return null;
    }
}
