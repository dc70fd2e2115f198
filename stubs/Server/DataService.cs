/*
 * Stands in for the remote data service of cloud mode (/api/dataservice/..., HTTP Basic auth), as
 * RemoteDataServiceProxy calls it. The data lives in one SQLite file: each entity kind in a table
 * of its own (id, json) holding the camelCase JSON the program sends, teacher documents in a table
 * with their bytes. Raw query and command requests run against that same file, with the
 * parameters bound as @p0, @p1, ... Any Basic user and password is let in; a request without
 * Basic credentials gets 401.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;

namespace GTP.Stubs.Server;

public static class DataService
{
    private static readonly string[] Entities = ["teachers", "schoolclasses", "students", "offerings", "adhocofferings"];

    public static void Map(WebApplication app, string databasePath)
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        using (var db = Open(connectionString))
        {
            foreach (var entity in Entities)
            {
                Execute(db, $"CREATE TABLE IF NOT EXISTS {entity} (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL)");
            }
            Execute(db, "CREATE TABLE IF NOT EXISTS teacherdocuments (id INTEGER PRIMARY KEY AUTOINCREMENT, teacherId INTEGER, " +
                        "title TEXT, fileName TEXT, contentType TEXT, fileSize INTEGER, uploadedAt TEXT, content BLOB)");
        }
        SqliteConnection Db() => Open(connectionString);

        var api = app.MapGroup("/api/dataservice");
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                ? await next(context)
                : Results.Json(new { error = "Basic-Anmeldung erforderlich" }, statusCode: 401));

        api.MapPost("load-data", () => Results.Json(new { success = true }));
        api.MapPost("load-fresh-data", () => Results.Json(new { success = true }));
        api.MapGet("health", () => Results.Json(new { status = "healthy", server = "GTP stand-in", timestamp = DateTime.UtcNow.ToString("o") }));

        // Entities
        api.MapGet("{entity}", (string entity) => Known(entity, () =>
        {
            using var db = Db();
            var rows = Query(db, $"SELECT json FROM {entity} ORDER BY id", []).Select(r => (string)r[0]!);
            return Results.Text("[" + string.Join(",", rows) + "]", "application/json");
        }));
        api.MapGet("{entity}/{id:int}", (string entity, int id) => Known(entity, () =>
        {
            using var db = Db();
            var json = Query(db, $"SELECT json FROM {entity} WHERE id = @p0", [id]).Select(r => (string)r[0]!).FirstOrDefault();
            return json == null ? Results.NotFound() : Results.Text(json, "application/json");
        }));
        api.MapPost("{entity}", (string entity, JsonObject body) => Known(entity, () =>
        {
            using var db = Db();
            var id = Convert.ToInt64(Scalar(db, $"INSERT INTO {entity} (json) VALUES ('{{}}') RETURNING id", []));
            body["id"] = id;
            Execute(db, $"UPDATE {entity} SET json = @p0 WHERE id = @p1", body.ToJsonString(), id);
            return Results.Text(body.ToJsonString(), "application/json", statusCode: 201);
        }));
        api.MapPut("{entity}/{id:int}", (string entity, int id, JsonObject body) => Known(entity, () =>
        {
            using var db = Db();
            body["id"] = id;
            return Execute(db, $"UPDATE {entity} SET json = @p0 WHERE id = @p1", body.ToJsonString(), id) == 0
                ? Results.NotFound()
                : Results.Text(body.ToJsonString(), "application/json");
        }));
        api.MapDelete("{entity}/{id:int}", (string entity, int id) => Known(entity, () =>
        {
            using var db = Db();
            return Execute(db, $"DELETE FROM {entity} WHERE id = @p0", id) == 0 ? Results.NotFound() : Results.Ok();
        }));
        api.MapDelete("{entity}/clear", (string entity) => Known(entity, () =>
        {
            using var db = Db();
            return Results.Json(new { deleted = Execute(db, $"DELETE FROM {entity}") });
        }));
        api.MapDelete("students/participations", () =>
        {
            using var db = Db();
            var changed = Execute(db, "UPDATE students SET json = json_set(json, '$.participations', json('[]')) " +
                                      "WHERE json_type(json, '$.participations') IS NOT NULL");
            return Results.Json(new { updated = changed });
        });
        // The class change rules live in the real service; the stand-in acknowledges the call and
        // leaves classes and children as they are.
        api.MapPost("students/class-change", () => Results.Json(new { success = true }));

        // Teacher documents
        const string info = "id, teacherId, title, fileName, contentType, fileSize, uploadedAt";
        api.MapGet("teachers/{teacherId:int}/documents", (int teacherId) =>
        {
            using var db = Db();
            return Results.Json(Query(db, $"SELECT {info} FROM teacherdocuments WHERE teacherId = @p0 ORDER BY id", [teacherId]).Select(DocumentInfo).ToList());
        });
        api.MapPost("teachers/documents", (JsonObject body) =>
        {
            using var db = Db();
            var content = (string?)body["content"] is { } base64 ? Convert.FromBase64String(base64) : [];
            var id = Scalar(db, "INSERT INTO teacherdocuments (teacherId, title, fileName, contentType, fileSize, uploadedAt, content) " +
                                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) RETURNING id",
                [(int?)body["teacherId"] ?? 0, (string?)body["title"], (string?)body["fileName"], (string?)body["contentType"],
                 content.Length, (string?)body["uploadedAt"] ?? DateTime.Now.ToString("s"), content]);
            return Results.Json(DocumentInfo(Query(db, $"SELECT {info} FROM teacherdocuments WHERE id = @p0", [id]).First()));
        });
        api.MapGet("teachers/documents/{documentId:int}/content", (int documentId) =>
        {
            using var db = Db();
            var row = Query(db, "SELECT content, contentType FROM teacherdocuments WHERE id = @p0", [documentId]).FirstOrDefault();
            return row == null ? Results.NotFound() : Results.Bytes((byte[]?)row[0] ?? [], (string?)row[1] ?? "application/octet-stream");
        });
        api.MapPut("teachers/documents/{documentId:int}/title", (int documentId, JsonObject body) =>
        {
            using var db = Db();
            return Execute(db, "UPDATE teacherdocuments SET title = @p0 WHERE id = @p1", (string?)body["title"], documentId) == 0
                ? Results.NotFound() : Results.Ok();
        });
        api.MapDelete("teachers/documents/{documentId:int}", (int documentId) =>
        {
            using var db = Db();
            return Execute(db, "DELETE FROM teacherdocuments WHERE id = @p0", documentId) == 0 ? Results.NotFound() : Results.Ok();
        });

        // Raw SQL, tables and backup
        api.MapPost("query", (JsonObject body) =>
        {
            using var db = Db();
            try
            {
                using var command = Command(db, (string?)body["query"] ?? "", Values(body["parameters"]));
                using var reader = command.ExecuteReader();
                var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var rows = new List<object?[]>();
                while (reader.Read())
                {
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Cell(reader.GetValue(i))).ToArray());
                }
                return Results.Json(new
                {
                    success = true,
                    errorMessage = (string?)null,
                    formattedResult = string.Join("\n", new[] { string.Join(" | ", columns) }.Concat(rows.Select(r => string.Join(" | ", r)))),
                    data = rows,
                    columnNames = columns,
                    rowCount = rows.Count
                });
            }
            catch (SqliteException ex)
            {
                return Results.Json(new { success = false, errorMessage = ex.Message, formattedResult = "", data = Array.Empty<object>(), columnNames = Array.Empty<string>(), rowCount = 0 });
            }
        });
        api.MapPost("command", (JsonObject body) =>
        {
            using var db = Db();
            try
            {
                using var command = Command(db, (string?)body["command"] ?? "", Values(body["parameters"]));
                return Results.Json(new { rowsAffected = command.ExecuteNonQuery() });
            }
            catch (SqliteException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });
        api.MapGet("database/tables", () =>
        {
            using var db = Db();
            return Results.Json(Query(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name", [])
                .Select(r => (string)r[0]!).ToList());
        });
        api.MapGet("backup/download", () =>
        {
            var copy = Path.Combine(Path.GetTempPath(), $"gtp-stand-in-backup-{Guid.NewGuid():N}.db");
            try
            {
                using (var db = Db())
                using (var target = Open(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString()))
                {
                    db.BackupDatabase(target);
                }
                return Results.Bytes(File.ReadAllBytes(copy), "application/octet-stream", "backup.db");
            }
            finally
            {
                File.Delete(copy);
            }
        });
    }

    private static IResult Known(string entity, Func<IResult> action) =>
        Entities.Contains(entity) ? action() : Results.NotFound();

    private static SqliteConnection Open(string connectionString)
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        return db;
    }

    private static SqliteCommand Command(SqliteConnection db, string sql, object?[] parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < parameters.Length; i++)
        {
            command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
        }
        return command;
    }

    private static int Execute(SqliteConnection db, string sql, params object?[] parameters)
    {
        using var command = Command(db, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, string sql, object?[] parameters)
    {
        using var command = Command(db, sql, parameters);
        return command.ExecuteScalar();
    }

    private static List<object?[]> Query(SqliteConnection db, string sql, object?[] parameters)
    {
        using var command = Command(db, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        }
        return rows;
    }

    private static object?[] Values(JsonNode? parameters) =>
        (parameters as JsonArray)?.Select(p => p?.GetValueKind() switch
        {
            JsonValueKind.String => (object?)p.GetValue<string>(),
            JsonValueKind.Number => p.GetValue<JsonElement>().TryGetInt64(out var l) ? l : p.GetValue<double>(),
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            null or JsonValueKind.Null => null,
            _ => p.ToJsonString()
        }).ToArray() ?? [];

    private static object? Cell(object value) => value switch
    {
        DBNull => null,
        byte[] bytes => Convert.ToBase64String(bytes),
        _ => value
    };

    private static object DocumentInfo(object?[] row) => new
    {
        id = row[0],
        teacherId = row[1],
        title = row[2],
        fileName = row[3],
        contentType = row[4],
        fileSize = row[5],
        uploadedAt = row[6]
    };
}
