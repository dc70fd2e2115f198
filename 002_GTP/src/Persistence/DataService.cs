/*
 * IDataService over the local SQLite file. One long-lived tracking context holds every loaded
 * entity, so the objects in the collections are the ones EF compares against what it read: an
 * update writes what changed on that object (its participations or class links included) with a
 * WHERE on the LastModified it was read with, and a row another workstation changed in between
 * ends in DbUpdateConcurrencyException; the failed entries are then read again from the file.
 * Automatic change detection is off, so a save writes only the entities the call names. Calls are
 * serialised on one gate; raw SQL, existence checks and documents use their own short-lived
 * connections. Collection changes and EntityTypeChanged run on the synchronization context the
 * service was created on (the UI thread), as bound collections require.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using GTP.Entities;
using GTPPersistence.Repositories;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GTP.Services
{
    /// <summary>
    /// Keeps five observable collections of teachers, classes, weekly offerings, day offerings and
    /// children in step with the database file, and routes almost every entity call through a few
    /// generic cores: GetByIdAsync, GetAllAsync, AddCoreAsync, UpdateCoreAsync and DeleteCoreAsync.
    /// The public per-type members are one-line wrappers over those cores. Each core takes the gate
    /// and calls EnsureLoadedCoreAsync. A first access loads all five types; a type marked stale by
    /// a Clear...Cache call is read again. The core then changes the tracking context and saves.
    /// Collection updates and EntityTypeChanged happen only after the gate is released, so a
    /// handler that calls back into the service finds the gate free. _loaded and _staleTypes decide
    /// when a reload is due, and LoadDataAsync replaces the tracking context outright.
    /// </summary>
    public class DataService : IDataService, IDisposable
    {
        /// <summary>
        /// Options for every context this service creates: the long-lived tracking context and the
        /// short-lived ones for existence checks, documents and the schema upgrade after a restore.
        /// </summary>
        private readonly DbContextOptions<ApplicationDbContext> _options;
        private readonly ILogger<DataService>? _logger;
        /// <summary>
        /// Taken from the first tracking context; raw SQL, backups and the restore's "is this my
        /// own file" check all use this string.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// One holder at a time, and SemaphoreSlim is not reentrant. Code running inside Locked
        /// must never call a member that takes the gate again, or it waits on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Captured once in the constructor. It is null when the service is built on a thread
        /// without a synchronization context, and OnUi then runs its actions directly on the
        /// calling thread.
        /// </summary>
        private readonly SynchronizationContext? _uiContext;
        /// <summary>
        /// Types whose collections are read again at their next access. MarkStale fills it, a full
        /// load empties it, and each successful ReloadTypeCoreAsync removes its own type.
        /// </summary>
        private readonly HashSet<Type> _staleTypes = new();
        /// <summary>
        /// Replaced by every full load; objects obtained from an earlier context are no longer
        /// tracked afterwards.
        /// </summary>
        private ApplicationDbContext _context;
        /// <summary>
        /// False until the first full load has finished. While it is false, any access loads all
        /// five types instead of one.
        /// </summary>
        private bool _loaded;

        public DataService(DbContextOptions<ApplicationDbContext> options, ILogger<DataService>? logger = null)
        {
            _options = options;
            _logger = logger;
            // The context has to exist first, because the connection string is read from its
            // database facade.
            _context = CreateTrackingContext();
            _connectionString = _context.Database.GetConnectionString()!;
            // The service has to be constructed on the UI thread for OnUi to marshal anything at
            // all.
            _uiContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Always invoked through OnUi; Operation is one of "Load", "Add", "Update" or "Delete".
        /// </summary>
        public event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

        /// <summary>
        /// These collection instances live as long as the service. Loads replace only their
        /// contents, so bindings to them stay valid.
        /// </summary>
        public ObservableCollection<Teacher> TeachersCollection { get; } = new();
        public ObservableCollection<SchoolClass> SchoolClassesCollection { get; } = new();
        public ObservableCollection<Student> StudentsCollection { get; } = new();
        public ObservableCollection<Offering> OfferingsCollection { get; } = new();
        public ObservableCollection<AdHocOffering> AdHocOfferingsCollection { get; } = new();

        #region Loading

        /// <summary>
        /// Both entry points do the same full reload.
        /// </summary>
        public Task InitialLoadAsync() => LoadDataAsync();

        public Task LoadFreshDataAsync() => LoadDataAsync();

        /// <summary>
        /// Reads everything again into a new context and refills all five collections, then
        /// raises "Load" for each type.
        /// </summary>
        public async Task LoadDataAsync()
        {
            // The full reload runs under the gate, and the events follow outside it.
            await Locked(LoadAllCoreAsync);
            foreach (var type in new[] { typeof(Teacher), typeof(SchoolClass), typeof(Offering), typeof(AdHocOffering), typeof(Student) })
                Raise(type, "Load");
        }

        /// <summary>
        /// Reads one type again (with its participations or class links) and raises "Load" for it.
        /// </summary>
        public async Task LoadEntityTypeAsync<T>() where T : BaseEntity
        {
            // Before the first full load there is nothing to reload one type against, so
            // everything is read. The event is still raised only for T.
            await Locked(async () =>
            {
                if (!_loaded)
                    await LoadAllCoreAsync();
                else
                    await ReloadTypeCoreAsync(typeof(T));
            });
            Raise(typeof(T), "Load");
        }

        private async Task LoadAllCoreAsync()
        {
            // Disposing the old context also drops any change that was made in memory but never
            // saved.
            _context.Dispose();
            _context = CreateTrackingContext();
            // Every type is read fresh below, so stale marks from before no longer apply.
            _staleTypes.Clear();
            // Order matters: teachers and classes are tracked before offerings, and offerings
            // before children. When a later type is read, its class, teacher or offering
            // references are linked to objects that are already tracked.
            foreach (var type in new[] { typeof(Teacher), typeof(SchoolClass), typeof(Offering), typeof(AdHocOffering), typeof(Student) })
                await ReloadTypeCoreAsync(type);
            // Set only after all five reads succeed. If a read throws, this stays false, and the
            // next access tries the full load again.
            _loaded = true;
            _logger?.LogInformation("Daten geladen: {Students} Kinder, {Teachers} Lehrkräfte, {Classes} Klassen, {Offerings} Angebote, {AdHoc} Tagesangebote",
                StudentsCollection.Count, TeachersCollection.Count, SchoolClassesCollection.Count, OfferingsCollection.Count, AdHocOfferingsCollection.Count);
        }

        /// <summary>
        /// Forgets the tracked rows of the type and reads them again; EF links the new objects to
        /// the tracked rows of the other types (a child's class, a participation's offering).
        /// </summary>
        private async Task ReloadTypeCoreAsync(Type type)
        {
            var ctx = _context;
            if (type == typeof(Teacher))
            {
                // Detaching first makes the query build new objects from the file. Otherwise a
                // tracking query would hand back the already tracked instances with their old
                // values.
                Detach<Teacher>(ctx);
                Refill(TeachersCollection, await ctx.Teachers.OrderBy(t => t.Name).ToListAsync());
            }
            else if (type == typeof(SchoolClass))
            {
                Detach<SchoolClass>(ctx);
                Refill(SchoolClassesCollection, await ctx.SchoolClasses.OrderBy(c => c.Name).ToListAsync());
            }
            else if (type == typeof(Offering))
            {
                // Class links are detached together with their offerings, so the Include reads
                // them back as new objects too.
                Detach<OfferingSchoolClass>(ctx);
                Detach<Offering>(ctx);
                Refill(OfferingsCollection, await ctx.Offerings.Include(o => o.OfferingSchoolClasses)
                    .OrderBy(o => o.Day).ThenBy(o => o.Acronym).ToListAsync());
            }
            else if (type == typeof(AdHocOffering))
            {
                Detach<AdHocOfferingSchoolClass>(ctx);
                Detach<AdHocOffering>(ctx);
                Refill(AdHocOfferingsCollection, await ctx.AdHocOfferings.Include(o => o.AdHocOfferingSchoolClasses)
                    .OrderBy(o => o.Day).ThenBy(o => o.Name).ToListAsync());
            }
            else if (type == typeof(Student))
            {
                // Participations are detached with the children, so each child's Participations
                // list is rebuilt from the file.
                Detach<Participation>(ctx);
                Detach<Student>(ctx);
                Refill(StudentsCollection, await ctx.Students.Include(s => s.Participations)
                    .OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToListAsync());
            }
            else
            {
                // Only the five collection types can be reloaded. LoadEntityTypeAsync with any
                // other BaseEntity throws here; Locked's finally still releases the gate.
                throw new NotSupportedException($"Entity type {type.Name} is not supported");
            }
            // Cleared only after a successful read, so a failed read leaves the type stale for the
            // next attempt.
            _staleTypes.Remove(type);
        }

        /// <summary>
        /// Used at the start of most locked operations. It costs nothing when the type is loaded
        /// and not stale.
        /// </summary>
        private async Task EnsureLoadedCoreAsync(Type type)
        {
            if (!_loaded)
                await LoadAllCoreAsync();
            else if (_staleTypes.Contains(type))
                await ReloadTypeCoreAsync(type);
        }

        /// <summary>
        /// With fresh set, an already loaded type is read again even when it is not stale. Before
        /// the first load, the full load covers it anyway.
        /// </summary>
        private async Task<IEnumerable<T>> GetAllAsync<T>(ObservableCollection<T> collection, bool fresh) where T : BaseEntity
        {
            return await Locked(async () =>
            {
                if (fresh && _loaded)
                    await ReloadTypeCoreAsync(typeof(T));
                else
                    await EnsureLoadedCoreAsync(typeof(T));
                // A copy is returned, so the caller can enumerate it while the live collection
                // changes later.
                return (IEnumerable<T>)collection.ToList();
            });
        }

        private async Task<T?> GetByIdAsync<T>(ObservableCollection<T> collection, int id) where T : BaseEntity
        {
            return await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(T));
                // An Id missing from the collection still goes to FindAsync, which checks the
                // tracked entries and then the file. A row another workstation added since the
                // last load is found there and becomes tracked, but it does not appear in the
                // collection.
                return collection.FirstOrDefault(e => e.Id == id) ?? await _context.Set<T>().FindAsync(id);
            });
        }

        private async Task<bool> ExistsAsync<T>(int id) where T : BaseEntity
        {
            // A separate context sees the file as it is now, leaves the tracked objects untouched
            // and does not wait for the gate.
            using var ctx = new ApplicationDbContext(_options);
            return await ctx.Set<T>().AnyAsync(e => e.Id == id);
        }

        #endregion

        #region Add, update, delete

        private async Task<List<T>> AddCoreAsync<T>(IEnumerable<T> entities, ObservableCollection<T> collection) where T : BaseEntity
        {
            // Enumerated once, so the same objects are added, saved, put into the collection and
            // returned.
            var list = entities.ToList();
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(T));
                // After a successful save, the generated Ids are on these objects. If the save
                // fails, SaveAsync detaches them and rethrows, and the collection step below never
                // runs.
                _context.AddRange(list);
                await SaveAsync();
            });
            // The collection changes only after the rows are stored.
            OnUi(() => list.ForEach(collection.Add));
            Raise(typeof(T), "Add");
            return list;
        }

        private async Task UpdateCoreAsync<T>(IEnumerable<T> entities, ObservableCollection<T> collection) where T : BaseEntity
        {
            var list = entities.ToList();
            var tracked = await Locked(async () =>
            {
                // Track can return a different object than the one passed in: the tracked instance
                // with the values copied onto it. Only that instance goes into the collection.
                var result = list.Select(Track).ToList();
                await SaveAsync();
                return result;
            });
            OnUi(() =>
            {
                foreach (var entity in tracked)
                {
                    // Matching by Id, not by reference. Example: a detached copy of teacher 7 is
                    // passed in. Track copies its values onto the tracked teacher 7, which is
                    // already the collection's object, so ReferenceEquals holds and nothing is
                    // replaced.
                    var index = collection.ToList().FindIndex(e => e.Id == entity.Id);
                    if (index < 0)
                        collection.Add(entity);
                    else if (!ReferenceEquals(collection[index], entity))
                        collection[index] = entity;
                }
            });
            Raise(typeof(T), "Update");
        }

        /// <summary>
        /// Makes the context see the object's changes, its collections (participations, class
        /// links) included. An object the context does not know is copied onto the tracked one
        /// with the same Id, or attached as changed when there is none.
        /// </summary>
        private T Track<T>(T entity) where T : BaseEntity
        {
            // An object this context does not know reports the state Detached.
            var entry = _context.Entry(entity);
            if (entry.State == EntityState.Detached)
            {
                // Calling Update on a second instance with the key of an already tracked one makes
                // EF throw an identity conflict. That is why the values go onto the tracked
                // instance instead.
                var existing = _context.ChangeTracker.Entries<T>().FirstOrDefault(e => e.Entity.Id == entity.Id);
                if (existing == null)
                {
                    // Update marks the object and the graph it reaches. Objects in that graph with
                    // an unset generated key are marked as added.
                    _context.Update(entity);
                    return entity;
                }
                // SetValues copies scalar properties only. The detached copy's collections are not
                // carried over; from here on, the tracked object's own collections are used.
                existing.CurrentValues.SetValues(entity);
                entry = existing;
            }
            // With automatic detection off, this call is what turns edited properties into a
            // Modified state.
            entry.DetectChanges();
            // The entry's own scan does not look inside the items. A participation or class link
            // whose fields were edited needs a scan of its own.
            foreach (var navigation in entry.Collections)
            {
                // A null collection counts as empty.
                foreach (var item in (IEnumerable?)navigation.CurrentValue ?? Array.Empty<object>())
                    _context.Entry(item).DetectChanges();
            }
            return entry.Entity;
        }

        private async Task DeleteCoreAsync<T>(IEnumerable<int> ids, ObservableCollection<T> collection) where T : BaseEntity
        {
            // Kept as a list, because the ids are used both inside the gate and in the UI step
            // afterwards.
            var idList = ids.ToList();
            await Locked(async () =>
            {
                foreach (var id in idList)
                {
                    // Returns the tracked instance or reads the row. An id with no row is skipped
                    // without an error.
                    var entity = await _context.Set<T>().FindAsync(id);
                    if (entity != null)
                        _context.Remove(entity);
                }
                // One save covers all the ids. If it fails, nothing is removed from the
                // collection.
                await SaveAsync();
            });
            OnUi(() =>
            {
                // Copied first, so the collection is not changed while it is being enumerated.
                foreach (var entity in collection.Where(e => idList.Contains(e.Id)).ToList())
                    collection.Remove(entity);
            });
            Raise(typeof(T), "Delete");
        }

        /// <summary>
        /// Saves; when it fails, new entries are dropped and changed or deleted ones are read
        /// again, so the next save does not repeat the failed one.
        /// </summary>
        private async Task SaveAsync()
        {
            try
            {
                // Automatic detection is off, so only states that were set before (by Add, Remove,
                // Update or an explicit DetectChanges) are written.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Speichern fehlgeschlagen - betroffene Einträge werden neu gelesen");
                // Copied, because the loop changes the entries' states.
                foreach (var entry in _context.ChangeTracker.Entries().ToList())
                {
                    try
                    {
                        // Detaching an added entry keeps the next save from inserting it again.
                        if (entry.State == EntityState.Added)
                            entry.State = EntityState.Detached;
                        else if (entry.State is EntityState.Modified or EntityState.Deleted)
                            await entry.ReloadAsync();
                    }
                    catch
                    {
                        // If the reload itself fails, for example because the file cannot be
                        // reached, the entry is simply no longer tracked.
                        entry.State = EntityState.Detached;
                    }
                }
                // The original exception goes on to the caller, so the core's collection update
                // and event after the gate do not run.
                throw;
            }
        }

        #endregion

        #region Teachers

        public Task<Teacher?> GetTeacherByIdAsync(int id) => GetByIdAsync(TeachersCollection, id);
        public Task<IEnumerable<Teacher>> GetAllTeachersAsync() => GetAllAsync(TeachersCollection, false);
        public Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync() => GetAllAsync(TeachersCollection, true);
        /// <summary>
        /// The single-element array gives back the same object, now carrying its generated Id.
        /// </summary>
        public async Task<Teacher> AddTeacherAsync(Teacher teacher) => (await AddCoreAsync(new[] { teacher }, TeachersCollection))[0];
        public async Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers) => await AddCoreAsync(teachers, TeachersCollection);
        public Task UpdateTeacherAsync(Teacher teacher) => UpdateCoreAsync(new[] { teacher }, TeachersCollection);
        public Task UpdateTeachersAsync(IEnumerable<Teacher> teachers) => UpdateCoreAsync(teachers, TeachersCollection);
        public Task DeleteTeacherAsync(int id) => DeleteCoreAsync(new[] { id }, TeachersCollection);
        public Task DeleteTeachersAsync(IEnumerable<int> teacherIds) => DeleteCoreAsync(teacherIds, TeachersCollection);
        public Task<bool> TeacherExistsAsync(int id) => ExistsAsync<Teacher>(id);
        /// <summary>
        /// Only marks the type stale; nothing is read until the next access.
        /// </summary>
        public void ClearTeacherCache() => MarkStale(typeof(Teacher));

        /// <summary>
        /// Takes the teacher off the classes, weekly and day offerings that name them.
        /// </summary>
        public async Task DeleteTeacherRelatedEntitiesAsync(int id)
        {
            await Locked(async () =>
            {
                // On a first call this loads all five types, so the tracked classes and offerings
                // below are present.
                await EnsureLoadedCoreAsync(typeof(Teacher));
                // Only classes tracked in this context are changed. The reference and the key are
                // both cleared, so they agree when the change is detected.
                foreach (var schoolClass in _context.SchoolClasses.Local.Where(c => c.TeacherId == id).ToList())
                {
                    schoolClass.Teacher = null;
                    schoolClass.TeacherId = null;
                    _context.Entry(schoolClass).DetectChanges();
                }
                foreach (var offering in _context.Offerings.Local.Where(o => o.TeacherId == id).ToList())
                {
                    offering.Teacher = null;
                    offering.TeacherId = null;
                    _context.Entry(offering).DetectChanges();
                }
                foreach (var offering in _context.AdHocOfferings.Local.Where(o => o.TeacherId == id).ToList())
                {
                    offering.Teacher = null;
                    offering.TeacherId = null;
                    _context.Entry(offering).DetectChanges();
                }
                await SaveAsync();
            });
            // These events are raised after the gate is released.
            Raise(typeof(SchoolClass), "Update");
            Raise(typeof(Offering), "Update");
        }

        #endregion

        #region Teacher documents

        public async Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId)
        {
            // Documents never touch the tracking context or the gate. Each call has its own
            // context, so document contents are not held by the long-lived context.
            using var ctx = new ApplicationDbContext(_options);
            // The projection leaves the Content column out of the list query; the newest upload
            // comes first.
            return await ctx.TeacherDocuments.Where(d => d.TeacherId == teacherId)
                .OrderByDescending(d => d.UploadedAt)
                .Select(d => new TeacherDocumentInfo { Id = d.Id, Title = d.Title, FileName = d.FileName, FileSize = d.FileSize, UploadedAt = d.UploadedAt })
                .ToListAsync();
        }

        public async Task<byte[]?> GetTeacherDocumentContentAsync(int documentId)
        {
            using var ctx = new ApplicationDbContext(_options);
            // Yields null when no document has this Id.
            return await ctx.TeacherDocuments.Where(d => d.Id == documentId).Select(d => (byte[]?)d.Content).FirstOrDefaultAsync();
        }

        public async Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document)
        {
            using var ctx = new ApplicationDbContext(_options);
            // A size of 0 counts as not set and is taken from the content. Example: 2048 bytes of
            // content with FileSize 0 are stored with 2048. Empty content stays at 0.
            if (document.FileSize == 0 && document.Content != null)
                document.FileSize = document.Content.Length;
            ctx.TeacherDocuments.Add(document);
            // After the save, the generated Id is on the document and goes into the returned info.
            await ctx.SaveChangesAsync();
            return new TeacherDocumentInfo { Id = document.Id, Title = document.Title, FileName = document.FileName, FileSize = document.FileSize, UploadedAt = document.UploadedAt };
        }

        public async Task UpdateTeacherDocumentTitleAsync(int documentId, string title)
        {
            using var ctx = new ApplicationDbContext(_options);
            // Written straight to the file without loading the row. An unknown Id changes nothing
            // and raises no error.
            await ctx.TeacherDocuments.Where(d => d.Id == documentId).ExecuteUpdateAsync(s => s.SetProperty(d => d.Title, title));
        }

        public async Task DeleteTeacherDocumentAsync(int documentId)
        {
            using var ctx = new ApplicationDbContext(_options);
            // Deletes without loading the row; an unknown Id deletes nothing.
            await ctx.TeacherDocuments.Where(d => d.Id == documentId).ExecuteDeleteAsync();
        }

        #endregion

        #region School classes

        public Task<SchoolClass?> GetSchoolClassByIdAsync(int id) => GetByIdAsync(SchoolClassesCollection, id);
        public Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync() => GetAllAsync(SchoolClassesCollection, false);
        public Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync() => GetAllAsync(SchoolClassesCollection, true);
        public async Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass) => (await AddCoreAsync(new[] { schoolClass }, SchoolClassesCollection))[0];
        public async Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses) => await AddCoreAsync(schoolClasses, SchoolClassesCollection);
        public Task UpdateSchoolClassAsync(SchoolClass schoolClass) => UpdateCoreAsync(new[] { schoolClass }, SchoolClassesCollection);
        public Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses) => UpdateCoreAsync(schoolClasses, SchoolClassesCollection);
        public Task DeleteSchoolClassAsync(int id) => DeleteCoreAsync(new[] { id }, SchoolClassesCollection);
        public Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds) => DeleteCoreAsync(schoolClassIds, SchoolClassesCollection);
        public Task<bool> SchoolClassExistsAsync(int id) => ExistsAsync<SchoolClass>(id);
        public void ClearSchoolClassCache() => MarkStale(typeof(SchoolClass));

        /// <summary>
        /// Takes the children out of the class and the class off the weekly and day offerings.
        /// </summary>
        public async Task DeleteSchoolClassRelatedEntitiesAsync(int id)
        {
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(SchoolClass));
                // Only children tracked in this context are changed. The reference and the key are
                // both cleared, so they agree.
                foreach (var student in _context.Students.Local.Where(s => s.SchoolClassId == id).ToList())
                {
                    student.SchoolClass = null;
                    student.SchoolClassId = null;
                    _context.Entry(student).DetectChanges();
                }
                // The links are listed first, so the local view is not changed while it is being
                // enumerated.
                _context.RemoveRange(_context.OfferingSchoolClasses.Local.Where(l => l.SchoolClassId == id).ToList());
                _context.RemoveRange(_context.AdHocOfferingSchoolClasses.Local.Where(l => l.SchoolClassId == id).ToList());
                await SaveAsync();
            });
            Raise(typeof(Student), "Update");
            Raise(typeof(Offering), "Update");
        }

        #endregion

        #region Students and participations

        public Task<Student?> GetStudentByIdAsync(int id) => GetByIdAsync(StudentsCollection, id);
        public Task<IEnumerable<Student>> GetAllStudentsAsync() => GetAllAsync(StudentsCollection, false);
        public Task<IEnumerable<Student>> GetAllStudentsFreshAsync() => GetAllAsync(StudentsCollection, true);
        public async Task<Student> AddStudentAsync(Student student) => (await AddCoreAsync(new[] { student }, StudentsCollection))[0];
        public async Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students) => await AddCoreAsync(students, StudentsCollection);
        public Task UpdateStudentAsync(Student student) => UpdateCoreAsync(new[] { student }, StudentsCollection);
        public Task UpdateStudentsAsync(IEnumerable<Student> students) => UpdateCoreAsync(students, StudentsCollection);
        public Task UpdateStudentOnlineRegistrationFieldsAsync(IEnumerable<Student> students) => UpdateCoreAsync(students, StudentsCollection);
        public Task DeleteStudentAsync(int id) => DeleteCoreAsync(new[] { id }, StudentsCollection);
        public Task DeleteStudentsAsync(IEnumerable<int> studentIds) => DeleteCoreAsync(studentIds, StudentsCollection);
        public Task<bool> StudentExistsAsync(int id) => ExistsAsync<Student>(id);
        public void ClearStudentCache() => MarkStale(typeof(Student));

        /// <summary>
        /// Removes the child's participations, attendance entries and course records.
        /// </summary>
        public async Task DeleteStudentRelatedEntitiesAsync(int id)
        {
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                var student = _context.Students.Local.FirstOrDefault(s => s.Id == id);
                // Emptying the list and detecting changes on the child records the removal in the
                // context before the save.
                student?.Participations.Clear();
                if (student != null)
                    _context.Entry(student).DetectChanges();
                await SaveAsync();
            });
            // Runs on its own connection after the gate is released. It also removes rows that
            // were never loaded, and rows of tables the context does not map. All three statements
            // share the one @p0 value; Participations names the child in Student_Id.
            await ExecuteCommandAsync("DELETE FROM Participations WHERE Student_Id = @p0; DELETE FROM AttendanceEntries WHERE StudentId = @p0; DELETE FROM CourseRecords WHERE StudentId = @p0", id);
            Raise(typeof(Student), "Update");
        }

        public async Task<IEnumerable<Participation>> GetAllParticipationsAsync()
            => await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                // Read from the file with each participation's offering. Rows that are already
                // tracked come back as the tracked instances.
                return (IEnumerable<Participation>)await _context.Participations.Include(p => p.Offering).ToListAsync();
            });

        public async Task<IEnumerable<Participation>> GetParticipationsByStudentIdAsync(int studentId)
            => await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                return (IEnumerable<Participation>)await _context.Participations.Include(p => p.Offering)
                    .Where(p => p.StudentId == studentId).ToListAsync();
            });

        /// <summary>
        /// Stores the participation; a loaded child gets it in its Participations list.
        /// </summary>
        public async Task AddParticipationAsync(Participation participation)
        {
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                // Stored through the tracking context. Listeners learn of it only through the
                // Student "Update" event.
                _context.Participations.Add(participation);
                await SaveAsync();
            });
            Raise(typeof(Student), "Update");
        }

        public async Task DeleteParticipationsAsync(IEnumerable<int> participationIds)
        {
            var ids = participationIds.ToList();
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                // Only tracked participations are taken out of the children's lists here.
                foreach (var participation in _context.Participations.Local.Where(p => ids.Contains(p.Id)).ToList())
                {
                    // Keeps the child's list in memory in line with the rows being deleted.
                    participation.Student?.Participations.Remove(participation);
                    _context.Remove(participation);
                }
                // If this save fails, the exception skips the direct delete below.
                await SaveAsync();
                // Removes rows with these ids that were not tracked. Ids deleted by the save above
                // match nothing.
                await _context.Participations.Where(p => ids.Contains(p.Id)).ExecuteDeleteAsync();
            });
            Raise(typeof(Student), "Update");
        }

        /// <summary>
        /// School year change: every child loses all its offerings.
        /// </summary>
        public async Task ClearAllParticipationsAsync()
        {
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                // Deletes every row straight in the file, past the tracker.
                await _context.Participations.ExecuteDeleteAsync();
                // The deleted rows are detached, so a later save does not try to update or delete
                // rows that are gone.
                Detach<Participation>(_context);
                // The children's lists are emptied only in memory; the rows are already deleted.
                foreach (var student in _context.Students.Local)
                    student.Participations.Clear();
            });
            Raise(typeof(Student), "Update");
        }

        /// <summary>
        /// School year change with class change: every child moves up one grade within its class
        /// letter ("1a" -> "2a", "3b" -> "4b"), where that class exists; children whose next class
        /// does not exist stay where they are. The moves are decided before any is made, so no
        /// child moves twice.
        /// </summary>
        public async Task PerformClassChangeAsync()
        {
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Student));
                // Keyed by trimmed name, ignoring case; when names repeat, the first class wins.
                var classesByName = _context.SchoolClasses.Local
                    .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                    .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                var moves = new List<(Student Student, SchoolClass Target)>();
                foreach (var student in _context.Students.Local)
                {
                    // A child without a class matches against "" and stays. The leading digits are
                    // split from the rest: "3b" looks up "4b", and "10 a" looks up "11 a". A digit
                    // run too long for int makes int.Parse throw before any move is made.
                    var match = Regex.Match(student.SchoolClass?.Name?.Trim() ?? "", @"^(\d+)(.*)$");
                    if (match.Success && classesByName.TryGetValue($"{int.Parse(match.Groups[1].Value) + 1}{match.Groups[2].Value}", out var target))
                        moves.Add((student, target));
                }

                foreach (var (student, target) in moves)
                {
                    student.SchoolClass = target;
                    student.SchoolClassId = target.Id;
                    // Each move has to be detected by hand, because automatic detection is off.
                    _context.Entry(student).DetectChanges();
                }
                // One save for all moves. If it fails, SaveAsync reads the children back from the
                // file.
                await SaveAsync();
                _logger?.LogInformation("Klassenwechsel: {Count} Kinder in die nächste Klassenstufe versetzt", moves.Count);
            });
            Raise(typeof(Student), "Update");
        }

        #endregion

        #region Offerings

        public Task<Offering?> GetOfferingByIdAsync(int id) => GetByIdAsync(OfferingsCollection, id);
        public Task<IEnumerable<Offering>> GetAllOfferingsAsync() => GetAllAsync(OfferingsCollection, false);
        public Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync() => GetAllAsync(OfferingsCollection, true);
        public async Task<Offering> AddOfferingAsync(Offering offering) => (await AddCoreAsync(new[] { offering }, OfferingsCollection))[0];
        public async Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings) => await AddCoreAsync(offerings, OfferingsCollection);
        public Task UpdateOfferingAsync(Offering offering) => UpdateCoreAsync(new[] { offering }, OfferingsCollection);
        public Task UpdateOfferingsAsync(IEnumerable<Offering> offerings) => UpdateCoreAsync(offerings, OfferingsCollection);
        public Task<bool> OfferingExistsAsync(int id) => ExistsAsync<Offering>(id);
        public void ClearOfferingCache()
        {
            // Day offerings are marked stale too, so both offering collections are read again.
            MarkStale(typeof(Offering));
            MarkStale(typeof(AdHocOffering));
        }

        /// <summary>
        /// Deleting an offering also takes it out of the children's participations in memory.
        /// </summary>
        public Task DeleteOfferingAsync(int id) => DeleteOfferingsAsync(new[] { id });

        public async Task DeleteOfferingsAsync(IEnumerable<int> offeringIds)
        {
            var ids = offeringIds.ToList();
            // The rows and collection entries are removed first. The children's lists are trimmed
            // afterwards on the UI context.
            await DeleteCoreAsync(ids, OfferingsCollection);
            OnUi(() =>
            {
                foreach (var student in StudentsCollection)
                    student.Participations.RemoveAll(p => ids.Contains(p.OfferingId));
            });
        }

        /// <summary>
        /// Removes the offering's participations, class links and course records.
        /// </summary>
        public async Task DeleteOfferingRelatedEntitiesAsync(int id)
        {
            await Locked(async () =>
            {
                await EnsureLoadedCoreAsync(typeof(Offering));
                // Only tracked participations are removed here; the SQL below catches the rest.
                foreach (var participation in _context.Participations.Local.Where(p => p.OfferingId == id).ToList())
                {
                    participation.Student?.Participations.Remove(participation);
                    _context.Remove(participation);
                }
                _context.RemoveRange(_context.OfferingSchoolClasses.Local.Where(l => l.OfferingId == id).ToList());
                await SaveAsync();
            });
            // Runs after the gate is released, on its own connection. It also covers rows that
            // were never loaded and the CourseRecords table, all with the one @p0 value.
            await ExecuteCommandAsync("DELETE FROM Participations WHERE OfferingId = @p0; DELETE FROM OfferingSchoolClasses WHERE OfferingId = @p0; DELETE FROM CourseRecords WHERE OfferingId = @p0", id);
            Raise(typeof(Student), "Update");
            Raise(typeof(Offering), "Update");
        }

        #endregion

        #region Day offerings

        public Task<AdHocOffering?> GetAdHocOfferingByIdAsync(int id) => GetByIdAsync(AdHocOfferingsCollection, id);
        public Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync() => GetAllAsync(AdHocOfferingsCollection, false);
        public Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync() => GetAllAsync(AdHocOfferingsCollection, true);
        public async Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering) => (await AddCoreAsync(new[] { adHocOffering }, AdHocOfferingsCollection))[0];
        public Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering) => UpdateCoreAsync(new[] { adHocOffering }, AdHocOfferingsCollection);
        public Task DeleteAdHocOfferingAsync(int id) => DeleteCoreAsync(new[] { id }, AdHocOfferingsCollection);
        public Task<bool> AdHocOfferingExistsAsync(int id) => ExistsAsync<AdHocOffering>(id);

        #endregion

        #region Raw SQL and database file

        /// <summary>
        /// Runs a query; @p0, @p1 ... take the values of parameters in order. SQL errors are
        /// thrown, as the callers report them.
        /// </summary>
        public async Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters)
        {
            // Each query gets a connection with foreign keys switched on; the connection, command
            // and reader are disposed when the method returns.
            using var connection = await OpenConnectionAsync();
            using var command = CreateCommand(connection, sqlQuery, parameters);
            using var reader = await command.ExecuteReaderAsync();
            var result = new QueryResult();
            // The column names are filled even when the query returns no rows.
            for (int i = 0; i < reader.FieldCount; i++)
                result.ColumnNames.Add(reader.GetName(i));
            while (await reader.ReadAsync())
            {
                var row = new List<object?>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                    row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i));
                result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Runs one or more statements (a script may hold many); returns the rows changed.
        /// </summary>
        public async Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters)
        {
            using var connection = await OpenConnectionAsync();
            using var command = CreateCommand(connection, sqlCommand, parameters);
            return await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A single command inside a transaction; [0] is its change count.
        /// </summary>
        public async Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters)
            => (await RunInTransactionAsync(new[] { (sqlCommand, parameters) }))[0];

        /// <summary>
        /// The commands carry no parameters.
        /// </summary>
        public Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands)
            => RunInTransactionAsync(sqlCommands.Select(sql => (sql, Array.Empty<object>())));

        private async Task<int[]> RunInTransactionAsync(IEnumerable<(string Sql, object[] Parameters)> commands)
        {
            using var connection = await OpenConnectionAsync();
            // If any command throws, Commit is not reached, and disposing the open transaction
            // rolls back every command run before it.
            using var transaction = connection.BeginTransaction();
            var results = new List<int>();
            foreach (var (sql, parameters) in commands)
            {
                using var command = CreateCommand(connection, sql, parameters);
                command.Transaction = transaction;
                // The counts are kept in command order.
                results.Add(await command.ExecuteNonQueryAsync());
            }
            transaction.Commit();
            return results.ToArray();
        }

        public async Task<List<string>> GetDatabaseTablesAsync()
        {
            // Leaves out SQLite's own tables.
            var result = await ExecuteQueryAsync("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name");
            return Enumerable.Range(0, result.RowCount).Select(i => result.GetValue<string>(i, "name")).ToList();
        }

        public Task ExecuteWalCheckpointAsync() => ExecuteQueryAsync("PRAGMA wal_checkpoint(TRUNCATE)");

        public Task ExecuteVacuumIntoAsync(string targetPath) => ExecuteCommandAsync("VACUUM INTO @p0", targetPath);

        /// <summary>
        /// Copies the open database page by page (SQLite backup), consistent even while others
        /// write; an existing file at the target is replaced.
        /// </summary>
        public async Task CreateSqliteBackupAsync(string targetPath)
        {
            using var source = await OpenConnectionAsync();
            // Without pooling, the target file is released as soon as the connection is disposed.
            using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = targetPath, Pooling = false }.ToString());
            target.Open();
            source.BackupDatabase(target);
        }

        /// <summary>
        /// Copies the backup into the database file in place, brings its schema up to date and,
        /// when it is this service's database, reads all data again.
        /// </summary>
        public async Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
        {
            // A missing backup is reported as FileNotFoundException, not as an SQLite open error.
            if (!File.Exists(backupPath))
                throw new FileNotFoundException("Backup file not found", backupPath);

            // Full paths are compared ignoring case, so a relative and an absolute path to the
            // service's own file both count as its own.
            var isOwnDatabase = string.Equals(Path.GetFullPath(targetDbPath),
                Path.GetFullPath(new SqliteConnectionStringBuilder(_connectionString).DataSource), StringComparison.OrdinalIgnoreCase);
            // The backup is opened read-only and unpooled.
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backupPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            using (var target = isOwnDatabase ? new SqliteConnection(_connectionString)
                : new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = targetDbPath, Pooling = false }.ToString()))
            {
                source.Open();
                target.Open();
                // The target's content is replaced. The tracking context still holds the old
                // objects until the reload below.
                source.BackupDatabase(target);
            }

            if (isOwnDatabase)
            {
                // The restored file may have an older schema, so it is upgraded before anything
                // reads it through the model.
                using (var ctx = new ApplicationDbContext(_options))
                    await new SchemaUpgradeService(ctx).EnsureSchemaUpToDateAsync();
                // The full reload replaces the tracking context. A restore into another file
                // reloads nothing.
                await LoadDataAsync();
            }
        }

        private async Task<SqliteConnection> OpenConnectionAsync()
        {
            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            using var pragma = connection.CreateCommand();
            // SQLite keeps this setting per connection and starts with it off, so every raw SQL
            // connection enables it for its constraints and cascades to apply. The caller disposes
            // the connection.
            pragma.CommandText = "PRAGMA foreign_keys = ON";
            await pragma.ExecuteNonQueryAsync();
            return connection;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object[]? parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // A null parameter array binds nothing.
            for (int i = 0; i < (parameters?.Length ?? 0); i++)
            {
                var value = parameters![i];
                // The parameters are named @p0, @p1 and so on in order; null is bound as DBNull
                // and an enum as its Int64 value. Example: ExecuteCommandAsync(sql, 5, null) binds
                // @p0 = 5 and @p1 = NULL.
                command.Parameters.AddWithValue($"@p{i}", value switch
                {
                    null => DBNull.Value,
                    Enum e => Convert.ToInt64(e),
                    _ => value
                });
            }
            return command;
        }

        #endregion

        #region Helpers

        private ApplicationDbContext CreateTrackingContext()
        {
            var context = new ApplicationDbContext(_options);
            // With this off, every change has to reach the context through Add, Remove, Update or
            // Entry.DetectChanges before SaveAsync writes it.
            context.ChangeTracker.AutoDetectChangesEnabled = false;
            return context;
        }

        private async Task Locked(Func<Task> work)
        {
            // Callers queue here in turn; a call blocks until the current holder has finished.
            await _gate.WaitAsync();
            try
            {
                await work();
            }
            finally
            {
                // Released in finally, so an exception inside the work still frees the gate.
                _gate.Release();
            }
        }

        private async Task<T> Locked<T>(Func<Task<T>> work)
        {
            // Same gate as the untyped overload; the work's result is passed on.
            await _gate.WaitAsync();
            try
            {
                return await work();
            }
            finally
            {
                _gate.Release();
            }
        }

        private void MarkStale(Type type)
        {
            // Adding a type twice has no further effect; the next EnsureLoadedCoreAsync for the
            // type reads it again.
            _staleTypes.Add(type);
        }

        private static void Detach<T>(ApplicationDbContext context) where T : class
        {
            // Copied first, because the loop changes the tracker's entries.
            foreach (var entry in context.ChangeTracker.Entries<T>().ToList())
                entry.State = EntityState.Detached;
        }

        private void Refill<T>(ObservableCollection<T> collection, List<T> items)
        {
            OnUi(() =>
            {
                // Bound views see one reset followed by one add per item.
                collection.Clear();
                items.ForEach(collection.Add);
            });
        }

        private void Raise(Type entityType, string operation)
        {
            // The null check runs inside the marshalled action, on the UI context.
            OnUi(() => EntityTypeChanged?.Invoke(this, new EntityTypeChangedEventArgs { EntityType = entityType, Operation = operation }));
        }

        /// <summary>
        /// Bound collections may only change on the thread that owns the views.
        /// </summary>
        private void OnUi(Action action)
        {
            // Send blocks the calling thread until the action has run, so the collection is
            // already updated when the caller continues.
            if (_uiContext == null)
                action();
            else
                _uiContext.Send(_ => action(), null);
        }

        public void Dispose()
        {
            // Only the tracking context and the gate live longer than one call; every other
            // context and connection is disposed where it is made.
            _context.Dispose();
            _gate.Dispose();
        }

        #endregion
    }
}
