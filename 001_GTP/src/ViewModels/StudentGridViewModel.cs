/*
 * Plain data carriers derived from EventArgs, one per kind of event: copy, paste or cut of
 * students, grid cell or header events, filter changes, view mode changes and undo. None of them
 * has behaviour. Every property is settable, so the sender fills them in before it raises the
 * event.
 */
using CommunityToolkit.Mvvm.Input;
using GTP.Database;
using GTP.Entities;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTPCommon;
using Microsoft.Extensions.Logging;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace GTP.ViewModels;

/// <summary>
/// Event args for copy/paste/cut actions on students
/// </summary>
public class CopyPasteEventArgs : EventArgs
{
	public CopyPasteAction Action { get; set; }
	public Student? Student { get; set; }
	public Day? Day { get; set; }
	/// <summary>
	/// Nullable, so a handler has to check for null before it walks the array.
	/// </summary>
	public CopyItem[]? Items { get; set; }
}

/// <summary>
/// Event args for grid cell or header events
/// </summary>
public class GridViewCellEventArgs : EventArgs
{
	public object? Cell { get; set; }
	public string? ColumnHeader { get; set; }
}

/// <summary>
/// Event args for filter changes. Carries a filter expression or Member/Operator/Value data
/// </summary>
public class FilterEventArgs : EventArgs
{
	/// <summary>
	/// Whether this flag, the expression or the Member/Operator/Value triple is used is left to the
	/// handler. Nothing here keeps more than one of them from being filled.
	/// </summary>
	public bool ClearFilters { get; set; }
	public string? FilterExpression { get; set; }
	public string? Member { get; set; }
	/// <summary>
	/// This is a non-nullable enum, so when it is left unset it holds the enum's zero value.
	/// </summary>
	public FilterOperator Operator { get; set; }
	public object? Value { get; set; }
}

/// <summary>
/// Event args for view mode changes
/// </summary>
public class ViewModeEventArgs : EventArgs
{
	public StudentViewMode ViewMode { get; set; }
}

/// <summary>
/// Event args for undo actions
/// </summary>
public class UndoActionEventArgs : EventArgs
{
	public UndoAction Action { get; set; }
}
