/*
 * Records undo entries, each pairing a student with a day and an optional description, in
 * last-in-first-out order, capped at a configurable depth. PushAction adds an entry and then trims
 * the oldest ones. PopAction and PeekAction read from the top. Each change made by PushAction, a
 * successful PopAction or Clear raises PropertyChanged for HasUndoActions and UndoCount, so bound
 * UI can enable or disable an undo command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GTP.Entities;
using GTP.Models;
using GTP.Types;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Keeps a bounded stack of <see cref="UndoAction"/> entries and notifies about changes.
/// </summary>
public class UndoActionService : INotifyPropertyChanged
{
    /// <summary>
    /// The top of the stack is the most recent action; ToArray on it yields entries newest first.
    /// </summary>
    private readonly Stack<UndoAction> _undoStack = new();
    /// <summary>
    /// Upper bound on stored actions, 50 by default; PushAction trims the stack back to this count
    /// after each push.
    /// </summary>
    private readonly int _maxUndoSteps;
    private readonly ILogger<UndoActionService> _logger;

    public event PropertyChangedEventHandler? PropertyChanged;

    public UndoActionService(ILogger<UndoActionService>? logger = null, int maxUndoSteps = 50)
    {
        // A null logger is accepted, and every logging call below uses the null-conditional
        // operator, so the service also works without logging.
        _logger = logger!;
        _maxUndoSteps = maxUndoSteps;
    }

    /// <summary>
    /// Pushes an undo action onto the stack and drops the oldest actions beyond the limit.
    /// </summary>
    /// <param name="student">The student whose offering was affected</param>
    /// <param name="day">The day that was affected</param>
    /// <param name="description">Optional description of the action</param>
    public void PushAction(Student student, Day day, string? description = null)
    {
        // A null student is ignored with a warning; nothing is pushed and no change notifications
        // are raised.
        if (student == null)
        {
            _logger?.LogWarning("Attempted to push null student to undo stack");
            return;
        }

        var action = new UndoAction(student, day, description);
        _undoStack.Push(action);

        _logger?.LogDebug($"Pushed undo action: {action}");

        // Stack has no way to remove its bottom element, so the stack is rebuilt without it. With
        // the limit at 50, a 51st push gives 51 entries, and one pass leaves 50.
        while (_undoStack.Count > _maxUndoSteps)
        {
            var kept = _undoStack.ToArray();
            _undoStack.Clear();
            // kept runs newest to oldest, so starting at Length-2 skips the oldest entry, and
            // pushing backwards to index 0 leaves the newest action on top again.
            for (var i = kept.Length - 2; i >= 0; i--)
            {
                _undoStack.Push(kept[i]);
            }
            _logger?.LogDebug($"Removed oldest undo action, stack size now: {_undoStack.Count}");
        }

        // Raised once per push, after trimming, so listeners see the final count.
        OnPropertyChanged(nameof(HasUndoActions));
        OnPropertyChanged(nameof(UndoCount));
    }

    /// <summary>
    /// Removes and returns the top undo action.
    /// </summary>
    /// <returns>The action to undo, or null if stack is empty</returns>
    public UndoAction? PopAction()
    {
        // An empty stack returns null without raising change notifications, because nothing
        // changed.
        if (_undoStack.TryPop(out var result))
        {
            _logger?.LogDebug($"Popped undo action: {result}");
            OnPropertyChanged(nameof(HasUndoActions));
            OnPropertyChanged(nameof(UndoCount));
            return result;
        }

        _logger?.LogDebug("No undo actions available");
        return null;
    }

    /// <summary>
    /// Returns the top action without removing it.
    /// </summary>
    /// <returns>The top action or null if stack is empty</returns>
    public UndoAction? PeekAction()
    {
        // Leaves the stack and the notifications untouched; null when empty.
        return _undoStack.TryPeek(out var result) ? result : null;
    }

    /// <summary>
    /// Returns whether there are any actions that can be undone.
    /// </summary>
    public bool HasUndoActions => _undoStack.Count > 0;

    /// <summary>
    /// Returns the number of actions in the undo stack.
    /// </summary>
    public int UndoCount => _undoStack.Count;

    /// <summary>
    /// Clears all undo actions from the stack.
    /// </summary>
    public void Clear()
    {
        // Captured before clearing only for the log message; notifications are raised even if the
        // stack was already empty.
        var previousCount = _undoStack.Count;
        _undoStack.Clear();
        _logger?.LogDebug($"Cleared undo stack, removed {previousCount} actions");
        OnPropertyChanged(nameof(HasUndoActions));
        OnPropertyChanged(nameof(UndoCount));
    }

    /// <summary>
    /// Returns a snapshot of all current undo actions.
    /// </summary>
    /// <returns>Array containing all current undo actions</returns>
    public UndoAction[] GetCurrentActions()
    {
        // Returns a copy ordered newest first; changing the array does not affect the stack.
        return _undoStack.ToArray();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
