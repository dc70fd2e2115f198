using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using GTP.Models;
using GTP.Entities;
using GTP.Types;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service for managing undo operations for offering assignments.
/// Tracks manual changes and allows reverting to previous states.
/// </summary>
public class UndoActionService : INotifyPropertyChanged
{
    private readonly Stack<UndoAction> _undoStack = new();
    private readonly int _maxUndoSteps;
    private readonly ILogger<UndoActionService>? _logger;

    /// <summary>
    /// Event raised when undo stack property changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Initializes a new instance of UndoActionService.
    /// </summary>
    /// <param name="logger">Logger for debugging</param>
    /// <param name="maxUndoSteps">Maximum number of undo steps to track</param>
    public UndoActionService(ILogger<UndoActionService>? logger = null, int maxUndoSteps = 50)
    {
        _logger = logger;
        _maxUndoSteps = maxUndoSteps;
    }

    /// <summary>
    /// Pushes a new undo action to the stack.
    /// </summary>
    /// <param name="student">The student whose state is being saved</param>
    /// <param name="day">The day for which the state is being saved</param>
    /// <param name="description">Optional description for debugging</param>
    public void PushAction(Student student, Day day, string? description = null)
    {
        if (student is null)
        {
            _logger?.LogWarning("Attempted to push null student to undo stack");
            return;
        }

        var action = new UndoAction(student, day, description);

        _undoStack.Push(action);
        _logger?.LogDebug("Pushed undo action: {Action}", action);

        // Stack has no way to drop its bottom item, so it is rebuilt: ToArray gives newest first,
        // and pushing the newest max entries back from oldest to newest keeps their order. Example
        // with max 50: 51 entries become 50, with the oldest gone.
        if (_undoStack.Count > _maxUndoSteps)
        {
            var newestFirst = _undoStack.ToArray();
            _undoStack.Clear();
            // A maxUndoSteps of zero or below leaves the stack empty after every push.
            for (var i = Math.Min(_maxUndoSteps, newestFirst.Length) - 1; i >= 0; i--)
                _undoStack.Push(newestFirst[i]);
            _logger?.LogDebug("Removed oldest undo action, stack size now: {StackSize}", _undoStack.Count);
        }

        OnPropertyChanged(nameof(HasUndoActions));
        OnPropertyChanged(nameof(UndoCount));
    }

    /// <summary>
    /// Pops the most recent action from the undo stack.
    /// </summary>
    /// <returns>The most recent undo action, or null if stack is empty</returns>
    public UndoAction? PopAction()
    {
        if (_undoStack.TryPop(out var action))
        {
            _logger?.LogDebug("Popped undo action: {Action}", action);
            OnPropertyChanged(nameof(HasUndoActions));
            OnPropertyChanged(nameof(UndoCount));
            return action;
        }

        _logger?.LogDebug("No undo actions available");
        return null;
    }

    /// <summary>
    /// Peeks at the most recent action without removing it from the stack.
    /// </summary>
    /// <returns>The most recent undo action, or null if stack is empty</returns>
    public UndoAction? PeekAction()
    {
        // Unlike PopAction, this raises no change notification because the stack does not change.
        return _undoStack.TryPeek(out var action) ? action : null;
    }

    /// <summary>
    /// Checks if there are any undo actions available.
    /// </summary>
    public bool HasUndoActions => _undoStack.Count > 0;

    /// <summary>
    /// Gets the current number of undo actions available.
    /// </summary>
    public int UndoCount => _undoStack.Count;

    /// <summary>
    /// Clears all undo actions from the stack.
    /// </summary>
    public void Clear()
    {
        var count = _undoStack.Count;
        _undoStack.Clear();
        _logger?.LogDebug("Cleared undo stack, removed {Count} actions", count);
        OnPropertyChanged(nameof(HasUndoActions));
        OnPropertyChanged(nameof(UndoCount));
    }

    /// <summary>
    /// Gets all current undo actions for debugging purposes.
    /// </summary>
    public UndoAction[] GetCurrentActions()
    {
        // The array is newest first, the same order PopAction would return them.
        return _undoStack.ToArray();
    }

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
