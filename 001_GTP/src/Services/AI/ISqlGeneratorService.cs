namespace GTP.Services.AI;

/// <summary>
/// Lets a local model write SQL for a question and phrase the result.
/// </summary>
public interface ISqlGeneratorService
{
    void SetModel(string modelName);
    Task<bool> IsAvailableAsync();
    Task<string?> GenerateSqlAsync(string userQuery, ChatContext context);
    Task<string?> GenerateResponseAsync(string originalQuery, string sqlQuery, QueryResult queryResult);
}
