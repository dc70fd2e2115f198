/*
 * Declares the print contract: every method takes the data to print together with the
 * Configuration and the licence owner's name, and returns nothing, so the caller gets no result
 * back. Four of the grid methods pair a RadGridView with a computed Report, while the list,
 * route-card, letter and timetable methods take entities directly.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Printer;
using Telerik.Windows.Controls;

namespace GTP.Services;

/// <summary>
/// Prints the report and list documents through the print preview.
/// </summary>
public interface IPrintService
{
    /// <summary>
    /// Takes four separate grids and one Report for a single overview.
    /// </summary>
    void PrintFullTimeOverview(RadGridView learntimeTable, RadGridView agGroupTable, RadGridView lunchTable, RadGridView groupTable, Report report, Configuration configuration, string licenceOwner);
    void PrintFulltimeStudentCountOverview(RadGridView fulltimeStudentCountGridView, Report report, Configuration configuration, string licenceOwner);
    void PrintOverview(List<Student> students, List<Offering> offerings, Configuration configuration, string licenceOwner);
    void PrintFulltimeClassOverview(RadGridView fulltimeClassOverviewGridView, Report report, Configuration configuration, string licenceOwner);
    void PrintFulltimeClassOverviewDetailed(RadGridView fulltimeClassOverviewDetailedGridView, Report report, Configuration configuration, string licenceOwner);
    /// <summary>
    /// Of all the methods here, only this one takes the headings, the full-width flag and a
    /// GTPOrientation from the caller.
    /// </summary>
    void PrintGridView(RadGridView gridView, string heading, string subHeading, bool fullWidth, GTPOrientation orientation, Configuration configuration, string licenceOwner);
    void PrintClassList(RadGridView gridView, Configuration configuration, string licenceOwner);
    /// <summary>
    /// detailedVersion defaults to false, so callers that omit it get the non-detailed list.
    /// </summary>
    void PrintOfferingList(IEnumerable<Student> students, IEnumerable<Offering> offerings, Configuration configuration, string licenceOwner, bool detailedVersion = false);
    void PrintRouteCards(IEnumerable<Student> students, IEnumerable<Offering> offerings, Configuration configuration, string licenceOwner);
    void PrintLettersToParents(IEnumerable<Student> students, Configuration configuration, string licenceOwner);
    void PrintGanztagsStundenplan(List<Offering> offerings, List<Teacher> teachers, Configuration configuration, string licenceOwner);
}
