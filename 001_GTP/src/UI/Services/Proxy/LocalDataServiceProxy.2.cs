/*
 * Forwards data access, bulk operations, loading and raw database calls to an injected
 * IDataService, and re-raises that service's EntityTypeChanged event as its own. The constructor
 * subscribes to the service event, OnEntityTypeChanged passes each notification on, and Dispose
 * removes the subscription, so callers should construct, use and then dispose. Most members return
 * the service's task directly, so results and exceptions reach the caller unchanged. Two kinds of
 * member do more: the ClearAll*Async helpers read all entities of one type and bulk-delete them by
 * id, and CheckHealthAsync builds a fixed status without calling the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GTP.Entities;
using GTP.Services;
using GTPPersistence.Repositories;
using Microsoft.Extensions.Logging;

namespace GTP.UI.Services.Proxy
{
    /// <summary>
    /// Holds no data of its own beyond the wrapped service, the logger and the disposed flag, so
    /// any caching or change tracking lives in the service behind it.
    /// </summary>
    public class LocalDataServiceProxy : IDataServiceProxy, IDisposable
    {
        /// <summary>
        /// Event fired when an entity type changes (delegated from the underlying DataService)
        /// </summary>
        public event EventHandler<EntityTypeChangedEventArgs> EntityTypeChanged;

        /// <summary>
        /// Replaces the sender with the proxy but passes the event args through unchanged, so
        /// subscribers see the proxy as the source. When nobody has subscribed, the
        /// null-conditional call does nothing.
        /// </summary>
        private void OnEntityTypeChanged(object sender, EntityTypeChangedEventArgs e)
        {
            EntityTypeChanged?.Invoke(this, e);
        }
        /// <summary>
        /// Set once in the constructor and never null afterwards, because the constructor throws on
        /// a null argument. Every forwarding member and helper depends on it.
        /// </summary>
        private readonly IDataService _dataService;
        private readonly ILogger<LocalDataServiceProxy> _logger;
        /// <summary>
        /// Read and set only by Dispose, so a second Dispose call does nothing. The forwarding
        /// members do not read it, so calls made after Dispose still reach the service.
        /// </summary>
        private bool _disposed;

        // Collections des zugrunde liegenden DataService
        public ObservableCollection<Teacher> TeachersCollection => _dataService.TeachersCollection;
        /// <summary>
        /// Like TeachersCollection above, these getters read the service property on each access.
        /// Bindings therefore get whatever collection instance the service currently returns, not a
        /// copy held by the proxy.
        /// </summary>
        public ObservableCollection<SchoolClass> SchoolClassesCollection => _dataService.SchoolClassesCollection;
        public ObservableCollection<Student> StudentsCollection => _dataService.StudentsCollection;
        public ObservableCollection<Offering> OfferingsCollection => _dataService.OfferingsCollection;

        /// <summary>
        /// The subscription made here gives the service a reference to this proxy through the
        /// handler, and that reference lasts until Dispose removes it.
        /// </summary>
        public LocalDataServiceProxy(IDataService dataService, ILogger<LocalDataServiceProxy> logger)
        {
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Subscribe to the underlying service's EntityTypeChanged event
            _dataService.EntityTypeChanged += OnEntityTypeChanged;

            _logger.LogDebug("LocalDataServiceProxy initialized");
        }

        #region ITeacherDataService Implementation

        /// <summary>
        /// The task is returned without being awaited, so no extra state machine is created, and
        /// faults surface to the caller exactly as the service produces them. The same pattern
        /// holds for the forwarding members below.
        /// </summary>
        public Task<Teacher> GetTeacherByIdAsync(int id)
            => _dataService.GetTeacherByIdAsync(id);

        public Task<IEnumerable<Teacher>> GetAllTeachersAsync()
            => _dataService.GetAllTeachersAsync();

        public Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync()
            => _dataService.GetAllTeachersFreshAsync();

        public Task<Teacher> AddTeacherAsync(Teacher teacher)
            => _dataService.AddTeacherAsync(teacher);

        public Task UpdateTeacherAsync(Teacher teacher)
            => _dataService.UpdateTeacherAsync(teacher);

        public Task DeleteTeacherAsync(int id)
            => _dataService.DeleteTeacherAsync(id);

        public Task<bool> TeacherExistsAsync(int id)
            => _dataService.TeacherExistsAsync(id);

        public Task DeleteTeacherRelatedEntitiesAsync(int id)
            => _dataService.DeleteTeacherRelatedEntitiesAsync(id);

        // Cache-Management für Teachers
        public void ClearTeacherCache()
            => _dataService.ClearTeacherCache();

        #endregion

        #region ISchoolClassDataService Implementation

        public Task<SchoolClass> GetSchoolClassByIdAsync(int id)
            => _dataService.GetSchoolClassByIdAsync(id);

        public Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync()
            => _dataService.GetAllSchoolClassesAsync();

        public Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync()
            => _dataService.GetAllSchoolClassesFreshAsync();

        public Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass)
            => _dataService.AddSchoolClassAsync(schoolClass);

        public Task UpdateSchoolClassAsync(SchoolClass schoolClass)
            => _dataService.UpdateSchoolClassAsync(schoolClass);

        public Task DeleteSchoolClassAsync(int id)
            => _dataService.DeleteSchoolClassAsync(id);

        public Task<bool> SchoolClassExistsAsync(int id)
            => _dataService.SchoolClassExistsAsync(id);

        public Task DeleteSchoolClassRelatedEntitiesAsync(int id)
            => _dataService.DeleteSchoolClassRelatedEntitiesAsync(id);

        // Cache-Management für SchoolClasses
        public void ClearSchoolClassCache()
            => _dataService.ClearSchoolClassCache();

        #endregion

        #region IStudentDataService Implementation

        public Task<Student> GetStudentByIdAsync(int id)
            => _dataService.GetStudentByIdAsync(id);

        public Task<IEnumerable<Student>> GetAllStudentsAsync()
            => _dataService.GetAllStudentsAsync();

        public Task<IEnumerable<Student>> GetAllStudentsFreshAsync()
            => _dataService.GetAllStudentsFreshAsync();

        public Task<Student> AddStudentAsync(Student student)
            => _dataService.AddStudentAsync(student);

        public Task UpdateStudentAsync(Student student)
            => _dataService.UpdateStudentAsync(student);

        public Task DeleteStudentAsync(int id)
            => _dataService.DeleteStudentAsync(id);

        public Task<bool> StudentExistsAsync(int id)
            => _dataService.StudentExistsAsync(id);

        public Task DeleteStudentRelatedEntitiesAsync(int id)
            => _dataService.DeleteStudentRelatedEntitiesAsync(id);

        // Cache-Management für Students
        public void ClearStudentCache()
            => _dataService.ClearStudentCache();

        public Task ClearAllParticipationsAsync()
            => _dataService.ClearAllParticipationsAsync();

        public Task PerformClassChangeAsync()
            => _dataService.PerformClassChangeAsync();

        #endregion

        #region IOfferingDataService Implementation

        public Task<Offering> GetOfferingByIdAsync(int id)
            => _dataService.GetOfferingByIdAsync(id);

        public Task<IEnumerable<Offering>> GetAllOfferingsAsync()
            => _dataService.GetAllOfferingsAsync();

        public Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync()
            => _dataService.GetAllOfferingsFreshAsync();

        public Task<Offering> AddOfferingAsync(Offering offering)
            => _dataService.AddOfferingAsync(offering);

        public Task UpdateOfferingAsync(Offering offering)
            => _dataService.UpdateOfferingAsync(offering);

        public Task DeleteOfferingAsync(int id)
            => _dataService.DeleteOfferingAsync(id);

        public Task<bool> OfferingExistsAsync(int id)
            => _dataService.OfferingExistsAsync(id);

        public Task DeleteOfferingRelatedEntitiesAsync(int id)
            => _dataService.DeleteOfferingRelatedEntitiesAsync(id);

        // Cache-Management für Offerings
        public void ClearOfferingCache()
            => _dataService.ClearOfferingCache();

        #endregion

        #region IDataLoadService Implementation

        public Task LoadDataAsync()
            => _dataService.LoadDataAsync();

        public Task LoadFreshDataAsync()
            => _dataService.LoadFreshDataAsync();

        /// <summary>
        /// The generic argument keeps the same BaseEntity constraint and is passed on unchanged, so
        /// any type accepted here is also accepted by the service call.
        /// </summary>
        public Task LoadEntityTypeAsync<T>() where T : Entities.BaseEntity
            => _dataService.LoadEntityTypeAsync<T>();

        #endregion

        #region IBulkOperationService Implementation

        /// <summary>
        /// The sequences are passed on without being enumerated or copied here, so a lazily
        /// evaluated sequence is first enumerated inside the service.
        /// </summary>
        public Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers)
            => _dataService.AddTeachersAsync(teachers);

        public Task UpdateTeachersAsync(IEnumerable<Teacher> teachers)
            => _dataService.UpdateTeachersAsync(teachers);

        public Task DeleteTeachersAsync(IEnumerable<int> teacherIds)
            => _dataService.DeleteTeachersAsync(teacherIds);

        public Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
            => _dataService.AddSchoolClassesAsync(schoolClasses);

        public Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
            => _dataService.UpdateSchoolClassesAsync(schoolClasses);

        public Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds)
            => _dataService.DeleteSchoolClassesAsync(schoolClassIds);

        public Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students)
            => _dataService.AddStudentsAsync(students);

        public Task UpdateStudentsAsync(IEnumerable<Student> students)
            => _dataService.UpdateStudentsAsync(students);

        public Task DeleteStudentsAsync(IEnumerable<int> studentIds)
            => _dataService.DeleteStudentsAsync(studentIds);

        public Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings)
            => _dataService.AddOfferingsAsync(offerings);

        public Task UpdateOfferingsAsync(IEnumerable<Offering> offerings)
            => _dataService.UpdateOfferingsAsync(offerings);

        public Task DeleteOfferingsAsync(IEnumerable<int> offeringIds)
            => _dataService.DeleteOfferingsAsync(offeringIds);

        #endregion

        #region IRawQueryService Implementation

        /// <summary>
        /// The params arrays are forwarded as the same array objects. A caller that passes an
        /// explicit array therefore hands that exact array to the service.
        /// </summary>
        public Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters)
            => _dataService.ExecuteQueryAsync(sqlQuery, parameters);

        public Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters)
            => _dataService.ExecuteCommandAsync(sqlCommand, parameters);

        public Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters)
            => _dataService.ExecuteCommandInTransactionAsync(sqlCommand, parameters);

        public Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands)
            => _dataService.ExecuteMultipleCommandsInTransactionAsync(sqlCommands);

        public Task ExecuteVacuumIntoAsync(string targetPath)
            => _dataService.ExecuteVacuumIntoAsync(targetPath);

        public Task ExecuteWalCheckpointAsync()
            => _dataService.ExecuteWalCheckpointAsync();

        public Task<List<string>> GetDatabaseTablesAsync()
            => _dataService.GetDatabaseTablesAsync();

        public Task CreateSqliteBackupAsync(string targetPath)
            => _dataService.CreateSqliteBackupAsync(targetPath);

        public Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
            => _dataService.RestoreSqliteBackupAsync(backupPath, targetDbPath);

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Safe to call more than once, because the flag check skips the unsubscribe and the log
        /// entry after the first call.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _logger.LogDebug("Disposing LocalDataServiceProxy");

                // Unsubscribe from the underlying service's events
                if (_dataService != null)
                {
                    // After this, notifications from the service no longer reach this proxy's
                    // handler, so subscribers to the proxy's EntityTypeChanged stop receiving
                    // them.
                    _dataService.EntityTypeChanged -= OnEntityTypeChanged;
                }

                _disposed = true;
            }
        }

        #endregion

        // Helper methods for removing all entities of one type
        public async Task ClearAllStudentsAsync()
        {
            // Reads through the non-fresh GetAllStudentsAsync, then ToList fixes the id set before
            // anything is deleted. For example, three students with ids 4, 7 and 9 lead to a
            // single DeleteStudentsAsync call with [4, 7, 9], while an empty result skips the
            // delete call entirely.
            var students = await _dataService.GetAllStudentsAsync();
            var studentIds = students.Select(s => s.Id).ToList();
            if (studentIds.Any())
            {
                await _dataService.DeleteStudentsAsync(studentIds);
            }
        }

        public async Task ClearAllOfferingsAsync()
        {
            // Same flow as ClearAllStudentsAsync. The ids are materialized into a list first, and
            // the bulk delete runs only when at least one offering was returned.
            var offerings = await _dataService.GetAllOfferingsAsync();
            var offeringIds = offerings.Select(o => o.Id).ToList();
            if (offeringIds.Any())
            {
                await _dataService.DeleteOfferingsAsync(offeringIds);
            }
        }

        public async Task ClearAllTeachersAsync()
        {
            // Same flow for teachers: all current teacher ids are collected, then a single bulk
            // delete runs, unless the list is empty.
            var teachers = await _dataService.GetAllTeachersAsync();
            var teacherIds = teachers.Select(t => t.Id).ToList();
            if (teacherIds.Any())
            {
                await _dataService.DeleteTeachersAsync(teacherIds);
            }
        }

        public async Task ClearAllSchoolClassesAsync()
        {
            // Same flow for school classes: the ids are collected into a list, and one
            // DeleteSchoolClassesAsync call is made only if that list is non-empty.
            var schoolClasses = await _dataService.GetAllSchoolClassesAsync();
            var schoolClassIds = schoolClasses.Select(sc => sc.Id).ToList();
            if (schoolClassIds.Any())
            {
                await _dataService.DeleteSchoolClassesAsync(schoolClassIds);
            }
        }
        /// <summary>
        /// Prüft die Gesundheit des Systems
        /// </summary>
        /// <returns>Health-Status-Informationen</returns>
        public Task<HealthStatus> CheckHealthAsync()
        {
            // Implementierung für lokalen DataService
            var status = new HealthStatus
            {
                Status = "healthy",
                Server = "Local DataService",
                Timestamp = DateTime.Now,
                ResponseTimeMs = 0,
                Details = "Local data access - always healthy"
            };

            // The status is built without contacting the service, so it always reports "healthy".
            // IsHealthy is therefore true, ResponseTimeMs is 0, and the timestamp is local time.
            // Task.FromResult returns an already completed task.
            return Task.FromResult(status);
        }
    }
}
