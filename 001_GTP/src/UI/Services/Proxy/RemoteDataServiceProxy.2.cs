/*
 * Implements the data service over HTTP. Every read and write goes to a remote server as a JSON
 * request, and the answers are mirrored into four observable collections: teachers, school
 * classes, students and offerings. The constructor sets the base address, the Accept header and
 * optional Basic credentials on the supplied HttpClient, so later calls pass only relative paths.
 * Load methods refill the collections from the list endpoints, while single-entity writes patch
 * the matching collection after the server reports success and then raise EntityTypeChanged. Bulk
 * and multi-command methods loop over the single calls, and most methods log a failure and rethrow
 * it.
 */
using GTP.Entities;
using GTP.Services;
using GTPPersistence.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace GTP.UI.Services.Proxy
{
    /// <summary>
    /// Keeps one instance of each collection for its whole lifetime and changes it in place.
    /// Bindings made to the collection properties therefore keep seeing updates after reloads,
    /// clears and single-entity writes.
    /// </summary>
    public class RemoteDataServiceProxy : IDataServiceProxy, IDisposable
    {
        /// <summary>
        /// Shared by every request. The constructor writes BaseAddress and default headers onto it,
        /// so those settings also reach any other user of the same client.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<RemoteDataServiceProxy> _logger;
        private readonly string _baseUrl;
        /// <summary>
        /// Used only when reading response bodies. Request bodies sent with PostAsJsonAsync and
        /// PutAsJsonAsync are serialized with that extension's own web defaults instead.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Set by Dispose so that a second call skips the log line.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// These collections are readonly and never replaced. Loaders call Clear and then Add, so
        /// subscribers receive a Reset notification followed by one Add notification per item.
        /// </summary>
        private readonly ObservableCollection<Teacher> _teachersCollection = new();
        private readonly ObservableCollection<SchoolClass> _schoolClassesCollection = new();
        private readonly ObservableCollection<Student> _studentsCollection = new();
        private readonly ObservableCollection<Offering> _offeringsCollection = new();

        /// <summary>
        /// Configures the passed client as a side effect. It throws ArgumentNullException for a
        /// null client or logger before any configuration is done. The baseUrl argument serves
        /// twice: as the host label of the server address and as the Basic authentication user
        /// name.
        /// </summary>
        public RemoteDataServiceProxy(HttpClient httpClient, ILogger<RemoteDataServiceProxy> logger, string baseUrl, string? password = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Prefixes the scheme and appends a fixed domain suffix, so the argument is expected
            // to be a bare host label such as "school1" and not a full URL. A value that already
            // contains a scheme would give an invalid Uri when BaseAddress is set.
            _baseUrl = "https://" + baseUrl + ".schoolserver.example";
            
            // Configure JSON serialization options
            _jsonOptions = new JsonSerializerOptions
            {
                ReferenceHandler = ReferenceHandler.IgnoreCycles,
                MaxDepth = 64,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            };
            
            // Configure HttpClient
            _httpClient.BaseAddress = new Uri(_baseUrl);
            // Default request headers are sent with every call made through this client, which is
            // why no individual method sets Accept.
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            
            // Configure HTTP Basic Authentication if password is provided
            if (!string.IsNullOrEmpty(password))
            {
                // Builds the standard Basic credential as base64 of "user:password". For example,
                // host label "school1" with password "pw" encodes the text "school1:pw".
                // Encoding.ASCII turns any non-ASCII character into '?' before encoding.
                var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{baseUrl}:{password}"));
                // Set once as a default header, so every later request carries it. With a null or
                // empty password no Authorization header is added and requests go out
                // unauthenticated.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                // Only the user name is logged; the password stays out of the log.
                _logger.LogDebug("HTTP Basic Authentication configured for user: {Username}", baseUrl);
            }
            
            // Logs the composed address, which helps when a host label produces an unexpected
            // server name.
            _logger.LogDebug("RemoteDataServiceProxy initialized for {BaseUrl}", _baseUrl);
        }

        #region IDataServiceProxy Implementation

        /// <summary>
        /// Each property returns the same field instance on every call, so a caller can bind once.
        /// </summary>
        public ObservableCollection<Teacher> TeachersCollection => _teachersCollection;
        public ObservableCollection<SchoolClass> SchoolClassesCollection => _schoolClassesCollection;
        public ObservableCollection<Student> StudentsCollection => _studentsCollection;
        public ObservableCollection<Offering> OfferingsCollection => _offeringsCollection;

        /// <summary>
        /// Raised only after a successful Add, Update, Delete or ClearAll request, carrying the
        /// entity type and one of those operation words. Loads, cache clears, the class change and
        /// participation clearing do not raise it.
        /// </summary>
        public event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;
        /// <summary>
        /// The null-conditional invoke makes raising safe when nobody has subscribed.
        /// </summary>
        private void OnEntityTypeChanged(Type entityType, string operation) 
            => EntityTypeChanged?.Invoke(this, new EntityTypeChangedEventArgs { EntityType = entityType, Operation = operation });

        /// <summary>
        /// First asks the server to load its data, then refills all four collections from the list
        /// endpoints in parallel. Any failure is logged and rethrown to the caller.
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Loading data from remote API");
                
                // Call the server's LoadDataAsync endpoint
                var response = await _httpClient.PostAsync("/api/dataservice/load-data", null);
                // A non-success status throws HttpRequestException here, before any collection has
                // been touched.
                response.EnsureSuccessStatusCode();
                
                // Load collections from different endpoints
                await Task.WhenAll(
                    LoadTeachersFromApiAsync(),
                    LoadSchoolClassesFromApiAsync(),
                    LoadStudentsFromApiAsync(),
                    LoadOfferingsFromApiAsync()
                );
                
                _logger.LogInformation("Data loaded successfully from remote API");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading data from remote API");
                // The bare throw keeps the original stack. When the awaited WhenAll fails, only
                // its first exception reaches this catch, and collections whose loads finished
                // keep their new contents.
                throw;
            }
        }

        /// <summary>
        /// Unlike LoadDataAsync, empties all four collections before fetching. If one of the four
        /// GETs then fails, that collection stays empty while the others may already be refilled.
        /// </summary>
        public async Task LoadFreshDataAsync()
        {
            try
            {
                _logger.LogInformation("Loading fresh data from remote API");
                
                // Call the server's LoadFreshDataAsync endpoint
                var response = await _httpClient.PostAsync("/api/dataservice/load-fresh-data", null);
                // Checked before clearing, so a rejected fresh-load request leaves the current
                // collections intact.
                response.EnsureSuccessStatusCode();
                
                // Clear and reload collections
                _teachersCollection.Clear();
                _schoolClassesCollection.Clear();
                _studentsCollection.Clear();
                _offeringsCollection.Clear();
                
                // The four loads run concurrently. Each one waits for its own response, then
                // clears and fills only its own collection.
                await Task.WhenAll(
                    LoadTeachersFromApiAsync(),
                    LoadSchoolClassesFromApiAsync(),
                    LoadStudentsFromApiAsync(),
                    LoadOfferingsFromApiAsync()
                );
                
                _logger.LogInformation("Fresh data loaded successfully from remote API");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading fresh data from remote API");
                throw;
            }
        }

        /// <summary>
        /// Refreshes exactly one collection, chosen by the generic argument, without calling the
        /// server's load endpoints.
        /// </summary>
        public async Task LoadEntityTypeAsync<T>() where T : BaseEntity
        {
            var entityType = typeof(T);
            
            if (entityType == typeof(Teacher))
            {
                await LoadTeachersFromApiAsync();
            }
            else if (entityType == typeof(SchoolClass))
            {
                await LoadSchoolClassesFromApiAsync();
            }
            else if (entityType == typeof(Student))
            {
                await LoadStudentsFromApiAsync();
            }
            else if (entityType == typeof(Offering))
            {
                await LoadOfferingsFromApiAsync();
            }
            else
            {
                // Matching uses exact Type equality. A subclass of Teacher, or any other
                // BaseEntity such as the base type itself, ends here with NotSupportedException.
                throw new NotSupportedException($"Entity type {entityType.Name} is not supported");
            }
        }

        /// <summary>
        /// Fetches the full list before clearing, so the collection keeps its old items while the
        /// request is pending. If the GET throws, the collection is left unchanged.
        /// </summary>
        private async Task LoadTeachersFromApiAsync()
        {
            var teachers = await GetAllTeachersAsync();
            _teachersCollection.Clear();
            foreach (var teacher in teachers)
                _teachersCollection.Add(teacher);
        }

        private async Task LoadSchoolClassesFromApiAsync()
        {
            var schoolClasses = await GetAllSchoolClassesAsync();
            _schoolClassesCollection.Clear();
            foreach (var schoolClass in schoolClasses)
                _schoolClassesCollection.Add(schoolClass);
        }

        private async Task LoadStudentsFromApiAsync()
        {
            var students = await GetAllStudentsAsync();
            _studentsCollection.Clear();
            foreach (var student in students)
                _studentsCollection.Add(student);
        }

        private async Task LoadOfferingsFromApiAsync()
        {
            var offerings = await GetAllOfferingsAsync();
            _offeringsCollection.Clear();
            foreach (var offering in offerings)
                _offeringsCollection.Add(offering);
        }

        #endregion

        #region Teacher Operations

        /// <summary>
        /// A 404 status is treated as "no such teacher" and returns null. Every other failing
        /// status throws after being logged.
        /// </summary>
        public async Task<Teacher?> GetTeacherByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/teachers/{id}");
                // Tested before EnsureSuccessStatusCode, because that call would turn 404 into an
                // exception.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                
                response.EnsureSuccessStatusCode();
                // Can still return null when the server answers 200 with a JSON null body.
                return await response.Content.ReadFromJsonAsync<Teacher>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting teacher {TeacherId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Returns the server's full teacher list without touching the local collection. The
        /// loaders use it to refill that collection.
        /// </summary>
        public async Task<IEnumerable<Teacher>> GetAllTeachersAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/teachers");
                response.EnsureSuccessStatusCode();
                
                var teachers = await response.Content.ReadFromJsonAsync<IEnumerable<Teacher>>(_jsonOptions);
                // A JSON null body becomes an empty array, so callers never receive a null
                // sequence.
                return teachers ?? Array.Empty<Teacher>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all teachers from remote API");
                throw;
            }
        }

        /// <summary>
        /// Sends the same GET as GetAllTeachersAsync and likewise leaves the local collection
        /// alone.
        /// </summary>
        public async Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync()
        {
            // For remote API, fresh can just be the same as regular call
            return await GetAllTeachersAsync();
        }

        /// <summary>
        /// Posts the teacher and adds to the local collection the object the server returns, not
        /// the argument. Any values the server fills in are therefore kept locally.
        /// </summary>
        public async Task<Teacher> AddTeacherAsync(Teacher teacher)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/teachers", teacher);
                response.EnsureSuccessStatusCode();
                
                var addedTeacher = await response.Content.ReadFromJsonAsync<Teacher>(_jsonOptions);
                // When the body is JSON null, nothing is added and no event is raised. The next
                // line then throws InvalidOperationException, which the catch below logs and
                // rethrows.
                if (addedTeacher != null)
                {
                    _teachersCollection.Add(addedTeacher);
                    OnEntityTypeChanged(typeof(Teacher), "Add");
                }
                
                return addedTeacher ?? throw new InvalidOperationException("Failed to deserialize added teacher");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding teacher to remote API");
                throw;
            }
        }

        /// <summary>
        /// Sends the whole teacher to the URL built from its Id, then mirrors the change locally.
        /// </summary>
        public async Task UpdateTeacherAsync(Teacher teacher)
        {
            try
            {
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/teachers/{teacher.Id}", teacher);
                response.EnsureSuccessStatusCode();
                
                // Update local collection
                var existingTeacher = _teachersCollection.FirstOrDefault(t => t.Id == teacher.Id);
                // A teacher absent from the local collection is not added; only an existing entry
                // is replaced.
                if (existingTeacher != null)
                {
                    var index = _teachersCollection.IndexOf(existingTeacher);
                    // Assigning by index replaces the entry at the same position, so list order is
                    // kept and subscribers see a Replace notification. The stored object is the
                    // caller's instance, not a server copy.
                    _teachersCollection[index] = teacher;
                }
                
                // Raised even when no local entry matched, because the server side changed.
                OnEntityTypeChanged(typeof(Teacher), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating teacher {TeacherId} on remote API", teacher.Id);
                throw;
            }
        }

        /// <summary>
        /// Deletes on the server first. The local entry is removed only after a success status, so
        /// a failed delete leaves the collection as it was.
        /// </summary>
        public async Task DeleteTeacherAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/teachers/{id}");
                response.EnsureSuccessStatusCode();
                
                // Remove from local collection
                var teacher = _teachersCollection.FirstOrDefault(t => t.Id == id);
                if (teacher != null)
                {
                    _teachersCollection.Remove(teacher);
                }
                
                // Raised whether or not the id was present locally.
                OnEntityTypeChanged(typeof(Teacher), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting teacher {TeacherId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Any non-success status counts as "does not exist", so 404 and 500 both give false. Only
        /// transport failures, such as an unreachable server, throw.
        /// </summary>
        public async Task<bool> TeacherExistsAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/teachers/{id}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if teacher {TeacherId} exists on remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Makes a single delete call for the teacher itself. Any cleanup of related rows is left
        /// to the server's delete endpoint.
        /// </summary>
        public async Task DeleteTeacherRelatedEntitiesAsync(int id)
        {
            await DeleteTeacherAsync(id);
        }

        /// <summary>
        /// Empties only the local collection. It sends no request and raises no event; a later load
        /// refills it.
        /// </summary>
        public void ClearTeacherCache()
        {
            // For remote proxy, we can clear local collections
            _teachersCollection.Clear();
        }

        #endregion

        #region SchoolClass Operations

        /// <summary>
        /// Same contract as GetTeacherByIdAsync: 404 gives null, other failures are logged and
        /// rethrown.
        /// </summary>
        public async Task<SchoolClass?> GetSchoolClassByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/schoolclasses/{id}");
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                
                response.EnsureSuccessStatusCode();
                // Returns null when the body is JSON null.
                return await response.Content.ReadFromJsonAsync<SchoolClass>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting school class {SchoolClassId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Reads the full class list. The loader for the class collection depends on it.
        /// </summary>
        public async Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/schoolclasses");
                response.EnsureSuccessStatusCode();
                
                var schoolClasses = await response.Content.ReadFromJsonAsync<IEnumerable<SchoolClass>>(_jsonOptions);
                // Null body becomes an empty array.
                return schoolClasses ?? Array.Empty<SchoolClass>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all school classes from remote API");
                throw;
            }
        }

        /// <summary>
        /// Identical request to GetAllSchoolClassesAsync; nothing local changes.
        /// </summary>
        public async Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync()
        {
            // For remote API, fresh can just be the same as regular call
            return await GetAllSchoolClassesAsync();
        }

        /// <summary>
        /// The server's returned copy is what goes into the local collection and back to the
        /// caller.
        /// </summary>
        public async Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/schoolclasses", schoolClass);
                response.EnsureSuccessStatusCode();
                
                var addedSchoolClass = await response.Content.ReadFromJsonAsync<SchoolClass>(_jsonOptions);
                // No local add and no event when deserialization yields null. The following throw
                // is logged by the catch and propagates.
                if (addedSchoolClass != null)
                {
                    _schoolClassesCollection.Add(addedSchoolClass);
                    OnEntityTypeChanged(typeof(SchoolClass), "Add");
                }
                
                return addedSchoolClass ?? throw new InvalidOperationException("Failed to deserialize added school class");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding school class to remote API");
                throw;
            }
        }

        /// <summary>
        /// Puts the class to its Id-based URL and replaces the local entry in place if one exists.
        /// </summary>
        public async Task UpdateSchoolClassAsync(SchoolClass schoolClass)
        {
            try
            {
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/schoolclasses/{schoolClass.Id}", schoolClass);
                response.EnsureSuccessStatusCode();
                
                // Update local collection
                var existingSchoolClass = _schoolClassesCollection.FirstOrDefault(sc => sc.Id == schoolClass.Id);
                if (existingSchoolClass != null)
                {
                    var index = _schoolClassesCollection.IndexOf(existingSchoolClass);
                    // Index assignment keeps the class at its old position in the collection.
                    _schoolClassesCollection[index] = schoolClass;
                }
                
                // Fires even if the class was not held locally.
                OnEntityTypeChanged(typeof(SchoolClass), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating school class {SchoolClassId} on remote API", schoolClass.Id);
                throw;
            }
        }

        /// <summary>
        /// The local removal happens only after the server confirms the delete.
        /// </summary>
        public async Task DeleteSchoolClassAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/schoolclasses/{id}");
                response.EnsureSuccessStatusCode();
                
                // Remove from local collection
                var schoolClass = _schoolClassesCollection.FirstOrDefault(sc => sc.Id == id);
                if (schoolClass != null)
                {
                    _schoolClassesCollection.Remove(schoolClass);
                }
                
                // Raised regardless of whether a local entry was found.
                OnEntityTypeChanged(typeof(SchoolClass), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting school class {SchoolClassId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Returns false for any non-success status and throws only when the request itself fails.
        /// </summary>
        public async Task<bool> SchoolClassExistsAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/schoolclasses/{id}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if school class {SchoolClassId} exists on remote API", id);
                throw;
            }
        }

        /// <summary>
        /// One delete request for the class; the server decides what else goes with it.
        /// </summary>
        public async Task DeleteSchoolClassRelatedEntitiesAsync(int id)
        {
            await DeleteSchoolClassAsync(id);
        }

        /// <summary>
        /// Local-only clear, with no server call and no change event.
        /// </summary>
        public void ClearSchoolClassCache()
        {
            // For remote proxy, we can clear local collections
            _schoolClassesCollection.Clear();
        }

        #endregion

        #region Student Operations

        /// <summary>
        /// 404 maps to null; other error statuses are logged and rethrown.
        /// </summary>
        public async Task<Student?> GetStudentByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/students/{id}");
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                
                response.EnsureSuccessStatusCode();
                // Null is also possible for a 200 response whose body is JSON null.
                return await response.Content.ReadFromJsonAsync<Student>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting student {StudentId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Full student list. PerformClassChangeAsync reloads through it indirectly.
        /// </summary>
        public async Task<IEnumerable<Student>> GetAllStudentsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/students");
                response.EnsureSuccessStatusCode();
                
                var students = await response.Content.ReadFromJsonAsync<IEnumerable<Student>>(_jsonOptions);
                // JSON null is turned into an empty array.
                return students ?? Array.Empty<Student>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all students from remote API");
                throw;
            }
        }

        /// <summary>
        /// Makes the same call as GetAllStudentsAsync.
        /// </summary>
        public async Task<IEnumerable<Student>> GetAllStudentsFreshAsync()
        {
            // For remote API, fresh can just be the same as regular call
            return await GetAllStudentsAsync();
        }

        /// <summary>
        /// Adds the server's returned student to the local collection, then raises the Add event.
        /// </summary>
        public async Task<Student> AddStudentAsync(Student student)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/students", student);
                response.EnsureSuccessStatusCode();
                
                var addedStudent = await response.Content.ReadFromJsonAsync<Student>(_jsonOptions);
                // A null result skips the local add and the event. The throw below is then logged
                // and rethrown by the catch.
                if (addedStudent != null)
                {
                    _studentsCollection.Add(addedStudent);
                    OnEntityTypeChanged(typeof(Student), "Add");
                }
                
                return addedStudent ?? throw new InvalidOperationException("Failed to deserialize added student");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding student to remote API");
                throw;
            }
        }

        /// <summary>
        /// Sends the student to its Id-based URL, then swaps the local entry in place.
        /// </summary>
        public async Task UpdateStudentAsync(Student student)
        {
            try
            {
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/students/{student.Id}", student);
                response.EnsureSuccessStatusCode();
                
                // Update local collection
                var existingStudent = _studentsCollection.FirstOrDefault(s => s.Id == student.Id);
                if (existingStudent != null)
                {
                    var index = _studentsCollection.IndexOf(existingStudent);
                    // Keeps the student's position in the list and stores the caller's instance.
                    _studentsCollection[index] = student;
                }
                
                // Raised even when the student was not held locally.
                OnEntityTypeChanged(typeof(Student), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating student {StudentId} on remote API", student.Id);
                throw;
            }
        }

        /// <summary>
        /// The server delete must succeed before the local entry is removed.
        /// </summary>
        public async Task DeleteStudentAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/students/{id}");
                response.EnsureSuccessStatusCode();
                
                // Remove from local collection
                var student = _studentsCollection.FirstOrDefault(s => s.Id == id);
                if (student != null)
                {
                    _studentsCollection.Remove(student);
                }
                
                // Fired whether or not a local entry existed.
                OnEntityTypeChanged(typeof(Student), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting student {StudentId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// False for every non-success status; exceptions come only from failed requests.
        /// </summary>
        public async Task<bool> StudentExistsAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/students/{id}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if student {StudentId} exists on remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Issues just the single student delete.
        /// </summary>
        public async Task DeleteStudentRelatedEntitiesAsync(int id)
        {
            await DeleteStudentAsync(id);
        }

        /// <summary>
        /// Clears the local student list only; nothing is sent to the server.
        /// </summary>
        public void ClearStudentCache()
        {
            // For remote proxy, we can clear local collections
            _studentsCollection.Clear();
        }

        /// <summary>
        /// Asks the server to remove all participations. Local collections are not refreshed and no
        /// event is raised, so they may show old participation data until the next load.
        /// </summary>
        public async Task ClearAllParticipationsAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/students/participations");
                response.EnsureSuccessStatusCode();
                _logger.LogInformation("All participations cleared via remote API");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all participations on remote API");
                throw;
            }
        }

        /// <summary>
        /// Triggers the server-side class change, then reloads only the student collection.
        /// Classes, teachers and offerings are not refreshed, and no change event is raised.
        /// </summary>
        public async Task PerformClassChangeAsync()
        {
            try
            {
                var response = await _httpClient.PostAsync("/api/dataservice/students/class-change", null);
                response.EnsureSuccessStatusCode();
                _logger.LogInformation("Class change performed via remote API");
                
                // Refresh student collection
                await LoadStudentsFromApiAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error performing class change on remote API");
                throw;
            }
        }

        #endregion

        #region Offering Operations

        /// <summary>
        /// Returns null on 404 and throws for other error statuses.
        /// </summary>
        public async Task<Offering?> GetOfferingByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/offerings/{id}");
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                
                response.EnsureSuccessStatusCode();
                // May yield null when the body is JSON null.
                return await response.Content.ReadFromJsonAsync<Offering>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting offering {OfferingId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Reads all offerings from the server without changing local state.
        /// </summary>
        public async Task<IEnumerable<Offering>> GetAllOfferingsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/offerings");
                response.EnsureSuccessStatusCode();
                
                var offerings = await response.Content.ReadFromJsonAsync<IEnumerable<Offering>>(_jsonOptions);
                // An absent list comes back as an empty array.
                return offerings ?? Array.Empty<Offering>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all offerings from remote API");
                throw;
            }
        }

        /// <summary>
        /// Same GET as GetAllOfferingsAsync.
        /// </summary>
        public async Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync()
        {
            // For remote API, fresh can just be the same as regular call
            return await GetAllOfferingsAsync();
        }

        /// <summary>
        /// Stores and returns the offering object deserialized from the server's response.
        /// </summary>
        public async Task<Offering> AddOfferingAsync(Offering offering)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/offerings", offering);
                response.EnsureSuccessStatusCode();
                
                var addedOffering = await response.Content.ReadFromJsonAsync<Offering>(_jsonOptions);
                // No add and no event when the response deserializes to null. The next line
                // throws, and the catch logs and rethrows.
                if (addedOffering != null)
                {
                    _offeringsCollection.Add(addedOffering);
                    OnEntityTypeChanged(typeof(Offering), "Add");
                }
                
                return addedOffering ?? throw new InvalidOperationException("Failed to deserialize added offering");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding offering to remote API");
                throw;
            }
        }

        /// <summary>
        /// Updates on the server, then replaces the matching local offering at the same index.
        /// </summary>
        public async Task UpdateOfferingAsync(Offering offering)
        {
            try
            {
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/offerings/{offering.Id}", offering);
                response.EnsureSuccessStatusCode();
                
                // Update local collection
                var existingOffering = _offeringsCollection.FirstOrDefault(o => o.Id == offering.Id);
                if (existingOffering != null)
                {
                    var index = _offeringsCollection.IndexOf(existingOffering);
                    // The caller's object becomes the local entry.
                    _offeringsCollection[index] = offering;
                }
                
                // Raised even if nothing local was replaced.
                OnEntityTypeChanged(typeof(Offering), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating offering {OfferingId} on remote API", offering.Id);
                throw;
            }
        }

        /// <summary>
        /// Removes locally only after a successful server delete.
        /// </summary>
        public async Task DeleteOfferingAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/offerings/{id}");
                response.EnsureSuccessStatusCode();
                
                // Remove from local collection
                var offering = _offeringsCollection.FirstOrDefault(o => o.Id == id);
                if (offering != null)
                {
                    _offeringsCollection.Remove(offering);
                }
                
                // Fired whether or not the offering was held locally.
                OnEntityTypeChanged(typeof(Offering), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting offering {OfferingId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Any non-success status yields false; only request failures throw.
        /// </summary>
        public async Task<bool> OfferingExistsAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/offerings/{id}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if offering {OfferingId} exists on remote API", id);
                throw;
            }
        }

        /// <summary>
        /// Performs only the single offering delete.
        /// </summary>
        public async Task DeleteOfferingRelatedEntitiesAsync(int id)
        {
            await DeleteOfferingAsync(id);
        }

        /// <summary>
        /// Empties the local offering list without a request or event.
        /// </summary>
        public void ClearOfferingCache()
        {
            // For remote proxy, we can clear local collections
            _offeringsCollection.Clear();
        }

        #endregion

        #region Bulk Operations

        /// <summary>
        /// Adds one teacher per request, in input order. The first failure stops the loop, and
        /// teachers already posted stay on the server and in the local collection. Each successful
        /// add raises its own event, and the returned list holds the server copies in input order.
        /// </summary>
        public async Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers)
        {
            // Since there's no bulk endpoint, we'll do sequential operations
            var result = new List<Teacher>();
            foreach (var teacher in teachers)
            {
                var added = await AddTeacherAsync(teacher);
                result.Add(added);
            }
            return result;
        }

        /// <summary>
        /// Updates one at a time and stops at the first exception; earlier updates are already
        /// applied. An empty input sends nothing.
        /// </summary>
        public async Task UpdateTeachersAsync(IEnumerable<Teacher> teachers)
        {
            foreach (var teacher in teachers)
            {
                await UpdateTeacherAsync(teacher);
            }
        }

        /// <summary>
        /// Deletes sequentially. A failing id aborts the rest, while earlier deletes remain in
        /// effect.
        /// </summary>
        public async Task DeleteTeachersAsync(IEnumerable<int> teacherIds)
        {
            foreach (var teacherId in teacherIds)
            {
                await DeleteTeacherAsync(teacherId);
            }
        }

        /// <summary>
        /// One request per class in order. A failure midway leaves the earlier classes added, and
        /// the exception reaches the caller.
        /// </summary>
        public async Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            // Since there's no bulk endpoint, we'll do sequential operations
            var result = new List<SchoolClass>();
            foreach (var schoolClass in schoolClasses)
            {
                var added = await AddSchoolClassAsync(schoolClass);
                result.Add(added);
            }
            return result;
        }

        /// <summary>
        /// Sequential updates that stop at the first failing class.
        /// </summary>
        public async Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            foreach (var schoolClass in schoolClasses)
            {
                await UpdateSchoolClassAsync(schoolClass);
            }
        }

        /// <summary>
        /// Deletes each id in turn and stops at the first error.
        /// </summary>
        public async Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds)
        {
            foreach (var schoolClassId in schoolClassIds)
            {
                await DeleteSchoolClassAsync(schoolClassId);
            }
        }

        /// <summary>
        /// Posts students one by one. The result list matches input order, and a failure leaves the
        /// earlier students already added.
        /// </summary>
        public async Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students)
        {
            // Since there's no bulk endpoint, we'll do sequential operations
            var result = new List<Student>();
            foreach (var student in students)
            {
                var added = await AddStudentAsync(student);
                result.Add(added);
            }
            return result;
        }

        /// <summary>
        /// Updates students in order and stops at the first exception.
        /// </summary>
        public async Task UpdateStudentsAsync(IEnumerable<Student> students)
        {
            foreach (var student in students)
            {
                await UpdateStudentAsync(student);
            }
        }

        /// <summary>
        /// Sequential deletes; earlier ones persist if a later one fails.
        /// </summary>
        public async Task DeleteStudentsAsync(IEnumerable<int> studentIds)
        {
            foreach (var studentId in studentIds)
            {
                await DeleteStudentAsync(studentId);
            }
        }

        /// <summary>
        /// Adds offerings one at a time. A failure stops the loop after some may already be stored.
        /// </summary>
        public async Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings)
        {
            // Since there's no bulk endpoint, we'll do sequential operations
            var result = new List<Offering>();
            foreach (var offering in offerings)
            {
                var added = await AddOfferingAsync(offering);
                result.Add(added);
            }
            return result;
        }

        /// <summary>
        /// In-order updates that end at the first failure.
        /// </summary>
        public async Task UpdateOfferingsAsync(IEnumerable<Offering> offerings)
        {
            foreach (var offering in offerings)
            {
                await UpdateOfferingAsync(offering);
            }
        }

        /// <summary>
        /// Deletes offerings in sequence and stops on the first error.
        /// </summary>
        public async Task DeleteOfferingsAsync(IEnumerable<int> offeringIds)
        {
            foreach (var offeringId in offeringIds)
            {
                await DeleteOfferingAsync(offeringId);
            }
        }

        #endregion

        #region Query and Command Operations

        /// <summary>
        /// Sends raw SQL and its parameters to the server and returns the server-built QueryResult.
        /// Nothing local changes.
        /// </summary>
        public async Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters)
        {
            try
            {
                // The anonymous object is serialized with the web defaults, so the JSON property
                // names become sqlQuery and parameters.
                var request = new { SqlQuery = sqlQuery, Parameters = parameters };
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/query", request);
                response.EnsureSuccessStatusCode();
                
                var result = await response.Content.ReadFromJsonAsync<QueryResult>(_jsonOptions);
                // A JSON null body throws InvalidOperationException, which is logged and rethrown
                // below.
                return result ?? throw new InvalidOperationException("Failed to deserialize query result");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing query on remote API");
                throw;
            }
        }

        /// <summary>
        /// Posts the SQL text and parameters; the JSON names become sqlCommand and parameters.
        /// </summary>
        public async Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters)
        {
            try
            {
                var request = new { SqlCommand = sqlCommand, Parameters = parameters };
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/command", request);
                response.EnsureSuccessStatusCode();
                
                // The server returns rows affected in the response
                var result = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(_jsonOptions);
                // GetProperty matches case-sensitively, regardless of the options. For example, a
                // body of {"rowsAffected":3} returns 3. A missing property throws
                // KeyNotFoundException, and a non-integer value throws as well; both are logged
                // and rethrown.
                return result.GetProperty("rowsAffected").GetInt32();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing command on remote API");
                throw;
            }
        }

        /// <summary>
        /// Sends the same single request as ExecuteCommandAsync; the returned count is that call's
        /// result.
        /// </summary>
        public async Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters)
        {
            return await ExecuteCommandAsync(sqlCommand, parameters);
        }

        /// <summary>
        /// Sends each command as a separate request with no parameters, in order. The result array
        /// lines up with the input, so commands {A, B} give {rowsA, rowsB}. A failing command stops
        /// the loop, and commands already sent keep their effect.
        /// </summary>
        public async Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands)
        {
            // Execute commands sequentially
            var results = new List<int>();
            foreach (var command in sqlCommands)
            {
                var result = await ExecuteCommandAsync(command);
                results.Add(result);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Not async, so the exception is thrown at the moment of the call rather than stored in a
        /// returned Task.
        /// </summary>
        public Task ExecuteVacuumIntoAsync(string targetPath)
        {
            // This operation is not supported for remote API
            throw new NotSupportedException("Vacuum operation is not supported for remote data access");
        }

        /// <summary>
        /// Also throws synchronously on every call.
        /// </summary>
        public Task ExecuteWalCheckpointAsync()
        {
            // This operation is not supported for remote API
            throw new NotSupportedException("WAL checkpoint operation is not supported for remote data access");
        }

        /// <summary>
        /// Returns the server's table names. A JSON null body becomes a new empty list.
        /// </summary>
        public async Task<List<string>> GetDatabaseTablesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/database/tables");
                response.EnsureSuccessStatusCode();
                
                var tables = await response.Content.ReadFromJsonAsync<List<string>>(_jsonOptions);
                return tables ?? new List<string>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting database tables from remote API");
                throw;
            }
        }

        #endregion

        #region Clear All Operations

        /// <summary>
        /// Clears all students on the server, then empties the local collection and raises a
        /// ClearAll event. If the request fails, the collection is untouched.
        /// </summary>
        public async Task ClearAllStudentsAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/students/clear");
                response.EnsureSuccessStatusCode();
                
                // Clear local collection
                _studentsCollection.Clear();
                OnEntityTypeChanged(typeof(Student), "ClearAll");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all students from remote API");
                throw;
            }
        }

        /// <summary>
        /// Server clear first, then the local offering list. The event is raised only on success.
        /// </summary>
        public async Task ClearAllOfferingsAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/offerings/clear");
                response.EnsureSuccessStatusCode();
                
                // Clear local collection
                _offeringsCollection.Clear();
                OnEntityTypeChanged(typeof(Offering), "ClearAll");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all offerings from remote API");
                throw;
            }
        }

        /// <summary>
        /// Local teachers are cleared only after the server confirms, followed by the ClearAll
        /// event.
        /// </summary>
        public async Task ClearAllTeachersAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/teachers/clear");
                response.EnsureSuccessStatusCode();
                
                // Clear local collection
                _teachersCollection.Clear();
                OnEntityTypeChanged(typeof(Teacher), "ClearAll");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all teachers from remote API");
                throw;
            }
        }

        /// <summary>
        /// Mirrors a successful server-side clear of classes locally and notifies subscribers.
        /// </summary>
        public async Task ClearAllSchoolClassesAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/schoolclasses/clear");
                response.EnsureSuccessStatusCode();
                
                // Clear local collection
                _schoolClassesCollection.Clear();
                OnEntityTypeChanged(typeof(SchoolClass), "ClearAll");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all school classes from remote API");
                throw;
            }
        }

        #endregion

        #region Health Monitoring Operations

        /// <summary>
        /// Probes the health endpoint and always returns a HealthStatus: every exception is caught
        /// and converted. A ResponseTimeMs of -1 marks results where no response was obtained.
        /// </summary>
        public async Task<HealthStatus> CheckHealthAsync()
        {
            try
            {
                // Timing starts before the URL is built and stops right after GetAsync returns. It
                // therefore covers the request and the buffered body, but not the JSON parsing.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                // Log the full URL being called for debugging
                var fullUrl = new Uri(_httpClient.BaseAddress!, "/api/dataservice/health");
                _logger.LogDebug("Health check - BaseAddress: {BaseAddress}, RequestUri: {RequestUri}", 
                    _httpClient.BaseAddress, fullUrl);
                
                var response = await _httpClient.GetAsync("/api/dataservice/health");
                stopwatch.Stop();

                if (response.IsSuccessStatusCode)
                {
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    _logger.LogDebug("Health response: {JsonContent}", jsonContent);
                    
                    try
                    {
                        // Without a target type, each value is a JsonElement, so ToString on a
                        // string value gives its text. Dictionary key lookups are case-sensitive,
                        // and the options field is not used here.
                        var healthData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent)!;
                        
                        // Missing keys fall back to defaults. For example, {"status":"ok"} gives
                        // Status "ok", Server "Unknown" and the current local time. A timestamp
                        // that DateTime.TryParse rejects is also replaced by DateTime.Now.
                        return new HealthStatus
                        {
                            Status = healthData.ContainsKey("status") ? healthData["status"].ToString()! : "unknown",
                            Server = healthData.ContainsKey("server") ? healthData["server"].ToString()! : "Unknown",
                            Timestamp = healthData.ContainsKey("timestamp") && DateTime.TryParse(healthData["timestamp"].ToString(), out var ts) ? ts : DateTime.Now,
                            ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                            Details = $"HTTP {(int)response.StatusCode} - {response.ReasonPhrase}"
                        };
                    }
                    catch (System.Text.Json.JsonException jsonEx)
                    {
                        // Invalid JSON is only a warning. A success status still counts as
                        // healthy, so the result below reports "healthy" with a note.
                        _logger.LogWarning(jsonEx, "Failed to parse health response JSON");
                        
                        return new HealthStatus
                        {
                            Status = "healthy",
                            Server = "Unknown",
                            Timestamp = DateTime.Now,
                            ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                            Details = "Response received but JSON parsing failed"
                        };
                    }
                }
                else
                {
                    // A response with an error status is reported as "unhealthy" with its code and
                    // reason phrase. The measured time is kept, because a response did arrive.
                    return new HealthStatus
                    {
                        Status = "unhealthy",
                        Server = "Unknown",
                        Timestamp = DateTime.Now,
                        ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                        Details = $"HTTP {(int)response.StatusCode} - {response.ReasonPhrase}"
                    };
                }
            }
            catch (TaskCanceledException) when (_httpClient.Timeout != TimeSpan.Zero)
            {
                // HttpClient reports its timeout as TaskCanceledException, which is mapped to
                // "timeout" while a non-zero Timeout is set. When the filter is false, the
                // exception falls through to the general catch and becomes "error".
                return new HealthStatus
                {
                    Status = "timeout",
                    Server = "Unknown",
                    Timestamp = DateTime.Now,
                    ResponseTimeMs = -1,
                    Details = "Request timed out"
                };
            }
            catch (HttpRequestException ex)
            {
                // Connection-level failures such as DNS or refused connections land here as
                // "unreachable" and are not logged.
                return new HealthStatus
                {
                    Status = "unreachable",
                    Server = "Unknown",
                    Timestamp = DateTime.Now,
                    ResponseTimeMs = -1,
                    Details = ex.Message
                };
            }
            catch (Exception ex)
            {
                // Every other exception, including cancellations the filter rejects, is logged and
                // reported as "error" instead of being thrown.
                _logger.LogError(ex, "Unexpected error during health check");
                return new HealthStatus
                {
                    Status = "error",
                    Server = "Unknown",
                    Timestamp = DateTime.Now,
                    ResponseTimeMs = -1,
                    Details = ex.Message
                };
            }
        }

        #endregion

        #region Backup/Restore Operations

        /// <summary>
        /// Downloads the server's database backup and writes it to targetPath, replacing any
        /// existing file. Any failure, HTTP or file I/O, is rethrown as InvalidOperationException
        /// with the original exception as inner exception.
        /// </summary>
        public async Task CreateSqliteBackupAsync(string targetPath)
        {
            try
            {
                _logger.LogInformation("Starting remote SQLite backup download to {TargetPath}", targetPath);
                
                var response = await _httpClient.GetAsync("/api/dataservice/backup/download");
                response.EnsureSuccessStatusCode();
                
                // The whole backup is held in memory before anything is written to disk, so the
                // file is written only once the full response has been read.
                byte[] backupBytes = await response.Content.ReadAsByteArrayAsync();
                await File.WriteAllBytesAsync(targetPath, backupBytes);
                
                _logger.LogInformation("Remote SQLite backup downloaded successfully. Size: {Size} bytes", backupBytes.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading remote SQLite backup");
                // Wrapping changes the exception type callers see: catch
                // InvalidOperationException, not HttpRequestException or IOException.
                throw new InvalidOperationException($"Remote SQLite backup download failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Throws synchronously when called, like the other unsupported operations.
        /// </summary>
        public Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
        {
            // This operation is not supported for remote API
            throw new NotSupportedException("Restore operations are not supported for remote data access");
        }

        #endregion

        /// <summary>
        /// Logs and sets the flag only on the first call; later calls do nothing. The HttpClient
        /// received in the constructor is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _logger.LogDebug("Disposing RemoteDataServiceProxy");
                _disposed = true;
            }
        }
    }
}
