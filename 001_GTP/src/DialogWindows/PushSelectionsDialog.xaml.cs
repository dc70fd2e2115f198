/*
 * Holds one pupil row for the push dialog. Name and class fall back to a dash when the pupil or
 * class is missing. Code, selection, status and the online flag raise change notifications through
 * their generated properties, while StudentName, ClassName and OfferingsCount are computed on each
 * read and notify nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GTP.Entities;
using System.Collections.Generic;

namespace GTP.DialogWindows;

/// <summary>
/// Eintrag für den Push-Dialog – ein Kind mit seinen lokalen Angebotseinwahlen zur gezielten Übertragung.
/// </summary>
public partial class PushStudentItem : ObservableObject
{
  public Student? Student { get; set; }
  public string StudentName => Student != null ? $"{Student.LastName}, {Student.FirstName}" : "–";
  public string ClassName => Student?.SchoolClass?.Name ?? "–";
  public List<int> PublicOfferingIds { get; set; } = new();
  /// <summary>
  /// Zero when the list is null.
  /// </summary>
  public int OfferingsCount => PublicOfferingIds?.Count ?? 0;

  [ObservableProperty]
  private string? studentCode;

  [ObservableProperty]
  private bool isSelected;

  [ObservableProperty]
  private string? statusMessage;

  /// <summary>
  /// Gibt an, ob online bereits mindestens ein nicht-gelöschtes Angebot für dieses Kind vorhanden ist.
  /// </summary>
  [ObservableProperty]
  private bool hasExistingParentSelection;
}
