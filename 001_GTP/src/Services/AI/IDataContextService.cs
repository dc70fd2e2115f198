namespace GTP.Services.AI;

/// <summary>
/// Describes the planning data as text for the chat assistant.
/// </summary>
public interface IDataContextService
{
    Task<string> GetContextualDataAsync(ChatContext context);
    Task<string> GetDatabaseSummaryAsync();
    Task<string> GetStudentDetailsAsync(int studentId);
    Task<string> GetOfferingDetailsAsync(int offeringId);
    Task<string> GetClassDetailsAsync(int classId);
    Task<string> GetTeacherDetailsAsync(int teacherId);
}
