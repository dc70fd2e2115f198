/*
 * Implements the UI's data-access contract by handing every call to one IDataService given at
 * construction, returning that service's tasks and collections unchanged with no caching, checks
 * or error handling of its own. The constructor subscribes to the service's EntityTypeChanged
 * event and re-raises each notification with the proxy as sender; Dispose detaches that handler
 * again. The only members with their own logic are the ClearAll methods, which read all ids and
 * then delete them in one batch call, and CheckHealthAsync, which builds its status without
 * touching the service.
 */
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services;

namespace GTP.UI.Services.Proxy;

/// <summary>
/// Local proxy implementation that directly delegates to the existing LocalDataService
/// </summary>
public class LocalDataServiceProxy : IDataServiceProxy, IDisposable
{
    /// <summary>
    /// The single backing service; every member except CheckHealthAsync reaches it, and the proxy
    /// never disposes it, so its lifetime stays with whoever supplied it.
    /// </summary>
    private readonly IDataService _dataService;
    private readonly ILogger<LocalDataServiceProxy> _logger;
    /// <summary>
    /// Guards Dispose so a second call does nothing; no other member reads it, so forwarding calls
    /// still run after disposal, though events no longer arrive.
    /// </summary>
    private bool _disposed = false;

    public LocalDataServiceProxy(IDataService dataService, ILogger<LocalDataServiceProxy> logger)
    {
        // Both null checks run before the subscription below, so a failed construction never
        // leaves a handler attached to the service.
        _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // This subscription makes the service hold a reference to the proxy, keeping it reachable
        // and forwarding events until Dispose removes the handler.
        _dataService.EntityTypeChanged += OnEntityTypeChanged;

        _logger.LogDebug("LocalDataServiceProxy initialized");
    }

    /// <summary>
    /// Returns the service's own collection object rather than a wrapper, so bindings on it see
    /// whatever the service adds or removes; the four collection properties below work the same
    /// way.
    /// </summary>
    public ObservableCollection<Teacher> TeachersCollection
    {
        get { return _dataService.TeachersCollection; }
    }

    public ObservableCollection<SchoolClass> SchoolClassesCollection
    {
        get { return _dataService.SchoolClassesCollection; }
    }

    public ObservableCollection<Student> StudentsCollection
    {
        get { return _dataService.StudentsCollection; }
    }

    public ObservableCollection<Offering> OfferingsCollection
    {
        get { return _dataService.OfferingsCollection; }
    }

    public ObservableCollection<AdHocOffering> AdHocOfferingsCollection
    {
        get { return _dataService.AdHocOfferingsCollection; }
    }

    /// <summary>
    /// Raised both for forwarded service notifications and for RaiseEntityTypeChanged; in either
    /// case the sender is the proxy.
    /// </summary>
    public event EventHandler<GTPPersistence.Repositories.EntityTypeChangedEventArgs>? EntityTypeChanged;

    public bool IsBulkImporting { get; set; }

    /// <summary>
    /// Lets callers announce a change through the same event the forwarded notifications use, e.g.
    /// (typeof(Student), operation) yields args with EntityType Student and that operation string;
    /// nothing reaches the service, and with no subscribers the null-conditional call does nothing.
    /// </summary>
    public void RaiseEntityTypeChanged(Type entityType, string operation)
    {
        EntityTypeChanged?.Invoke(this, new GTPPersistence.Repositories.EntityTypeChangedEventArgs
        {
            EntityType = entityType,
            Operation = operation
        });
    }

