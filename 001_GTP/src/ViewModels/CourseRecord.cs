namespace GTP.ViewModels;

/// <summary>
/// Labels of the course documentation scales (the values 1 to 3 of CourseRecords.Participation and
/// CourseRecords.Engagement), as the entry form offers them.
/// </summary>
public static class CourseRecord
{
    public static string ParticipationLabel(int? participation) => participation switch
    {
        1 => "regelmäßig",
        2 => "unregelmäßig",
        3 => "selten",
        _ => "–"
    };

    public static string EngagementLabel(int? engagement) => engagement switch
    {
        1 => "sehr engagiert",
        2 => "engagiert",
        3 => "zurückhaltend",
        _ => "–"
    };
}
