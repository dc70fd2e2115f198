/*
 * Holds the option objects for the upload dialog's pickers and the read-only row model of the
 * documents tab. Each option's ToString returns its Label, so a list showing the object itself
 * shows that text. The row derives its size text, status texts and publish permission from
 * IsInternal, OnlineDocumentId and Scope. Internal status always wins over published status.
 */
using GTP.Services;

namespace GTP.ViewModels;

/// <summary>
/// Scope-Auswahl im Upload-Dialog.
/// </summary>
public class DocumentScopeOption
{
    public int Scope { get; init; }
    public string Label { get; init; } = null!;

    public override string ToString() => Label;
}

/// <summary>
/// Lehrauftrag-Auswahl im Upload-Dialog.
/// </summary>
public class DocumentOfferingOption
{
    public GTP.Entities.Offering Offering { get; init; } = null!;
    public string Label { get; init; } = null!;

    public override string ToString() => Label;
}

/// <summary>
/// Schüler-Auswahl im Upload-Dialog.
/// </summary>
public class DocumentStudentOption
{
    public GTP.Entities.Student Student { get; init; } = null!;
    public string Label { get; init; } = null!;

    public override string ToString() => Label;
}

/// <summary>
/// Zeile im Dokumente-Tab.
/// </summary>
public class DocumentListItem
{
    public int Id { get; init; }
    public string Title { get; init; } = null!;
    public string? FileName { get; init; }
    public string? ContentType { get; init; }
    public long FileSize { get; init; }
    /// <summary>
    /// Computed anew from FileSize on every read; the row keeps no cached text.
    /// </summary>
    public string SizeLabel => DocumentFileValidator.FormatSize(FileSize);

    /// <summary>0=Global, 1=Klasse, 2=Lehrauftrag, 3=Schüler.</summary>
    public int Scope { get; init; }
    public int? SchoolClassId { get; init; }
    public int? OfferingId { get; init; }
    public int? StudentId { get; init; }

    /// <summary>Vorhandene menschenlesbare Zuordnung (für „verschieben").</summary>
    public string TargetLabel { get; init; } = null!;

    public bool IsInternal { get; init; }
    public string? OnlineDocumentId { get; init; }
    public DateTime? OnlinePublishedAt { get; init; }

    /// <summary>
    /// Publication is judged only by a non-empty OnlineDocumentId; OnlinePublishedAt is not
    /// checked.
    /// </summary>
    public bool IsPublished => !string.IsNullOrEmpty(OnlineDocumentId);

    /// <summary>
    /// True wenn das Dokument online ist, nicht intern und einem Schüler zugeordnet —
    /// solche Dokumente gelten als verschlüsselt veröffentlicht.
    /// </summary>
    public bool IsEncryptedOnline => IsPublished && !IsInternal && Scope == (int)Entities.DocumentScope.Student;

    public string StatusLabel
    {
        get
        {
            // Checked first, so an internal document that still has an online id shows as internal
            // only.
            if (IsInternal) return "Nur intern";
            if (!IsPublished) return "Nicht veröffentlicht";
            // A null OnlinePublishedAt leaves the date part of the text empty.
            return IsEncryptedOnline
                ? $"Veröffentlicht (verschlüsselt) seit {OnlinePublishedAt:dd.MM.yyyy}"
                : $"Online seit {OnlinePublishedAt:dd.MM.yyyy}";
        }
    }

    /// <summary>Kurzform für eine schmale Spalte (Tabellen-Status-Spalte).</summary>
    public string StatusShortLabel
    {
        get
        {
            if (IsInternal) return "Nur intern";
            // Uses the same internal-first order as StatusLabel, with no date and no encryption
            // hint.
            return IsPublished ? "Auf dem Server" : "Nur lokal";
        }
    }

    /// <summary>True wenn das Dokument online gestellt werden darf (nicht intern + noch nicht hochgeladen).</summary>
    public bool CanPublish => !IsInternal && !IsPublished;

    public string ToggleInternalTooltip => IsInternal
        ? "Nicht mehr intern – kann danach hochgeladen werden"
        : "Als intern markieren (bleibt in der Schule)";

    public string? Note { get; init; }
    public string? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// Uses a fixed day.month.year pattern with 24-hour time, independent of the status dates.
    /// </summary>
    public string CreatedAtLabel => CreatedAt.ToString("dd.MM.yyyy HH:mm");
}
