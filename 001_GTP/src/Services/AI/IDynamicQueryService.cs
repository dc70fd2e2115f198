namespace GTP.Services.AI;

/// <summary>
/// Turns a question into SQL, runs it and phrases the answer.
/// </summary>
public interface IDynamicQueryService
{
    void SetModel(string modelName);
    Task<string> GenerateSqlQueryAsync(string userQuery, ChatContext context);
    Task<QueryResult> ExecuteQueryAsync(string sqlQuery);
    Task<string> GenerateResponseAsync(string originalQuery, string sqlQuery, QueryResult queryResult);
}