    private void OnEntityTypeChanged(object? sender, GTPPersistence.Repositories.EntityTypeChangedEventArgs e)
    {
        // Re-raises the same args instance with the proxy as sender instead of the service, so
        // handlers cannot tell a forwarded notification from one raised through
        // RaiseEntityTypeChanged.
        EntityTypeChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Like every forwarding method below, returns the service's task without awaiting it, so
    /// exceptions surface to the caller exactly as the service produces them and no extra async
    /// state machine is added.
    /// </summary>
    public Task<Teacher?> GetTeacherByIdAsync(int id)
    {
        return _dataService.GetTeacherByIdAsync(id);
    }

    public Task<IEnumerable<Teacher>> GetAllTeachersAsync()
    {
        return _dataService.GetAllTeachersAsync();
    }

    /// <summary>
    /// The Fresh variants stay separate calls from the plain ones; the proxy keeps no cache of its
    /// own, so any difference between them comes from the service.
    /// </summary>
    public Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync()
    {
        return _dataService.GetAllTeachersFreshAsync();
    }

    public Task<Teacher> AddTeacherAsync(Teacher teacher)
    {
        return _dataService.AddTeacherAsync(teacher);
    }

    public Task UpdateTeacherAsync(Teacher teacher)
    {
        return _dataService.UpdateTeacherAsync(teacher);
    }

    public Task DeleteTeacherAsync(int id)
    {
        return _dataService.DeleteTeacherAsync(id);
    }

    public Task<bool> TeacherExistsAsync(int id)
    {
        return _dataService.TeacherExistsAsync(id);
    }

    /// <summary>
    /// Deleting an entity and deleting its related entities are separate forwarded calls; the proxy
    /// never chains them, so the caller decides whether and in what order both run.
    /// </summary>
    public Task DeleteTeacherRelatedEntitiesAsync(int id)
    {
        return _dataService.DeleteTeacherRelatedEntitiesAsync(id);
    }

    public void ClearTeacherCache()
    {
        _dataService.ClearTeacherCache();
    }

    public Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId)
    {
        return _dataService.GetTeacherDocumentsAsync(teacherId);
    }

    /// <summary>
    /// A null result from the service reaches the caller unchanged, so callers must handle a
    /// missing document themselves.
    /// </summary>
    public Task<byte[]?> GetTeacherDocumentContentAsync(int documentId)
    {
        return _dataService.GetTeacherDocumentContentAsync(documentId);
    }

