/*
 * Gives callers a sorted read of the in-memory student collection plus single-student lookup, save
 * and delete, each delegated to the data service proxy. Save and delete turn a concurrency
 * conflict into a new InvalidOperationException carrying a German message and log it as a warning,
 * whether the conflict was raised directly or wrapped in an InvalidOperationException. Any other
 * failure is logged as an error and rethrown unchanged.
 */
using GTP.Entities;
using Microsoft.Extensions.Logging;
using GTP.UI.Services.Proxy;

namespace GTP.Services
{
    public class StudentDataService : IStudentDataService
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<StudentDataService> _logger;

        public StudentDataService(IDataServiceProxy unitOfWork, ILogger<StudentDataService> logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
        }

        /// <summary>
        /// Runs synchronously over the collection already in memory and returns a materialized
        /// list, ordered by class name and then by last name; students without a class come first,
        /// since null sorts lowest. Example: Schmidt and Bauer in 1a and Meier without a class come
        /// out as Meier, Bauer, Schmidt.
        /// </summary>
        public Task<IEnumerable<Student>> GetAllStudentsAsync()
        {
            // Students are already loaded with full navigation properties (Participations.Offering)
            // by LoadAllEntitiesAsync, so we can sort from the fully loaded collection
            return Task.FromResult<IEnumerable<Student>>(_dataServiceProxy.StudentsCollection
                .OrderBy(s => s.SchoolClass?.Name)
                .ThenBy(s => s.LastName)
                .ToList());
        }

        public async Task<Student?> GetStudentByIdAsync(int id)
        {
            return await _dataServiceProxy.GetStudentByIdAsync(id);
        }

        /// <summary>
        /// Always goes through UpdateStudentAsync, unlike the paste path, which adds students whose
        /// Id is 0.
        /// </summary>
        public async Task SaveStudentAsync(Student student)
        {
            try
            {
                await _dataServiceProxy.UpdateStudentAsync(student);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                _logger.LogWarning(ex, "Direct concurrency conflict while saving student {StudentId} in StudentDataService", student.Id);
                throw new InvalidOperationException("Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                _logger.LogWarning(ex, "Concurrency conflict while saving student {StudentId} in StudentDataService", student.Id);
                throw new InvalidOperationException("Das Kind wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
            }
            catch (System.Exception ex)
            {
                // An exception thrown from one of the catches above is not caught by this sibling
                // catch, so translated conflicts are not logged a second time as errors.
                _logger.LogError(ex, "Error saving student in StudentDataService");
                throw;
            }
        }

        public async Task DeleteStudentAsync(int studentId)
        {
            try
            {
                await _dataServiceProxy.DeleteStudentAsync(studentId);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                _logger.LogWarning(ex, "Direct concurrency conflict while deleting student {StudentId} in StudentDataService", studentId);
                throw new InvalidOperationException("Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                _logger.LogWarning(ex, "Concurrency conflict while deleting student {StudentId} in StudentDataService", studentId);
                throw new InvalidOperationException("Das Kind wurde von einem anderen Benutzer geändert und kann nicht gelöscht werden. Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error deleting student in StudentDataService");
                throw;
            }
        }
    }
}
