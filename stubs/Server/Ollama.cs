/*
 * Stands in for a local Ollama server (PlaniAgentService through OllamaSharp, and the older
 * services that call /api/tags and /api/generate). It is no model: it answers from what it is sent.
 * /api/tags lists the models named in the settings plus those pulled; /api/ps those used since
 * start; /api/pull adds a model; /api/generate and /api/chat echo the last prompt. When /api/chat
 * offers tools and the last user message names one of them, the answer is a call of that tool
 * (without arguments); after a tool result, the answer repeats that result. Streaming answers are
 * NDJSON lines as Ollama writes them; an unknown model gets 404 as from Ollama.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GTP.Stubs.Server;

public static class Ollama
{
    public static void Map(WebApplication app, IEnumerable<string> models)
    {
        var installed = new ConcurrentDictionary<string, DateTime>(models.Select(m => KeyValuePair.Create(m, DateTime.UtcNow)));
        var running = new ConcurrentDictionary<string, DateTime>();

        app.MapGet("/", () => Results.Text("Ollama is running"));
        app.MapGet("/api/tags", () => Results.Json(new { models = installed.Select(m => ModelInfo(m.Key, m.Value)).ToList() }));
        app.MapGet("/api/ps", () => Results.Json(new
        {
            models = running.Keys.Select(name =>
            {
                var model = ModelInfo(name, installed.GetValueOrDefault(name));
                model["expires_at"] = DateTime.UtcNow.AddMinutes(5);
                model["size_vram"] = 0;
                return model;
            }).ToList()
        }));

        app.MapPost("/api/pull", async (HttpContext c, JsonObject body) =>
        {
            var name = (string?)body["model"] ?? (string?)body["name"] ?? "";
            // Any name is added at once and reported as pulled, with no download, whereas Ollama
            // answers with an error for a model its registry lacks; the digest is the SHA-256 of
            // the name, not of model data.
            installed[name] = DateTime.UtcNow;
            var digest = Digest(name);
            await Answer(c, (bool?)body["stream"] ?? true,
            [
                new JsonObject { ["status"] = "pulling manifest" },
                new JsonObject { ["status"] = "pulling " + digest[7..19], ["digest"] = digest, ["total"] = 1, ["completed"] = 1 },
                new JsonObject { ["status"] = "success" }
            ]);
        });

        app.MapPost("/api/generate", async (HttpContext c, JsonObject body) =>
        {
            var model = (string?)body["model"] ?? "";
            if (!await Loaded(c, model, installed, running)) return;
            var text = (string?)body["prompt"] ?? "";
            var lines = Words(text).Select(w => Stamp(model, new JsonObject { ["response"] = w, ["done"] = false })).ToList();
            var done = Stamp(model, new JsonObject { ["response"] = "", ["done"] = true, ["done_reason"] = "stop" });
            Counts(done, text);
            if ((bool?)body["stream"] ?? true)
            {
                await Answer(c, true, [.. lines, done]);
            }
            else
            {
                done["response"] = text;
                await Answer(c, false, [done]);
            }
        });

        app.MapPost("/api/chat", async (HttpContext c, JsonObject body) =>
        {
            var model = (string?)body["model"] ?? "";
            if (!await Loaded(c, model, installed, running)) return;
            var messages = (body["messages"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            var last = messages.LastOrDefault();
            var text = (string?)last?["content"] ?? "";
            JsonArray? toolCalls = null;
            if ((string?)last?["role"] == "tool")
            {
                text = "Ergebnis: " + text;
            }
            else if ((body["tools"] as JsonArray)?.OfType<JsonObject>()
                         .Select(t => (string?)t["function"]?["name"])
                         .FirstOrDefault(n => !string.IsNullOrEmpty(n) && text.Contains(n, StringComparison.OrdinalIgnoreCase)) is { } tool)
            {
                toolCalls = [new JsonObject { ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = new JsonObject() } }];
                text = "";
            }

            var stream = (bool?)body["stream"] ?? true;
            var lines = new List<JsonObject>();
            if (stream)
            {
                lines.AddRange(Words(text).Select(w => Stamp(model, new JsonObject { ["message"] = Message(w, null), ["done"] = false })));
                if (toolCalls != null)
                {
                    lines.Add(Stamp(model, new JsonObject { ["message"] = Message("", toolCalls), ["done"] = false }));
                }
            }
            var done = Stamp(model, new JsonObject
            {
                ["message"] = Message(stream ? "" : text, stream ? null : toolCalls),
                ["done"] = true,
                ["done_reason"] = "stop"
            });
            Counts(done, text);
            lines.Add(done);
            await Answer(c, stream, lines);
        });
    }

    private static async Task<bool> Loaded(HttpContext c, string model, ConcurrentDictionary<string, DateTime> installed,
        ConcurrentDictionary<string, DateTime> running)
    {
        if (!installed.ContainsKey(model))
        {
            c.Response.StatusCode = 404;
            await c.Response.WriteAsJsonAsync(new { error = $"model '{model}' not found" });
            return false;
        }
        running[model] = DateTime.UtcNow;
        return true;
    }

    private static async Task Answer(HttpContext c, bool stream, IReadOnlyList<JsonObject> lines)
    {
        c.Response.ContentType = stream ? "application/x-ndjson" : "application/json";
        foreach (var line in stream ? lines : lines.TakeLast(1))
        {
            await c.Response.WriteAsync(line.ToJsonString() + "\n");
            await c.Response.Body.FlushAsync();
        }
    }

    /// <summary>
    /// Size and parameter size are reported as zero, unlike Ollama, which gives the model's real
    /// file size and parameter count.
    /// </summary>
    private static JsonObject ModelInfo(string name, DateTime modified) => new()
    {
        ["name"] = name,
        ["model"] = name,
        ["modified_at"] = modified,
        ["size"] = 0,
        ["digest"] = Digest(name)[7..],
        ["details"] = new JsonObject
        {
            ["parent_model"] = "",
            ["format"] = "gguf",
            ["family"] = "stand-in",
            ["families"] = new JsonArray("stand-in"),
            ["parameter_size"] = "0B",
            ["quantization_level"] = "none"
        }
    };

    private static JsonObject Message(string content, JsonArray? toolCalls)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
        if (toolCalls != null)
        {
            message["tool_calls"] = toolCalls;
        }
        return message;
    }

    private static JsonObject Stamp(string model, JsonObject line)
    {
        var stamped = new JsonObject { ["model"] = model, ["created_at"] = DateTime.UtcNow };
        foreach (var pair in line.ToList())
        {
            line.Remove(pair.Key);
            stamped[pair.Key] = pair.Value;
        }
        return stamped;
    }

    private static void Counts(JsonObject done, string text)
    {
        // Durations are fixed values and both counts are the word count of the echoed text, where
        // Ollama measures nanoseconds and counts the tokens of prompt and answer separately.
        done["total_duration"] = 1;
        done["load_duration"] = 0;
        done["prompt_eval_count"] = Words(text).Count;
        done["prompt_eval_duration"] = 0;
        done["eval_count"] = Words(text).Count;
        done["eval_duration"] = 1;
    }

    /// <summary>
    /// Chunks are words with their leading space kept, so "a b" streams as "a" and " b" and joining
    /// the chunks gives the text back; Ollama streams model tokens instead.
    /// </summary>
    private static List<string> Words(string text) =>
        text.Split(' ').Select((w, i) => i == 0 ? w : " " + w).Where(w => w.Length > 0).ToList();

    private static string Digest(string name) =>
        "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
}
