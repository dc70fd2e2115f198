/*
 * Declares the children-grid copy-paste contract: copy-mode state is exposed as properties and
 * announced through CopyPasteStateChanged. A copy stores items from one child's day, and an
 * awaited paste applies them to a target child and day.
 */
using GTP.Entities;
using GTP.Models;
using GTP.Types;

namespace GTP.Services;

/// <summary>
/// Copy and paste of a child's day offerings in the children grid.
/// </summary>
public interface IStudentCopyPasteService
{
    event EventHandler<CopyPasteStateChangedEventArgs>? CopyPasteStateChanged;
    bool IsCopyModeActive { get; }
    string CopyButtonText { get; }
    string CopyGroupHeader { get; }
    void SetCopyMode(bool active, string? buttonText = null, string? groupHeader = null);
    void HandleCopyOperation(Student student, Day day, CopyItem[] items);
    Task<CopyPasteResult> HandlePasteOperationAsync(Student targetStudent, Day targetDay);
    void HandleCopyPasteOperation();
    /// <summary>
    /// The nullable bool gives callers a third outcome to handle.
    /// </summary>
    bool? HandleEscapeKey();
    Task RevertAllChangesAsync();
    void ClearCopyData();
}
