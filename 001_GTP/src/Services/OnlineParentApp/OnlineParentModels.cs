/*
 * Plain data carriers exchanged with the online parent app's server: publish requests, stored
 * parent choices, daily selections, history rows and result and statistics objects. A publish
 * request has offerings that name their allowed classes by id, a SchoolClassNames map that turns
 * those ids into names, and StudentCodes that link each access code to a student id. Results flow
 * back as the stats DTOs and the *Result classes, which hold only counters, flags and messages.
 * Reference properties declared with "= null!" are non-nullable but start as null, so whoever
 * builds an instance must set every one of them before it is sent or read.
 */
using System;
using System.Collections.Generic;

namespace GTP.Services.OnlineParentApp;

// ============================================================================
// DTOs für Offering-Publikation mit Online-Eltern-App
// ============================================================================

/// <summary>
/// Request-DTO für das Publizieren von Angeboten
/// </summary>
public class PublishRequestDto
{
    /// <summary>
    /// Liste der zu publizierenden Angebote
    /// </summary>
    public List<PublishedOfferingDto> Offerings { get; set; } = null!;
    
    /// <summary>
    /// Student-Codes pro Schüler
    /// </summary>
    public List<StudentCodeDto> StudentCodes { get; set; } = null!;
    
    /// <summary>
    /// Wörterbuch der SchoolClass-Namen (ID -> Name)
    /// </summary>
    public Dictionary<int, string> SchoolClassNames { get; set; } = null!;
    
    /// <summary>
    /// Anzeigename der Offering-Stufe 10 (für Anzeige im Eltern-Header)
    /// </summary>
    public string GroupUntil13Label { get; set; } = null!;
    
    /// <summary>
    /// Anzeigename der Offering-Stufe 20 bzw. Gruppe ohne Lerneinheit (für Anzeige im Eltern-Header)
    /// </summary>
    public string LunchLabel { get; set; } = null!;
    
    /// <summary>
    /// Anzeigename der Offering-Stufe 30 (für Anzeige im Eltern-Header)
    /// </summary>
    public string LearnTimeLabel { get; set; } = null!;
    
    /// <summary>
    /// Anzeigename der Offering-Stufe 25 (Arbeitsgemeinschaften)
    /// </summary>
    public string AgLabel { get; set; } = null!;
}

/// <summary>
/// DTO für ein einzelnes publiziertes Angebot
/// </summary>
public class PublishedOfferingDto
{
    /// <summary>
    /// Externe ID des Angebots (Foreign Key auf Offering.Id)
    /// </summary>
    public int ExternalId { get; set; }
    
    /// <summary>
    /// Acronym des Angebots
    /// </summary>
    public string Acronym { get; set; } = null!;
    
    /// <summary>
    /// Vollständiger Name des Angebots
    /// </summary>
    public string Name { get; set; } = null!;
    
    /// <summary>
    /// Wochentag als Zahl (1=Montag, 7=Sonntag)
    /// </summary>
    public int DayOfWeek { get; set; }
    
    /// <summary>
    /// Gruppenstufe: 10=Gruppe bis 13 Uhr, 20=Gruppe bis 14 Uhr ohne Lerneinheit, 30=Gruppe bis 15 Uhr
    /// </summary>
    public int OfferingType { get; set; }
    
    /// <summary>
    /// Vollständige Belegung ("bis 15 Uhr")?
    /// </summary>
    public bool FullDay { get; set; }
    
    /// <summary>
    /// Zusatzinformationen/Beschreibung (optional)
    /// </summary>
    public string? AdditionalInformation { get; set; }
    
    /// <summary>
    /// Raumbezeichnung (optional)
    /// </summary>
    public string? Room { get; set; }
    
    /// <summary>
    /// Anzeigename der Lehrkraft (optional)
    /// </summary>
    public string? TeacherName { get; set; }
    
    /// <summary>
    /// Maximale Teilnehmerzahl (null = unbegrenzt)
    /// </summary>
    public int? MaxParticipants { get; set; }
    
    /// <summary>
    /// Erlaubte SchoolClass-IDs (z.B. [1,2,3] für 1a, 2a, 3a)
    /// </summary>
    public List<int> AllowedSchoolClassIds { get; set; } = null!;
    
    /// <summary>
    /// Startzeit der Lerneinheit im Format "HH:mm" – nur für OfferingType==30 gesetzt.
    /// </summary>
    public string? StartTime { get; set; }

