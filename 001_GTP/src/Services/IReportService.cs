/*
 * Declares the statistics contract: the calculations run asynchronously over the live collections
 * and return a Report or report lines. The Excel export writes an already computed Report to a
 * file path.
 */
using System.Collections.ObjectModel;
using GTP.Config;
using GTP.Entities;
using GTP.Types;

namespace GTP.Services;

/// <summary>
/// Computes the all-day statistics and exports the class distribution.
/// </summary>
public interface IReportService
{
    Task<Report> CalculateReportAsync(ObservableCollection<Student> students, ObservableCollection<Offering> offerings, ObservableCollection<SchoolClass> schoolClasses, Configuration configuration);
    Task<ObservableCollection<FullTimeOverviewReportLine>> CalculateFulltimeDistributionAsync(ObservableCollection<Student> students, Configuration configuration);
    /// <summary>
    /// Takes no Configuration; the key and the special-education factor are passed in directly.
    /// </summary>
    Task<ObservableCollection<ReportLine>> CalculateOfferingTypeReportAsync(ObservableCollection<Student> students, OfferingType offeringType, double key, int factorSpecialEducation);
    Task ExportFulltimeClassOverviewToExcelAsync(Report report, string filePath);
}
