using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using GTP.Models;
using System;
using System.Collections.Generic;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel für die Vorschau der Batch-Zuordnungen.
/// Zeigt Änderungen an bevor die Zuordnungen angewendet werden.
/// </summary>
public partial class BatchOfferingsAssignmentPreviewViewModel : ObservableObject
{
    /// <summary>
    /// StudentsCount, ModeText and ModeIcon read this result on every access rather than caching
    /// it.
    /// </summary>
    private readonly BatchOfferingsAssignmentResult _assignmentResult;

    /// <summary>
    /// The generated Changes property may be null, and ChangesCount then counts it as 0, which
    /// disables CanConfirm.
    /// </summary>
    [ObservableProperty]
    private List<BatchOfferingsChange> _changes;

    /// <summary>
    /// Anzahl ausgewählter Studenten.
    /// </summary>
    public int StudentsCount => _assignmentResult.SelectedStudents.Count;

    /// <summary>
    /// Anzahl der vorgesehenen Änderungen.
    /// </summary>
    public int ChangesCount => Changes?.Count ?? 0;

    /// <summary>
    /// Ob die Zuordnung angewendet werden kann (mindestens eine Änderung vorhanden).
    /// </summary>
    public bool CanConfirm => ChangesCount > 0;

    /// <summary>
    /// Anzeigetext für den Modus (Ersetzen/Hinzufügen).
    /// </summary>
    public string ModeText => _assignmentResult.ReplaceMode ? "Ersetzen" : "Hinzufügen";

    /// <summary>
    /// Icon für den Modus.
    /// </summary>
    public EFontAwesomeIcon ModeIcon => _assignmentResult.ReplaceMode
        ? EFontAwesomeIcon.Solid_ArrowsRotate
        : EFontAwesomeIcon.Solid_Plus;

    /// <summary>
    /// Dialogergebnis - true wenn Änderungen bestätigt wurden.
    /// </summary>
    public bool DialogResult { get; private set; }

    /// <summary>
    /// Event zum Schließen des Dialogs.
    /// </summary>
    public event EventHandler? CloseRequested;

    public BatchOfferingsAssignmentPreviewViewModel(BatchOfferingsAssignmentResult assignmentResult)
    {
        _assignmentResult = assignmentResult;

        // Änderungen berechnen
        var tempViewModel = new BatchOfferingsAssignmentViewModel(null!, null!, assignmentResult.SelectedStudents, []);
        // Changes are computed once here, so later edits to the assignment result do not reach
        // Changes, ChangesCount or CanConfirm.
        Changes = tempViewModel.CalculateChanges(assignmentResult);
    }

    [RelayCommand]
    private void Confirm()
    {
        // DialogResult is set before CloseRequested is raised, so a handler that closes the dialog
        // already reads the final result.
        DialogResult = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // This also sets false explicitly, so a dialog reused after an earlier Confirm reports
        // cancellation.
        DialogResult = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