    /// <summary>
    /// Endzeit der Lerneinheit im Format "HH:mm" – nur für OfferingType==30 gesetzt.
    /// </summary>
    public string? EndTime { get; set; }
}

/// <summary>
/// DTO für einen Student-Code
/// </summary>
public class StudentCodeDto
{
    /// <summary>
    /// Eindeutiger Code für diesen Schüler (Format: XXXXX-XXXXX-XXXXX-XXXXX)
    /// </summary>
    public string Code { get; set; } = null!;
    
    /// <summary>
    /// Externe ID des Schülers (Foreign Key auf Student.Id)
    /// </summary>
    public int ExternalStudentId { get; set; }
}

/// <summary>
/// DTO für ein publiziertes Angebot mit Statistiken
/// </summary>
public class PublishedOfferingWithStatsDto
{
    /// <summary>
    /// Same offering fields as PublishedOfferingDto plus SelectionsCount, but without StartTime and
    /// EndTime. ExternalId is the key that the AG wish lists in ParentSelectionDto refer to.
    /// </summary>
    public int ExternalId { get; set; }
    public string Acronym { get; set; } = null!;
    public string Name { get; set; } = null!;
    public int DayOfWeek { get; set; }
    /// <summary>
    /// OfferingType uses the stage codes that the publish request labels: 10, 20, 25 for the
    /// working groups (AG) and 30.
    /// </summary>
    public int OfferingType { get; set; }
    public bool FullDay { get; set; }
    public string? AdditionalInformation { get; set; }
    public string? Room { get; set; }
    /// <summary>Anzeigename der Lehrkraft (optional)</summary>
    public string? TeacherName { get; set; }
    /// <summary>
    /// SelectionsCount is a long while MaxParticipants is a nullable int, and null there means no
    /// limit. A free-places figure therefore exists only when MaxParticipants has a value: 18
    /// selections against a maximum of 20 leaves 2 places.
    /// </summary>
    public long SelectionsCount { get; set; }
    public int? MaxParticipants { get; set; }
    /// <summary>
    /// Each id here is a key into the SchoolClassNames map that was sent with the publish request.
    /// </summary>
    public List<int> AllowedSchoolClassIds { get; set; } = null!;
}

/// <summary>
/// DTO für gespeicherte Eltern-Auswahl
/// </summary>
public class ParentSelectionDto
{
    /// <summary>
    /// Holds a code in the XXXXX-XXXXX-XXXXX-XXXXX form from StudentCodeGenerator. The service
    /// compares such codes with the server's codes without regard to case.
    /// </summary>
    public string StudentCode { get; set; } = null!;
    /// <summary>
    /// Parent choices arrive as three separate id lists: this one and the second and third AG wish
    /// lists below. One offering id can therefore appear in more than one list.
    /// </summary>
    public List<int> SelectedOfferingIds { get; set; } = null!;
    /// <summary>
    /// Zweiter AG-Wunsch der Eltern (ExternalIds der Angebote)
    /// </summary>
    public List<int> AgSecondWishOfferingIds { get; set; } = null!;
    /// <summary>
    /// Dritter AG-Wunsch der Eltern (ExternalIds der Angebote)
    /// </summary>
    public List<int> AgThirdWishOfferingIds { get; set; } = null!;
    /// <summary>
    /// The DTO fixes no time zone, so whether UpdatedAt is local time or UTC depends on whoever
    /// fills it.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

// ============================================================================
// 🆕 TagesAngebote DTOs für Ansagen & Vertretungen
// ============================================================================

/// <summary>
/// Request-DTO für das Publizieren von Ad-Hoc Angeboten
/// </summary>
public class AdHocPublishRequestDto
{
    /// <summary>
    /// Liste der zu publizierenden Angebote
    /// </summary>
    public List<PublishedAdHocOfferingDto> Offerings { get; set; } = null!;
    
    /// <summary>
    /// Student-Codes pro Schüler
    /// </summary>
    public List<StudentCodeDto> StudentCodes { get; set; } = null!;
    
    /// <summary>
    /// Wörterbuch der SchoolClass-Namen (ID -> Name)
    /// </summary>
    public Dictionary<int, string> SchoolClassNames { get; set; } = null!;
}

/// <summary>
/// DTO für ein einzelnes publiziertes Ad-Hoc Angebot
/// </summary>
public class PublishedAdHocOfferingDto
{
    /// <summary>
    /// Externe ID des Angebots (Foreign Key auf Offering.Id)
    /// </summary>
    public int ExternalId { get; set; }
    
