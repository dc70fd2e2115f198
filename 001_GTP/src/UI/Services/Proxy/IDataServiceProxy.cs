using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GTP.Entities;
using GTP.Types;
using GTPPersistence.Models;
using GTPPersistence.Repositories;
using Microsoft.EntityFrameworkCore;

namespace GTP.UI.Services.Proxy;

/// <summary>
/// Defines the contract for a secure data service proxy that provides application-level protection 
/// against programming errors while accessing individual entity types.
/// 
/// This proxy ensures that:
/// - Teachers can only access their own data 
/// - Administrative users can access all data within their assigned school scope
/// </summary>
public interface IDataServiceProxy
{
    /// <summary>
    /// Gets the local application data folder path.
    /// This method is used to determine where to place database and journal files.
    /// Returns the folder defined in GTP.App.DataFolder.
    /// </summary>
    /// <returns>The path to the application data folder.</returns>
    string GetLocalApplicationDataFolder();

    /// <summary>
    /// Raised when entities of a type have been changed or loaded.
    /// </summary>
    event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

    #region Teachers

    /// <summary>
    /// Gets all teachers for the current user's school.
    /// </summary>
    ObservableCollection<Teacher> TeachersCollection { get; }
    #endregion

    #region SchoolClasses

    /// <summary>
    /// Gets all school classes for the current user's school.
    /// </summary>
    ObservableCollection<SchoolClass> SchoolClassesCollection { get; }
    #endregion

    #region Offerings

    /// <summary>
    /// Gets all offerings for the current user's school.
    /// </summary>
    ObservableCollection<Offering> OfferingsCollection { get; }

    /// <summary>
    /// Gets all offerings for the current user's school.
    /// </summary>
    ObservableCollection<Offering> AllOfferingsCollection { get; }

    /// <summary>
    /// Gets all offerings for the specified school.
    /// </summary>
    /// <param name="schoolId">The ID of the school.</param>
    ObservableCollection<Offering> GetOfferingsForSchool(int schoolId);

    /// <summary>
    /// Gets all offerings for the specified day.
    /// </summary>
    /// <param name="day">The day to get offerings for.</param>
    ObservableCollection<Offering> OfferingsOnDay(Day day);

    /// <summary>
    /// Gets all offerings for the specified day.
    /// </summary>
    /// <param name="day">The day to get offerings for.</param>
    ObservableCollection<Offering> AllOfferingsOnDay(Day day);

    /// <summary>
    /// Adds a new offering asynchronously.
    /// </summary>
    /// <param name="offering">The offering to add.</param>
    Task AddOfferingAsync(Offering offering);

    /// <summary>
    /// Updates an existing offering asynchronously.
    /// </summary>
    /// <param name="offering">The offering to update.</param>
    Task UpdateOfferingAsync(Offering offering);

    /// <summary>
    /// Deletes an offering asynchronously.
    /// </summary>
    /// <param name="offering">The offering to delete.</param>
    Task DeleteOfferingAsync(Offering offering);

    /// <summary>
    /// Obtains or creates an Offering report for the offering, schoolyear and week.
    /// </summary>
    /// <param name="offering">The offering</param>
    /// <param name="year">The year</param>
    /// <param name="weekOfYear">The week of the year</param>
    /// <returns>A task which returns the report</returns>
    Task<OfferingReport> GetOfferingReportForWeekAsync(Offering offering, int year, int weekOfYear);

    /// <summary>
    /// Gets the offering reports for the offering, year and week asynchronously.
    /// </summary>
    /// <param name="offering">The offering</param>
    /// <param name="year">The year</param>
    /// <param name="weekOfYear">The week of the year</param>
    Task<OfferingReport> GetOfferingReportsAsync(Offering offering, int year, int weekOfYear);

    /// <summary>
    /// Gets the status of the network connection: offline or online.
    /// </summary>
    bool IsOnline { get; }

    /// <summary>
    /// Returns a human readable description of the data source.
    /// </summary>
    /// <returns>A description of the dataource as suitable to the user</returns>
    public string GetDataSourceDescription();

    /// <summary>
    /// Refreshes all entity collections from the repository.
    /// This should be called after data changes to ensure the UI displays current data.
    /// </summary>
    Task RefreshCollectionsAsync();

    /// <summary>
    /// Checks if the school year is currently active.
    /// </summary>
    public bool IsSchoolYearActive();

    /// <summary>
    /// Gets the current version of the database.
    /// This is used to check for updates or migrations.
    /// </summary>
    /// <returns>The current database version as a string.</returns>
    string GetDatabaseVersion();
    #endregion
}
