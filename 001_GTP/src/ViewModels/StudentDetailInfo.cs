/*
 * Unchangeable display records for a student detail panel. One describes a linked course note with
 * ready-made labels. The other describes an assigned document and its publication state. All
 * values are set once through init accessors. The computed members derive publish eligibility, a
 * toggle tooltip and a short status text from IsPending, IsInternal and IsPublished.
 */
namespace GTP.ViewModels;

/// <summary>
/// View-Modell fuer eine verknuepfte Kurs-Notiz im Detail-Panel.
/// </summary>
public class StudentCourseRecordInfo
{
    /// <summary>
    /// Labels arrive already formatted; the class does no formatting or checks, and strings left
    /// unset stay null.
    /// </summary>
    public string DateLabel { get; init; }
    public string CourseName { get; init; }
    /// <summary>Lesefreundliche Form der Note/Punkte/Prozent.</summary>
    public string AssessmentLabel { get; init; }
    /// <summary>Kurzform des Notiz-Textes.</summary>
    public string NoteShort { get; init; }
    public string Tooltip { get; init; }
}

/// <summary>
/// View-Modell fuer ein zugewiesenes Dokument im Detail-Panel.
/// </summary>
public class StudentDocumentInfo
{
    public int Id { get; init; }
    /// <summary>
    /// IsPending is checked first by CanPublish and StatusShortLabel, so a pending document shows
    /// "Wird gespeichert" and cannot be published. If all three flags are false, the text is "Nur
    /// lokal" and CanPublish is true.
    /// </summary>
    public bool IsPending { get; init; }
    public byte[]? PendingContent { get; init; }
    public string Title { get; init; }
    public string FileName { get; init; }
    public string SizeLabel { get; init; }
    public string StatusLabel { get; init; }
    public string DateLabel { get; init; }
    public string Tooltip { get; init; }

    /// <summary>
    /// True, wenn das Dokument weder ausstehend noch intern noch bereits
    /// veroeffentlicht ist.
    /// </summary>
    public bool CanPublish => !IsPending && !IsInternal && !IsPublished;

    /// <summary>Schuleintern markiert -- nur lokal sichtbar, wird niemals hochgeladen.</summary>
    public bool IsInternal { get; init; }

    /// <summary>Datei ist bereits auf dem Server veroeffentlicht.</summary>
    public bool IsPublished { get; init; }

    /// <summary>
    /// Server-ID des online veroeffentlichten Dokuments.
    /// </summary>
    public string? OnlineDocumentId { get; init; }

    /// <summary>
    /// MIME-Type der Datei.
    /// </summary>
    public string? ContentType { get; init; }

    /// <summary>
    /// The tooltip names the action the toggle would take, so its text is the opposite of the
    /// current IsInternal state.
    /// </summary>
    public string ToggleInternalTooltip => IsInternal
        ? "Nicht mehr intern – kann danach hochgeladen werden"
        : "Als intern markieren (bleibt in der Schule)";

    /// <summary>Kurzbezeichnung des Status; die ausfuehrlichere Erklaerung steht in
    /// <see cref="StatusLabel"/>.</summary>
    public string StatusShortLabel => IsPending ? "Wird gespeichert"
                                      : IsInternal ? "Nur intern"
                                      : !IsPublished ? "Nur lokal"
                                      : "Auf dem Server";
}