    /// <summary>
    /// Acronym des Angebots
    /// </summary>
    public string Acronym { get; set; } = null!;
    
    /// <summary>
    /// Vollständiger Name des Angebots
    /// </summary>
    public string Name { get; set; } = null!;
    
    /// <summary>
    /// Emoji/Icon für das Angebot
    /// </summary>
    public string Emoji { get; set; } = null!;
    
    /// <summary>
    /// Gruppenstufe des Angebots
    /// </summary>
    public int OfferingType { get; set; }
    
    /// <summary>
    /// Wochentag als Zahl (1=Montag, 7=Sonntag)
    /// </summary>
    public int DayOfWeek { get; set; }
    
    /// <summary>
    /// Startzeit im Format "HH:mm"
    /// </summary>
    public string StartTime { get; set; } = null!;
    
    /// <summary>
    /// Endzeit im Format "HH:mm"
    /// </summary>
    public string EndTime { get; set; } = null!;
    
    /// <summary>
    /// Zusatzinformationen/Beschreibung (optional)
    /// </summary>
    public string? AdditionalInformation { get; set; }
    
    /// <summary>
    /// Raumbezeichnung (optional)
    /// </summary>
    public string? Room { get; set; }
    
    /// <summary>
    /// Anzeigename der Lehrkraft (optional)
    /// </summary>
    public string? TeacherName { get; set; }
    
    /// <summary>
    /// Maximale Teilnehmerzahl (null = unbegrenzt)
    /// </summary>
    public int? MaxParticipants { get; set; }
    
    /// <summary>
    /// Erlaubte SchoolClass-IDs (für die dieses Angebot verfügbar ist)
    /// </summary>
    public List<int> AllowedSchoolClassIds { get; set; } = null!;
}

/// <summary>
/// DTO für ein publiziertes Ad-Hoc Angebot mit Statistiken
/// </summary>
public class PublishedAdHocOfferingWithStatsDto
{
    /// <summary>
    /// Same fields as PublishedAdHocOfferingDto plus SelectionsCount. Here StartTime, EndTime and
    /// Emoji are non-nullable, unlike the weekly offering DTO, where the times exist only for type
    /// 30.
    /// </summary>
    public int ExternalId { get; set; }
    public string Acronym { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string Emoji { get; set; } = null!;
    public int OfferingType { get; set; }
    public int DayOfWeek { get; set; }
    /// <summary>
    /// "HH:mm" is zero-padded 24-hour time, so these strings sort correctly as plain text, for
    /// example "08:30" before "13:00". Parse them to a TimeOnly or TimeSpan before doing any
    /// arithmetic.
    /// </summary>
    public string StartTime { get; set; } = null!;
    public string EndTime { get; set; } = null!;
    public string? AdditionalInformation { get; set; }
    public string? Room { get; set; }
    /// <summary>Anzeigename der Lehrkraft (optional)</summary>
    public string? TeacherName { get; set; }
    /// <summary>
    /// The count is a long, which matches the counts in ServerStatsDto.
    /// </summary>
    public long SelectionsCount { get; set; }
    public int? MaxParticipants { get; set; }
    public List<int> AllowedSchoolClassIds { get; set; } = null!;
}

/// <summary>
/// DTO für eine Tagesauswahl (Cache-Datenbank)
/// </summary>
public class DailySelectionDto
{
    /// <summary>
    /// Each row links one student code to one offering id, with the moment of selection. Several
    /// rows per code are possible, one for each offering chosen.
    /// </summary>
    public string StudentCode { get; set; } = null!;
    public int OfferingExternalId { get; set; }
    public DateTime SelectedAt { get; set; }
}

// ============================================================================
// History-Sync DTOs
// ============================================================================

/// <summary>
/// Eine pro-Tag-Aggregation der Tagesauswahlen bzw. Absagen vom Server.
/// </summary>
public class DailySelectionHistoryRowDto
{
    /// <summary>Datum der Tagesauswahl.</summary>
    public DateTime Date { get; set; }

    /// <summary>Externe ID des Angebots (Offering.Id).</summary>
    public int OfferingExternalId { get; set; }

