/*
 * Stands in for the remote data service of cloud mode (/api/dataservice/..., HTTP Basic auth), as
 * RemoteDataServiceProxy calls it. The data lives in one SQLite file in the program's own schema:
 * the routes hand on to the program's data layer (GTP.Core: AddGanztagsplanerPersistence and
 * IDataService over that file), so the raw query and command requests the program sends (Students,
 * AttendanceEntries, CourseRecords ...) run against the same tables the entity routes fill, and the
 * backup download is a database the program can open. Entities go out as camelCase JSON with
 * repeated references cut (IgnoreCycles); the lists are read again from the file on every request,
 * so a change made by raw SQL is seen at once. Any Basic user and password is let in; a request
 * without Basic credentials gets 401.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GTP.Entities;
using GTP.Services;
using GTPPersistence.Extensions;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.Stubs.Server;

public static class DataService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { ReferenceHandler = ReferenceHandler.IgnoreCycles };

    public static async Task MapAsync(WebApplication app, string databasePath)
    {
        // Opened as the program opens its file at start: SQLite settings, schema, row stamps.
        var services = new ServiceCollection().AddLogging().AddGanztagsplanerPersistence(databasePath).AddDataService();
        var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().ApplySqliteOptimizationsAsync();
            await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
        }
        await provider.EnsureOptimisticLockingAsync();
        // Resolved on a pool thread, so the service keeps no caller's synchronization context.
        var data = await Task.Run(() => provider.GetRequiredService<IDataService>());

        var api = app.MapGroup("/api/dataservice");
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                ? await next(context)
                : Results.Json(new { error = "Basic-Anmeldung erforderlich" }, statusCode: 401));

        api.MapPost("load-data", async () => { await data.LoadDataAsync(); return Results.Json(new { success = true }); });
        api.MapPost("load-fresh-data", async () => { await data.LoadFreshDataAsync(); return Results.Json(new { success = true }); });
        api.MapGet("health", () => Results.Json(new { status = "healthy", server = "GTP stand-in", timestamp = DateTime.UtcNow.ToString("o") }));

        // Entities
        MapEntity(api, "teachers", data.GetAllTeachersFreshAsync, data.AddTeacherAsync, data.UpdateTeacherAsync, data.DeleteTeachersAsync);
        MapEntity(api, "schoolclasses", data.GetAllSchoolClassesFreshAsync, data.AddSchoolClassAsync, data.UpdateSchoolClassAsync, data.DeleteSchoolClassesAsync);
        MapEntity(api, "students", data.GetAllStudentsFreshAsync, data.AddStudentAsync, data.UpdateStudentAsync, data.DeleteStudentsAsync);
        MapEntity(api, "offerings", data.GetAllOfferingsFreshAsync, data.AddOfferingAsync, data.UpdateOfferingAsync, data.DeleteOfferingsAsync);
        MapEntity(api, "adhocofferings", data.GetAllAdHocOfferingsFreshAsync, data.AddAdHocOfferingAsync, data.UpdateAdHocOfferingAsync,
            async ids => { foreach (var id in ids) await data.DeleteAdHocOfferingAsync(id); });
        api.MapDelete("students/participations", async () => { await data.ClearAllParticipationsAsync(); return Results.Ok(); });
        api.MapPost("students/class-change", async () => { await data.PerformClassChangeAsync(); return Results.Json(new { success = true }); });

        // Teacher documents
        api.MapGet("teachers/{teacherId:int}/documents", async (int teacherId) => Results.Json(await data.GetTeacherDocumentsAsync(teacherId), Json));
        api.MapPost("teachers/documents", async (TeacherDocument document) => Results.Json(await data.AddTeacherDocumentAsync(document), Json));
        api.MapGet("teachers/documents/{documentId:int}/content", async (int documentId) =>
            await data.GetTeacherDocumentContentAsync(documentId) is { } content ? Results.Bytes(content) : Results.NotFound());
        api.MapPut("teachers/documents/{documentId:int}/title", async (int documentId, JsonObject body) =>
        {
            await data.UpdateTeacherDocumentTitleAsync(documentId, (string?)body["title"] ?? "");
            return Results.Ok();
        });
        api.MapDelete("teachers/documents/{documentId:int}", async (int documentId) => { await data.DeleteTeacherDocumentAsync(documentId); return Results.Ok(); });

        // Raw SQL, tables and backup. A failed query answers as QueryResult with its error (as the
        // program's callers read ErrorMessage); a failed command answers 400.
        api.MapPost("query", async (JsonObject body) =>
        {
            try
            {
                return Results.Json(await data.ExecuteQueryAsync((string?)body["query"] ?? "", Values(body["parameters"])), Json);
            }
            catch (SqliteException ex)
            {
                return Results.Json(new QueryResult { IsSuccess = false, ErrorMessage = ex.Message }, Json);
            }
        });
        api.MapPost("command", async (JsonObject body) =>
        {
            try
            {
                return Results.Json(new { rowsAffected = await data.ExecuteCommandAsync((string?)body["command"] ?? "", Values(body["parameters"])) });
            }
            catch (SqliteException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });
        api.MapGet("database/tables", async () => Results.Json(await data.GetDatabaseTablesAsync()));
        api.MapGet("backup/download", async () =>
        {
            var copy = Path.Combine(Path.GetTempPath(), $"gtp-stand-in-backup-{Guid.NewGuid():N}.db");
            try
            {
                await data.CreateSqliteBackupAsync(copy);
                return Results.Bytes(await File.ReadAllBytesAsync(copy), "application/octet-stream", "backup.db");
            }
            finally
            {
                File.Delete(copy);
            }
        });
    }

    /// <summary>
    /// GET list, GET/PUT/DELETE by id, POST and DELETE .../clear for one entity kind. A PUT is
    /// applied to the entity the data layer holds: its values, and its links (a child's bookings,
    /// an offering's classes) as sent.
    /// </summary>
    private static void MapEntity<T>(RouteGroupBuilder api, string name, Func<Task<IEnumerable<T>>> all, Func<T, Task<T>> add,
        Func<T, Task> update, Func<IEnumerable<int>, Task> delete) where T : BaseEntity
    {
        async Task<T?> Find(int id) => (await all()).FirstOrDefault(e => e.Id == id);

        api.MapGet(name, async () => Results.Json(await all(), Json));
        api.MapGet(name + "/{id:int}", async (int id) => await Find(id) is { } entity ? Results.Json(entity, Json) : Results.NotFound());
        api.MapPost(name, async (T entity) => Results.Json(await add(Unlink(entity)), Json, statusCode: 201));
        api.MapPut(name + "/{id:int}", async (int id, T sent) =>
        {
            if (await Find(id) is not { } held)
                return Results.NotFound();
            Unlink(sent);
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite && p.Name != nameof(BaseEntity.Id)))
            {
                if (LinkItemType(property.PropertyType) is { } linkType)
                {
                    if (property.GetValue(held) is IList links)
                        SyncLinks(linkType, links, (IList?)property.GetValue(sent));
                }
                else if (!typeof(BaseEntity).IsAssignableFrom(property.PropertyType))
                    property.SetValue(held, property.GetValue(sent));
            }
            await update(held);
            return Results.Json(held, Json);
        });
        api.MapDelete(name + "/{id:int}", async (int id) => { await delete(new[] { id }); return Results.Ok(); });
        api.MapDelete(name + "/clear", async () =>
        {
            var ids = (await all()).Select(e => e.Id).ToList();
            await delete(ids);
            return Results.Json(new { deleted = ids.Count });
        });
    }

    /// <summary>
    /// Turns the object references the program sends (a child's class, a booking's offering ...)
    /// into their ids, so the data layer links the rows it already holds instead of adding copies.
    /// </summary>
    private static T Unlink<T>(T entity) where T : class
    {
        foreach (var property in entity.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            var value = property.GetValue(entity);
            if (value is BaseEntity linked)
            {
                var id = entity.GetType().GetProperty(property.Name + "Id");
                if (id != null && id.GetValue(entity) is null or 0)
                    id.SetValue(entity, linked.Id);
                property.SetValue(entity, null);
            }
            else if (LinkItemType(property.PropertyType) != null && value is IList items)
            {
                foreach (var item in items)
                    Unlink(item);
            }
        }
        return entity;
    }

    /// <summary>
    /// The item type of a list of links (Participation, OfferingSchoolClass ...: items that refer
    /// to entities), or null.
    /// </summary>
    private static Type? LinkItemType(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
        && type.GetGenericArguments()[0].GetProperties().Any(p => typeof(BaseEntity).IsAssignableFrom(p.PropertyType))
            ? type.GetGenericArguments()[0]
            : null;

    /// <summary>
    /// Keeps the held links whose target (the offering of a booking, the class of a class link)
    /// was sent again, drops the others and adds the new ones.
    /// </summary>
    private static void SyncLinks(Type linkType, IList held, IList? sent)
    {
        var target = linkType.GetProperty("SchoolClassId") ?? linkType.GetProperty("OfferingId")!;
        var sentTargets = (sent ?? Array.Empty<object>()).Cast<object>().ToList();
        foreach (var link in held.Cast<object>().Where(l => !sentTargets.Any(s => Equals(target.GetValue(s), target.GetValue(l)))).ToList())
            held.Remove(link);
        foreach (var link in sentTargets.Where(s => !held.Cast<object>().Any(l => Equals(target.GetValue(l), target.GetValue(s)))))
        {
            linkType.GetProperty("Id")?.SetValue(link, 0);
            held.Add(link);
        }
    }

    private static object[] Values(JsonNode? parameters) =>
        (parameters as JsonArray)?.Select(p => p?.GetValueKind() switch
        {
            JsonValueKind.String => (object)p.GetValue<string>(),
            JsonValueKind.Number => p.GetValue<JsonElement>().TryGetInt64(out var l) ? l : p.GetValue<double>(),
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            null or JsonValueKind.Null => null!,
            _ => p.ToJsonString()
        }).ToArray() ?? [];
}
