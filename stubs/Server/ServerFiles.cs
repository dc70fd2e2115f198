/*
 * Stands in for the fixed web hosts of the program:
 * - SERVER_BASE_URL (Consts): the files in the folder files/ (notifications/notifications.json and
 *   notifications/special-offer.json read by NotificationChecker, with Last-Modified from the file
 *   time; version.json, the latest version UpdateChecker compares with) and the update download
 *   download-track.php (UpdateAvailableDialog: a zip holding one .exe);
 * - the dashboard download (DashboardDownloadDialog): a small zip;
 * - the diagnostic upload api/upload-diagnostic.php (DiagnosticUploadService): stores the file in
 *   <DataFolder>/diagnostics and its other form fields beside it (<file>.fields.json);
 * - the licence shop contact.php (LicenseRenewalService): keeps each order form in
 *   <DataFolder>/orders (one .json per order) and always answers that the order was refused.
 * GET / answers 200, as the shop's availability check expects.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace GTP.Stubs.Server;

public static class ServerFiles
{
    public static void Map(WebApplication app, string filesFolder, string dataFolder)
    {
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(filesFolder) });

        app.MapGet("/", () => Results.Text("GTP stand-in"));

        app.MapGet("/download-track.php", () =>
            Results.File(Zip("Ganztagsplaner-Setup.exe", "Stand-in update: this is no program."), "application/zip", "Ganztagsplaner-Setup.zip"));

        app.MapGet("/dashboard/Ganztagsplaner-Dashboard.zip", () =>
            Results.File(Zip("LIESMICH.txt", "Ganztagsplaner-Dashboard (Stand-in)"), "application/zip", "Ganztagsplaner-Dashboard.zip"));

        app.MapPost("/api/upload-diagnostic.php", async (HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(c.Request.Headers["X-API-Key"]))
            {
                return Results.Json(new { success = false, error = "API-Key fehlt" }, statusCode: 401);
            }
            var form = await c.Request.ReadFormAsync();
            var file = form.Files["diagnostic_file"];
            if (file == null)
            {
                return Results.Json(new { success = false, error = "diagnostic_file fehlt" }, statusCode: 400);
            }
            var folder = Directory.CreateDirectory(Path.Combine(dataFolder, "diagnostics")).FullName;
            var name = $"{DateTime.Now:yyyyMMdd_HHmmss}_{Path.GetFileName(file.FileName)}";
            await using (var target = File.Create(Path.Combine(folder, name)))
            {
                await file.CopyToAsync(target);
            }
            await File.WriteAllTextAsync(Path.Combine(folder, name + ".fields.json"), Fields(form));
            return Results.Json(new { success = true, filename = name, message = "Diagnosepaket empfangen" });
        });

        app.MapPost("/contact.php", async (HttpContext c) =>
        {
            var folder = Directory.CreateDirectory(Path.Combine(dataFolder, "orders")).FullName;
            await File.WriteAllTextAsync(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.json"),
                Fields(await c.Request.ReadFormAsync()));
            return Results.Json(new { success = false, message = "Bestellungen werden von diesem Server nicht angenommen." });
        });
    }

    private static string Fields(IFormCollection form) =>
        System.Text.Json.JsonSerializer.Serialize(form.ToDictionary(f => f.Key, f => f.Value.ToString()));

    private static byte[] Zip(string entryName, string text)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry(entryName).Open(), Encoding.UTF8))
        {
            entry.Write(text);
        }
        return buffer.ToArray();
    }
}