    public Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document)
    {
        return _dataService.AddTeacherDocumentAsync(document);
    }

    public Task UpdateTeacherDocumentTitleAsync(int documentId, string title)
    {
        return _dataService.UpdateTeacherDocumentTitleAsync(documentId, title);
    }

    public Task DeleteTeacherDocumentAsync(int documentId)
    {
        return _dataService.DeleteTeacherDocumentAsync(documentId);
    }

    public Task<SchoolClass?> GetSchoolClassByIdAsync(int id)
    {
        return _dataService.GetSchoolClassByIdAsync(id);
    }

    public Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync()
    {
        return _dataService.GetAllSchoolClassesAsync();
    }

    public Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync()
    {
        return _dataService.GetAllSchoolClassesFreshAsync();
    }

    public Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass)
    {
        return _dataService.AddSchoolClassAsync(schoolClass);
    }

    public Task UpdateSchoolClassAsync(SchoolClass schoolClass)
    {
        return _dataService.UpdateSchoolClassAsync(schoolClass);
    }

    public Task DeleteSchoolClassAsync(int id)
    {
        return _dataService.DeleteSchoolClassAsync(id);
    }

    public Task<bool> SchoolClassExistsAsync(int id)
    {
        return _dataService.SchoolClassExistsAsync(id);
    }

    public Task DeleteSchoolClassRelatedEntitiesAsync(int id)
    {
        return _dataService.DeleteSchoolClassRelatedEntitiesAsync(id);
    }

    public void ClearSchoolClassCache()
    {
        _dataService.ClearSchoolClassCache();
    }

    public Task<Student?> GetStudentByIdAsync(int id)
    {
        return _dataService.GetStudentByIdAsync(id);
    }

    public Task<IEnumerable<Student>> GetAllStudentsAsync()
    {
        return _dataService.GetAllStudentsAsync();
    }

    public Task<IEnumerable<Student>> GetAllStudentsFreshAsync()
    {
        return _dataService.GetAllStudentsFreshAsync();
    }

    public Task<Student> AddStudentAsync(Student student)
    {
        return _dataService.AddStudentAsync(student);
    }

    public Task UpdateStudentAsync(Student student)
    {
        return _dataService.UpdateStudentAsync(student);
    }

    public Task DeleteStudentAsync(int id)
    {
        return _dataService.DeleteStudentAsync(id);
    }

    public Task<bool> StudentExistsAsync(int id)
    {
        return _dataService.StudentExistsAsync(id);
    }

    public Task DeleteStudentRelatedEntitiesAsync(int id)
    {
        return _dataService.DeleteStudentRelatedEntitiesAsync(id);
    }

    public void ClearStudentCache()
    {
        _dataService.ClearStudentCache();
    }

    public Task ClearAllParticipationsAsync()
    {
        return _dataService.ClearAllParticipationsAsync();
    }

    public Task PerformClassChangeAsync()
    {
        return _dataService.PerformClassChangeAsync();
    }

    public Task<Offering?> GetOfferingByIdAsync(int id)
    {
        return _dataService.GetOfferingByIdAsync(id);
    }

    public Task<IEnumerable<Offering>> GetAllOfferingsAsync()
    {
        return _dataService.GetAllOfferingsAsync();
    }

    public Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync()
    {
        return _dataService.GetAllOfferingsFreshAsync();
    }

    public Task<Offering> AddOfferingAsync(Offering offering)
    {
        return _dataService.AddOfferingAsync(offering);
    }

    public Task UpdateOfferingAsync(Offering offering)
    {
        return _dataService.UpdateOfferingAsync(offering);
    }

    public Task DeleteOfferingAsync(int id)
    {
        return _dataService.DeleteOfferingAsync(id);
    }

    public Task<bool> OfferingExistsAsync(int id)
    {
        return _dataService.OfferingExistsAsync(id);
    }

    public Task DeleteOfferingRelatedEntitiesAsync(int id)
    {
        return _dataService.DeleteOfferingRelatedEntitiesAsync(id);
    }

    public Task<AdHocOffering?> GetAdHocOfferingByIdAsync(int id)
    {
        return _dataService.GetAdHocOfferingByIdAsync(id);
    }

    public Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync()
    {
        return _dataService.GetAllAdHocOfferingsAsync();
    }

    public Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync()
    {
        return _dataService.GetAllAdHocOfferingsFreshAsync();
    }

    public Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering)
    {
        return _dataService.AddAdHocOfferingAsync(adHocOffering);
    }

    public Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering)
    {
        return _dataService.UpdateAdHocOfferingAsync(adHocOffering);
    }

    public Task DeleteAdHocOfferingAsync(int id)
    {
        return _dataService.DeleteAdHocOfferingAsync(id);
    }

    public Task<bool> AdHocOfferingExistsAsync(int id)
    {
        return _dataService.AdHocOfferingExistsAsync(id);
    }

    public void ClearOfferingCache()
    {
        _dataService.ClearOfferingCache();
    }

    public Task LoadDataAsync()
    {
        return _dataService.LoadDataAsync();
    }

    public Task LoadFreshDataAsync()
    {
        return _dataService.LoadFreshDataAsync();
    }

    /// <summary>
    /// T is passed through as is, so which entity type gets loaded is chosen entirely by the
    /// caller's type argument.
    /// </summary>
    public Task LoadEntityTypeAsync<T>() where T : GTP.Entities.BaseEntity
    {
        return _dataService.LoadEntityTypeAsync<T>();
    }

    public Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers)
    {
        return _dataService.AddTeachersAsync(teachers);
    }

    public Task UpdateTeachersAsync(IEnumerable<Teacher> teachers)
    {
        return _dataService.UpdateTeachersAsync(teachers);
    }

    public Task DeleteTeachersAsync(IEnumerable<int> teacherIds)
    {
        return _dataService.DeleteTeachersAsync(teacherIds);
    }

    public Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
    {
        return _dataService.AddSchoolClassesAsync(schoolClasses);
    }

    public Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
    {
        return _dataService.UpdateSchoolClassesAsync(schoolClasses);
    }

    public Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds)
    {
        return _dataService.DeleteSchoolClassesAsync(schoolClassIds);
    }

    public Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students)
    {
        return _dataService.AddStudentsAsync(students);
    }

    public Task UpdateStudentsAsync(IEnumerable<Student> students)
    {
        return _dataService.UpdateStudentsAsync(students);
    }

    public Task DeleteStudentsAsync(IEnumerable<int> studentIds)
    {
        return _dataService.DeleteStudentsAsync(studentIds);
    }

    public Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings)
    {
        return _dataService.AddOfferingsAsync(offerings);
    }

    public Task UpdateOfferingsAsync(IEnumerable<Offering> offerings)
    {
        return _dataService.UpdateOfferingsAsync(offerings);
    }

    public Task DeleteOfferingsAsync(IEnumerable<int> offeringIds)
    {
        return _dataService.DeleteOfferingsAsync(offeringIds);
    }

    /// <summary>
    /// The params array is forwarded as the single array argument rather than wrapped again, so
    /// parameters reach the service in the same order and count; a call with no extra arguments
    /// passes an empty array.
    /// </summary>
    public Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters)
    {
        return _dataService.ExecuteQueryAsync(sqlQuery, parameters);
    }

    public Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters)
    {
        return _dataService.ExecuteCommandAsync(sqlCommand, parameters);
    }

    /// <summary>
    /// Forwarded to the service's transactional variant; the proxy opens no transaction itself.
    /// </summary>
    public Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters)
    {
        return _dataService.ExecuteCommandInTransactionAsync(sqlCommand, parameters);
    }

    public Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands)
    {
        return _dataService.ExecuteMultipleCommandsInTransactionAsync(sqlCommands);
    }

    public Task ExecuteVacuumIntoAsync(string targetPath)
    {
        return _dataService.ExecuteVacuumIntoAsync(targetPath);
    }

    public Task ExecuteWalCheckpointAsync()
    {
        return _dataService.ExecuteWalCheckpointAsync();
    }

    public Task<List<string>> GetDatabaseTablesAsync()
    {
        return _dataService.GetDatabaseTablesAsync();
    }

    /// <summary>
    /// The path is passed as given, with no existence or format checks here.
    /// </summary>
    public Task CreateSqliteBackupAsync(string targetPath)
    {
        return _dataService.CreateSqliteBackupAsync(targetPath);
    }

    /// <summary>
    /// Both paths go straight through in the same order, so swapping them at a call site is not
    /// caught by the proxy.
    /// </summary>
    public Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
    {
        return _dataService.RestoreSqliteBackupAsync(backupPath, targetDbPath);
    }

    public void Dispose()
    {
        // Only the first call logs and unsubscribes; later calls fall through without effect.
        if (!_disposed)
        {
            _logger.LogDebug("Disposing LocalDataServiceProxy");

            if (_dataService is not null)
            {
                // Removing the handler stops forwarding and lets the proxy be collected while the
                // service lives on; the service itself is left undisposed.
                _dataService.EntityTypeChanged -= OnEntityTypeChanged;
            }

            _disposed = true;
        }
    }
    
    public async Task ClearAllStudentsAsync()
    {
        // Ids come from the non-fresh GetAllStudentsAsync, so exactly the students that call
        // returns are deleted; e.g. ids 4, 7 and 9 lead to one DeleteStudentsAsync call with [4,
        // 7, 9].
        var allStudents = await _dataService.GetAllStudentsAsync();
        // ToList evaluates the sequence once, so the Any check and the delete work on the same
        // ids.
        var studentIds = allStudents.Select(s => s.Id).ToList();
        // With no students the delete call is skipped entirely, so no empty batch is sent.
        if (studentIds.Any()) await _dataService.DeleteStudentsAsync(studentIds);
    }

    public async Task ClearAllOfferingsAsync()
    {
        // Same read-then-batch-delete pattern as ClearAllStudentsAsync; an empty result makes no
        // delete call.
        var allOfferings = await _dataService.GetAllOfferingsAsync();
        var offeringIds = allOfferings.Select(o => o.Id).ToList();
        if (offeringIds.Any()) await _dataService.DeleteOfferingsAsync(offeringIds);
    }

    public async Task ClearAllTeachersAsync()
    {
        // The clear methods are independent and the proxy imposes no order between them, so any
        // dependency between teachers, classes and students is up to the caller or the service.
        var allTeachers = await _dataService.GetAllTeachersAsync();
        var teacherIds = allTeachers.Select(t => t.Id).ToList();
        if (teacherIds.Any()) await _dataService.DeleteTeachersAsync(teacherIds);
    }

    public async Task ClearAllSchoolClassesAsync()
    {
        // Uses the non-fresh list like the other clear methods; an empty result makes no delete
        // call.
        var allSchoolClasses = await _dataService.GetAllSchoolClassesAsync();
        var schoolClassIds = allSchoolClasses.Select(sc => sc.Id).ToList();
        if (schoolClassIds.Any()) await _dataService.DeleteSchoolClassesAsync(schoolClassIds);
    }

    /// <summary>
    /// Check the health of the backend (local implementation always returns healthy)
    /// </summary>
    public Task<HealthStatus> CheckHealthAsync()
    {
        // Built as an already completed task without calling the service, so the reported status
        // does not depend on the database; Timestamp uses local time rather than UTC and
        // ResponseTimeMs is fixed at zero.
        return Task.FromResult(new HealthStatus
        {
            Status = "healthy",
            Server = "Local DataService",
            Timestamp = DateTime.Now,
            ResponseTimeMs = 0,
            Details = "Local data access - always healthy"
        });
    }
}
