/*
 * Turns German questions about students, classes, teachers, offerings and bus stations into SQLite
 * SELECT text, runs that text through the data proxy, and phrases the resulting rows as German
 * answers. SQL generation tries three stages in order and the first non-blank result wins: a
 * keyword rule table, then the specialised SQL model given the embedded schema text, then the
 * general-purpose generator. Execution refuses text that does not start with SELECT. It converts
 * the proxy's result into the AI QueryResult shape, with jagged rows and a preformatted table.
 * Answer generation also starts with keyword rules, keyed on the question text and on the result's
 * column names, and asks the general generator only when the rules fall through to the generic
 * table text. Callers chain GenerateSqlQueryAsync, ExecuteQueryAsync and GenerateResponseAsync
 * with the same question, because the answer rules re-read that question to choose their wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GTP.UI.Services.Proxy;
namespace GTP.Services.AI
{

    /// <summary>
    /// Dynamischer Query-Service für LLM-generierte SQL-Abfragen
    /// </summary>
    public class DynamicQueryService : IDynamicQueryService
    {
        /// <summary>
        /// Runs the final SQL and returns the service-layer result that ConvertToAIQueryResult
        /// reshapes; the constructor receives it under the parameter name unitOfWork.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        /// <summary>
        /// General-purpose generator with three jobs: it takes model changes from SetModel, acts as
        /// the third SQL stage, and writes answers when the rule-based answer is only the generic
        /// table.
        /// </summary>
        private readonly ISqlGeneratorService _sqlGeneratorService;
        /// <summary>
        /// Specialised SQL model used as the second stage; SetModel never changes which model it
        /// runs, it only reads CurrentModel for logging.
        /// </summary>
        private readonly ISqlModelService _sqlModelService;
        private readonly ILogger<DynamicQueryService> _logger;

        // Datenbankschema für LLM-Kontext
        private const string DATABASE_SCHEMA = @"
=== VOLLSTÄNDIGES DATENBANK-SCHEMA (SQLite) ===

🏫 **HAUPTTABELLEN**

1. **Students** (Schüler) - Die wichtigste Tabelle
   - Id (INTEGER, Primary Key)
   - FirstName (TEXT) - Vorname des Schülers
   - LastName (TEXT) - Nachname des Schülers
   - AddInfo (TEXT) - Zusatzinformationen zum Schüler
   - SchoolClassId (INTEGER, Foreign Key → SchoolClasses.Id) - Zugehörige Klasse
   - NeedsSpecialEducation (BOOLEAN) - Sonderpädagogischer Bedarf (0/1)
   - IsBusChild (BOOLEAN) - Ist Buskind (0/1)
   - BusInfo (TEXT) - Bus-Station/Haltestelle (z.B. 'Marktplatz', 'Bahnhof', 'Sportplatz')

2. **SchoolClasses** (Schulklassen)
   - Id (INTEGER, Primary Key)
   - Name (TEXT) - Klassenname (z.B. '1a', '2b', '3c', '4d')
   - TeacherId (INTEGER, Foreign Key → Teachers.Id) - Klassenlehrer
   - Absent (BOOLEAN) - Klasse abwesend (0/1)
   - AdditionalInformation (TEXT) - Zusatzinformationen zur Klasse

3. **Teachers** (Lehrkräfte)
   - Id (INTEGER, Primary Key)
   - Name (TEXT) - Kurzname der Lehrkraft (z.B. 'Müller', 'Schmidt')
   - FullName (TEXT) - Vollständiger Name
   - AdditionalInformation (TEXT) - Zusatzinformationen
   - Color (TEXT) - Farbe für UI (Hex-Format)

4. **Offerings** (Angebote/AGs)
   - Id (INTEGER, Primary Key)
   - Acronym (TEXT) - Kürzel (z.B. 'HAB', 'Sport', 'Kunst')
   - Name (TEXT) - Vollständiger Name des Angebots
   - Day (INTEGER) - Wochentag (1=Montag, 2=Dienstag, 3=Mittwoch, 4=Donnerstag, 5=Freitag)
   - OfferingType (INTEGER) - Art des Angebots (Enum-Werte)
   - TeacherId (INTEGER, Foreign Key → Teachers.Id) - Betreuende Lehrkraft
   - Room (TEXT) - Raum/Ort des Angebots
   - FullDay (BOOLEAN) - Ganztägiges Angebot (0/1)
   - AdditionalInformation (TEXT) - Zusatzinformationen

5. **Participations** (Teilnahmen) - Verknüpfungstabelle
   - Id (INTEGER, Primary Key)
   - OfferingId (INTEGER, Foreign Key → Offerings.Id) - Angebot
   - StudentId (INTEGER, Foreign Key → Students.Id) - Teilnehmender Schüler
   - HINWEIS: In der DB heißt das Feld 'Student_Id', nicht 'StudentId'!

6. **OfferingSchoolClasses** (Klassenzuordnung für Angebote) - Verknüpfungstabelle
   - Id (INTEGER, Primary Key)
   - OfferingId (INTEGER, Foreign Key → Offerings.Id) - Angebot
   - SchoolClassId (INTEGER, Foreign Key → SchoolClasses.Id) - Zugelassene Klasse
   - Definiert, welche Klassen sich für ein Angebot anmelden dürfen

🔗 **BEZIEHUNGEN (JOINs)**
- Students.SchoolClassId → SchoolClasses.Id (Schüler gehört zu Klasse)
- SchoolClasses.TeacherId → Teachers.Id (Klasse hat Klassenlehrer)
- Offerings.TeacherId → Teachers.Id (Angebot wird von Lehrkraft betreut)
- Participations.OfferingId → Offerings.Id (Teilnahme an Angebot)
- Participations.Student_Id → Students.Id (Schüler nimmt teil)
- OfferingSchoolClasses.OfferingId → Offerings.Id (Angebot → Klasse Zuordnung)
- OfferingSchoolClasses.SchoolClassId → SchoolClasses.Id (Klasse → Angebot Zuordnung)

=== SQL-REGELN ===
- Verwende SQLite-Syntax
- Nutze JOINs für Beziehungen
- Verwende aussagekräftige Aliase (s, sc, t, o, p)
- Antworte NUR mit der SQL-Query, keine Erklärungen
";

        public DynamicQueryService(
            IDataServiceProxy unitOfWork, 
            ISqlGeneratorService sqlGeneratorService,
            ISqlModelService sqlModelService,
            ILogger<DynamicQueryService> logger)
        {
            // Every dependency is mandatory: a null argument throws ArgumentNullException at
            // construction rather than surfacing later as a NullReferenceException inside a query.
            _dataServiceProxy = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
            _sqlGeneratorService = sqlGeneratorService ?? throw new ArgumentNullException(nameof(sqlGeneratorService));
            _sqlModelService = sqlModelService ?? throw new ArgumentNullException(nameof(sqlModelService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Setzt das zu verwendende Ollama-Modell
        /// </summary>
        public void SetModel(string modelName)
        {
            // Only the general-purpose generator is switched. The specialised SQL model keeps its
            // own model, which the second log line records.
            _sqlGeneratorService.SetModel(modelName);
            _logger.LogDebug("💬 [CHAT-MODELL] DynamicQueryService Modell gesetzt: {ModelName}", modelName);
            _logger.LogDebug("🎯 [SQL-MODELL] Spezialisiertes SQL-Modell bleibt unverändert: {SqlModel}", _sqlModelService.CurrentModel);
        }

        /// <summary>
        /// Generiert SQL-Query basierend auf Benutzerfrage
        /// </summary>
        public async Task<string> GenerateSqlQueryAsync(string userQuery, ChatContext context)
        {
            // The outer try makes the method return null instead of throwing for any exception,
            // including one from the rule stage or from the availability check. Callers must
            // therefore treat null as "no SQL available".
            try
            {
                _logger.LogInformation("🔍 Hybrid SQL-Generierung für: {UserQuery}", userQuery);

                // 1. Versuche zuerst regelbasierte SQL-Generierung (schnell, zuverlässig)
                var rulesBasedSql = GenerateSqlQueryByRules(userQuery, context);
                // A null or blank rule result means no keyword rule applied. A rule hit returns at
                // once, so neither model is contacted for questions the rules cover.
                if (!string.IsNullOrWhiteSpace(rulesBasedSql))
                {
                    _logger.LogInformation("✅ Regelbasierte SQL: {SqlQuery}", rulesBasedSql);
                    return rulesBasedSql;
                }

                // 2. Versuche spezialisiertes SQL-Modell (neue optimierte Lösung)
                _logger.LogInformation("🎯 Versuche spezialisiertes SQL-Modell...");
                
                try
                {
                    // The specialised model receives the question plus the full DATABASE_SCHEMA
                    // text, but not the chat context. Its exceptions are caught here, so a failing
                    // model still lets control reach the general-purpose fallback below.
                    var specializedSql = await _sqlModelService.GenerateSqlAsync(userQuery, DATABASE_SCHEMA);
                    if (!string.IsNullOrWhiteSpace(specializedSql))
                    {
                        _logger.LogInformation("✅ Spezialisiertes SQL-Modell generierte: {SqlQuery}", specializedSql);
                        return specializedSql;
                    }
                    else
                    {
                        _logger.LogDebug("ℹ️ Spezialisiertes SQL-Modell generierte leere Antwort");
                    }
                }
                catch (Exception ex)
                {
                    // Logged as a warning and swallowed on purpose: flow continues to stage three
                    // instead of jumping to the outer catch.
                    _logger.LogWarning(ex, "⚠️ Spezialisiertes SQL-Modell fehlgeschlagen: {Error}", ex.Message);
                }

                // 3. Fallback: General-Purpose LLM (bisherige Lösung)
                _logger.LogInformation("🤖 Fallback auf General-Purpose LLM...");
                
                // The general generator is asked only when it reports itself available. When it is
                // unavailable, the method skips straight to the warning and returns null.
                if (await _sqlGeneratorService.IsAvailableAsync())
                {
                    // Unlike the specialised model, this call receives the ChatContext, so
                    // selections in the UI can influence the generated SQL.
                    var llmSql = await _sqlGeneratorService.GenerateSqlAsync(userQuery, context);
                    if (!string.IsNullOrWhiteSpace(llmSql))
                    {
                        _logger.LogInformation("✅ LLM-generierte SQL: {SqlQuery}", llmSql);
                        return llmSql;
                    }
                }

                // Reached when all three stages produced nothing usable, so the caller gets null
                // rather than an empty string.
                _logger.LogWarning("❌ Keine SQL-Generierung erfolgreich für: {UserQuery}", userQuery);
                return null;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler bei Hybrid-SQL-Generierung für: {UserQuery}", userQuery);
                // Same null contract as the no-result path above, so callers need only one check.
                return null;
            }
        }

        /// <summary>
        /// Regelbasierte SQL-Generierung (ursprüngliche Funktionalität)
        /// </summary>
        private string GenerateSqlQueryByRules(string userQuery, ChatContext context)
        {
            // Rules are tested strictly from top to bottom, and the first branch that returns
            // decides the SQL. Reordering blocks can therefore change the answer to any question
            // that contains keywords of several blocks. Matching is by substring on the
            // lower-cased text, so "bus" also fires inside longer words and "ag" fires inside
            // "tag" or "Montag". A branch whose inner condition fails simply falls through to
            // later rules. A null question throws here, and the caller's outer catch turns that
            // into a null result.
            var query = userQuery.ToLowerInvariant();

            // Einfache Schüler-Abfragen
            if (query.Contains("wie viele schüler") && query.Contains("klasse"))
            {
                // Class tokens are read from the original text by ExtractClassName, a digit run
                // followed by one letter. For example, "Wie viele Schüler sind in der Klasse 3b?"
                // yields "3b" and a COUNT joined on SchoolClasses.Name = '3b'. Without such a
                // token this block returns nothing and later rules are tried.
                var className = ExtractClassName(userQuery);
                if (!string.IsNullOrEmpty(className))
                {
                    return $"SELECT COUNT(*) FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = '{className}'";
                }
            }

            // Same class lookup as the count rule above, but the query lists first and last names
            // sorted by last name, then first name. FirstName and LastName are the first two
            // columns, which the name-list answer format relies on.
            if (query.Contains("welche schüler") && query.Contains("klasse"))
            {
                var className = ExtractClassName(userQuery);
                if (!string.IsNullOrEmpty(className))
                {
                    return $"SELECT s.FirstName, s.LastName FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = '{className}' ORDER BY s.LastName, s.FirstName";
                }
            }

            // Fires only when "klasse" is absent. A question with "klasse" but no recognisable
            // class token therefore matches neither this nor the class rules above, and falls
            // further down.
            if (query.Contains("wie viele schüler") && !query.Contains("klasse"))
            {
                return "SELECT COUNT(*) FROM Students";
            }

            // "wie viele schüler" is tested first, so a question containing both phrases is
            // answered as a student count.
            if (query.Contains("wie viele klassen"))
            {
                return "SELECT COUNT(*) FROM SchoolClasses";
            }

            if (query.Contains("wie viele angebote"))
            {
                return "SELECT COUNT(*) FROM Offerings";
            }

            // The station overview fires on "bus" with "stationen" or "haltestellen", on
            // "busstationen", or on "stationen" with "welche", "alle" or "haben". The "arbeits"
            // and "lern" exclusions keep questions about work or learning stations out of the bus
            // table. Students without the bus flag, or with null or empty BusInfo, are excluded.
            // The per-station count is aliased AnzahlSchueler, the column pair that
            // GenerateResponseByRules matches for its station list.
            if ((query.Contains("bus") && (query.Contains("stationen") || query.Contains("haltestellen"))) ||
                (query.Contains("busstationen") || (query.Contains("stationen") && (query.Contains("welche") || query.Contains("alle") || query.Contains("haben")) && !query.Contains("arbeits") && !query.Contains("lern"))))
            {
                return "SELECT DISTINCT s.BusInfo as Station, COUNT(*) as AnzahlSchueler FROM Students s WHERE s.IsBusChild = 1 AND s.BusInfo IS NOT NULL AND s.BusInfo != '' GROUP BY s.BusInfo ORDER BY s.BusInfo";
            }

            // "Welche Stationen haben wir?" - nur Bus-Kontext (nicht Ganztag/Essen)
            if (query.Contains("welche") && query.Contains("stationen") && !query.Contains("arbeits") && !query.Contains("lern"))
            {
                return "SELECT DISTINCT s.BusInfo as Station FROM Students s WHERE s.IsBusChild = 1 AND s.BusInfo IS NOT NULL AND s.BusInfo != '' ORDER BY s.BusInfo";
            }

            // Buskinder-Abfragen
            if ((query.Contains("buskinder") || query.Contains("bus")) &&
                !(query.Contains("klasse") && query.Contains("buskinder") && !string.IsNullOrEmpty(ExtractClassName(userQuery))))
            {
                // The guard above sends questions that contain "klasse", "buskinder" and a class
                // token on to the class-filtered bus rule further down. Any other question
                // containing "bus" lands here. If it has neither "wie viele" nor "welche", nothing
                // is returned and later rules are tried.
                if (query.Contains("wie viele"))
                {
                    // Counts every row with IsBusChild = 1, regardless of whether a station is
                    // stored.
                    return "SELECT COUNT(*) FROM Students WHERE IsBusChild = 1";
                }
                else if (query.Contains("welche"))
                {
                    return "SELECT s.FirstName, s.LastName FROM Students s WHERE s.IsBusChild = 1 ORDER BY s.LastName, s.FirstName";
                }
            }

            // Sonderpädagogischer Bedarf
            if (query.Contains("sonderpädagogisch") &&
                !(query.Contains("klasse") && !string.IsNullOrEmpty(ExtractClassName(userQuery))))
            {
                // Mirrors the bus guard: a question naming "klasse" and a class token skips this
                // unfiltered rule and reaches the class-filtered special-education rule further
                // down.
                if (query.Contains("wie viele"))
                {
                    return "SELECT COUNT(*) FROM Students WHERE NeedsSpecialEducation = 1";
                }
                else if (query.Contains("welche"))
                {
                    return "SELECT s.FirstName, s.LastName FROM Students s WHERE s.NeedsSpecialEducation = 1 ORDER BY s.LastName, s.FirstName";
                }
            }

            // Klassenübersicht
            if (query.Contains("alle klassen") || query.Contains("welche klassen"))
            {
                // The LEFT JOIN keeps classes with no students. COUNT(s.Id) ignores the null ids
                // those rows produce, so such a class reports 0 instead of 1. The columns Name and
                // AnzahlSchueler select the class-list answer format.
                return "SELECT sc.Name, COUNT(s.Id) as AnzahlSchueler FROM SchoolClasses sc LEFT JOIN Students s ON sc.Id = s.SchoolClassId GROUP BY sc.Id, sc.Name ORDER BY sc.Name";
            }

            // Erweiterte Abfragen mit Bus-Stationen
            if (query.Contains("station") || query.Contains("marktplatz") || query.Contains("bahnhof") || 
                query.Contains("kirchenstraße") || query.Contains("sportplatz") || query.Contains("dorfmitte") ||
                query.Contains("waldweg") || query.Contains("industriegebiet") || query.Contains("mühlstraße") ||
                query.Contains("friedhof") || query.Contains("feuerwehr"))
            {
                // Entered when the word "station" or any known station name appears.
                // ExtractBusStation returns the capitalised spelling from its fixed list, and that
                // spelling is compared with BusInfo by equality. With only "station" and no known
                // name, nothing is returned and the next rules still run.
                var stationName = ExtractBusStation(userQuery);
                if (!string.IsNullOrEmpty(stationName))
                {
                    return $"SELECT s.FirstName, s.LastName, sc.Name as Klasse FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE s.IsBusChild = 1 AND s.BusInfo = '{stationName}' ORDER BY s.LastName, s.FirstName";
                }
            }

            if (query.Contains("station") && query.Contains("fährt"))
            {
                // Station des ausgewählten Schülers
                if (context.SelectedStudentId.HasValue)
                {
                    // The selected student id comes from the chat context as an int, so it is
                    // inserted directly. Without a selection this rule yields nothing. The result
                    // columns FirstName, LastName and Station feed the single-student answer
                    // format.
                    return $"SELECT s.FirstName, s.LastName, s.BusInfo as Station FROM Students s WHERE s.Id = {context.SelectedStudentId.Value} AND s.IsBusChild = 1";
                }
            }

            // Komplexe Abfragen für spezifische Tage
            if (query.Contains("ganztag") || query.Contains("ganztagsbetreuung"))
            {
                // Example: "Wie viele Kinder sind am Dienstag im Ganztag?" gives day 2 and
                // COUNT(DISTINCT p.Student_Id) over all Tuesday offerings, so a child in two
                // Tuesday offerings counts once. The participation column is Student_Id, not
                // StudentId, as the schema note states. Without a day, the general count further
                // below applies only if "tag" is absent. "tage" contains "tag", so "wie viele …
                // Tage im Ganztag" questions pass on to the multi-day rule.
                var dayNumber = ExtractDayNumber(userQuery);
                if (dayNumber.HasValue)
                {
                    if (query.Contains("wie viele"))
                    {
                        return $"SELECT COUNT(DISTINCT p.Student_Id) FROM Participations p JOIN Offerings o ON p.OfferingId = o.Id WHERE o.Day = {dayNumber.Value}";
                    }
                    else if (query.Contains("welche"))
                    {
                        return $"SELECT DISTINCT s.FirstName, s.LastName, sc.Name as Klasse FROM Students s JOIN Participations p ON s.Id = p.Student_Id JOIN Offerings o ON p.OfferingId = o.Id JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE o.Day = {dayNumber.Value} ORDER BY s.LastName, s.FirstName";
                    }
                }
                else if (query.Contains("wie viele") && !query.Contains("tag"))
                {
                    // General "Wie viele Kinder sind im Ganztag" without specific day
                    return "SELECT COUNT(DISTINCT p.Student_Id) FROM Participations p";
                }
            }

            // Essen/Mittagessen-Abfragen
            if (query.Contains("esser") || query.Contains("mittagessen"))
            {
                // Meal questions use the same weekday lookup and the same distinct counting,
                // restricted in this rule to OfferingType = 1. Without a weekday in the question
                // this block returns nothing.
                var dayNumber = ExtractDayNumber(userQuery);
                if (dayNumber.HasValue)
                {
                    if (query.Contains("wie viele"))
                    {
                        return $"SELECT COUNT(DISTINCT p.Student_Id) FROM Participations p JOIN Offerings o ON p.OfferingId = o.Id WHERE o.Day = {dayNumber.Value} AND o.OfferingType = 1";
                    }
                    else if (query.Contains("welche"))
                    {
                        return $"SELECT DISTINCT s.FirstName, s.LastName, sc.Name as Klasse FROM Students s JOIN Participations p ON s.Id = p.Student_Id JOIN Offerings o ON p.OfferingId = o.Id JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE o.Day = {dayNumber.Value} AND o.OfferingType = 1 ORDER BY s.LastName, s.FirstName";
                    }
                }
            }

            // AG-Abfragen (enthält "AG" in Frage, aber nicht "Angebote")
            if (query.Contains("ag") && query.Contains("haben") && query.Contains("kinder") && !query.Contains("angebote") && !query.Contains("lernzeit"))
            {
                // Because "ag" is a substring test, weekday words such as "Montag" already satisfy
                // it. The "angebote" and "lernzeit" exclusions keep questions about offerings or
                // learning time out. With both a day and a name, the name is matched with LIKE
                // against Name and Acronym. For example, "Welche Kinder haben am Freitag die AG
                // 'Kunst'?" gives day 5 and %Kunst%. With only a day, all type-3 participations of
                // that day are listed, sorted by offering name.
                var dayNumber = ExtractDayNumber(userQuery);
                var offeringName = ExtractOfferingName(userQuery);
                if (dayNumber.HasValue && !string.IsNullOrEmpty(offeringName))
                {
                    return $"SELECT s.FirstName, s.LastName, sc.Name as Klasse FROM Students s JOIN Participations p ON s.Id = p.Student_Id JOIN Offerings o ON p.OfferingId = o.Id JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE o.Day = {dayNumber.Value} AND o.OfferingType = 3 AND (o.Name LIKE '%{offeringName}%' OR o.Acronym LIKE '%{offeringName}%') ORDER BY s.LastName, s.FirstName";
                }
                else if (dayNumber.HasValue)
                {
                    return $"SELECT s.FirstName, s.LastName, sc.Name as Klasse, o.Name as AG FROM Students s JOIN Participations p ON s.Id = p.Student_Id JOIN Offerings o ON p.OfferingId = o.Id JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE o.Day = {dayNumber.Value} AND o.OfferingType = 3 ORDER BY o.Name, s.LastName, s.FirstName";
                }
            }

            // Mehrere Tage im Ganztag
            if (query.Contains("tage") && query.Contains("ganztag"))
            {
                // HAVING COUNT(DISTINCT o.Day) = n keeps students whose participations span
                // exactly n different weekdays. For example, "Welche Kinder sind zwei Tage im
                // Ganztag?" gives 2 through the word fallback in ExtractDayCount, so a child
                // present on three days is not listed.
                var dayCount = ExtractDayCount(userQuery);
                if (dayCount.HasValue)
                {
                    return $@"
                        SELECT s.FirstName, s.LastName, sc.Name as Klasse, COUNT(DISTINCT o.Day) as AnzahlTage
                        FROM Students s 
                        JOIN Participations p ON s.Id = p.Student_Id 
                        JOIN Offerings o ON p.OfferingId = o.Id 
                        JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id
                        GROUP BY s.Id, s.FirstName, s.LastName, sc.Name
                        HAVING COUNT(DISTINCT o.Day) = {dayCount.Value}
                        ORDER BY s.LastName, s.FirstName";
                }
            }

            // Welche Angebote hat ein Tag
            if ((query.Contains("was") && query.Contains("angeboten")) || (query.Contains("angebote") && (query.Contains("gibt") || query.Contains("haben"))))
            {
                // Example: "Was wird am Mittwoch angeboten?" gives day 3 and the distinct names
                // and acronyms of all Wednesday offerings, of any type. Without a weekday this
                // block returns nothing.
                var dayNumber = ExtractDayNumber(userQuery);
                if (dayNumber.HasValue)
                {
                    return $"SELECT DISTINCT o.Name, o.Acronym FROM Offerings o WHERE o.Day = {dayNumber.Value} ORDER BY o.Name";
                }
            }

            // Lernzeit-Abfragen

            if (query.Contains("lernzeit"))
            {
                // Learning-time questions filter on OfferingType = 2. With a day they count or
                // list distinct participants of that day. Without a day, only a "wie viele"
                // question is answered, counting distinct participants across all type-2
                // offerings.
                var dayNumber = ExtractDayNumber(userQuery);
                if (dayNumber.HasValue)
                {
                    if (query.Contains("wie viele"))
                    {
                        return $"SELECT COUNT(DISTINCT p.Student_Id) FROM Participations p JOIN Offerings o ON p.OfferingId = o.Id WHERE o.Day = {dayNumber.Value} AND o.OfferingType = 2";
                    }
                    else if (query.Contains("welche"))
                    {
                        return $"SELECT DISTINCT s.FirstName, s.LastName, sc.Name as Klasse FROM Students s JOIN Participations p ON s.Id = p.Student_Id JOIN Offerings o ON p.OfferingId = o.Id JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE o.Day = {dayNumber.Value} AND o.OfferingType = 2 ORDER BY s.LastName, s.FirstName";
                    }
                }
                else if (query.Contains("wie viele"))
                {
                    return "SELECT COUNT(DISTINCT p.Student_Id) FROM Participations p JOIN Offerings o ON p.OfferingId = o.Id WHERE o.OfferingType = 2";
                }
            }

            // Lehrkräfte-Abfragen
            if (query.Contains("lehrer") && query.Contains("unterrichten"))
            {
                // The inner join lists only teachers with at least one offering on that day,
                // together with how many. Without a weekday, nothing is returned.
                var dayNumber = ExtractDayNumber(userQuery);
                if (dayNumber.HasValue)
                {
                    return $"SELECT DISTINCT t.Name, COUNT(o.Id) as AnzahlAngebote FROM Teachers t JOIN Offerings o ON t.Id = o.TeacherId WHERE o.Day = {dayNumber.Value} GROUP BY t.Id, t.Name ORDER BY t.Name";
                }
            }

            // Neue erweiterte Abfragen

            // Räume-Abfragen
            if (query.Contains("räume") || query.Contains("raum"))
            {
                // With a weekday, only a "welche" question gets the per-day room list. Without a
                // weekday, "welche" gets the room list across all days. Rooms that are null or
                // empty are excluded in both cases, and the columns Raum and AnzahlAngebote select
                // the room answer format.
                var dayNumber = ExtractDayNumber(userQuery);
                if (dayNumber.HasValue)
                {
                    if (query.Contains("welche"))
                    {
                        return $"SELECT DISTINCT o.Room as Raum, COUNT(o.Id) as AnzahlAngebote FROM Offerings o WHERE o.Day = {dayNumber.Value} AND o.Room IS NOT NULL AND o.Room != '' GROUP BY o.Room ORDER BY o.Room";
                    }
                }
                else if (query.Contains("welche"))
                {
                    return "SELECT DISTINCT o.Room as Raum, COUNT(o.Id) as AnzahlAngebote FROM Offerings o WHERE o.Room IS NOT NULL AND o.Room != '' GROUP BY o.Room ORDER BY o.Room";
                }
            }


            // Abwesende Klassen
            if ((query.Contains("klassen") && query.Contains("abwesend")) || (query.Contains("klassen") && query.Contains("fehlen")))
            {
                // The LEFT JOIN keeps absent classes without a class teacher; their Klassenlehrer
                // is null and the answer then omits the teacher. "fehlen" is accepted as a synonym
                // for "abwesend".
                return "SELECT sc.Name as Klasse, t.Name as Klassenlehrer FROM SchoolClasses sc LEFT JOIN Teachers t ON sc.TeacherId = t.Id WHERE sc.Absent = 1 ORDER BY sc.Name";
            }

            // Sonderpädagogischer Bedarf mit Klassenfilter
            if (query.Contains("sonderpädagogisch") && query.Contains("klasse"))
            {
                // Reached for class-filtered special-education questions that the unfiltered rule
                // above skipped because of its guard. It has the same count and list variants,
                // with an extra equality filter on the class name.
                var className = ExtractClassName(userQuery);
                if (!string.IsNullOrEmpty(className))
                {
                    if (query.Contains("wie viele"))
                    {
                        return $"SELECT COUNT(*) FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = '{className}' AND s.NeedsSpecialEducation = 1";
                    }
                    else if (query.Contains("welche"))
                    {
                        return $"SELECT s.FirstName, s.LastName FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = '{className}' AND s.NeedsSpecialEducation = 1 ORDER BY s.LastName, s.FirstName";
                    }
                }
            }

            // AG-Angebotsübersicht
            if (query.Contains("ags") && query.Contains("gibt"))
            {
                // The CASE turns Day values 1 to 5 into German weekday names; any other value
                // yields NULL. The LEFT JOIN keeps AG offerings without a teacher. The columns
                // Name, Tag and Lehrer select the AG overview answer format.
                return "SELECT DISTINCT o.Name, o.Acronym, t.Name as Lehrer, CASE o.Day WHEN 1 THEN 'Montag' WHEN 2 THEN 'Dienstag' WHEN 3 THEN 'Mittwoch' WHEN 4 THEN 'Donnerstag' WHEN 5 THEN 'Freitag' END as Tag FROM Offerings o LEFT JOIN Teachers t ON o.TeacherId = t.Id WHERE o.OfferingType = 3 ORDER BY o.Day, o.Name";
            }

            // Spezifische AG-Anzahl
            if (query.Contains("ag") && query.Contains("wie viele"))
            {
                // COUNT(p.Student_Id) has no DISTINCT, so it counts participation rows. A student
                // in two offerings that match the name counts twice. Without an extractable
                // offering name, nothing is returned.
                var offeringName = ExtractOfferingName(userQuery);
                if (!string.IsNullOrEmpty(offeringName))
                {
                    return $"SELECT COUNT(p.Student_Id) FROM Participations p JOIN Offerings o ON p.OfferingId = o.Id WHERE o.OfferingType = 3 AND (o.Name LIKE '%{offeringName}%' OR o.Acronym LIKE '%{offeringName}%')";
                }
            }

            // Kinder die nie im Ganztag sind
            if (query.Contains("nie") && query.Contains("ganztag"))
            {
                // The subquery filters out null Student_Id values because, in SQL, NOT IN against
                // a list containing NULL matches no rows at all.
                return "SELECT s.FirstName, s.LastName, sc.Name as Klasse FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE s.Id NOT IN (SELECT DISTINCT p.Student_Id FROM Participations p WHERE p.Student_Id IS NOT NULL) ORDER BY s.LastName, s.FirstName";
            }

            // Überfüllte Angebote
            if (query.Contains("überfüllt") || query.Contains("voll"))
            {
                // The threshold of 15 participants is fixed here and repeated in the answer text
                // of GenerateResponseByRules; the two must change together. Offerings with no
                // participants survive the LEFT JOIN with a count of 0 but never pass the HAVING
                // clause.
                return @"
                    SELECT o.Name, o.Acronym, COUNT(p.Student_Id) as AnzahlTeilnehmer, 
                           CASE o.Day WHEN 1 THEN 'Montag' WHEN 2 THEN 'Dienstag' WHEN 3 THEN 'Mittwoch' WHEN 4 THEN 'Donnerstag' WHEN 5 THEN 'Freitag' END as Tag
                    FROM Offerings o 
                    LEFT JOIN Participations p ON o.Id = p.OfferingId 
                    GROUP BY o.Id, o.Name, o.Acronym, o.Day
                    HAVING COUNT(p.Student_Id) > 15
                    ORDER BY COUNT(p.Student_Id) DESC";
            }

            // Buskinder mit speziellen Anforderungen (Klassenfilter)
            if (query.Contains("klasse") && query.Contains("buskinder"))
            {
                // Class-filtered bus children, sorted by station first. Their Station column sits
                // third, after first and last name.
                var className = ExtractClassName(userQuery);
                if (!string.IsNullOrEmpty(className))
                {
                    return $"SELECT s.FirstName, s.LastName, s.BusInfo as Station FROM Students s JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id WHERE sc.Name = '{className}' AND s.IsBusChild = 1 ORDER BY s.BusInfo, s.LastName, s.FirstName";
                }
            }

            // Lehrkräfte ohne Angebote
            if (query.Contains("lehrer") && query.Contains("keine"))
            {
                // As with the never-in-Ganztag rule, IS NOT NULL keeps a teacher-less offering
                // from emptying the NOT IN result.
                return "SELECT t.Name FROM Teachers t WHERE t.Id NOT IN (SELECT DISTINCT o.TeacherId FROM Offerings o WHERE o.TeacherId IS NOT NULL) ORDER BY t.Name";
            }

            // Wer ist im Ganztag
            if (query.Contains("ganztag"))
            {
                
                // Final Ganztag rule for any remaining question that mentions "welche", "kinder"
                // or "schüler". The inner join to Participations already limits rows to students
                // with at least one participation, and the result is sorted by class and then by
                // name.
                if (query.Contains("welche") || query.Contains("kinder") || query.Contains("schüler"))
                {
                    return @"
                    SELECT s.FirstName, s.LastName, sc.Name as Klasse, COUNT(p.OfferingId) as AnzahlAngebote
                    FROM Students s 
                    JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id 
                    JOIN Participations p ON s.Id = p.Student_Id 
                    JOIN Offerings o ON p.OfferingId = o.Id 
                    GROUP BY s.Id, s.FirstName, s.LastName, sc.Name 
                    HAVING COUNT(p.OfferingId) > 0 
                    ORDER BY sc.Name, s.LastName, s.FirstName";
                }
            }

            // Welche Schüler steigen wo ein/aus
            if ((query.Contains("steigen") && (query.Contains("ein") || query.Contains("aus"))) ||
                (query.Contains("schüler") && query.Contains("wo") && (query.Contains("ein") || query.Contains("aus"))) ||
                (query.Contains("wo") && query.Contains("steigen")) ||
                (query.Contains("welche") && query.Contains("schüler") && query.Contains("wo")))
            {
                // Zeige alle Schüler nach Station gruppiert - das beantwortet "wo" Frage
                return "SELECT DISTINCT s.BusInfo as Station, GROUP_CONCAT(s.FirstName || ' ' || s.LastName, ', ') as Schueler FROM Students s WHERE s.IsBusChild = 1 AND s.BusInfo IS NOT NULL AND s.BusInfo != '' GROUP BY s.BusInfo ORDER BY s.BusInfo";
            }

            // Reached when no rule returned, including blocks whose inner conditions failed after
            // their keywords matched. The null tells GenerateSqlQueryAsync to move on to the
            // models.
            return null; // Komplexe Abfrage nicht durch Regeln unterstützt, LLM verwenden
        }

        /// <summary>
        /// Extrahiert Klassennamen aus Benutzeranfrage
        /// </summary>
        private string ExtractClassName(string userQuery)
        {
            // Matches a digit run followed by exactly one letter as a whole word, in either case.
            // "Klasse 3b," yields "3b", "10A" yields "10A" as typed, and "3bc" yields nothing.
            // Only the first match is used, and the case is kept as written.
            var match = System.Text.RegularExpressions.Regex.Match(userQuery, @"\b(\d+[a-z])\b", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Extrahiert Bus-Stationsnamen aus Benutzeranfrage
        /// </summary>
        private string ExtractBusStation(string userQuery)
        {
            // The list order decides which station wins when a question names several: the first
            // entry found is returned, in the capitalised spelling used for the BusInfo
            // comparison.
            var stations = new[] { "Marktplatz", "Bahnhof", "Kirchenstraße", "Sportplatz", "Dorfmitte", 
                                 "Waldweg", "Industriegebiet", "Mühlstraße", "Friedhof", "Feuerwehr" };
            
            var query = userQuery.ToLowerInvariant();
            foreach (var station in stations)
            {
                if (query.Contains(station.ToLowerInvariant()))
                {
                    return station;
                }
            }
            return null;
        }

        /// <summary>
        /// Extrahiert Tageszahl aus Benutzeranfrage (1=Montag, 2=Dienstag, etc.)
        /// </summary>
        private int? ExtractDayNumber(string userQuery)
        {
            // Only Monday to Friday are recognised, and a question naming none returns null. Each
            // "…s" form contains its base form, so both keys of a day always agree. A question
            // naming two days returns whichever matching key the dictionary enumerates first.
            var query = userQuery.ToLowerInvariant();
            
            var dayMapping = new Dictionary<string, int>
            {
                { "montag", 1 }, { "montags", 1 },
                { "dienstag", 2 }, { "dienstags", 2 },
                { "mittwoch", 3 }, { "mittwochs", 3 },
                { "donnerstag", 4 }, { "donnerstags", 4 },
                { "freitag", 5 }, { "freitags", 5 }
            };
            
            foreach (var day in dayMapping)
            {
                if (query.Contains(day.Key))
                {
                    return day.Value;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Extrahiert Angebotsnamen aus Benutzeranfrage
        /// </summary>
        private string ExtractOfferingName(string userQuery)
        {
            // Suche nach Angebotsnamen in Anführungszeichen oder nach bekannten Patterns
            var match = System.Text.RegularExpressions.Regex.Match(userQuery, @"['""]([^'""]+)['""]"); 
            // A quoted span wins first, and single and double quotes are interchangeable. "AG
            // 'Kunst und Malen'" yields "Kunst und Malen", spaces included.
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // Suche nach AG + Name Pattern
            match = System.Text.RegularExpressions.Regex.Match(userQuery, @"AG\s+(\w+)", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Otherwise the word after "ag", in any case, is taken. There is no word boundary
            // before "ag", so "am Montag Kunst" also matches and yields "Kunst". \w accepts
            // Unicode letters, so "AG Fußball" yields "Fußball".
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return null;
        }

        /// <summary>
        /// Extrahiert Anzahl der Tage aus Benutzeranfrage
        /// </summary>
        private int? ExtractDayCount(string userQuery)
        {
            // Digits come first: "3 Tage" and "2tag" yield 3 and 2. If TryParse fails on a digit
            // run too large for int, the word lookup below still runs.
            var match = System.Text.RegularExpressions.Regex.Match(userQuery, @"(\d+)\s*tage?", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var count))
            {
                return count;
            }

            var numberWords = new Dictionary<string, int>
            {
                { "ein", 1 }, { "einen", 1 }, { "einem", 1 }, { "einer", 1 },
                { "zwei", 2 }, { "drei", 3 }, { "vier", 4 }, { "fünf", 5 }
            };

            // Word lookup by substring: "zwei Tage" contains "zwei tag" and yields 2, and "einen
            // Tag" yields 1. Numbers above five in words are not recognised and give null.
            var query = userQuery.ToLowerInvariant();
            foreach (var word in numberWords)
            {
                if (query.Contains(word.Key + " tag"))
                {
                    return word.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Extrahiert den Namen des Wochentages für Antworten
        /// </summary>
        private string ExtractDayName(string userQuery)
        {
            // Mirrors the keys of ExtractDayNumber but returns the capitalised name for answer
            // texts. Both must keep the same keys, so the weekday named in an answer is the
            // weekday filtered in the SQL.
            var query = userQuery.ToLowerInvariant();
            
            var dayNames = new Dictionary<string, string>
            {
                { "montag", "Montag" }, { "montags", "Montag" },
                { "dienstag", "Dienstag" }, { "dienstags", "Dienstag" },
                { "mittwoch", "Mittwoch" }, { "mittwochs", "Mittwoch" },
                { "donnerstag", "Donnerstag" }, { "donnerstags", "Donnerstag" },
                { "freitag", "Freitag" }, { "freitags", "Freitag" }
            };
            
            foreach (var day in dayNames)
            {
                if (query.Contains(day.Key))
                {
                    return day.Value;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Hilfsmethode um Spaltenindex zu finden
        /// </summary>
        private int GetColumnIndex(string[] columnNames, string columnName)
        {
            // A case-insensitive linear search that returns -1 for a null array or a missing name.
            // Callers index rows with the result directly, so they ask only for columns that the
            // matching rule query produces.
            if (columnNames == null) return -1;
            for (int i = 0; i < columnNames.Length; i++)
            {
                if (columnNames[i].Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Führt SQL-Query aus
        /// </summary>
        public async Task<QueryResult> ExecuteQueryAsync(string sqlQuery)
        {
            try
            {
                _logger.LogInformation("⚡ Führe SQL aus: {SqlQuery}", sqlQuery);

                // Only the leading keyword is checked after trimming and upper-casing, so "
                // select …" passes. A rejection is returned as a failed QueryResult rather than
                // thrown, and the proxy is not called.
                if (!IsSelectQuery(sqlQuery))
                {
                    return new QueryResult
                    {
                        Success = false,
                        ErrorMessage = "Nur SELECT-Queries sind erlaubt"
                    };
                }

                // The proxy returns the service-layer QueryResult, a different type from this
                // namespace's QueryResult. The conversion maps a null or failed result to a
                // failure object.
                var resultDto = await _dataServiceProxy.ExecuteQueryAsync(sqlQuery);
                
                // Konvertiere zu AI QueryResult
                return ConvertToAIQueryResult(resultDto);

            }
            catch (Exception ex)
            {
                // Exceptions from the proxy or from the conversion become a failed result that
                // carries the exception message. GenerateResponseAsync then turns that message
                // into an apology.
                _logger.LogError(ex, "Fehler bei SQL-Ausführung: {SqlQuery}", sqlQuery);
                return new QueryResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Generiert Antwort basierend auf Query-Ergebnis (hybrid approach)
        /// </summary>
        public async Task<string> GenerateResponseAsync(string originalQuery, string sqlQuery, QueryResult queryResult)
        {
            try
            {
                // A failed query short-circuits with an apology that includes the error message,
                // and no rule or generator is consulted. A null queryResult throws here and ends
                // in the catch below.
                if (!queryResult.Success)
                {
                    return $"Entschuldigung, bei der Datenabfrage ist ein Fehler aufgetreten: {queryResult.ErrorMessage}";
                }

                _logger.LogInformation("🔍 Hybrid Antwort-Generierung für: {OriginalQuery}", originalQuery);

                // 1. Versuche zuerst regelbasierte Antwort-Generierung (schnell, zuverlässig)
                var response = GenerateResponseByRules(originalQuery, sqlQuery, queryResult);
                
                // Falls regelbasierte Antwort zu generisch ist, versuche LLM
                if (response.StartsWith("Hier sind die Ergebnisse:"))
                {
                    // The rule stage signals "no specific format" only by returning text that
                    // starts with "Hier sind die Ergebnisse:". Changing that default text in
                    // GenerateResponseByRules would silently disable this fallback.
                    _logger.LogInformation("🤖 Fallback auf LLM-Antwort-Generierung...");
                    if (await _sqlGeneratorService.IsAvailableAsync())
                    {
                        // The generator receives the question, the SQL and the converted result.
                        // If it is unavailable or returns blank text, the generic table answer
                        // from the rules is kept.
                        var llmResponse = await _sqlGeneratorService.GenerateResponseAsync(originalQuery, sqlQuery, queryResult);
                        if (!string.IsNullOrWhiteSpace(llmResponse))
                        {
                            _logger.LogInformation("✅ LLM-generierte Antwort verwendet");
                            return llmResponse;
                        }
                    }
                    
                    _logger.LogInformation("📋 Fallback auf regelbasierte Antwort");
                }
                else
                {
                    _logger.LogInformation("✅ Regelbasierte Antwort verwendet");
                }

                return response;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler bei Hybrid-Antwort-Generierung");
                // Any exception, including index errors while the rule formats read rows, ends in
                // this fixed sentence without details.
                return $"Entschuldigung, bei der Antwort-Generierung ist ein Fehler aufgetreten.";
            }
        }

        /// <summary>
        /// Regelbasierte Antwort-Generierung (ursprüngliche Funktionalität)
        /// </summary>
        private string GenerateResponseByRules(string originalQuery, string sqlQuery, QueryResult queryResult)
        {
            // A format is chosen from the SQL's shape, from the question's keywords and from the
            // result's column names. Those names are fixed by the aliases in the rule queries
            // (AnzahlSchueler, Station, Klasse, Raum, Lehrer, Schueler), so renaming an alias
            // there changes which text appears here. Checks run top to bottom, and the first
            // return wins.
            var query = originalQuery.ToLowerInvariant();

            // Wenn keine Ergebnisse
            if (queryResult.RowCount == 0)
            {
                // A COUNT query always yields one row, so count questions never arrive here; a
                // count of zero is reported through the count texts below. Any empty result whose
                // question names a class token gets the class sentence, whatever the query asked
                // for.
                if (query.Contains("klasse"))
                {
                    var className = ExtractClassName(originalQuery);
                    if (!string.IsNullOrEmpty(className))
                    {
                        return $"In der Klasse {className} sind keine Schüler eingetragen.";
                    }
                }
                return "Es wurden keine passenden Ergebnisse gefunden.";
            }

            // Versuche spezifischere Antworten basierend auf Query-Typ
            if (sqlQuery.Trim().ToUpperInvariant().StartsWith("SELECT COUNT("))
            {
                // Reads the first cell of the first row, which the RowCount check above guarantees
                // exists. Detection requires the literal prefix "SELECT COUNT(" after trimming, so
                // COUNT(DISTINCT …) qualifies, but "SELECT COUNT (*)" with a space or a query that
                // lists other columns first does not.
                var countValue = queryResult.Data?[0]?[0]?.ToString() ?? "0";
                
                // For example, the Ganztag count 42 for "Wie viele Kinder sind am Montag im
                // Ganztag?" becomes "Am Montag sind 42 Kinder im Ganztag." A count question
                // matching none of these keywords falls out of this block and usually ends in the
                // generic text.
                if (query.Contains("wie viele schüler") && query.Contains("klasse"))
                {
                    var className = ExtractClassName(originalQuery);
                    return $"In der Klasse {className} sind {countValue} Schüler.";
                }
                else if (query.Contains("wie viele schüler"))
                {
                    return $"Es gibt insgesamt {countValue} Schüler.";
                }
                else if (query.Contains("wie viele klassen"))
                {
                    return $"Es gibt insgesamt {countValue} Klassen.";
                }
                else if (query.Contains("wie viele angebote"))
                {
                    return $"Es gibt insgesamt {countValue} Angebote.";
                }
                else if (query.Contains("buskinder"))
                {
                    // This text needs "buskinder" in the question, while the SQL rule also fires
                    // on "bus". A question such as "Wie viele fahren mit dem Bus?" therefore gets
                    // the generic table answer and the generator fallback.
                    return $"Es gibt {countValue} Buskinder.";
                }
                else if (query.Contains("sonderpädagogisch"))
                {
                    return $"Es gibt {countValue} Schüler mit sonderpädagogischem Bedarf.";
                }
                else if (query.Contains("ganztag"))
                {
                    var dayName = ExtractDayName(originalQuery);
                    if (!string.IsNullOrEmpty(dayName))
                    {
                        return $"Am {dayName} sind {countValue} Kinder im Ganztag.";
                    }
                    return $"Es sind {countValue} Kinder im Ganztag.";
                }
                else if (query.Contains("esser") || query.Contains("mittagessen"))
                {
                    var dayName = ExtractDayName(originalQuery);
                    if (!string.IsNullOrEmpty(dayName))
                    {
                        return $"Am {dayName} essen {countValue} Kinder zu Mittag.";
                    }
                    return $"Es gibt {countValue} Esser.";
                }
                else if (query.Contains("lernzeit"))
                {
                    var dayName = ExtractDayName(originalQuery);
                    if (!string.IsNullOrEmpty(dayName))
                    {
                        return $"Am {dayName} sind {countValue} Kinder in der Lernzeit.";
                    }
                    return $"Es sind {countValue} Kinder in der Lernzeit.";
                }
            }

            
            // Takes the first two cells of each row as first and last name. Every rule query that
            // selects FirstName and LastName lists them in that order, so this holds for rule SQL.
            // If no keyword branch below matches, the collected names are discarded and later
            // format checks run.
            if (queryResult.ColumnNames?.Contains("FirstName") == true && queryResult.ColumnNames?.Contains("LastName") == true)
            {
                var names = new List<string>();
                // A null Data array yields an empty name list instead of an exception.
                foreach (var row in queryResult.Data ?? new object[0][])
                {
                    var firstName = row[0]?.ToString() ?? "";
                    var lastName = row[1]?.ToString() ?? "";
                    names.Add($"{firstName} {lastName}");
                }
                
                if (query.Contains("welche schüler") && query.Contains("klasse"))
                {
                    var className = ExtractClassName(originalQuery);
                    return $"In der Klasse {className} sind folgende Schüler:\n" + string.Join(", ", names);
                }
                else if (query.Contains("buskinder"))
                {
                    return $"Folgende Schüler sind Buskinder:\n" + string.Join(", ", names);
                }
                else if (query.Contains("sonderpädagogisch"))
                {
                    return $"Folgende Schüler haben sonderpädagogischen Bedarf:\n" + string.Join(", ", names);
                }
                else if (query.Contains("ganztag"))
                {
                    var dayName = ExtractDayName(originalQuery);
                    // Only the text without a weekday is wrapped in bold markers; the text with a
                    // weekday is plain.
                    var dayText = !string.IsNullOrEmpty(dayName) ? $"Am {dayName} sind folgende Kinder im Ganztag" : "**Folgende Kinder sind im Ganztag**";
                    return $"{dayText}:\n" + string.Join(", ", names);
                }
                else if (query.Contains("esser") || query.Contains("mittagessen"))
                {
                    var dayName = ExtractDayName(originalQuery);
                    var dayText = !string.IsNullOrEmpty(dayName) ? $"Am {dayName} essen folgende Kinder zu Mittag" : "Folgende Kinder essen zu Mittag";
                    return $"{dayText}:\n" + string.Join(", ", names);
                }
                else if (query.Contains("lernzeit"))
                {
                    var dayName = ExtractDayName(originalQuery);
                    var dayText = !string.IsNullOrEmpty(dayName) ? $"Am {dayName} sind folgende Kinder in der Lernzeit" : "Folgende Kinder sind in der Lernzeit";
                    return $"{dayText}:\n" + string.Join(", ", names);
                }
                else if (query.Contains("ag") && query.Contains("haben"))
                {
                    // The offering name and weekday are re-extracted from the question, so they
                    // match the filters the AG rule put into the SQL.
                    var offeringName = ExtractOfferingName(originalQuery);
                    var dayName = ExtractDayName(originalQuery);
                    var baseText = !string.IsNullOrEmpty(offeringName) ? $"Folgende Kinder haben die AG '{offeringName}'" : "Folgende Kinder haben eine AG";
                    var dayText = !string.IsNullOrEmpty(dayName) ? $" am {dayName}" : "";
                    return $"{baseText}{dayText}:\n" + string.Join(", ", names);
                }
                else if (query.Contains("tage") && query.Contains("ganztag"))
                {
                    var dayCount = ExtractDayCount(originalQuery);
                    var countText = dayCount.HasValue ? $"Folgende Kinder sind {dayCount} Tage im Ganztag" : "Folgende Kinder sind mehrere Tage im Ganztag";
                    return $"{countText}:\n" + string.Join(", ", names);
                }
                else if (query.Contains("nie") && query.Contains("ganztag"))
                {
                    return $"Folgende Kinder sind nie im Ganztag:\n" + string.Join(", ", names);
                }
                else if (query.Contains("sonderpädagogisch") && query.Contains("klasse"))
                {
                    var className = ExtractClassName(originalQuery);
                    var classText = !string.IsNullOrEmpty(className) ? $"In der Klasse {className} haben folgende Kinder sonderpädagogischen Bedarf" : "Folgende Kinder haben sonderpädagogischen Bedarf";
                    return $"{classText}:\n" + string.Join(", ", names);
                }
                else if (query.Contains("klasse") && query.Contains("buskinder"))
                {
                    var className = ExtractClassName(originalQuery);
                    var classText = !string.IsNullOrEmpty(className) ? $"Aus der Klasse {className} sind folgende Kinder Buskinder" : "Folgende Kinder sind Buskinder";
                    return $"{classText}:\n" + string.Join(", ", names);
                }
            }

            
            // The class overview reads the class name and the count by position from the rule
            // query's columns. Each class gets its own line, for example "Klasse 2a: 24 Schüler".
            if (queryResult.ColumnNames?.Contains("Name") == true && queryResult.ColumnNames?.Contains("AnzahlSchueler") == true)
            {
                var classes = new List<string>();
                foreach (var row in queryResult.Data ?? new object[0][])
                {
                    var className = row[0]?.ToString() ?? "";
                    var count = row[1]?.ToString() ?? "0";
                    classes.Add($"Klasse {className}: {count} Schüler");
                }
                return $"Hier sind alle Klassen:\n" + string.Join("\n", classes);
            }

            // Bus-Stations-Format
            if (queryResult.ColumnNames?.Contains("Station") == true && queryResult.ColumnNames?.Contains("AnzahlSchueler") == true)
            {
                // One line per station, in the SQL's alphabetical order, with the student count
                // that the rule computed for it.
                var stations = new List<string>();
                foreach (var row in queryResult.Data ?? new object[0][])
                {
                    var station = row[0]?.ToString() ?? "";
                    var count = row[1]?.ToString() ?? "0";
                    stations.Add($"Station {station}: {count} Schüler");
                }
                return $"Hier sind alle Bus-Stationen:\n" + string.Join("\n", stations);
            }

            // Bus-Stations-Details für Schüler
            if (queryResult.ColumnNames?.Contains("FirstName") == true && queryResult.ColumnNames?.Contains("LastName") == true && queryResult.ColumnNames?.Contains("Klasse") == true)
            {
                var students = new List<string>();
                foreach (var row in queryResult.Data ?? new object[0][])
                {
                    var firstName = row[0]?.ToString() ?? "";
                    var lastName = row[1]?.ToString() ?? "";
                    var className = row[2]?.ToString() ?? "";
                    students.Add($"{firstName} {lastName} (Klasse {className})");
                }
                var stationName = ExtractBusStation(originalQuery);
                if (!string.IsNullOrEmpty(stationName))
                {
                    return $"Folgende Schüler fahren zur Station {stationName}:\n" + string.Join("\n", students);
                }
                return $"Folgende Schüler:\n" + string.Join("\n", students);
            }

            // Einzelner Schüler Station-Info
            if (queryResult.ColumnNames?.Contains("Station") == true && queryResult.ColumnNames?.Contains("FirstName") == true && queryResult.RowCount == 1)
            {
                // Reached for the selected-student station query once the name-list keywords above
                // found nothing. A null BusInfo arrives as DBNull, whose text is empty, so the
                // not-a-bus-child sentence is chosen.
                var firstName = queryResult.Data?[0]?[0]?.ToString() ?? "";
                var lastName = queryResult.Data?[0]?[1]?.ToString() ?? "";
                var station = queryResult.Data?[0]?[2]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(station))
                {
                    return $"{firstName} {lastName} fährt zur Station {station}.";
                }
                return $"{firstName} {lastName} ist kein Buskind.";
            }

            
            // Unlike the formats above, rows are read by column name through GetColumnIndex, so
            // column order does not matter here. The weekday is re-extracted only to word the
            // heading.
            if (queryResult.ColumnNames?.Contains("Raum") == true && queryResult.ColumnNames?.Contains("AnzahlAngebote") == true)
            {
                if (queryResult.Data?.Length > 0)
                {
                    var dayName = ExtractDayName(originalQuery);
                    var rooms = new List<string>();
                    for (int i = 0; i < queryResult.Data.Length; i++)
                    {
                        var row = queryResult.Data[i];
                        var room = row[GetColumnIndex(queryResult.ColumnNames, "Raum")]?.ToString() ?? "";
                        var count = row[GetColumnIndex(queryResult.ColumnNames, "AnzahlAngebote")]?.ToString() ?? "";
                        rooms.Add($"{room} ({count} Angebote)");
                    }
                    var dayText = !string.IsNullOrEmpty(dayName) ? $"Am {dayName} werden folgende Räume genutzt" : "Folgende Räume werden genutzt";
                    return $"{dayText}: {string.Join(", ", rooms)}";
                }
                return "Keine Räume werden genutzt.";
            }

            // AG-Angebote und Räume
            if (queryResult.ColumnNames?.Contains("Name") == true && queryResult.ColumnNames?.Contains("Tag") == true && queryResult.ColumnNames?.Contains("Lehrer") == true)
            {
                // Each AG line is assembled from name, optional acronym, weekday and optional
                // teacher. For example, Name "Schach", Acronym "SCH", Tag "Dienstag" and no
                // teacher become "Schach (SCH) - Dienstag".
                if (queryResult.Data?.Length > 0)
                {
                    var dayName = ExtractDayName(originalQuery);
                    var agInfo = new List<string>();
                    for (int i = 0; i < queryResult.Data.Length; i++)
                    {
                        var row = queryResult.Data[i];
                        var name = row[GetColumnIndex(queryResult.ColumnNames, "Name")]?.ToString() ?? "";
                        var acronym = row[GetColumnIndex(queryResult.ColumnNames, "Acronym")]?.ToString() ?? "";
                        var day = row[GetColumnIndex(queryResult.ColumnNames, "Tag")]?.ToString() ?? "";
                        var teacher = row[GetColumnIndex(queryResult.ColumnNames, "Lehrer")]?.ToString() ?? "";
                        var agDetail = name;
                        if (!string.IsNullOrEmpty(acronym))
                            agDetail += $" ({acronym})";
                        agDetail += $" - {day}";
                        if (!string.IsNullOrEmpty(teacher))
                            agDetail += $" [{teacher}]";
                        agInfo.Add(agDetail);
                    }
                    return $"Folgende AGs gibt es:\n" + string.Join("\n", agInfo);
                }
                return "Es gibt keine AGs.";
            }

            //   Abwesende Klassen mit Klassenlehrer
            if (queryResult.ColumnNames?.Contains("Klasse") == true && queryResult.ColumnNames?.Contains("Klassenlehrer") == true)
            {
                // A class without a class teacher arrives with an empty teacher cell, because of
                // the LEFT JOIN and the DBNull conversion, and is listed without the suffix.
                if (queryResult.Data?.Length > 0)
                {
                    var absentClasses = new List<string>();
                    for (int i = 0; i < queryResult.Data.Length; i++)
                    {
                        var row = queryResult.Data[i];
                        var className = row[GetColumnIndex(queryResult.ColumnNames, "Klasse")]?.ToString() ?? "";
                        var teacher = row[GetColumnIndex(queryResult.ColumnNames, "Klassenlehrer")]?.ToString() ?? "";
                        var classInfo = className;
                        if (!string.IsNullOrEmpty(teacher))
                            classInfo += $" (Klassenleitung: {teacher})";
                        absentClasses.Add(classInfo);
                    }
                    return $"Folgende Klassen sind abwesend: {string.Join(", ", absentClasses)}";
                }
                return "Alle Klassen sind anwesend.";
            }

            //   Überfüllte Angebote
            if (queryResult.ColumnNames?.Contains("AnzahlTeilnehmer") == true && query.Contains("überfüllt"))
            {
                // Requires "überfüllt" in the question. A question that reached the SQL rule only
                // through "voll" skips this format and gets the generic text.
                if (queryResult.Data?.Length > 0)
                {
                    var overfullOfferings = new List<string>();
                    for (int i = 0; i < queryResult.Data.Length; i++)
                    {
                        var row = queryResult.Data[i];
                        var name = row[GetColumnIndex(queryResult.ColumnNames, "Name")]?.ToString() ?? "";
                        var acronym = row[GetColumnIndex(queryResult.ColumnNames, "Acronym")]?.ToString() ?? "";
                        var count = row[GetColumnIndex(queryResult.ColumnNames, "AnzahlTeilnehmer")]?.ToString() ?? "";
                        var day = row[GetColumnIndex(queryResult.ColumnNames, "Tag")]?.ToString() ?? "";
                        var offeringInfo = name;
                        if (!string.IsNullOrEmpty(acronym))
                            offeringInfo += $" ({acronym})";
                        offeringInfo += $" - {count} Teilnehmer";
                        if (!string.IsNullOrEmpty(day))
                            offeringInfo += $" [{day}]";
                        overfullOfferings.Add(offeringInfo);
                    }
                    return $"Folgende Angebote sind überfüllt (>15 Teilnehmer):\n" + string.Join("\n", overfullOfferings);
                }
                return "Keine Angebote sind überfüllt.";
            }

            //   Lehrer ohne Angebote
            if (queryResult.ColumnNames?.Contains("Name") == true && query.Contains("lehrer") && query.Contains("keine"))
            {
                // Lists the Name column of each row, joined with commas on one line.
                if (queryResult.Data?.Length > 0)
                {
                    var teacherNames = new List<string>();
                    for (int i = 0; i < queryResult.Data.Length; i++)
                    {
                        var name = queryResult.Data[i][GetColumnIndex(queryResult.ColumnNames, "Name")]?.ToString() ?? "";
                        teacherNames.Add(name);
                    }
                    return $"Folgende Lehrer haben keine Angebote: {string.Join(", ", teacherNames)}";
                }
                return "Alle Lehrer haben Angebote.";
            }

            //   Bus-Stationen alle
            if (queryResult.ColumnNames?.Contains("Station") == true && queryResult.ColumnNames?.Contains("AnzahlSchueler") == true)
            {
                if (query.Contains("busstationen") || (query.Contains("bus") && query.Contains("stationen")))
                {
                    if (queryResult.Data?.Length > 0)
                    {
                        var stations = new List<string>();
                        for (int i = 0; i < queryResult.Data.Length; i++)
                        {
                            var row = queryResult.Data[i];
                            var station = row[GetColumnIndex(queryResult.ColumnNames, "Station")]?.ToString() ?? "";
                            var count = row[GetColumnIndex(queryResult.ColumnNames, "AnzahlSchueler")]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(station))
                            {
                                stations.Add($"{station} ({count} Schüler)");
                            }
                        }
                        return $"Folgende Busstationen haben wir: {string.Join(", ", stations)}";
                    }
                    return "Es gibt keine Busstationen.";
                }
            }

            //   Schüler-Bus-Stationen Übersicht
            if (queryResult.ColumnNames?.Contains("Station") == true && queryResult.ColumnNames?.Contains("Schueler") == true)
            {
                // The Station and Schueler columns come from the boarding-place rule at the end of
                // GenerateSqlQueryByRules. That rule joins "first last" names per station with ",
                // " through GROUP_CONCAT. Rows with an empty station or an empty name list are
                // dropped, and stations are shown in bold and separated by blank lines.
                if (query.Contains("steigen") || (query.Contains("wo") && query.Contains("schüler")))
                {
                    if (queryResult.Data?.Length > 0)
                    {
                        var stationInfo = new List<string>();
                        for (int i = 0; i < queryResult.Data.Length; i++)
                        {
                            var row = queryResult.Data[i];
                            var station = row[GetColumnIndex(queryResult.ColumnNames, "Station")]?.ToString() ?? "";
                            var students = row[GetColumnIndex(queryResult.ColumnNames, "Schueler")]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(station) && !string.IsNullOrEmpty(students))
                            {
                                stationInfo.Add($"**{station}**: {students}");
                            }
                        }
                        return $"Hier ist die Übersicht, wo die Schüler einsteigen:\n\n" + string.Join("\n\n", stationInfo);
                    }
                    return "Es gibt keine Buskinder mit zugewiesenen Stationen.";
                }
            }

            // Standard-Antwort
            return $"Hier sind die Ergebnisse:\n{queryResult.FormattedResult}";
        }

        /// <summary>
        /// Holt Kontextinformationen für LLM
        /// </summary>
        private string GetContextInfo(ChatContext context)
        {
            // Builds one line per selected id that has a value, and the current-view line below is
            // always appended, so the result is never empty.
            var info = new System.Text.StringBuilder();

            if (context.SelectedStudentId.HasValue)
            {
                info.AppendLine($"Ausgewählter Schüler: ID {context.SelectedStudentId}");
            }

            if (context.SelectedClassId.HasValue)
            {
                info.AppendLine($"Ausgewählte Klasse: ID {context.SelectedClassId}");
            }

            if (context.SelectedTeacherId.HasValue)
            {
                info.AppendLine($"Ausgewählte Lehrkraft: ID {context.SelectedTeacherId}");
            }

            if (context.SelectedOfferingId.HasValue)
            {
                info.AppendLine($"Ausgewähltes Angebot: ID {context.SelectedOfferingId}");
            }

            info.AppendLine($"Aktuelle Ansicht: {context.CurrentView}");

            return info.ToString();
        }

        /// <summary>
        /// Bereinigt SQL-Query vom LLM vor der Ausführung
        /// </summary>
        private string CleanSqlQuery(string sqlQuery)
        {
            // Returns an empty string for null or whitespace input. Otherwise it strips code
            // fences, drops blank lines and lines starting with "--", and stops after the first
            // line ending in ';'. For example, "```sql\nSELECT 1;\nDas liefert …" yields "SELECT
            // 1;". Kept lines retain their indentation. With CRLF input the '\r' stays on the kept
            // lines, but the trimmed copy still finds the ';'.
            if (string.IsNullOrWhiteSpace(sqlQuery))
                return string.Empty;

            // Entferne typische LLM-Erklärungen und Markdown
            sqlQuery = sqlQuery.Replace("```sql", "").Replace("```", "");
            
            sqlQuery = sqlQuery.Trim();
            
            // Entferne mehrere Zeilen und nimm nur die SQL-Query
            var lines = sqlQuery.Split('\n');
            var sqlLines = new List<string>();
            
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Skip leere Zeilen und Kommentare
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("--"))
                    continue;
                    
                sqlLines.Add(line);
                
                // Wenn Zeile mit ; endet, ist die Query komplett
                if (trimmedLine.EndsWith(";"))
                    break;
            }
            
            return string.Join("\n", sqlLines);
        }

        /// <summary>
        /// Prüft ob Query eine SELECT-Query ist
        /// </summary>
        private bool IsSelectQuery(string sqlQuery)
        {
            // Null or whitespace is rejected. Anything else must begin with SELECT after trimming,
            // in any case; a query that opens with WITH is rejected.
            if (string.IsNullOrWhiteSpace(sqlQuery))
                return false;

            var normalizedQuery = sqlQuery.Trim().ToUpperInvariant();
            return normalizedQuery.StartsWith("SELECT");
        }

        /// <summary>
        /// Konvertiert von GTP.Services.QueryResult zu GTP.Services.AI.QueryResult
        /// </summary>
        private QueryResult ConvertToAIQueryResult(GTP.Services.QueryResult source)
        {
            // A null source or a failed source becomes a failed result. The failed case carries
            // the source's own error message.
            if (source == null)
                return new QueryResult { Success = false, ErrorMessage = "QueryResult is null" };

            if (!source.IsSuccess)
                return new QueryResult { Success = false, ErrorMessage = source.ErrorMessage };

            // Cells are fetched by column name and null values are stored as DBNull.Value. Later
            // code therefore sees DBNull, whose text is empty, rather than null. The grid is
            // RowCount by ColumnCount, and each column index is looked up in the materialised name
            // array.
            var data = new object[source.RowCount][];
            var columnNames = source.ColumnNames.ToArray();

            for (int row = 0; row < source.RowCount; row++)
            {
                data[row] = new object[source.ColumnCount];
                for (int col = 0; col < source.ColumnCount; col++)
                {
                    var columnName = columnNames[col];
                    data[row][col] = source.GetValue(row, columnName) ?? DBNull.Value;
                }
            }

            // The formatted table is computed once here, so the generic answer and the generator
            // can use it without rebuilding it from the rows.
            return new QueryResult
            {
                Success = true,
                Data = data,
                ColumnNames = columnNames,
                RowCount = source.RowCount,
                FormattedResult = FormatQueryResult(columnNames, data)
            };
        }

        /// <summary>
        /// Formatiert Query-Ergebnis für leichtere Weiterverarbeitung
        /// </summary>
        private string FormatQueryResult(string[] columnNames, object[][] rows)
        {
            // An empty row set yields a fixed sentence instead of a header with no data.
            if (rows.Length == 0)
                return "Keine Ergebnisse gefunden.";

            var sb = new System.Text.StringBuilder();
            
            // Spaltennamen als Header
            sb.AppendLine(string.Join(" | ", columnNames));
            // Each column contributes its name length plus three, the width of a " | " separator.
            // For example, columns "Name" and "Acronym" give 4+3+7+3 = 17 dashes, three more than
            // the 14-character header line.
            sb.AppendLine(new string('-', columnNames.Sum(c => c.Length + 3)));

            // Datenzeilen
            foreach (var row in rows)
            {
                // Real null cells print as "NULL". Cells converted to DBNull by
                // ConvertToAIQueryResult print as empty text.
                var formattedCells = row.Select(cell => cell?.ToString() ?? "NULL");
                sb.AppendLine(string.Join(" | ", formattedCells));
            }

            // The leading newline leaves one blank line between the last data row and the count.
            sb.AppendLine($"\nAnzahl Ergebnisse: {rows.Length}");

            return sb.ToString();
        }
    }
}
