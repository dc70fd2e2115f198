/*
 * The program's access to its planning data. The five collections hold the loaded teachers,
 * classes, children, weekly offerings and day offerings with their relations (child ->
 * participations -> offering -> teacher, child -> class, offering -> classes); every view binds
 * them. The add, update and delete methods write to the database and keep the collections in step,
 * then raise EntityTypeChanged. Raw SQL runs with @p0, @p1 ... bound from the parameter array.
 */
using System.Collections.ObjectModel;
using GTP.Entities;
using GTPPersistence.Repositories;

namespace GTP.Services
{
    public interface IDataService
    {
        /// <summary>
        /// Listeners receive the entity Type and an Operation string. The documented values are
        /// Add, Update, Delete, ClearAll and Load, the last meaning a type's collection was read
        /// again, so a handler comparing Operation must use those exact texts.
        /// </summary>
        event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

        /// <summary>
        /// ObservableCollection raises CollectionChanged on adds, removals and resets, so bound
        /// views follow those. An edit to a property of an entity already in the collection reaches
        /// a view only through that entity's own change notification.
        /// </summary>
        ObservableCollection<Teacher> TeachersCollection { get; }
        ObservableCollection<SchoolClass> SchoolClassesCollection { get; }
        ObservableCollection<Student> StudentsCollection { get; }
        ObservableCollection<Offering> OfferingsCollection { get; }
        ObservableCollection<AdHocOffering> AdHocOfferingsCollection { get; }

        Task InitialLoadAsync();
        Task LoadDataAsync();
        Task LoadFreshDataAsync();
        Task LoadEntityTypeAsync<T>() where T : BaseEntity;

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

        /// <summary>
        /// Listing returns TeacherDocumentInfo records, while the file bytes come separately, one
        /// document at a time, from GetTeacherDocumentContentAsync, whose result is nullable, so
        /// callers must handle null. AddTeacherDocumentAsync takes a full TeacherDocument but
        /// answers with the info type.
        /// </summary>
        Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId);
        Task<byte[]?> GetTeacherDocumentContentAsync(int documentId);
        Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document);
        Task UpdateTeacherDocumentTitleAsync(int documentId, string title);
        Task DeleteTeacherDocumentAsync(int documentId);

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

        Task<Student?> GetStudentByIdAsync(int id);
        Task<IEnumerable<Student>> GetAllStudentsAsync();
        Task<IEnumerable<Student>> GetAllStudentsFreshAsync();
        Task<Student> AddStudentAsync(Student student);
        Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students);
        Task UpdateStudentAsync(Student student);
        Task UpdateStudentsAsync(IEnumerable<Student> students);
        Task UpdateStudentOnlineRegistrationFieldsAsync(IEnumerable<Student> students);
        Task DeleteStudentAsync(int id);
        Task DeleteStudentsAsync(IEnumerable<int> studentIds);
        Task<bool> StudentExistsAsync(int id);
        Task DeleteStudentRelatedEntitiesAsync(int id);
        void ClearStudentCache();

        /// <summary>
        /// Participations have no collection of their own among the five; they are read through
        /// these methods and, in the loaded data, reached from each child.
        /// </summary>
        Task<IEnumerable<Participation>> GetAllParticipationsAsync();
        Task<IEnumerable<Participation>> GetParticipationsByStudentIdAsync(int studentId);
        Task AddParticipationAsync(Participation participation);
        Task DeleteParticipationsAsync(IEnumerable<int> participationIds);
        Task ClearAllParticipationsAsync();
        Task PerformClassChangeAsync();

        Task<Offering?> GetOfferingByIdAsync(int id);
        Task<IEnumerable<Offering>> GetAllOfferingsAsync();
        Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync();
        Task<Offering> AddOfferingAsync(Offering offering);
        Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings);
        Task UpdateOfferingAsync(Offering offering);
        Task UpdateOfferingsAsync(IEnumerable<Offering> offerings);
        Task DeleteOfferingAsync(int id);
        Task DeleteOfferingsAsync(IEnumerable<int> offeringIds);
        Task<bool> OfferingExistsAsync(int id);
        Task DeleteOfferingRelatedEntitiesAsync(int id);
        void ClearOfferingCache();

        Task<AdHocOffering?> GetAdHocOfferingByIdAsync(int id);
        Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync();
        Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync();
        Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering);
        Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering);
        Task DeleteAdHocOfferingAsync(int id);
        Task<bool> AdHocOfferingExistsAsync(int id);

        /// <summary>
        /// The QueryResult carries IsSuccess and ErrorMessage alongside the rows, and its cells are
        /// read by column name through GetValue. SQLite returns whole numbers as long, so
        /// GetValue&lt;int&gt; converts them, and a NULL cell yields the given default.
        /// </summary>
        Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters);
        Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters);
        Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters);
        Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands);
        Task<List<string>> GetDatabaseTablesAsync();
        /// <summary>
        /// A WAL checkpoint copies the pages held in SQLite's write-ahead log file into the main
        /// database file, so a plain copy of that file taken afterwards includes those changes.
        /// </summary>
        Task ExecuteWalCheckpointAsync();
        /// <summary>
        /// VACUUM INTO is SQLite's statement that writes a compacted copy of the open database to a
        /// new file at targetPath.
        /// </summary>
        Task ExecuteVacuumIntoAsync(string targetPath);
        Task CreateSqliteBackupAsync(string targetPath);
        Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath);
    }
}
