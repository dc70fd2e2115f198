/*
 * Supplies display-ready data for a student's attendance history. List items format the date and
 * turn nullable participation and engagement ratings into labels through static CourseRecord
 * helpers. Scale options pair an optional rating with its label.
 */
using System;
using GTP.Entities;

namespace GTP.ViewModels;

public class CourseRecordScaleOption
{
    public int? Value { get; init; }
    public string Label { get; init; }

    /// <summary>
    /// Returning Label makes controls that show the object without a display member show its label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Eine Zeile im Verlaufs-Raster der Schüler:in.</summary>
public class CourseRecordListItem
{
    public int Id { get; init; }
    public DateTime Date { get; init; }
    /// <summary>
    /// Day and month are zero-padded to two digits, with literal dots between them.
    /// </summary>
    public string DateLabel => Date.ToString("dd.MM.yyyy");
    public int? Participation { get; init; }
    public string ParticipationLabel => CourseRecord.ParticipationLabel(Participation);
    public int? Engagement { get; init; }
    public string EngagementLabel => CourseRecord.EngagementLabel(Engagement);
    public string Note { get; init; }
    public string RecordedBy { get; init; }
    public string RecordedAtLabel { get; init; }
}
