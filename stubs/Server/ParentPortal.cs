/*
 * Stands in for the online parent portal's API under OnlineParentAppUrl (routes api/...), as
 * OnlineParentAppApiClient, AnnouncementApiService, DocumentApiService and ConsentApiService call
 * it. It keeps, in memory, what each tenant sends and answers from it: publish, then list, returns
 * what was published. The X-API-Key header is taken as an opaque tenant name; nothing is decrypted.
 * Parents' own pages (/angebote, /tageswahl, /poster, the feed) are not part of it, so parent
 * choices, daily choices and consents are only what the program itself pushes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GTP.Stubs.Server;

public static class ParentPortal
{
    private sealed class Tenant
    {
        public readonly string Name;
        public readonly DateTime CreatedAt = DateTime.UtcNow;
        public DateTime UpdatedAt = DateTime.UtcNow;
        public readonly Dictionary<int, JsonObject> Offerings = new();
        public readonly Dictionary<int, JsonObject> AdHocOfferings = new();
        public readonly Dictionary<string, int> StudentCodes = new();
        public readonly Dictionary<string, string> SchoolClassNames = new();
        public readonly Dictionary<string, JsonObject> Selections = new();
        public readonly List<JsonObject> AdHocSelections = new();
        public readonly List<JsonObject> History = new();
        public JsonNode? Configuration;
        public readonly List<JsonObject> Announcements = new();
        public long NextAnnouncementId = 1;
        public readonly Dictionary<string, JsonObject> Documents = new();
        public int NextDocumentId = 1;
        public JsonArray ConsentTopics = new();
        public readonly string PosterKey = Guid.NewGuid().ToString("N");
        public readonly string FeedToken = Guid.NewGuid().ToString("N");

        public Tenant(string name) => Name = name;
    }

    private static readonly ConcurrentDictionary<string, Tenant> Tenants = new();

    public static void Map(RouteGroupBuilder api)
    {
        api.AddEndpointFilter(async (context, next) =>
            string.IsNullOrWhiteSpace(context.HttpContext.Request.Headers["X-API-Key"])
                ? Results.Json(new { success = false, message = "X-API-Key fehlt" }, statusCode: 401)
                : await next(context));

        // Weekly offerings, codes and parents' choices
        api.MapPost("offerings/publish", (HttpContext c, JsonObject body) => With(c, t =>
        {
            var stats = Publish(t.Offerings, body["offerings"] as JsonArray);
            AddCodes(t, body["studentCodes"] as JsonArray);
            AddClassNames(t, body["schoolClassNames"] as JsonObject);
            return Results.Json(new { success = true, tenant = t.Name, offerings = stats, studentCodes = t.StudentCodes.Count });
        }));
        api.MapGet("offerings/stats", (HttpContext c) => With(c, t =>
            Results.Json(t.Offerings.Values.Select(o => WithCount(o, t.Selections.Values.Count(s => Ids(s["selectedOfferingIds"]).Contains((int)o["externalId"]!)))).ToList())));
        api.MapDelete("offerings/retract-all", (HttpContext c, string? includeStudentCodes) => With(c, t =>
        {
            var offerings = t.Offerings.Count;
            t.Offerings.Clear();
            var selections = ClearCount(t.Selections);
            var codes = IsTrue(includeStudentCodes) ? ClearCount(t.StudentCodes) : 0;
            return Results.Json(new { success = true, deletedOfferings = offerings, deletedSelections = selections, deletedStudentCodes = codes });
        }));
        api.MapGet("selections", (HttpContext c) => With(c, t => Results.Json(t.Selections.Values.ToList())));
        api.MapPost("selections/push", (HttpContext c, JsonArray body) => With(c, t =>
        {
            int created = 0, updated = 0, skipped = 0;
            foreach (var item in body.OfType<JsonObject>())
            {
                var code = (string?)item["studentCode"];
                if (code == null || !t.StudentCodes.ContainsKey(code))
                {
                    skipped++;
                    continue;
                }
                if (t.Selections.ContainsKey(code)) updated++; else created++;
                t.Selections[code] = new JsonObject
                {
                    ["studentCode"] = code,
                    ["selectedOfferingIds"] = item["selectedOfferingIds"]?.DeepClone() ?? new JsonArray(),
                    ["agSecondWishOfferingIds"] = new JsonArray(),
                    ["agThirdWishOfferingIds"] = new JsonArray(),
                    ["updatedAt"] = DateTime.UtcNow
                };
            }
            return Results.Json(new
            {
                success = true,
                message = $"{created + updated} Zuweisungen gespeichert, {skipped} übersprungen",
                saved = created + updated, created, updated, skipped
            });
        }));
        api.MapDelete("selections/retract-all", (HttpContext c, string? includeStudentCodes) => With(c, t =>
        {
            var selections = ClearCount(t.Selections);
            var codes = IsTrue(includeStudentCodes) ? ClearCount(t.StudentCodes) : 0;
            return Results.Json(new { success = true, deletedSelections = selections, deletedStudentCodes = codes });
        }));
        api.MapGet("students/codes", (HttpContext c) => With(c, t => Results.Json(t.StudentCodes.Keys.ToList())));
        api.MapPost("students/register", (HttpContext c, JsonArray body) => With(c, t =>
        {
            AddCodes(t, body);
            return Results.Json(new { success = true, registered = body.Count, tenant = t.Name });
        }));
        api.MapGet("stats", (HttpContext c) => With(c, t => Results.Json(new
        {
            tenant = t.Name,
            publishedOfferings = t.Offerings.Count,
            parentSelections = t.Selections.Count,
            createdAt = t.CreatedAt,
            updatedAt = t.UpdatedAt
        })));

        // Portal options
        api.MapGet("configuration", (HttpContext c) => With(c, t => Results.Json(new { configuration = t.Configuration })));
        api.MapPost("configuration/sync", (HttpContext c) => With(c, t =>
        {
            JsonNode? sent;
            try
            {
                sent = JsonNode.Parse(c.Request.Headers["X-Configuration"].ToString());
            }
            catch (JsonException)
            {
                return Results.Json(new { updated = false, message = "X-Configuration ist kein JSON" }, statusCode: 400);
            }
            var updated = !JsonNode.DeepEquals(sent, t.Configuration);
            t.Configuration = sent;
            return Results.Json(new { updated, message = updated ? "Configuration aktualisiert" : "Configuration unverändert" });
        }));

        // Day offerings, daily choices and their history
        api.MapPost("adhoc-offerings/publish", (HttpContext c, JsonObject body) => With(c, t =>
        {
            var stats = Publish(t.AdHocOfferings, body["offerings"] as JsonArray);
            AddCodes(t, body["studentCodes"] as JsonArray);
            AddClassNames(t, body["schoolClassNames"] as JsonObject);
            return Results.Json(new { success = true, tenant = t.Name, offerings = stats });
        }));
        api.MapGet("adhoc-offerings/stats", (HttpContext c) => With(c, t =>
            Results.Json(t.AdHocOfferings.Values.Select(o => WithCount(o, t.AdHocSelections.Count(s => (int?)s["offeringExternalId"] == (int)o["externalId"]!))).ToList())));
        api.MapGet("adhoc-offerings/poster-key", (HttpContext c) => With(c, t => Results.Json(new { posterKey = t.PosterKey })));
        api.MapDelete("adhoc-offerings/retract-all", (HttpContext c) => With(c, t =>
        {
            var offerings = t.AdHocOfferings.Count;
            t.AdHocOfferings.Clear();
            var selections = t.AdHocSelections.Count;
            t.AdHocSelections.Clear();
            return Results.Json(new { success = true, deletedOfferings = offerings, deletedSelections = selections });
        }));
        api.MapGet("adhoc-selections", (HttpContext c) => With(c, t => Results.Json(t.AdHocSelections)));
        api.MapPost("adhoc-selections/cancel", (HttpContext c, string? code) => With(c, t =>
        {
            var deleted = t.AdHocSelections.RemoveAll(s => (string?)s["studentCode"] == code);
            return Results.Json(new { success = true, deleted });
        }));
        api.MapDelete("adhoc-selections/retract-all", (HttpContext c) => With(c, t =>
        {
            var selections = t.AdHocSelections.Count;
            t.AdHocSelections.Clear();
            return Results.Json(new { success = true, deletedSelections = selections });
        }));
        api.MapGet("adhoc-selection-history", (HttpContext c, string? from, string? to) => With(c, t =>
            Results.Json(t.History.Where(r => InRange(r, from, to)).OrderBy(r => (string?)r["date"]).ToList())));
        api.MapDelete("adhoc-selection-history", (HttpContext c, string? from, string? to) => With(c, t =>
            Results.Json(new { success = true, deleted = t.History.RemoveAll(r => InRange(r, from, to)), tenant = t.Name })));
        api.MapPost("adhoc-selection-history/demo", (HttpContext c) => With(c, t =>
        {
            var rows = 0;
            var day = DateTime.Today;
            for (var n = 0; n < 10; day = day.AddDays(-1))
            {
                if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
                n++;
                foreach (var o in t.AdHocOfferings.Values)
                {
                    var id = (int)o["externalId"]!;
                    t.History.RemoveAll(r => (string?)r["date"] == Day(day) && (int?)r["offeringExternalId"] == id);
                    var row = HistoryRow(day, o);
                    row["selectionCount"] = (n * 3 + id) % ((int?)o["maxParticipants"] ?? 12);
                    t.History.Add(row);
                    rows++;
                }
            }
            return Results.Json(new
            {
                success = true, seeded = rows > 0, rows, tenant = t.Name,
                message = rows > 0 ? $"{rows} Verlaufszeilen erzeugt" : "Keine Tagesangebote veröffentlicht"
            });
        }));
        api.MapPost("adhoc-selection-history/status", (HttpContext c, JsonObject body) => With(c, t =>
        {
            var date = (string?)body["date"];
            var offeringId = (int?)body["offeringExternalId"];
            var rows = t.History.Where(r => (string?)r["date"] == date && (offeringId == null || (int?)r["offeringExternalId"] == offeringId)).ToList();
            if (rows.Count == 0 && offeringId != null && t.AdHocOfferings.TryGetValue(offeringId.Value, out var offering)
                && DateTime.TryParse(date, CultureInfo.InvariantCulture, out var day))
            {
                rows.Add(HistoryRow(day, offering));
                t.History.Add(rows[0]);
            }
            foreach (var row in rows)
            {
                row["cancelled"] = (bool?)body["notHeld"] ?? false;
                row["cancelReason"] = (string?)body["reason"];
            }
            return Results.Json(new { success = true, updated = rows.Count });
        }));

        // Announcements
        api.MapPost("announcements/publish", (HttpContext c, JsonObject body) => With(c, t =>
        {
            var id = t.NextAnnouncementId++;
            t.Announcements.Add(new JsonObject
            {
                ["id"] = id,
                ["type"] = body["type"]?.DeepClone(),
                ["title"] = body["title"]?.DeepClone(),
                ["body"] = body["body"]?.DeepClone(),
                ["createdAt"] = DateTime.UtcNow,
                ["validUntil"] = body["validUntil"]?.DeepClone(),
                ["active"] = true
            });
            return Results.Json(new { success = true, message = "Ankündigung veröffentlicht", id, feedUrl = FeedUrl(c, t), tenant = t.Name });
        }));
        api.MapGet("announcements", (HttpContext c) => With(c, t => Results.Json(t.Announcements)));
        api.MapPost("announcements/{id:long}/deactivate", (HttpContext c, long id) => With(c, t =>
        {
            var announcement = t.Announcements.FirstOrDefault(a => (long?)a["id"] == id);
            if (announcement == null)
            {
                return Results.Json(new { success = false, id, message = "Ankündigung nicht gefunden" }, statusCode: 404);
            }
            announcement["active"] = false;
            return Results.Json(new { success = true, id, message = "Ankündigung zurückgezogen" });
        }));
        api.MapGet("announcements/feed-url", (HttpContext c) => With(c, t =>
            Results.Json(new { success = true, feedUrl = FeedUrl(c, t), feedToken = t.FeedToken, tenant = t.Name })));

        // Documents (multipart: meta + file)
        api.MapPost("documents", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var file = form.Files["file"];
            JsonObject? meta;
            try
            {
                meta = JsonNode.Parse(form["meta"].ToString()) as JsonObject;
            }
            catch (JsonException)
            {
                meta = null;
            }
            if (file == null || meta == null)
            {
                return Results.Json(new { success = false, message = "Teil 'meta' oder 'file' fehlt" }, statusCode: 400);
            }
            return With(c, t =>
            {
                var id = (t.NextDocumentId++).ToString(CultureInfo.InvariantCulture);
                var audience = meta["audience"] as JsonArray;
                t.Documents[id] = new JsonObject
                {
                    ["id"] = id,
                    ["title"] = meta["title"]?.DeepClone(),
                    ["fileName"] = meta["fileName"]?.DeepClone() ?? file.FileName,
                    ["audienceCount"] = audience?.Count ?? t.StudentCodes.Count,
                    ["createdAt"] = DateTime.UtcNow,
                    ["size"] = file.Length,
                    ["encrypted"] = (bool?)meta["protection"]?["encrypted"] ?? false
                };
                return Results.Json(new { success = true, id });
            });
        });
        api.MapGet("documents", (HttpContext c) => With(c, t => Results.Json(t.Documents.Values.ToList())));
        api.MapDelete("documents/{id}", (HttpContext c, string id) => With(c, t =>
            t.Documents.Remove(id) ? Results.Json(new { success = true, id }) : Results.Json(new { success = false, id }, statusCode: 404)));

        // Consents
        api.MapPost("consents/topics/publish", (HttpContext c, JsonArray body) => With(c, t =>
        {
            t.ConsentTopics = (JsonArray)body.DeepClone();
            return Results.Json(new { success = true, message = "Einwilligungs-Themen veröffentlicht", activeTopics = body.Count, tenant = t.Name });
        }));
        api.MapGet("consents/topics", (HttpContext c) => With(c, t => Results.Json(t.ConsentTopics)));
        api.MapGet("consents/status", (HttpContext c) => With(c, t => Results.Json(Array.Empty<object>())));
    }

    private static IResult With(HttpContext context, Func<Tenant, IResult> action)
    {
        var key = context.Request.Headers["X-API-Key"].ToString();
        var tenant = Tenants.GetOrAdd(key, k => new Tenant(k));
        lock (tenant)
        {
            if (!HttpMethods.IsGet(context.Request.Method))
            {
                tenant.UpdatedAt = DateTime.UtcNow;
            }
            return action(tenant);
        }
    }

    private static object Publish(Dictionary<int, JsonObject> store, JsonArray? offerings)
    {
        int added = 0, updated = 0, unchanged = 0;
        var sent = new Dictionary<int, JsonObject>();
        foreach (var offering in (offerings ?? new JsonArray()).OfType<JsonObject>())
        {
            var id = (int?)offering["externalId"] ?? 0;
            sent[id] = (JsonObject)offering.DeepClone();
            if (!store.TryGetValue(id, out var old)) added++;
            else if (JsonNode.DeepEquals(old, offering)) unchanged++;
            else updated++;
        }
        var deleted = store.Keys.Count(id => !sent.ContainsKey(id));
        store.Clear();
        foreach (var pair in sent) store[pair.Key] = pair.Value;
        return new { added, updated, deleted, unchanged };
    }

    private static void AddCodes(Tenant t, JsonArray? codes)
    {
        foreach (var code in (codes ?? new JsonArray()).OfType<JsonObject>())
        {
            if ((string?)code["code"] is { Length: > 0 } value)
            {
                t.StudentCodes[value] = (int?)code["externalStudentId"] ?? 0;
            }
        }
    }

    private static void AddClassNames(Tenant t, JsonObject? names)
    {
        foreach (var pair in names ?? new JsonObject())
        {
            t.SchoolClassNames[pair.Key] = pair.Value?.ToString() ?? "";
        }
    }

    private static JsonObject WithCount(JsonObject offering, long count)
    {
        var copy = (JsonObject)offering.DeepClone();
        copy["selectionsCount"] = count;
        return copy;
    }

    private static List<int> Ids(JsonNode? ids) => (ids as JsonArray)?.Select(n => (int?)n ?? 0).ToList() ?? new List<int>();

    private static int ClearCount<TKey, TValue>(Dictionary<TKey, TValue> items) where TKey : notnull
    {
        var count = items.Count;
        items.Clear();
        return count;
    }

    private static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static string Day(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static JsonObject HistoryRow(DateTime day, JsonObject offering) => new()
    {
        ["date"] = Day(day),
        ["offeringExternalId"] = offering["externalId"]?.DeepClone(),
        ["acronym"] = offering["acronym"]?.DeepClone(),
        ["name"] = offering["name"]?.DeepClone(),
        ["maxParticipants"] = offering["maxParticipants"]?.DeepClone(),
        ["dayOfWeek"] = offering["dayOfWeek"]?.DeepClone() ?? 0,
        ["selectionCount"] = 0,
        ["cancelled"] = false,
        ["cancelReason"] = null
    };

    private static bool InRange(JsonObject row, string? from, string? to)
    {
        var date = (string?)row["date"] ?? "";
        return (string.IsNullOrEmpty(from) || string.CompareOrdinal(date, from) >= 0)
            && (string.IsNullOrEmpty(to) || string.CompareOrdinal(date, to) <= 0);
    }

    private static string FeedUrl(HttpContext c, Tenant t)
    {
        var path = c.Request.Path.Value ?? "";
        var portal = path[..Math.Max(0, path.IndexOf("/api/", StringComparison.Ordinal))];
        return $"{c.Request.Scheme}://{c.Request.Host}{portal}/feed?token={t.FeedToken}";
    }
}
