using System.Threading.Tasks;
using GTP.Entities;
using Microsoft.Extensions.Logging;
using GTP.UI.Services.Proxy;

namespace GTP.Services
{
    /// <summary>
    /// Runs the school year change: backup, clearing of all enrolments, an optional class change
    /// and a reload of the shared collections.
    /// </summary>
    public class StudentClassChangeService : IStudentClassChangeService
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly IBackupService _backupService;
        private readonly ILogger<StudentClassChangeService> _logger;

        public StudentClassChangeService(IDataServiceProxy unitOfWork, IBackupService backupService,
            ILogger<StudentClassChangeService> logger)
        {
            _dataServiceProxy = unitOfWork;
            _backupService = backupService;
            _logger = logger;
        }

        /// <summary>
        /// The steps run in this order so the backup holds the state from before any participation
        /// is removed. If the backup throws, nothing has been changed yet. The helpers already turn
        /// concurrency conflicts into InvalidOperationException with the conflict as inner
        /// exception. The second catch picks these up and rewraps them with the school-year
        /// message. A conflict that escapes unwrapped is handled by the first catch.
        /// </summary>
        public async Task PerformSchoolYearChangeAsync(bool performClassChange)
        {
            try
            {
                await _backupService.CreateBackupAsync("Schuljahreswechsel");

                // Remove all participations - all students will have "–" (no offerings) after school year change
                await ClearAllOfferingsAsync();

                // Perform class change only if requested
                if (performClassChange)
                {
                    await PerformClassChange();
                }

                // Notify all ViewModels that data has been updated due to school year change
                await NotifyDataChangedAfterSchoolYearChangeAsync();
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                _logger.LogError(ex, "Concurrency conflict during school year change");
                throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich Änderungen vorgenommen. Bitte versuchen Sie den Schuljahreswechsel erneut.", ex);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                _logger.LogError(ex, "Concurrency conflict during school year change");
                throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich Änderungen vorgenommen. Bitte versuchen Sie den Schuljahreswechsel erneut.", ex);
            }
        }

        /// <summary>
        /// This method is public, so it can also clear enrolments outside a school year change.
        /// Only concurrency conflicts are translated; any other error passes through unchanged.
        /// </summary>
        public async Task ClearAllOfferingsAsync()
        {
            try
            {
                await _dataServiceProxy.ClearAllParticipationsAsync();
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                _logger.LogError(ex, "Concurrency conflict while clearing all offerings");
                throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich Änderungen an den Angeboten vorgenommen. Bitte versuchen Sie es erneut.", ex);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                _logger.LogError(ex, "Concurrency conflict while clearing all offerings");
                throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich Änderungen an den Angeboten vorgenommen. Bitte versuchen Sie es erneut.", ex);
            }
        }

        private async Task PerformClassChange()
        {
            try
            {
                await _dataServiceProxy.PerformClassChangeAsync();
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                _logger.LogError(ex, "Concurrency conflict during class change");
                throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich Änderungen an den Klassen oder Kindern vorgenommen. Bitte versuchen Sie den Klassenwechsel erneut.", ex);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                _logger.LogError(ex, "Concurrency conflict during class change");
                throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich Änderungen an den Klassen oder Kindern vorgenommen. Bitte versuchen Sie den Klassenwechsel erneut.", ex);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error in PerformClassChange");
                throw;
            }
        }

        /// <summary>
        /// Notifies all ViewModels that data has been updated due to school year change operations.
        /// This ensures ViewModels that were not directly involved in the operation still receive
        /// updated data and can refresh their UI accordingly.
        /// </summary>
        private async Task NotifyDataChangedAfterSchoolYearChangeAsync()
        {
            try
            {
                _logger.LogInformation("Notifying ViewModels about data changes after school year change");

                // Notify all critical ViewModels by reloading their data and firing events (like in ShowAllViewModel)
                // This ensures they all get the complete dataset

                // Student ViewModel - students were moved during class change
                await _dataServiceProxy.LoadEntityTypeAsync<Entities.Student>();
                _logger.LogDebug("Student entities reloaded and events fired");

                // School Class ViewModel - classes were modified/deleted during class change
                await _dataServiceProxy.LoadEntityTypeAsync<Entities.SchoolClass>();
                _logger.LogDebug("SchoolClass entities reloaded and events fired");

                // Offering ViewModel - offerings may not be directly affected by class change, but reload anyway for consistency
                await _dataServiceProxy.LoadEntityTypeAsync<Entities.Offering>();
                _logger.LogDebug("Offering entities reloaded and events fired");

                _logger.LogInformation("All ViewModels notified about school year change data updates");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error notifying ViewModels about data changes after school year change");
                throw;
            }
        }
    }
}
