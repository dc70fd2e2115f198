using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GTP.Entities;
using GTP.Types;
using GTP.Services;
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
public interface IDataServiceProxy : IDisposable
{
    /// <summary>
    /// Raised when entities of a type have been changed or loaded.
    /// </summary>
    event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

    /// <summary>
    /// Set while a bulk import runs, so listeners can wait for its final notification.
    /// </summary>
    bool IsBulkImporting { get; set; }

    /// <summary>
    /// Raises EntityTypeChanged for the type and operation ("Load", "Add", "Update" ...).
    /// </summary>
    void RaiseEntityTypeChanged(Type entityType, string operation);

    Task LoadDataAsync();
    Task LoadFreshDataAsync();
    Task LoadEntityTypeAsync<T>() where T : BaseEntity;

    #region Teachers

    /// <summary>
    /// Gets all teachers for the current user's school.
    /// </summary>
    ObservableCollection<Teacher> TeachersCollection { get; }
    Task<Teacher?> GetTeacherByIdAsync(int id);
    Task<IEnumerable<Teacher>> GetAllTeachersAsync();
    Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync();
    Task<Teacher> AddTeacherAsync(Teacher teacher);
    Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers);
    Task UpdateTeacherAsync(Teacher teacher);
    Task UpdateTeachersAsync(IEnumerable<Teacher> teachers);
    Task DeleteTeacherAsync(int id);
    Task DeleteTeachersAsync(IEnumerable<int> teacherIds);
    Task<bool> TeacherExistsAsync(int id);
    Task DeleteTeacherRelatedEntitiesAsync(int id);
    void ClearTeacherCache();
    Task ClearAllTeachersAsync();
    Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId);
    Task<byte[]?> GetTeacherDocumentContentAsync(int documentId);
    Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document);
    Task UpdateTeacherDocumentTitleAsync(int documentId, string title);
    Task DeleteTeacherDocumentAsync(int documentId);
    #endregion

    #region SchoolClasses

    /// <summary>
    /// Gets all school classes for the current user's school.
    /// </summary>
    ObservableCollection<SchoolClass> SchoolClassesCollection { get; }
    Task<SchoolClass?> GetSchoolClassByIdAsync(int id);
    Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync();
    Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync();
    Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass);
    Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses);
    Task UpdateSchoolClassAsync(SchoolClass schoolClass);
    Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses);
    Task DeleteSchoolClassAsync(int id);
    Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds);
    Task<bool> SchoolClassExistsAsync(int id);
    Task DeleteSchoolClassRelatedEntitiesAsync(int id);
    void ClearSchoolClassCache();
    Task ClearAllSchoolClassesAsync();
    #endregion

    #region Students

    ObservableCollection<Student> StudentsCollection { get; }
    Task<Student?> GetStudentByIdAsync(int id);
    Task<IEnumerable<Student>> GetAllStudentsAsync();
    Task<IEnumerable<Student>> GetAllStudentsFreshAsync();
    Task<Student> AddStudentAsync(Student student);
    Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students);
    Task UpdateStudentAsync(Student student);
    Task UpdateStudentsAsync(IEnumerable<Student> students);
    Task DeleteStudentAsync(int id);
    Task DeleteStudentsAsync(IEnumerable<int> studentIds);
    Task<bool> StudentExistsAsync(int id);
    Task DeleteStudentRelatedEntitiesAsync(int id);
    void ClearStudentCache();
    Task ClearAllStudentsAsync();
    Task ClearAllParticipationsAsync();
    Task PerformClassChangeAsync();
    #endregion

    #region Offerings

    /// <summary>
    /// Gets all offerings for the current user's school.
    /// </summary>
    ObservableCollection<Offering> OfferingsCollection { get; }
    Task<Offering?> GetOfferingByIdAsync(int id);
    Task<IEnumerable<Offering>> GetAllOfferingsAsync();
    Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync();

    /// <summary>
    /// Adds a new offering asynchronously.
    /// </summary>
    /// <param name="offering">The offering to add.</param>
    Task<Offering> AddOfferingAsync(Offering offering);
    Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings);

    /// <summary>
    /// Updates an existing offering asynchronously.
    /// </summary>
    /// <param name="offering">The offering to update.</param>
    Task UpdateOfferingAsync(Offering offering);
    Task UpdateOfferingsAsync(IEnumerable<Offering> offerings);

    /// <summary>
    /// Deletes an offering asynchronously.
    /// </summary>
    /// <param name="id">The id of the offering to delete.</param>
    Task DeleteOfferingAsync(int id);
    Task DeleteOfferingsAsync(IEnumerable<int> offeringIds);
    Task<bool> OfferingExistsAsync(int id);
    Task DeleteOfferingRelatedEntitiesAsync(int id);
    void ClearOfferingCache();
    Task ClearAllOfferingsAsync();

    ObservableCollection<AdHocOffering> AdHocOfferingsCollection { get; }
    Task<AdHocOffering?> GetAdHocOfferingByIdAsync(int id);
    Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync();
    Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync();
    Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering);
    Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering);
    Task DeleteAdHocOfferingAsync(int id);
    Task<bool> AdHocOfferingExistsAsync(int id);
    #endregion

    #region Database

    Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters);
    Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters);
    Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters);
    Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands);
    Task ExecuteVacuumIntoAsync(string targetPath);
    Task ExecuteWalCheckpointAsync();
    Task<List<string>> GetDatabaseTablesAsync();
    Task CreateSqliteBackupAsync(string targetPath);
    Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath);

    /// <summary>
    /// Checks the data source (the local one is always healthy).
    /// </summary>
    Task<HealthStatus> CheckHealthAsync();
    #endregion
}