    /// <summary>
    /// These copy the offering's descriptive fields into each row, so a history row can be shown
    /// without looking up OfferingExternalId.
    /// </summary>
    public string Acronym { get; set; } = null!;
    public string Name { get; set; } = null!;
    public int? MaxParticipants { get; set; }
    /// <summary>
    /// 1 means Monday and 7 means Sunday, unlike System.DayOfWeek, where Sunday is 0. When
    /// converting, map 0 to 7 and keep 1 to 6 as they are.
    /// </summary>
    public int DayOfWeek { get; set; }

    /// <summary>Anzahl der Schüler in der Aggregatszeile.</summary>
    public int SelectionCount { get; set; }

    /// <summary>True, falls das Angebot an diesem Tag abgesagt wurde.</summary>
    public bool Cancelled { get; set; }

    /// <summary>
    /// Read this together with Cancelled. The reason only has meaning for a row marked as
    /// cancelled.
    /// </summary>
    public string? CancelReason { get; set; }
}

/// <summary>
/// Ergebnis des Server-History-Aufräumens.
/// </summary>
public class HistoryDeleteResultDto
{
    /// <summary>
    /// Deleted counts the rows removed on the server, and Tenant names the tenant it acted on.
    /// </summary>
    public bool Success { get; set; }
    public int Deleted { get; set; }
    public string? Tenant { get; set; }
}

/// <summary>
/// Ergebnis des Server-History-Seeds (Einmal-Backfill).
/// <c>Seeded==false</c> bedeutet: Tenant war bereits geseedet, kein Doppel-Lauf.
/// </summary>
public class HistorySeedResultDto
{
    /// <summary>
    /// Success and Seeded are independent: Success true with Seeded false means the tenant was
    /// already seeded and Rows reports no new backfill.
    /// </summary>
    public bool Success { get; set; }
    public bool Seeded { get; set; }
    public int Rows { get; set; }
    public string? Message { get; set; }
    public string? Tenant { get; set; }
}

/// <summary>
/// Ergebnis des Angebots-Publish-Calls inklusive kompakter Änderungsstatistik
/// (<see cref="OfferingSyncStats"/>).
/// </summary>
public class PublishOfferingsResult
{
    /// <summary>
    /// Count and StudentCodesCount give how many offerings and codes the run sent, and
    /// OfferingSyncStats breaks the offerings down by kind of change.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int Count { get; set; }
    public int StudentCodesCount { get; set; }

    /// <summary>Kompakter, anonymer Änderungszähler eines Publish-Laufs</summary>
    public OfferingSyncStats OfferingSyncStats { get; set; } = null!;
}

/// <summary>
/// Kompakter Statistikblock eines Angebots-Publish-Laufs: Anzahl
/// neu angelegter, geänderter, gelöschter und unverändert belassener Angebote – bewusst
/// ohne Teilnehmerzahlen.
/// </summary>
public class OfferingSyncStats
{
    /// <summary>
    /// A publish that changed nothing shows Added, Updated and Deleted all at zero, with every
    /// offering counted under Unchanged.
    /// </summary>
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    public int Unchanged { get; set; }
}

/// <summary>
/// Server-Statistik für Health-Check-Anzeige
/// </summary>
public class ServerStatsDto
{
    /// <summary>
    /// The counts are longs, like SelectionsCount in the stats DTOs. They are shown in the health
    /// check.
    /// </summary>
    public string Tenant { get; set; } = null!;
    public long PublishedOfferings { get; set; }
    public long ParentSelections { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Ergebnis der Konfigurations-Synchronisation
/// </summary>
public class ConfigurationSyncResult
{
    /// <summary>
    /// Updated separates a successful sync that changed the server configuration from one that
    /// found nothing to change.
    /// </summary>
    public bool Success { get; set; }
    public bool Updated { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Ergebnis des Zurückziehens aller Angebote
/// </summary>
public class RetractAllResult
{
    /// <summary>
    /// Each counter reports one kind of server record removed by the retract-all call: offerings,
    /// selections and student codes.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int DeletedOfferings { get; set; }
    public int DeletedSelections { get; set; }
    public int DeletedStudentCodes { get; set; }
}

/// <summary>
/// Ergebnis des Push-Vorgangs (Sync)
/// </summary>
public class PushSelectionsResult
{
    /// <summary>
    /// Saved, Created, Updated and Skipped are separate counters reported by the server for one
    /// push run.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int Saved { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
}
