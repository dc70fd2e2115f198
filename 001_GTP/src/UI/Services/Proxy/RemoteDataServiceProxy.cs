/*
 * Mirrors a remote planning database for a desktop screen. Every read, write and raw query becomes
 * an HTTP call against one host, and five observable lists (teachers, classes, students,
 * offerings, ad-hoc offerings) hold the local copy the UI binds to. The constructor must run
 * first, because it sets the base address, the Accept header and optional Basic authentication
 * that every later call relies on. Full loaders fetch a whole list and refill a collection;
 * single-item create, update and delete methods change one entry only after the server confirms
 * success, then raise EntityTypeChanged. Failures are logged and rethrown, except the health
 * check, which turns every failure into a status value, and the backup download, which wraps its
 * failures.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services;
using GTPPersistence.Repositories;
using GTPPersistence.Services;
using Microsoft.Extensions.Logging;

namespace GTP.UI.Services.Proxy
{
    /// <summary>
    /// Remote data service proxy that forwards all operations to a remote GTP Data Service via HTTP API.
    /// Implements IDataServiceProxy to serve the same purpose as DataServiceProxy.
    /// </summary>
    public class RemoteDataServiceProxy : IDataServiceProxy, IDisposable
    {
        /// <summary>
        /// Shared by every call in this class. The constructor sets its BaseAddress, so the client
        /// passed in must not have sent a request yet, because HttpClient rejects a BaseAddress
        /// change after its first request.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<RemoteDataServiceProxy> _logger;
        /// <summary>
        /// Full origin built from the subdomain argument: the subdomain sits between the https
        /// scheme and a fixed host suffix, and the same raw subdomain also serves as the Basic-auth
        /// user name.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Used to read every JSON response and to write the teacher-document requests. The entity
        /// POST and PUT calls pass no options, so those bodies use the System.Net.Http.Json
        /// defaults, which also write camelCase names.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Set once by Dispose; it only keeps the disposal message from being logged twice.
        /// </summary>
        private bool _disposed = false;

        // Local collections for UI binding (since we can't directly bind remote data)
        private readonly ObservableCollection<Teacher> _teachersCollection = new();
        /// <summary>
        /// Each collection is the one list instance exposed to bindings. It is never replaced, only
        /// cleared and refilled, so its order is the server's order after a load, with later adds
        /// appended at the end.
        /// </summary>
        private readonly ObservableCollection<SchoolClass> _schoolClassesCollection = new();
        private readonly ObservableCollection<Student> _studentsCollection = new();
        private readonly ObservableCollection<Offering> _offeringsCollection = new();

        // AdHoc-Offerings Collection

        private readonly ObservableCollection<AdHocOffering> _adHocOfferingsCollection = new();
        /// <summary>
        /// Event raised when an entity type's collection is changed
        /// </summary>
        public event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

        /// <summary>
        /// Observable collections for UI binding (reactive part of IDataServiceProxy)
        /// </summary>
        public ObservableCollection<Teacher> TeachersCollection => _teachersCollection;
        /// <summary>
        /// These properties return the same backing instances every time, so a view that binds once
        /// sees every later clear, add and in-place replacement.
        /// </summary>
        public ObservableCollection<SchoolClass> SchoolClassesCollection => _schoolClassesCollection;
        public ObservableCollection<Student> StudentsCollection => _studentsCollection;
        public ObservableCollection<Offering> OfferingsCollection => _offeringsCollection;
        /// <summary>
        /// Changes to ad-hoc offerings reach this list only through a full load or
        /// LoadEntityTypeAsync; the ad-hoc add, update and delete methods raise the event without
        /// touching it.
        /// </summary>
        public ObservableCollection<AdHocOffering> AdHocOfferingsCollection => _adHocOfferingsCollection;
        /// <summary>
        /// Gets or sets whether a bulk import is in progress.
        /// </summary>
        public bool IsBulkImporting { get; set; } = false;

        /// <summary>
        /// Raises the EntityTypeChanged event.
        /// </summary>
        public void RaiseEntityTypeChanged(Type entityType, string operation)
        {
            // Lets code outside the proxy raise the same notification the CRUD methods raise; any
            // operation string is passed through unchecked.
            OnEntityTypeChanged(entityType, operation);
        }

        /// <summary>
        /// Raises the EntityTypeChanged event for the specified entity type
        /// </summary>
        private void OnEntityTypeChanged(Type entityType, string operation)
        {
            // Handlers run synchronously before the calling CRUD method returns. A handler that
            // throws lands in that method's catch block and is logged as a failure of the
            // operation, even though the server call has already succeeded. Operation names used
            // in this class are "Add", "Update", "Delete" and "ClearAll".
            EntityTypeChanged?.Invoke(this, new EntityTypeChangedEventArgs
            {
                EntityType = entityType,
                Operation = operation
            });
        }

        /// <summary>
        /// Initializes a new instance of RemoteDataServiceProxy
        /// </summary>
        /// <param name="httpClient">HTTP client for API calls</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="baseUrl">Subdomain of the remote API (e.g. "abc" for "https://abc.gtp-host.example"), also used as user name</param>
        /// <param name="password">Password for HTTP Basic Authentication (optional)</param>
        public RemoteDataServiceProxy(HttpClient httpClient, ILogger<RemoteDataServiceProxy> logger, string baseUrl, string? password = null)
        {
            // A null client or logger fails here. The baseUrl and password are not checked, and a
            // subdomain that does not form a valid host makes the Uri constructor below throw
            // UriFormatException.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _baseUrl = Environment.GetEnvironmentVariable("GTP_CLOUD_URL") ?? "https://" + baseUrl + ".gtp-host.example";
            // IgnoreCycles writes a repeated reference as null instead of failing when these
            // options serialize. Reading ignores property-name case, so both "Id" and "id" in a
            // response bind to Id.
            _jsonOptions = new JsonSerializerOptions
            {
                ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
                MaxDepth = 64,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            };

            // Configure HttpClient
            _httpClient.BaseAddress = new Uri(_baseUrl);
            // Add appends rather than replaces, so a client that already carries an Accept header
            // ends up sending both values.
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            // Configure HTTP Basic Authentication if password is provided
            if (!string.IsNullOrEmpty(password))
            {
                // Basic credentials are "user:password" turned into ASCII bytes and then Base64,
                // with the subdomain as the user. For user "abc" and password "pw", the string
                // "abc:pw" becomes "YWJjOnB3". ASCII encoding turns any non-ASCII character into
                // '?' before encoding.
                var authValue = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{baseUrl}:{password}"));
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authValue);

                // Only the user name is written to the log here, not the password.
                _logger.LogDebug("HTTP Basic Authentication configured for user: {Username}", baseUrl);
            }

            _logger.LogDebug("RemoteDataServiceProxy initialized for {BaseUrl}", _baseUrl);
        }

        #region Core Data Operations

        /// <summary>
        /// Asks the server to load its data, then refreshes all five collections. Lists keep their
        /// old contents while the requests run, because each loader clears its own list only after
        /// its GET returns.
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Loading data from remote API");

                // Call remote load-data endpoint
                var response = await _httpClient.PostAsync("/api/dataservice/load-data", null);
                // A non-success status throws before any collection is touched. After that the
                // five loaders run concurrently. If one fails, WhenAll waits for the others and
                // then throws the first failure, so some lists may already hold new data while the
                // failed one keeps its old entries. No ConfigureAwait(false) is used, so a call
                // started on the WPF UI thread resumes there, which bound ObservableCollections
                // need.
                response.EnsureSuccessStatusCode();

                // Load all data and update collections
                await Task.WhenAll(
                    LoadTeachersFromApiAsync(),
                    LoadSchoolClassesFromApiAsync(),
                    LoadStudentsFromApiAsync(),
                    LoadOfferingsFromApiAsync(),
                    LoadAdHocOfferingsFromApiAsync()
                );

                _logger.LogInformation("Data loaded successfully from remote API");
            }
            catch (Exception ex)
            {
                // Rethrown unchanged, so callers see the original HttpRequestException or JSON
                // exception, not a wrapper.
                _logger.LogError(ex, "Error loading data from remote API");
                throw;
            }
        }

        /// <summary>
        /// Like LoadDataAsync, but it calls the fresh-load endpoint and empties all five lists
        /// before fetching. The screen therefore shows empty lists during the reload, and any list
        /// whose reload fails stays empty.
        /// </summary>
        public async Task LoadFreshDataAsync()
        {
            try
            {
                _logger.LogInformation("Loading fresh data from remote API");

                // Call remote load-fresh-data endpoint
                var response = await _httpClient.PostAsync("/api/dataservice/load-fresh-data", null);
                // Clearing starts only after the server has accepted the fresh load, so a failed
                // POST leaves every list as it was.
                response.EnsureSuccessStatusCode();

                // Clear local collections and reload fresh data
                _teachersCollection.Clear();
                _schoolClassesCollection.Clear();
                _studentsCollection.Clear();
                _offeringsCollection.Clear();
                _adHocOfferingsCollection.Clear();

                await Task.WhenAll(
                    LoadTeachersFromApiAsync(),
                    LoadSchoolClassesFromApiAsync(),
                    LoadStudentsFromApiAsync(),
                    LoadOfferingsFromApiAsync(),
                    LoadAdHocOfferingsFromApiAsync()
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
        /// Reloads exactly one collection, chosen by comparing T's type for equality. A subclass of
        /// a supported entity, or any other BaseEntity type, throws NotSupportedException. For
        /// example, LoadEntityTypeAsync&lt;Student&gt;() refreshes only the student list. No
        /// EntityTypeChanged event is raised.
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
            else if (entityType == typeof(AdHocOffering))
            {
                await LoadAdHocOfferingsFromApiAsync();
            }
            else
            {
                throw new NotSupportedException($"Entity type {entityType.Name} is not supported");
            }
        }

        #endregion

        #region Collection Loading Helpers

        /// <summary>
        /// All five loaders follow this pattern: fetch the whole list, then clear and add items one
        /// by one. Bindings therefore get one Reset notification followed by one Add notification
        /// per item. None of the loaders raise EntityTypeChanged.
        /// </summary>
        private async Task LoadTeachersFromApiAsync()
        {
            // The GET runs before Clear, so a failed fetch throws out of the loader with the old
            // entries still in place.
            var teachers = await GetAllTeachersAsync();
            _teachersCollection.Clear();
            foreach (var teacher in teachers)
            {
                _teachersCollection.Add(teacher);
            }
        }

        private async Task LoadSchoolClassesFromApiAsync()
        {
            var schoolClasses = await GetAllSchoolClassesAsync();
            _schoolClassesCollection.Clear();
            foreach (var schoolClass in schoolClasses)
            {
                _schoolClassesCollection.Add(schoolClass);
            }
        }

        private async Task LoadStudentsFromApiAsync()
        {
            var students = await GetAllStudentsAsync();
            _studentsCollection.Clear();
            foreach (var student in students)
            {
                _studentsCollection.Add(student);
            }
        }

        private async Task LoadOfferingsFromApiAsync()
        {
            var offerings = await GetAllOfferingsAsync();
            _offeringsCollection.Clear();
            foreach (var offering in offerings)
            {
                _offeringsCollection.Add(offering);
            }
        }

        /// <summary>
        /// Apart from the Clear in LoadFreshDataAsync, this loader is the only code that changes
        /// the ad-hoc list.
        /// </summary>
        private async Task LoadAdHocOfferingsFromApiAsync()
        {
            var adHocOfferings = await GetAllAdHocOfferingsAsync();
            _adHocOfferingsCollection.Clear();
            foreach (var adHocOffering in adHocOfferings)
            {
                _adHocOfferingsCollection.Add(adHocOffering);
            }
        }

        #endregion

        #region Teacher CRUD Operations

        /// <summary>
        /// Returns null for a 404 and also when the body is a JSON null. Any other error status
        /// throws HttpRequestException, which is logged and rethrown. The local list is neither
        /// consulted nor updated.
        /// </summary>
        public async Task<Teacher?> GetTeacherByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/teachers/{id}");

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;

                response.EnsureSuccessStatusCode();
                // Read with the shared options, so a camelCase body such as {"id":5} binds to Id.
                return await response.Content.ReadFromJsonAsync<Teacher>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting teacher {TeacherId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// A JSON null body becomes an empty array, so callers can enumerate the result without a
        /// null check; an error status throws instead.
        /// </summary>
        public async Task<IEnumerable<Teacher>> GetAllTeachersAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/teachers");
                response.EnsureSuccessStatusCode();

                var teachers = await response.Content.ReadFromJsonAsync<IEnumerable<Teacher>>(_jsonOptions);
                return teachers ?? Array.Empty<Teacher>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all teachers from remote API");
                throw;
            }
        }

        public async Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync()
        {
            // For remote client, there's no cache, so fresh = regular
            return await GetAllTeachersAsync();
        }

        /// <summary>
        /// The server's reply is what gets appended and returned, not the argument, so values the
        /// server assigns, such as the Id, are what the list holds.
        /// </summary>
        public async Task<Teacher> AddTeacherAsync(Teacher teacher)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/teachers", teacher);
                response.EnsureSuccessStatusCode();

                var addedTeacher = await response.Content.ReadFromJsonAsync<Teacher>(_jsonOptions);
                // If the body deserializes to null, nothing is added locally and no event is
                // raised, yet the server has already stored the teacher.
                if (addedTeacher != null)
                {
                    // Appended at the end with no check for an entry with the same Id, so list
                    // order is arrival order until the next full load.
                    _teachersCollection.Add(addedTeacher);
                    OnEntityTypeChanged(typeof(Teacher), "Add");
                }

                // The exception thrown here passes through the catch below, so it is logged like a
                // network failure; a retry by the caller sends a second create request.
                return addedTeacher ?? throw new InvalidOperationException("Failed to deserialize added teacher");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding teacher to remote API");
                throw;
            }
        }

        /// <summary>
        /// After a successful PUT, the local entry with the same Id is replaced by the very
        /// instance passed in, so later changes to that object show through the list. If no local
        /// entry matches, the list stays unchanged, but the Update event is still raised.
        /// </summary>
        public async Task UpdateTeacherAsync(Teacher teacher)
        {
            try
            {
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/teachers/{teacher.Id}", teacher);
                response.EnsureSuccessStatusCode();

                // Update local collection
                var existingTeacher = _teachersCollection.FirstOrDefault(t => t.Id == teacher.Id);
                // FirstOrDefault takes the first match in list order, so if two entries share an
                // Id, only the earlier one is replaced.
                if (existingTeacher != null)
                {
                    var index = _teachersCollection.IndexOf(existingTeacher);
                    // Index assignment raises a single Replace notification and keeps the item's
                    // position; a remove followed by an add would move it to the end.
                    _teachersCollection[index] = teacher;
                }

                OnEntityTypeChanged(typeof(Teacher), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating teacher {TeacherId} on remote API", teacher.Id);
                throw;
            }
        }

        /// <summary>
        /// The local entry is removed only after the server confirms the delete. The Delete event
        /// is raised even when the Id was not in the local list. A 404 here is an error and throws,
        /// unlike in GetTeacherByIdAsync.
        /// </summary>
        public async Task DeleteTeacherAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/teachers/{id}");
                response.EnsureSuccessStatusCode();

                // Remove from local collection
                var teacherToRemove = _teachersCollection.FirstOrDefault(t => t.Id == id);
                // Matching is by Id, not by reference, so the local instance removed may be a
                // different object from any the caller holds.
                if (teacherToRemove != null)
                {
                    _teachersCollection.Remove(teacherToRemove);
                }

                OnEntityTypeChanged(typeof(Teacher), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting teacher {TeacherId} from remote API", id);
                throw;
            }
        }

        /// <summary>
        /// IsSuccessStatusCode covers 200 to 299, so a 204 counts as existing, while 401, 404 or
        /// 500 all give false instead of an exception. Only transport failures, such as an
        /// unreachable host or a timeout, throw.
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
        /// The class, student and offering lists are not refreshed here, so local entries linked to
        /// the deleted teacher stay on screen until the next load.
        /// </summary>
        public async Task DeleteTeacherRelatedEntitiesAsync(int id)
        {
            // This is handled server-side
            await DeleteTeacherAsync(id);
        }

        /// <summary>
        /// Empties only the local list. The server is not contacted and no event is raised, so the
        /// screen shows no teachers until a load refills it.
        /// </summary>
        public void ClearTeacherCache()
        {
            _teachersCollection.Clear();
        }

        #endregion

        #region Teacher Document Operations

        /// <summary>
        /// None of the teacher-document calls catch or log errors, so failures reach the caller
        /// directly. They neither touch the local lists nor raise events.
        /// </summary>
        public async Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId)
        {
            var response = await _httpClient.GetAsync($"/api/dataservice/teachers/{teacherId}/documents");
            response.EnsureSuccessStatusCode();
            // A JSON null body becomes an empty list; the List is returned through the read-only
            // interface the caller sees.
            return await response.Content.ReadFromJsonAsync<List<TeacherDocumentInfo>>(_jsonOptions) ?? new List<TeacherDocumentInfo>();
        }

        /// <summary>
        /// Reads raw bytes, not JSON. A 404 maps to null and other error statuses throw. An empty
        /// document comes back as a zero-length array, not null.
        /// </summary>
        public async Task<byte[]?> GetTeacherDocumentContentAsync(int documentId)
        {
            var response = await _httpClient.GetAsync($"/api/dataservice/teachers/documents/{documentId}/content");

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;

            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        public async Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document)
        {
            // Unlike the entity adds, this request passes _jsonOptions, so the document is written
            // with camelCase names and IgnoreCycles applies. The reply is a TeacherDocumentInfo
            // describing the stored document, not the document itself.
            var response = await _httpClient.PostAsJsonAsync("/api/dataservice/teachers/documents", document, _jsonOptions);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<TeacherDocumentInfo>(_jsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize teacher document");
        }

        public async Task UpdateTeacherDocumentTitleAsync(int documentId, string title)
        {
            // Sends a body of the form {"title":"..."}; the anonymous property is already
            // lower-case, so the naming policy leaves it unchanged.
            var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/teachers/documents/{documentId}/title", new { title }, _jsonOptions);
            response.EnsureSuccessStatusCode();
        }

        public async Task DeleteTeacherDocumentAsync(int documentId)
        {
            var response = await _httpClient.DeleteAsync($"/api/dataservice/teachers/documents/{documentId}");
            response.EnsureSuccessStatusCode();
        }

        #endregion

        #region School Class CRUD Operations

        public async Task<SchoolClass?> GetSchoolClassByIdAsync(int id)
        {
            try
            {
                // The id is formatted into the path as a plain integer: id 12 requests
                // /api/dataservice/schoolclasses/12, and a negative id becomes "-12" and is left
                // for the server to answer.
                var response = await _httpClient.GetAsync($"/api/dataservice/schoolclasses/{id}");

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;

                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<SchoolClass>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting school class {SchoolClassId} from remote API", id);
                throw;
            }
        }

        public async Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/schoolclasses");
                response.EnsureSuccessStatusCode();

                var schoolClasses = await response.Content.ReadFromJsonAsync<IEnumerable<SchoolClass>>(_jsonOptions);
                return schoolClasses ?? Array.Empty<SchoolClass>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all school classes from remote API");
                throw;
            }
        }

        public async Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync()
        {
            // For remote client, there's no cache, so fresh = regular
            return await GetAllSchoolClassesAsync();
        }

        public async Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/schoolclasses", schoolClass);
                response.EnsureSuccessStatusCode();

                var addedSchoolClass = await response.Content.ReadFromJsonAsync<SchoolClass>(_jsonOptions);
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

        public async Task UpdateSchoolClassAsync(SchoolClass schoolClass)
        {
            try
            {
                // The path comes from schoolClass.Id, so the body and the path always name the
                // same class; for example, Id 7 targets /api/dataservice/schoolclasses/7.
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/schoolclasses/{schoolClass.Id}", schoolClass);
                response.EnsureSuccessStatusCode();

                // Update local collection
                var existingSchoolClass = _schoolClassesCollection.FirstOrDefault(sc => sc.Id == schoolClass.Id);
                if (existingSchoolClass != null)
                {
                    var index = _schoolClassesCollection.IndexOf(existingSchoolClass);
                    _schoolClassesCollection[index] = schoolClass;
                }

                OnEntityTypeChanged(typeof(SchoolClass), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating school class {SchoolClassId} on remote API", schoolClass.Id);
                throw;
            }
        }

        public async Task DeleteSchoolClassAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/schoolclasses/{id}");
                response.EnsureSuccessStatusCode();

                // Remove from local collection
                var schoolClassToRemove = _schoolClassesCollection.FirstOrDefault(sc => sc.Id == id);
                // As with teachers, the Delete event follows even when no local class had this Id.
                if (schoolClassToRemove != null)
                {
                    _schoolClassesCollection.Remove(schoolClassToRemove);
                }

                OnEntityTypeChanged(typeof(SchoolClass), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting school class {SchoolClassId} from remote API", id);
                throw;
            }
        }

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
        /// Only the class list changes locally; students and offerings show any server-side effects
        /// of the delete only after a reload.
        /// </summary>
        public async Task DeleteSchoolClassRelatedEntitiesAsync(int id)
        {
            // This is handled server-side
            await DeleteSchoolClassAsync(id);
        }

        /// <summary>
        /// Local-only, like ClearTeacherCache: no request is sent and no event is raised.
        /// </summary>
        public void ClearSchoolClassCache()
        {
            _schoolClassesCollection.Clear();
        }

        #endregion

        #region Student CRUD Operations

        public async Task<Student?> GetStudentByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/students/{id}");

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;

                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<Student>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting student {StudentId} from remote API", id);
                throw;
            }
        }

        public async Task<IEnumerable<Student>> GetAllStudentsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/students");
                response.EnsureSuccessStatusCode();

                // The whole array is read into memory before returning; both [] and a JSON null
                // body give the caller an empty sequence.
                var students = await response.Content.ReadFromJsonAsync<IEnumerable<Student>>(_jsonOptions);
                return students ?? Array.Empty<Student>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all students from remote API");
                throw;
            }
        }

        public async Task<IEnumerable<Student>> GetAllStudentsFreshAsync()
        {
            // For remote client, there's no cache, so fresh = regular
            return await GetAllStudentsAsync();
        }

        public async Task<Student> AddStudentAsync(Student student)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/students", student);
                response.EnsureSuccessStatusCode();

                var addedStudent = await response.Content.ReadFromJsonAsync<Student>(_jsonOptions);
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
                    _studentsCollection[index] = student;
                }

                OnEntityTypeChanged(typeof(Student), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating student {StudentId} on remote API", student.Id);
                throw;
            }
        }

        public async Task DeleteStudentAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/students/{id}");
                response.EnsureSuccessStatusCode();

                // Remove from local collection
                var studentToRemove = _studentsCollection.FirstOrDefault(s => s.Id == id);
                if (studentToRemove != null)
                {
                    _studentsCollection.Remove(studentToRemove);
                }

                OnEntityTypeChanged(typeof(Student), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting student {StudentId} from remote API", id);
                throw;
            }
        }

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

        public async Task DeleteStudentRelatedEntitiesAsync(int id)
        {
            // This is handled server-side
            await DeleteStudentAsync(id);
        }

        public void ClearStudentCache()
        {
            _studentsCollection.Clear();
        }

        /// <summary>
        /// Clears all participations without deleting students.
        /// </summary>
        public async Task ClearAllParticipationsAsync()
        {
            // No local list is changed and no event is raised, so the students already shown keep
            // their previous state until a reload.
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
        /// Performs a complete class change operation for students.
        /// Delegates to the remote service.
        /// </summary>
        public async Task PerformClassChangeAsync()
        {
            try
            {
                // A POST with no body. The student list is reloaded only after success, so on
                // failure the screen keeps the old students.
                var response = await _httpClient.PostAsync("/api/dataservice/students/class-change", null);
                response.EnsureSuccessStatusCode();

                // The reload that follows refreshes only students and raises no EntityTypeChanged
                // event. If it fails, the failure is logged as a class-change error although the
                // server-side change has already been applied.
                _logger.LogInformation("Class change performed via remote API");

                // Reload student data to reflect changes
                await LoadStudentsFromApiAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error performing class change on remote API");
                throw;
            }
        }

        #endregion

        #region Offering CRUD Operations

        public async Task<Offering?> GetOfferingByIdAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/offerings/{id}");

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;

                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<Offering>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting offering {OfferingId} from remote API", id);
                throw;
            }
        }

        public async Task<IEnumerable<Offering>> GetAllOfferingsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/offerings");
                response.EnsureSuccessStatusCode();

                var offerings = await response.Content.ReadFromJsonAsync<IEnumerable<Offering>>(_jsonOptions);
                return offerings ?? Array.Empty<Offering>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all offerings from remote API");
                throw;
            }
        }

        public async Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync()
        {
            // For remote client, there's no cache, so fresh = regular
            return await GetAllOfferingsAsync();
        }

        public async Task<Offering> AddOfferingAsync(Offering offering)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/offerings", offering);
                response.EnsureSuccessStatusCode();

                var addedOffering = await response.Content.ReadFromJsonAsync<Offering>(_jsonOptions);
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
                    _offeringsCollection[index] = offering;
                }

                OnEntityTypeChanged(typeof(Offering), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating offering {OfferingId} on remote API", offering.Id);
                throw;
            }
        }

        public async Task DeleteOfferingAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/offerings/{id}");
                response.EnsureSuccessStatusCode();

                // Remove from local collection
                var offeringToRemove = _offeringsCollection.FirstOrDefault(o => o.Id == id);
                if (offeringToRemove != null)
                {
                    _offeringsCollection.Remove(offeringToRemove);
                }

                OnEntityTypeChanged(typeof(Offering), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting offering {OfferingId} from remote API", id);
                throw;
            }
        }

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
        /// As with the other related-entity deletes, only the offering list changes locally.
        /// </summary>
        public async Task DeleteOfferingRelatedEntitiesAsync(int id)
        {
            // This is handled server-side
            await DeleteOfferingAsync(id);
        }

        public void ClearOfferingCache()
        {
            _offeringsCollection.Clear();
        }

        #endregion

        #region AdHocOffering CRUD Operations

        public async Task<AdHocOffering?> GetAdHocOfferingByIdAsync(int id)
        {
            try
            {
                // Like every getter here, this always asks the server; the local ad-hoc list is
                // not consulted, even when it holds the entry.
                var response = await _httpClient.GetAsync($"/api/dataservice/adhocofferings/{id}");

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;

                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<AdHocOffering>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting ad-hoc offering {AdHocOfferingId} from remote API", id);
                throw;
            }
        }

        public async Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/adhocofferings");
                response.EnsureSuccessStatusCode();

                var adHocOfferings = await response.Content.ReadFromJsonAsync<IEnumerable<AdHocOffering>>(_jsonOptions);
                return adHocOfferings ?? Array.Empty<AdHocOffering>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all ad-hoc offerings from remote API");
                throw;
            }
        }

        public async Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync()
        {
            // For remote client, there's no cache, so fresh = regular
            return await GetAllAdHocOfferingsAsync();
        }

        /// <summary>
        /// Unlike the other adds, the returned ad-hoc offering is not put into any local list. The
        /// Add event is raised before the null check, so it fires even when the body fails to
        /// deserialize and the method then throws.
        /// </summary>
        public async Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/adhocofferings", adHocOffering);
                response.EnsureSuccessStatusCode();

                var addedAdHocOffering = await response.Content.ReadFromJsonAsync<AdHocOffering>(_jsonOptions);
                OnEntityTypeChanged(typeof(AdHocOffering), "Add");

                return addedAdHocOffering ?? throw new InvalidOperationException("Failed to deserialize added ad-hoc offering");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding ad-hoc offering to remote API");
                throw;
            }
        }

        /// <summary>
        /// Only the server and the event are involved; the ad-hoc list keeps its old entry until
        /// LoadEntityTypeAsync&lt;AdHocOffering&gt;() or a full load runs.
        /// </summary>
        public async Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering)
        {
            try
            {
                var response = await _httpClient.PutAsJsonAsync($"/api/dataservice/adhocofferings/{adHocOffering.Id}", adHocOffering);
                response.EnsureSuccessStatusCode();

                OnEntityTypeChanged(typeof(AdHocOffering), "Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating ad-hoc offering {AdHocOfferingId} on remote API", adHocOffering.Id);
                throw;
            }
        }

        public async Task DeleteAdHocOfferingAsync(int id)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"/api/dataservice/adhocofferings/{id}");
                response.EnsureSuccessStatusCode();

                OnEntityTypeChanged(typeof(AdHocOffering), "Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting ad-hoc offering {AdHocOfferingId} from remote API", id);
                throw;
            }
        }

        public async Task<bool> AdHocOfferingExistsAsync(int id)
        {
            try
            {
                var response = await _httpClient.GetAsync($"/api/dataservice/adhocofferings/{id}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if ad-hoc offering {AdHocOfferingId} exists on remote API", id);
                throw;
            }
        }

        #endregion

        #region Bulk Operations

        /// <summary>
        /// Sends one POST per teacher, strictly in sequence, so n teachers cost n round trips and
        /// raise n Add events. The first failure stops the loop: teachers already sent stay on the
        /// server and in the local list, but the partial result list is lost with the exception.
        /// </summary>
        public async Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers)
        {
            var results = new List<Teacher>();
            foreach (var teacher in teachers)
            {
                results.Add(await AddTeacherAsync(teacher));
            }
            return results;
        }

        /// <summary>
        /// Each teacher gets its own PUT; a failure partway leaves earlier updates applied and
        /// later ones unsent.
        /// </summary>
        public async Task UpdateTeachersAsync(IEnumerable<Teacher> teachers)
        {
            foreach (var teacher in teachers)
            {
                await UpdateTeacherAsync(teacher);
            }
        }

        /// <summary>
        /// An error status for any id throws and stops the remaining deletes; ids already processed
        /// stay deleted on the server and locally.
        /// </summary>
        public async Task DeleteTeachersAsync(IEnumerable<int> teacherIds)
        {
            foreach (var id in teacherIds)
            {
                await DeleteTeacherAsync(id);
            }
        }

        /// <summary>
        /// Same sequential pattern as AddTeachersAsync. For example, with three classes where the
        /// second fails, the first is stored and the third is never sent.
        /// </summary>
        public async Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            var results = new List<SchoolClass>();
            foreach (var schoolClass in schoolClasses)
            {
                results.Add(await AddSchoolClassAsync(schoolClass));
            }
            return results;
        }

        public async Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            foreach (var schoolClass in schoolClasses)
            {
                await UpdateSchoolClassAsync(schoolClass);
            }
        }

        public async Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds)
        {
            foreach (var id in schoolClassIds)
            {
                await DeleteSchoolClassAsync(id);
            }
        }

        /// <summary>
        /// Each student raises its own Add event, so a list of 200 students produces 200
        /// notifications and 200 requests.
        /// </summary>
        public async Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students)
        {
            var results = new List<Student>();
            foreach (var student in students)
            {
                results.Add(await AddStudentAsync(student));
            }
            return results;
        }

        public async Task UpdateStudentsAsync(IEnumerable<Student> students)
        {
            foreach (var student in students)
            {
                await UpdateStudentAsync(student);
            }
        }

        public async Task DeleteStudentsAsync(IEnumerable<int> studentIds)
        {
            foreach (var id in studentIds)
            {
                await DeleteStudentAsync(id);
            }
        }

        public async Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings)
        {
            var results = new List<Offering>();
            foreach (var offering in offerings)
            {
                results.Add(await AddOfferingAsync(offering));
            }
            return results;
        }

        public async Task UpdateOfferingsAsync(IEnumerable<Offering> offerings)
        {
            foreach (var offering in offerings)
            {
                await UpdateOfferingAsync(offering);
            }
        }

        /// <summary>
        /// An empty id list sends no request and returns at once; the same holds for every bulk
        /// method here.
        /// </summary>
        public async Task DeleteOfferingsAsync(IEnumerable<int> offeringIds)
        {
            foreach (var id in offeringIds)
            {
                await DeleteOfferingAsync(id);
            }
        }

        #endregion

        #region Generic Database Operations

        /// <summary>
        /// The SQL text and parameters are forwarded unchanged; the proxy neither parses nor checks
        /// them. The reply must deserialize to QueryResult, or an InvalidOperationException is
        /// thrown and logged.
        /// </summary>
        public async Task<GTP.Services.QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters)
        {
            try
            {
                var queryRequest = new { Query = sqlQuery, Parameters = parameters };
                // Posted with the library defaults, so the body looks like
                // {"query":"...","parameters":[...]}. The array is typed object, so each parameter
                // is written by its runtime type; for example, the parameters 5 and "x" go out as
                // [5,"x"].
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/query", queryRequest);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadFromJsonAsync<GTP.Services.QueryResult>(_jsonOptions)
                    ?? throw new InvalidOperationException("Failed to deserialize query result");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing query on remote API");
                throw;
            }
        }

        public async Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters)
        {
            try
            {
                // Same request shape as a query, with a "command" property instead of "query".
                var commandRequest = new { Command = sqlCommand, Parameters = parameters };
                var response = await _httpClient.PostAsJsonAsync("/api/dataservice/command", commandRequest);
                response.EnsureSuccessStatusCode();

                // JsonElement is a struct, so this read never yields null. A JSON null body
                // becomes an element of kind Null, and the GetProperty call below then throws.
                var result = await response.Content.ReadFromJsonAsync<JsonElement>(_jsonOptions);
                // Expects an object with an integer "rowsAffected" property; for example,
                // {"rowsAffected":3} returns 3. GetProperty matches the name case-sensitively
                // whatever the options say and throws KeyNotFoundException if it is absent; a
                // non-integer value makes GetInt32 throw.
                return result.GetProperty("rowsAffected").GetInt32();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing command on remote API");
                throw;
            }
        }

        public async Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters)
        {
            // For remote client, just execute the command normally
            // Transaction handling is done server-side
            return await ExecuteCommandAsync(sqlCommand, parameters);
        }

        /// <summary>
        /// Each command goes out as its own request with no parameters, and the counts keep input
        /// order: commands affecting 2 and 0 rows return [2, 0]. If one fails, the loop stops,
        /// earlier commands have already been sent, and their counts are discarded with the
        /// exception. An empty argument list returns an empty array without any request.
        /// </summary>
        public async Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands)
        {
            // For remote client, just execute the commands normally
            // Transaction handling is done server-side
            var results = new List<int>();
            foreach (var command in sqlCommands)
            {
                results.Add(await ExecuteCommandAsync(command));
            }
            return results.ToArray();
        }

        /// <summary>
        /// This method is not async, so the NotSupportedException is thrown at the call itself
        /// rather than stored in a returned task. A caller that keeps the task without awaiting it
        /// still sees the exception immediately.
        /// </summary>
        public Task ExecuteVacuumIntoAsync(string targetPath)
        {
            // This is a server-side operation and not applicable to remote API
            throw new NotSupportedException("Vacuum operation is not supported for remote data access");
        }

        /// <summary>
        /// Throws at the call, not in a task, for the same reason as ExecuteVacuumIntoAsync.
        /// </summary>
        public Task ExecuteWalCheckpointAsync()
        {
            // This is a server-side operation and not applicable to remote API
            throw new NotSupportedException("WAL checkpoint operation is not supported for remote data access");
        }

        public async Task<List<string>> GetDatabaseTablesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/api/dataservice/database/tables");
                response.EnsureSuccessStatusCode();

                // A JSON null body becomes an empty list rather than null.
                return await response.Content.ReadFromJsonAsync<List<string>>(_jsonOptions) ?? new List<string>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting database tables from remote API");
                throw;
            }
        }

        /// <summary>
        /// Deletes all students without deleting any teachers or school classes.
        /// </summary>

        public async Task ClearAllStudentsAsync()
        {
            // The server clears first; only then is the local list emptied and a single "ClearAll"
            // event raised. On failure the list keeps its content. Classes and offerings are left
            // as shown locally.
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/students/clear");
                response.EnsureSuccessStatusCode();

                // Clear local collection
                _studentsCollection.Clear();
                OnEntityTypeChanged(typeof(GTP.Entities.Student), "ClearAll");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all students from remote API");
                throw;
            }
        }

        /// <summary>
        /// Deletes all offerings without deleting teachers, students or school classes.
        /// </summary>

        public async Task ClearAllOfferingsAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/offerings/clear");
                response.EnsureSuccessStatusCode();

                // Clear local collection

                _offeringsCollection.Clear();
                // One ClearAll notification replaces the per-item Delete events that removing
                // offerings one by one would produce.
                OnEntityTypeChanged(typeof(GTP.Entities.Offering), "ClearAll");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all offerings from remote API");
                throw;
            }
        }

        /// <summary>
        /// Only the teacher list is emptied locally; documents, classes and offerings shown
        /// elsewhere are not reloaded.
        /// </summary>
        public async Task ClearAllTeachersAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/teachers/clear");
                response.EnsureSuccessStatusCode();

                // Clear local collection

                _teachersCollection.Clear();
                OnEntityTypeChanged(typeof(GTP.Entities.Teacher), "ClearAll");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all teachers from remote API");
                throw;
            }
        }

        /// <summary>
        /// Same order as the other clear-all methods: server first, then local list, then the
        /// event.
        /// </summary>
        public async Task ClearAllSchoolClassesAsync()
        {
            try
            {
                var response = await _httpClient.DeleteAsync("/api/dataservice/schoolclasses/clear");
                response.EnsureSuccessStatusCode();

                // Clear local collection

                _schoolClassesCollection.Clear();
                OnEntityTypeChanged(typeof(GTP.Entities.SchoolClass), "ClearAll");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all school classes from remote API");
                throw;
            }
        }

        #endregion

        #region Health and Connection Operations

        /// <summary>
        /// Always returns a HealthStatus instead of throwing. Status is the server's own value
        /// after a parsed success; otherwise it is one of "healthy", "unhealthy", "timeout",
        /// "unreachable" or "error". Only the catch-all case is logged as an error.
        /// </summary>
        public async Task<HealthStatus> CheckHealthAsync()
        {
            try
            {
                // The timer starts before the request. GetAsync buffers the whole body by default,
                // so ResponseTimeMs covers sending, waiting and downloading, but not the parsing
                // that follows.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Built only for the debug log. A path that starts with "/" replaces any path on
                // the base address, so this is the URI the next call requests.
                var requestUri = new Uri(_httpClient.BaseAddress!, "/api/dataservice/health");
                _logger.LogDebug("Health check - BaseAddress: {BaseAddress}, RequestUri: {RequestUri}",
                    _httpClient.BaseAddress, requestUri);

                var response = await _httpClient.GetAsync("/api/dataservice/health");
                stopwatch.Stop();

                if (response.IsSuccessStatusCode)
                {
                    // Parse the health response to check for actual server availability
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    // The raw body goes to the debug log before parsing, so a reply that fails to
                    // parse can still be inspected there.
                    _logger.LogDebug("Health response: {JsonContent}", jsonContent);
                    try
                    {
                        // Values typed object come back as JsonElement, whose ToString gives a
                        // string's text without quotes and a number's raw text; for example,
                        // {"status":"ok"} yields Status "ok". Dictionary lookups are
                        // case-sensitive, so a "Status" key would be reported as "unknown".
                        var healthData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent)!;
                        // The timestamp is parsed with DateTime.TryParse under the current
                        // culture; missing or unparsable text falls back to local DateTime.Now.
                        // Details reads like "HTTP 200 - OK".
                        return new HealthStatus
                        {
                            Status = healthData.ContainsKey("status") ? healthData["status"].ToString()! : "unknown",
                            Server = healthData.ContainsKey("server") ? healthData["server"].ToString()! : "Unknown",
                            Timestamp = healthData.ContainsKey("timestamp") && DateTime.TryParse(healthData["timestamp"].ToString(), out var timestamp)
                                ? timestamp : DateTime.Now,
                            ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                            Details = $"HTTP {(int)response.StatusCode} - {response.ReasonPhrase}"
                        };
                    }
                    catch (System.Text.Json.JsonException jsonEx)
                    {
                        // A success status with a body that is not a JSON object still reports
                        // "healthy", with an unknown server name and the current local time.
                        _logger.LogWarning(jsonEx, "Failed to parse health response JSON");
                        return new HealthStatus
                        {
                            Status = "healthy",
                            Server = "Unknown",
                            Timestamp = DateTime.Now,
                            ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                            Details = $"Response received but JSON parsing failed"
                        };
                    }
                }
                else
                {
                    // The body is not read here; for example, a 503 reply gives "unhealthy" with
                    // Details built from the code and the server's reason phrase, such as "HTTP
                    // 503 - Service Unavailable".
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
                // HttpClient reports its own timeout as TaskCanceledException; a ResponseTimeMs of
                // -1 marks that no time was measured.
                return new HealthStatus
                {
                    Status = "timeout",
                    Server = "Unknown",
                    Timestamp = DateTime.Now,
                    ResponseTimeMs = -1,
                    Details = "Request timed out"
                };
            }
            catch (HttpRequestException httpEx)
            {
                // Covers failures before any reply arrives, such as a failed name lookup, a
                // refused connection or a TLS error. The message becomes Details and is not
                // logged, unlike the catch-all below.
                return new HealthStatus
                {
                    Status = "unreachable",
                    Server = "Unknown",
                    Timestamp = DateTime.Now,
                    ResponseTimeMs = -1,
                    Details = httpEx.Message
                };
            }
            catch (Exception ex)
            {
                // Anything else, including a failure while reading the body, is logged and
                // reported as "error".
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

        #region Backup and Restore Operations

        /// <summary>
        /// Downloads the whole backup into memory first, then writes it in one step. Memory use
        /// equals the file size, and the target file is not touched when the download itself fails.
        /// </summary>
        public async Task CreateSqliteBackupAsync(string targetPath)
        {
            try
            {
                _logger.LogInformation("Starting remote SQLite backup download to {TargetPath}", targetPath);

                // Request backup as binary stream (no JSON serialization)
                var response = await _httpClient.GetAsync("/api/dataservice/backup/download");
                // An error status throws before any file is written.
                response.EnsureSuccessStatusCode();

                // Read binary data and write directly to local file
                var backupBytes = await response.Content.ReadAsByteArrayAsync();
                // Creates the file, or overwrites an existing one at targetPath.
                await File.WriteAllBytesAsync(targetPath, backupBytes);

                _logger.LogInformation("Remote SQLite backup downloaded successfully. Size: {Size} bytes", backupBytes.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading remote SQLite backup");
                // Every failure, whether from HTTP or the file system, reaches the caller as
                // InvalidOperationException; the message repeats the cause and InnerException
                // holds the original.
                throw new InvalidOperationException($"Remote SQLite backup download failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Throws at the call, not in a returned task, like the other unsupported operations.
        /// </summary>
        public Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
        {
            // This is a server-side operation and not applicable to remote API
            throw new NotSupportedException("Restore operations are not supported for remote data access");
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Only sets the flag and logs. The HttpClient passed to the constructor is not disposed
        /// here, so its lifetime stays with whoever created it.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _logger.LogDebug("Disposing RemoteDataServiceProxy");

                // Once the flag is set, later Dispose calls do nothing.
                _disposed = true;
            }
        }

        #endregion
    }
}
